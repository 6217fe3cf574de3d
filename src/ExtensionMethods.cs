using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The game's extension methods on collections, vectors, rects, the camera and its own components.
/// </summary>
public static class ExtensionMethods {
    /// <summary>
    /// Each element turned into a string by f, joined with the separator.
    /// </summary>
    public static string Join<T>(this IEnumerable<T> source, Func<T, string> f, string separator) {
        return string.Join(separator, source.Select(f));
    }

    /// <summary>
    /// The first count elements (all of them when the list is shorter), as a new list.
    /// </summary>
    public static List<T> Slice<T>(this List<T> list, int count) {
        return list.GetRange(0, Mathf.Clamp(count, 0, list.Count));
    }

    /// <summary>
    /// A random element, each picked with a chance proportional to its weight. Null when the
    /// sequence is empty.
    /// </summary>
    public static T RandomElementByWeight<T>(this IEnumerable<T> sequence, Func<T, float> weight) {
        List<T> elements = sequence.ToList();
        float total = elements.Sum(weight);
        float pick = UnityEngine.Random.value * total;
        float sum = 0f;
        foreach (T element in elements) {
            sum += weight(element);
            if (pick < sum) return element;
        }
        return elements.Count > 0 ? elements[elements.Count - 1] : default(T);
    }

    /// <summary>
    /// The average of value over the elements, each counted by its weight. 0 when the weights add
    /// up to 0.
    /// </summary>
    public static double WeightedAverage<T>(this IEnumerable<T> records, Func<T, double> value, Func<T, double> weight) {
        double weightedValues = 0, weights = 0;
        foreach (T record in records) {
            double w = weight(record);
            weightedValues += value(record) * w;
            weights += w;
        }
        return weights == 0 ? 0 : weightedValues / weights;
    }

    /// <summary>
    /// The guid of the component's Prefab, or GUID.None when it has none.
    /// </summary>
    public static int guid(this Component component) {
        Prefab prefab = component.GetComponent<Prefab>();
        return prefab == null ? GUID.None : prefab.guid;
    }

    /// <summary>
    /// The map cell under the mouse.
    /// </summary>
    public static Vector2 GamePosition(this Camera camera) {
        return Game.current.WorldToGameCoords(camera.ScreenToWorldPoint(Input.mousePosition));
    }

    public static bool IsValidMapPosition(this Vector2 v) {
        return v.x >= 0 && v.y >= 0 && v.x < Game.current.size_x && v.y < Game.current.size_y;
    }

    /// <summary>
    /// The point moved onto the map, its edges included.
    /// </summary>
    public static Vector2 ClampToMapSize(this Vector2 v) {
        return new Vector2(Mathf.Clamp(v.x, 0, Game.current.size_x), Mathf.Clamp(v.y, 0, Game.current.size_y));
    }

    public static Vector2 Divide(this Vector2 a, Vector2 b) {
        return new Vector2(a.x / b.x, a.y / b.y);
    }

    public static Vector3 Divide(this Vector3 a, Vector3 b) {
        return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
    }

    public static Vector2 Times(this Vector2 a, Vector2 b) {
        return Vector2.Scale(a, b);
    }

    public static Vector3 Times(this Vector3 a, Vector3 b) {
        return Vector3.Scale(a, b);
    }

    /// <summary>
    /// x and y swapped when transpose is true (a footprint turned by 90 degrees).
    /// </summary>
    public static Vector2 Transpose(this Vector2 v, bool transpose) {
        return transpose ? new Vector2(v.y, v.x) : v;
    }

    public static Vector3 Transpose(this Vector3 v, bool transpose) {
        return transpose ? new Vector3(v.y, v.x, v.z) : v;
    }

    public static Vector2 Rounded(this Vector3 v) {
        return new Vector2(Mathf.Round(v.x), Mathf.Round(v.y));
    }

    /// <summary>
    /// Whether the two cells are next to each other along x or y.
    /// </summary>
    public static bool IsOrthogonalTo(this Vector2 a, Vector2 b) {
        return Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y) == 1f;
    }

    /// <summary>
    /// The four cells next to this one along x and y (whether on the map or not).
    /// </summary>
    public static IEnumerable<Vector2> neighbor4(this Vector2 v) {
        yield return v + Vector2.up;
        yield return v + Vector2.right;
        yield return v + Vector2.down;
        yield return v + Vector2.left;
    }

    public static List<Vector2> RectToVector2(this Rect rect) {
        return Util.RectToVector2(rect);
    }

    public static Vector2 bottomLeft(this Rect rect) {
        return new Vector2(rect.xMin, rect.yMin);
    }

    public static Vector2 topLeft(this Rect rect) {
        return new Vector2(rect.xMin, rect.yMax);
    }

    public static Vector2 topRight(this Rect rect) {
        return new Vector2(rect.xMax, rect.yMax);
    }

    public static Vector2 bottomRight(this Rect rect) {
        return new Vector2(rect.xMax, rect.yMin);
    }

    /// <summary>
    /// Puts the member down on the cell it lies on: the cell holds it (when it has room) and a
    /// shelf or dumpster there takes it in. isParked says whether it found room.
    /// </summary>
    public static void Drop(this IStorageMember member) {
        if (member.isParked) return;
        Cell cell = Cell.At(Game.current.WorldToGameCoords(member.gameObject.transform.position));
        if (cell == null || cell.availableCapacity <= 0) return;
        if (member is SupplyPile) cell.supplyPiles.Add(member as SupplyPile);
        else if (member is TrashBag) cell.trashBags.Add(member as TrashBag);
        member.isParked = true;
        IStorage storage = StorageAt(cell);
        if (storage != null) {
            storage.ShowCorrectSprite();
            ShowStored(member, false);
        }
    }

    /// <summary>
    /// Picks the member up from the cell it was dropped on, and out of the shelf or dumpster there.
    /// </summary>
    public static void Grab(this IStorageMember member) {
        if (!member.isParked) return;
        member.isParked = false;
        Cell cell = Cell.At(Game.current.WorldToGameCoords(member.gameObject.transform.position));
        if (cell == null) return;
        if (member is SupplyPile) cell.supplyPiles.Remove(member as SupplyPile);
        else if (member is TrashBag) cell.trashBags.Remove(member as TrashBag);
        IStorage storage = StorageAt(cell);
        if (storage != null) {
            storage.ShowCorrectSprite();
            ShowStored(member, true);
        }
    }

    static IStorage StorageAt(Cell cell) {
        if (cell.supplyShelf != null) return cell.supplyShelf;
        if (cell.dumpster != null) return cell.dumpster;
        return null;
    }

    // Members inside a storage are hidden and not clickable; the storage stands for them.
    static void ShowStored(IStorageMember member, bool show) {
        foreach (SpriteRenderer renderer in member.gameObject.GetComponentsInChildren<SpriteRenderer>()) renderer.enabled = show;
        BoxCollider2D collider = member.gameObject.GetComponent<BoxCollider2D>();
        if (collider != null) collider.enabled = show;
    }
}
