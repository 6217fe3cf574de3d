// Stands in for the QuadTrees library's QuadTree<T>: a region quadtree of items with rectangular extents.
// A node holds up to maxItems items before it splits in four; an item lives in the smallest node that
// holds all of it (items outside the tree's area stay at the root). Queries fill the given list with
// every item whose rectangle touches the asked area.
using System.Collections.Generic;

namespace QuadTrees
{
    public class QuadTree<T>
    {
        private const int MaxDepth = 12;

        private class Node
        {
            public Quad bounds;
            public int depth;
            public List<KeyValuePair<T, Quad>> items = new List<KeyValuePair<T, Quad>>();
            public Node[] children;

            public Node(Quad bounds, int depth)
            {
                this.bounds = bounds;
                this.depth = depth;
            }
        }

        private readonly int maxItems;
        private readonly Quad area;
        private Node root;
        private readonly Dictionary<T, Quad> extents = new Dictionary<T, Quad>();

        public QuadTree(int maxItems, float minX, float minY, float maxX, float maxY)
        {
            this.maxItems = maxItems < 1 ? 1 : maxItems;
            area = new Quad(minX, minY, maxX, maxY);
            root = new Node(area, 0);
        }

        /// <summary>
        /// Adds item over the rectangle from (x, y) to (x + width, y + height).
        /// </summary>
        public void Insert(T item, float x, float y, float width, float height)
        {
            Insert(item, new Quad(x, y, x + width, y + height));
        }

        /// <summary>
        /// Adds item over quad; an item already in the tree is moved there.
        /// </summary>
        public void Insert(T item, Quad quad)
        {
            if (extents.ContainsKey(item))
            {
                Remove(item);
            }
            extents[item] = quad;
            Insert(root, new KeyValuePair<T, Quad>(item, quad));
        }

        private bool Remove(T item)
        {
            Quad quad;
            if (!extents.TryGetValue(item, out quad))
            {
                return false;
            }
            extents.Remove(item);
            Node node = root;
            while (true)
            {
                int i = node.items.FindIndex(p => EqualityComparer<T>.Default.Equals(p.Key, item));
                if (i >= 0)
                {
                    node.items.RemoveAt(i);
                    return true;
                }
                Node next = node.children == null ? null : ChildFor(node, quad);
                if (next == null)
                {
                    return false;
                }
                node = next;
            }
        }

        public void Clear()
        {
            root = new Node(area, 0);
            extents.Clear();
        }

        /// <summary>
        /// Fills results (made when null, emptied otherwise) with the items touching the rectangle
        /// from (x, y) to (x + width, y + height).
        /// </summary>
        public void SearchArea(float x, float y, float width, float height, ref List<T> results)
        {
            SearchArea(new Quad(x, y, x + width, y + height), ref results);
        }

        /// <summary>
        /// Fills results (made when null, emptied otherwise) with the items touching quad.
        /// </summary>
        public void SearchArea(Quad quad, ref List<T> results)
        {
            if (results == null)
            {
                results = new List<T>();
            }
            else
            {
                results.Clear();
            }
            Search(root, quad, results, default(T), false);
        }

        /// <summary>
        /// Fills results (made when null, emptied otherwise) with the other items touching item's
        /// rectangle; empty when item is not in the tree.
        /// </summary>
        public void FindCollisions(T item, ref List<T> results)
        {
            if (results == null)
            {
                results = new List<T>();
            }
            else
            {
                results.Clear();
            }
            Quad quad;
            if (item != null && extents.TryGetValue(item, out quad))
            {
                Search(root, quad, results, item, true);
            }
        }

        private void Search(Node node, Quad quad, List<T> results, T except, bool skip)
        {
            for (int i = 0; i < node.items.Count; i++)
            {
                var pair = node.items[i];
                if (pair.Value.Intersects(quad) && !(skip && EqualityComparer<T>.Default.Equals(pair.Key, except)))
                {
                    results.Add(pair.Key);
                }
            }
            if (node.children != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (node.children[i].bounds.Intersects(quad))
                    {
                        Search(node.children[i], quad, results, except, skip);
                    }
                }
            }
        }

        private void Insert(Node node, KeyValuePair<T, Quad> pair)
        {
            while (true)
            {
                if (node.children != null)
                {
                    Node child = ChildFor(node, pair.Value);
                    if (child != null)
                    {
                        node = child;
                        continue;
                    }
                }
                node.items.Add(pair);
                if (node.children == null && node.items.Count > maxItems && node.depth < MaxDepth)
                {
                    Split(node);
                }
                return;
            }
        }

        private void Split(Node node)
        {
            Quad b = node.bounds;
            float midX = (b.MinX + b.MaxX) / 2f, midY = (b.MinY + b.MaxY) / 2f;
            node.children = new Node[]
            {
                new Node(new Quad(b.MinX, b.MinY, midX, midY), node.depth + 1),
                new Node(new Quad(midX, b.MinY, b.MaxX, midY), node.depth + 1),
                new Node(new Quad(b.MinX, midY, midX, b.MaxY), node.depth + 1),
                new Node(new Quad(midX, midY, b.MaxX, b.MaxY), node.depth + 1),
            };
            var old = node.items;
            node.items = new List<KeyValuePair<T, Quad>>();
            foreach (var pair in old)
            {
                Node child = ChildFor(node, pair.Value);
                if (child != null)
                {
                    Insert(child, pair);
                }
                else
                {
                    node.items.Add(pair);
                }
            }
        }

        private static Node ChildFor(Node node, Quad quad)
        {
            for (int i = 0; i < 4; i++)
            {
                if (node.children[i].bounds.Contains(quad))
                {
                    return node.children[i];
                }
            }
            return null;
        }
    }
}
