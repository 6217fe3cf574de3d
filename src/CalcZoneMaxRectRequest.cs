using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Finds the largest axis-aligned rectangle that lies wholly inside a zone's tiles and stores it in
/// the zone's cachedMaxRect (game coordinates: x, y of the lower-left tile, width and height in
/// tiles). Zone size requirements and the zone label use it.
/// </summary>
public class CalcZoneMaxRectRequest : RebuildRequest
{
    private Zone zone;

    public CalcZoneMaxRectRequest(Zone zone)
    {
        this.zone = zone;
    }

    public override void Thread()
    {
        List<Vector2> coordinates = new List<Vector2>(zone.coordinates);
        if (coordinates.Count == 0)
        {
            return;
        }
        Rect bounds = Util.GetBoundRect(coordinates);
        int minX = Mathf.RoundToInt(bounds.xMin), minY = Mathf.RoundToInt(bounds.yMin);
        int w = Mathf.RoundToInt(bounds.width), h = Mathf.RoundToInt(bounds.height);
        bool[,] inZone = new bool[w, h];
        foreach (Vector2 v in coordinates)
        {
            inZone[(int)v.x - minX, (int)v.y - minY] = true;
        }

        // Row by row, heights[x] counts the zone tiles stacked down from this row; the largest
        // rectangle under that histogram is found with a stack of rising heights.
        int[] heights = new int[w];
        int bestArea = 0;
        Rect best = Rect.zero;
        Stack<int> stack = new Stack<int>();
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                heights[x] = inZone[x, y] ? heights[x] + 1 : 0;
            }
            stack.Clear();
            for (int x = 0; x <= w; x++)
            {
                int height = x < w ? heights[x] : 0;
                while (stack.Count > 0 && heights[stack.Peek()] >= height)
                {
                    int top = stack.Pop();
                    int left = stack.Count > 0 ? stack.Peek() + 1 : 0;
                    int area = heights[top] * (x - left);
                    if (area > bestArea)
                    {
                        bestArea = area;
                        best = new Rect(minX + left, minY + y - heights[top] + 1, x - left, heights[top]);
                    }
                }
                stack.Push(x);
            }
        }
        zone.cachedMaxRect = best;
    }
}
