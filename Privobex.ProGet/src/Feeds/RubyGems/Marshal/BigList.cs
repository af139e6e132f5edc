/*
 * Stores an append-only list in 8192-element chunks held in a List<T[]>, so no single huge array
 * is allocated and growth never copies existing items. An index is split in two: the bits above
 * the low 13 pick the chunk, and the low 13 bits pick the slot within it. Only the last chunk can
 * be partly used, and arrayLength counts its used slots. Items can be added, read and overwritten
 * by index, cleared and enumerated. Search, removal, insertion and copying throw
 * NotSupportedException.
 */
using System.Collections;

namespace Privobex.ProGet.Feeds.RubyGems.Marshal;

internal sealed class BigList<T> : IReadOnlyList<T>, IList<T>, IList
    where T : class
{
    // LargeArrayBuilder used MaxArrayLength (0x7FFFFFC7) / 2 for a ListThreshold, but this partitioning is way way easier
    // NOTE: Always use powers of 2 for ArraySize since other bitshifts rely on this!
    private const int ArraySize = 0x2000;
    /// <summary>
    /// Keeps the slot within a chunk. For example, index 8195 gives slot 3.
    /// </summary>
    private const int ArrayIndexMask = 0x1FFF;
    /// <summary>
    /// As -0x2000 this clears the low 13 bits, and the shift by 13 then gives the chunk number. For
    /// example, 8195 gives chunk 1.
    /// </summary>
    private const int ListIndexMask = -0x2000;

    /// <summary>
    /// The list starts with one empty chunk, so the last chunk always exists for Count and Add.
    /// </summary>
    private readonly List<T[]> lists = new() { new T[ArraySize] };
    /// <summary>
    /// Holds the used slots of the last chunk only, from 0 to ArraySize inclusive.
    /// </summary>
    private int arrayLength;

    private T GetValueAt(int index)
    {
        var array = this.lists[(index & ListIndexMask) >> 13];
        return array![index & ArrayIndexMask];
    }
    private void SetValueAt(int index, T value)
    {
        var array = this.lists[(index & ListIndexMask) >> 13];
        array[index & ArrayIndexMask] = value;
    }

    public int Add(T item)
    {
        // A new chunk is allocated only when an item arrives for a full last chunk. For example,
        // with 8192 items the next Add appends chunk 1 and stores at index 8192, which is chunk 1,
        // slot 0.
        if (arrayLength >= ArraySize)
        {
            lists.Add(new T[ArraySize]);
            arrayLength = 0;
        }

        // Count is read before arrayLength grows, so it equals the new item's index.
        int index = Count;
        SetValueAt(index, item);
        ++arrayLength;
        return index;
    }

    public IEnumerator<T> GetEnumerator()
    {
        // Every earlier chunk is full and is yielded whole. From the last chunk only arrayLength
        // items are yielded, which skips its unused null slots.
        var lastList = this.lists[^1];
        foreach (var list in this.lists)
        {
            if (list == lastList)
                continue;

            foreach (var item in list)
                yield return item;
        }

        for (int i = 0; i < this.arrayLength; i++)
        {
            yield return lastList[i];
        }
    }


    #region boilerplate

    public T this[int index]
    {
        get
        {
            // This check is needed because slots past Count in the last chunk still exist and
            // would otherwise be readable or writable.
            if (index < 0 || index >= this.Count)
                ThrowHelpers.ThrowIndexOutOfRangeException();

            return this.GetValueAt(index);
        }
        set
        {
            if (index < 0 || index >= this.Count)
                ThrowHelpers.ThrowIndexOutOfRangeException();

            this.SetValueAt(index, value);
        }
    }
    object? IList.this[int index]
    {
        get => this[index];
        set => this[index] = (T)value!;
    }

    /// <summary>
    /// For example, 3 chunks with 5 used in the last give 2 × 8192 + 5 = 16389.
    /// </summary>
    public int Count => ((this.lists.Count - 1) * ArraySize) + this.arrayLength;

    bool ICollection<T>.IsReadOnly => false;
    bool IList.IsReadOnly => false;
    bool IList.IsFixedSize => false;
    object ICollection.SyncRoot => null!;
    bool ICollection.IsSynchronized => false;


    void ICollection<T>.Add(T item) => this.Add(item);
    public void Clear()
    {
        // A fresh empty chunk is added back to keep the invariant that at least one chunk exists.
        this.lists.Clear();
        this.lists.Add(new T[ArraySize]);
        this.arrayLength = 0;
    }

    public bool Contains(T item) => throw new NotSupportedException();
    public void CopyTo(T[] array, int arrayIndex) => throw new NotSupportedException();
    bool ICollection<T>.Remove(T item) => throw new NotSupportedException();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    int IList.Add(object? value)
    {
        this.Add((T)value!);
        // Count - 1 is the index that Add just used.
        return this.Count - 1;
    }
    bool IList.Contains(object? value) => throw new NotSupportedException();
    public int IndexOf(T item) => throw new NotSupportedException();
    int IList.IndexOf(object? value) => throw new NotSupportedException();
    void IList<T>.Insert(int index, T item) => throw new NotSupportedException();
    void IList.Insert(int index, object? value) => throw new NotSupportedException();
    void IList<T>.RemoveAt(int index) => throw new NotSupportedException();
    void IList.Remove(object? value) => throw new NotSupportedException();
    void IList.RemoveAt(int index) => throw new NotSupportedException();
    void ICollection.CopyTo(Array array, int index) => throw new NotSupportedException();

    #endregion
}
