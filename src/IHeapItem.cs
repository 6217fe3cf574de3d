using System;

/// <summary>
/// An item kept in a Heap: it knows its slot there, and CompareTo ranks it (a greater item is
/// nearer the top).
/// </summary>
public interface IHeapItem<T> : IComparable<T>
{
    int HeapIndex { get; set; }
}
