/*
 * Draws several sprites as one mesh: one quad of four vertices per sprite slot, one submesh per
 * layer, and one static material shared by all instances. Awake ensures a MeshFilter and
 * MeshRenderer exist, appends a default layer and builds the mesh. ApplySprites then walks every
 * slot in layer order and writes positions, UVs and colors into cached arrays, which Commit copies
 * back to the mesh. Quad indices are fixed at build time, so adding layers or slots later needs a
 * new BuildMesh.
 */
using UnityEngine;
using System.Collections.Generic;

public class CompositeSprite : MonoBehaviour
{
    [InspectorButton("ApplySprites", ButtonWidth = 150)]
    public bool ApplyUpdates;

    public List<SpriteLayer> SpriteLayers = new List<SpriteLayer>(); // Store each sub-sprite layer in this list
    public static Material MainSharedMaterial;
    private Mesh master_mesh;

    public float height = 1f;
    public float width = 1f;

    public Texture2D texture;
    public Vector2 offset;

    public MeshRenderer mesh_renderer;
    private MeshFilter mesh_filter;
    private Vector3[] vertices;
    private Vector2[] meshuvs;
    private Color[] colors;
    private Vector2[] uvs = new Vector2[4];

    /// <summary>
    /// Counts slots, not assigned sprites, so empty slots still get a quad; one default layer gives
    /// 12 quads, 48 vertices.
    /// </summary>
    private int totalSpritesCount() {
        int count = 0; 
        for(int i = 0; i < SpriteLayers.Count; i++) {
            count += SpriteLayers[i].AllSprites().Count;
        }
        return count;
    }
    /// <summary>
    /// Built from the map's indoor material on the first call only, using that call's tex; later
    /// calls return it unchanged.
    /// </summary>
    public static Material SpriteMaterial(Texture2D tex) {
        if (MainSharedMaterial == null) {
            MainSharedMaterial = new Material(Game.current.Map().IndoorMaterial);
            MainSharedMaterial.mainTexture = tex;
        }
        return MainSharedMaterial;
    }

    public void Awake() {
        mesh_filter = gameObject.GetComponent<MeshFilter>();
        mesh_renderer = gameObject.GetComponent<MeshRenderer>();
        SpriteLayers.Add(new SpriteLayer());
        if (mesh_filter == null) {
            mesh_filter = gameObject.AddComponent<MeshFilter>();
        }
        if (mesh_renderer == null) {
            mesh_renderer = gameObject.AddComponent<MeshRenderer>();
        }
        // Colors are reset first, and the mesh must exist before ApplySprites writes into it.
        SetAllWhite();
        BuildMesh();
        ApplySprites();
    }
    public void ApplySprites() {
        // Running quad index across all layers, in the same order in which BuildMesh counted
        // slots.
        int alpha = 0;
        for(int j = 0; j < SpriteLayers.Count; j++) {
            for(int i = 0; i < SpriteLayers[j].AllSprites().Count; i++) {

                SetUVCoords(SpriteLayers[j].AllSprites()[i].sprite, alpha, SpriteLayers[j].AllSprites()[i].color, SpriteLayers[j].AllSprites()[i].offset + offset, SpriteLayers[j].AllSprites()[i].flipX, SpriteLayers[j].AllSprites()[i].rotation);
                alpha++;
            }
        }
        Commit();
    }
    private void SetAllWhite() {
        foreach(SpriteLayer layer in SpriteLayers) {
            foreach(SpriteDefinition Sprite in layer.AllSprites()) {
                Sprite.color = Color.white;
            }
        }
    }
    private void BuildMesh()
    {
        master_mesh = new Mesh();
        master_mesh.subMeshCount = SpriteLayers.Count;
        GenerateMeshData meshdata = new GenerateMeshData(totalSpritesCount(), offset, width, height);
        master_mesh.SetVertices(meshdata.vert_list);
        master_mesh.SetUVs(0, meshdata.uv_list);
        master_mesh.SetColors(meshdata.colors_list);
        int startingtri = 0; int spriteIndex = 0;
        foreach(SpriteLayer item in SpriteLayers) {
            GenerateMeshData meshdatalayer = new GenerateMeshData(item.AllSprites().Count, offset, width, height);
            // spriteIndex is the count of slots in earlier layers, for example 12 for the layer
            // after one default layer, passed so this layer's triangles are offset past those
            // quads.
            master_mesh.SetTriangles(meshdatalayer.GetTrianglesWithExtraOffset(item.AllSprites().Count, spriteIndex), startingtri);
            spriteIndex += item.AllSprites().Count;
            startingtri++;
        }
        if(mesh_renderer == null) {
            Debug.Log("Mesh renderer is null wtf");
        }
        if (SpriteMaterial(texture) == null) {
            Debug.Log("Sprite Material is null, wtf");
        }
        mesh_renderer.sharedMaterial = SpriteMaterial(texture);
        master_mesh.RecalculateNormals();
        mesh_filter.mesh = master_mesh;
    }

    /// <summary>
    /// Corners go bottom-left, top-left, top-right, bottom-right, matching the UV order. Example:
    /// index 2, offset (0.5, 0), width and height 1 gives vertices 8 to 11 at (0.5,0), (0.5,1),
    /// (1.5,1), (1.5,0).
    /// </summary>
    private void SetQuadCoords(int index, Vector2 voffset, float rotation = 0f) {
        // Mesh.vertices returns a copy, so the array is fetched once and edited in place; the mesh
        // sees the edits only when Commit assigns it back.
        if (vertices == null) {
            vertices = master_mesh.vertices;
        }

        var vertexIndex = index * 4;

        if (rotation == 0) {
            vertices[vertexIndex] = new Vector3(voffset.x, voffset.y, 0f);
            vertices[vertexIndex + 1] = new Vector3(voffset.x, height + voffset.y, 0f);
            vertices[vertexIndex + 2] = new Vector3(width + voffset.x, height + voffset.y, 0f);
            vertices[vertexIndex + 3] = new Vector3(width + voffset.x, voffset.y, 0f);
        }
        else {
            // Rotation uses a fixed pivot of (0.5, 0.5, 0.5), whatever the width, height or
            // offset.
            vertices[vertexIndex] = Util.RotatePointAroundPivot(new Vector3(voffset.x, voffset.y, 0f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0f, 0f, rotation));
            vertices[vertexIndex + 1] = Util.RotatePointAroundPivot(new Vector3(voffset.x, height + voffset.y, 0f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0f, 0f, rotation));
            vertices[vertexIndex + 2] = Util.RotatePointAroundPivot(new Vector3(width + voffset.x, height + voffset.y, 0f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0f, 0f, rotation));
            vertices[vertexIndex + 3] = Util.RotatePointAroundPivot(new Vector3(width + voffset.x, voffset.y, 0f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0f, 0f, rotation));
        }
    }

    /// <summary>
    /// A null sprite keeps its quad position but is tinted fully transparent, and its old UVs are
    /// left as they were.
    /// </summary>
    private void SetUVCoords(Sprite sprite, int index, Color color, Vector2 sprite_offset, bool flipX = false, int rotate = 0)
    {
        var vertexIndex = index * 4;
        int flip_index = 0;

        if (meshuvs == null) {
            meshuvs = master_mesh.uv;
            colors = master_mesh.colors;
        }

        SetQuadCoords(index, sprite_offset, rotate);

        if (sprite != null)
        {
            if(!flipX) {
                // UVs are the sprite rect divided by the texture size: a 16 by 16 rect at (32, 64)
                // on a 256 by 256 texture spans 0.125 to 0.1875 across and 0.25 to 0.3125 up.
                uvs[0] = new Vector2(sprite.rect.min.x / sprite.texture.width, sprite.rect.min.y / sprite.texture.height);
                uvs[1] = new Vector2(sprite.rect.min.x / sprite.texture.width, (sprite.rect.min.y + sprite.rect.size.y) / sprite.texture.height);
                uvs[2] = new Vector2((sprite.rect.max.x) / sprite.texture.width, (sprite.rect.max.y) / sprite.texture.height);
                uvs[3] = new Vector2((sprite.rect.min.x + sprite.rect.size.x) / sprite.texture.width, sprite.rect.min.y / sprite.texture.height);
            }
            else {
                // Flipped: the left and right columns swap, so the bottom-left corner samples the
                // rect's right edge.
                uvs[0] = new Vector2((sprite.rect.min.x + sprite.rect.size.x) / sprite.texture.width, sprite.rect.min.y / sprite.texture.height);
                uvs[1] = new Vector2((sprite.rect.max.x) / sprite.texture.width, (sprite.rect.max.y) / sprite.texture.height);
                uvs[2] = new Vector2(sprite.rect.min.x / sprite.texture.width, (sprite.rect.min.y + sprite.rect.size.y) / sprite.texture.height);
                uvs[3] = new Vector2(sprite.rect.min.x / sprite.texture.width, sprite.rect.min.y / sprite.texture.height);
            }

            //  0 = bottom left
            //  1 = top left
            //  2 = top right
            //  3 = bottom right

            meshuvs[vertexIndex + 0] = uvs[(0 + flip_index) % 4];
            meshuvs[vertexIndex + 1] = uvs[(1 + flip_index) % 4];
            meshuvs[vertexIndex + 2] = uvs[(2 + flip_index) % 4];
            meshuvs[vertexIndex + 3] = uvs[(3 + flip_index) % 4];
            colors[vertexIndex + 0] = color;
            colors[vertexIndex + 1] = color;
            colors[vertexIndex + 2] = color;
            colors[vertexIndex + 3] = color;
        }
        else
        {
            colors[vertexIndex + 0] = Color.clear;
            colors[vertexIndex + 1] = Color.clear;
            colors[vertexIndex + 2] = Color.clear;
            colors[vertexIndex + 3] = Color.clear;
        }
    }
    /// <summary>
    /// Must run after all SetUVCoords calls; nothing reaches the rendered mesh until these arrays
    /// are assigned.
    /// </summary>
    private void Commit()
    {
        master_mesh.colors = colors;
        master_mesh.uv = meshuvs;
        master_mesh.vertices = vertices;
    }
}
