/*
 * Builds the vertex, triangle, UV and colour lists for a mesh of number_slots quads, with four
 * vertices and six indices per slot. Every quad starts white, with all UVs at zero.
 * GetTrianglesWithExtraOffset rebuilds the index pattern for a run of slots that begins further
 * along the vertex list.
 */
using UnityEngine;
using System.Collections.Generic;

public class GenerateMeshData
{
    public List<Vector3> vert_list;
    public List<int> tris_list;
    public List<Vector2> uv_list;
    public List<Color> colors_list;

    public GenerateMeshData(int number_slots, Vector2 offset, float width = 1, float height = 1)
    {
        // Capacities are exact, so the lists never reallocate while filling; for example, 3 slots
        // give 12 vertices and 18 indices.
        int vert_count = number_slots * 4;
        int tri_count = number_slots * 6;
        vert_list = new List<Vector3>(vert_count);
        uv_list = new List<Vector2>(vert_count);
        colors_list = new List<Color>(vert_count);
        tris_list = new List<int>(tri_count);

        for (int i = 0; i < number_slots; i++)
        {
            // x and y stay 0, so every slot's quad covers offset.x to offset.x+width and offset.y
            // to offset.y+height.
            int x = 0; int y = 0;
            
            int vi = i * 4;

            // Corners go bottom-left, top-left, top-right, bottom-right; the triangles (0,1,2) and
            // (0,2,3) below follow that order clockwise, the winding Unity draws as front-facing.
            vert_list.Add(new Vector3((x * width) + offset.x, (y * height) + offset.y, 0));
            vert_list.Add(new Vector3((x * width) + offset.x, ((y + 1) * height) + offset.y, 0));
            vert_list.Add(new Vector3(((x + 1) * width) + offset.x, ((y + 1) * height) + offset.y, 0));
            vert_list.Add(new Vector3(((x + 1) * width) + offset.x, (y * height) + offset.y, 0));
            
            colors_list.Add(Color.white);
            colors_list.Add(Color.white);
            colors_list.Add(Color.white);
            colors_list.Add(Color.white);

            uv_list.Add(new Vector2(0f, 0f));
            uv_list.Add(new Vector2(0f, 0f));
            uv_list.Add(new Vector2(0f, 0f));
            uv_list.Add(new Vector2(0f, 0f));
            
            tris_list.Add(vi);
            tris_list.Add(vi + 1);
            tris_list.Add(vi + 2);
            tris_list.Add(vi);
            tris_list.Add(vi + 2);
            tris_list.Add(vi + 3);
        }

    }

    /// <summary>
    /// Gives the same two-triangle pattern for slots quads whose vertices start at quad
    /// extra_offset; for example, slots 2 with extra_offset 3 gives
    /// 12,13,14,12,14,15,16,17,18,16,18,19.
    /// </summary>
    public List<int> GetTrianglesWithExtraOffset(int slots, int extra_offset = 0)
    {
        List<int> list = new List<int>((slots) * 6);
        for (int i = extra_offset; i < slots + extra_offset; i++)
        {
            int vi = i * 4;
            list.Add(vi);
            list.Add(vi + 1);
            list.Add(vi + 2);
            list.Add(vi);
            list.Add(vi + 2);
            list.Add(vi + 3);
        }
        return list;
    }
}
