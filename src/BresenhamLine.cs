/*
 * Walks the grid cells on the straight line between two points, truncated to whole cells, and
 * reports whether none of them has a raw Walkable value above zero. The game field must be
 * assigned before IsPathClear is called, since the map is read through it.
 */
using UnityEngine;

public class BresenhamLine {
    public Game game;

    public BresenhamLine() {

    }
    public bool IsPathClear(Vector2 start, Vector2 end) {
        int x = (int)start.x;
        int y = (int)start.y;
        int dx = (int)end.x - x;     // Difference in x's
        int dy = (int)end.y - y;     // Difference in y's
        int dx1 = 0;
        int dy1 = 0;
        int px = 0;
        int py = 0;
        if (dx < 0) {
            dx1 = -1;
        } else if (dx > 0) {
            dx1 = 1;
        }
        if (dy < 0) {
            dy1 = -1;
        } else if (dy > 0) {
            dy1 = 1;
        }
        if (dx < 0) {
            px = -1;
        } else if (dx > 0) {
            px = 1;
        }
        int shortest = Mathf.Abs(dx);
        int longest = Mathf.Abs(dy);
        // When |dy| is at least |dx| the two names swap roles: shortest holds the major-axis
        // length and the single-axis step moves along y only.
        if (shortest <= longest) {
            shortest = Mathf.Abs(dy);
            longest = Mathf.Abs(dx);
            if (dy < 0) {
                py = -1;
            } else if (dy > 0) {
                py = 1;
            }
            px = 0;
        }
        // Starting at half the major length centres the line. From (0,0) to (4,2) the cells
        // checked are (0,0), (1,1), (2,1), (3,2) and (4,2), so both endpoints are tested.
        int numerator = shortest >> 1;
        for (int i = 0; i <= shortest; i++) {
            if (game.Map().GetCell(x, y).GetPropertyRaw(Cell.Property.Walkable) > 0f) {
                return false;
            }
            numerator += longest;
            if (numerator >= shortest) {
                numerator -= shortest;
                x += dx1;
                y += dy1;
            } else {
                x += px;
                y += py;
            }

        }
        return true;
    }
}
