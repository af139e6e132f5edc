// Stand-in for the maker's web framework: the child-control collections of page controls.
using System.Collections;
using System.Collections.ObjectModel;

namespace Privobex.Web.Controls;

/// <summary>
/// The children of a control: adding one makes the owner its parent. Null items are refused
/// unless <c>allowNull</c> is set.
/// </summary>
public class SimpleControlCollection : Collection<ISimpleControl>
{
    private readonly SimplePageControl? owner;
    private readonly bool allowNull;

    public SimpleControlCollection(SimplePageControl owner, bool allowNull = false)
    {
        this.owner = owner;
        this.allowNull = allowNull;
    }
    private SimpleControlCollection(IList<ISimpleControl> items) : base(items)
    {
    }

    /// <summary>
    /// The collection of a control that takes no children: adding fails.
    /// </summary>
    public static SimpleControlCollection NoControls { get; } = new(new ReadOnlyCollection<ISimpleControl>([]));

    protected override void InsertItem(int index, ISimpleControl item) => base.InsertItem(index, this.Adopt(item));
    protected override void SetItem(int index, ISimpleControl item) => base.SetItem(index, this.Adopt(item));

    protected virtual ISimpleControl Adopt(ISimpleControl item)
    {
        if (item is null && !this.allowNull)
            throw new ArgumentNullException(nameof(item));
        if (item is SimplePageControl c)
            c.Parent = this.owner;
        return item!;
    }
}

/// <summary>
/// Children that must all be <typeparamref name="T"/>.
/// </summary>
public class SimpleControlCollection<T>(SimplePageControl owner, bool allowNull = false) : SimpleControlCollection(owner, allowNull) where T : ISimpleControl
{
    protected override ISimpleControl Adopt(ISimpleControl item)
    {
        if (item is not null && item is not T)
            throw new ArgumentException($"Only {typeof(T).Name} controls can be added here.", nameof(item));
        return base.Adopt(item!);
    }
}

/// <summary>
/// A typed view of a collection of controls.
/// </summary>
public sealed class TypedAccessor<T>(IList<ISimpleControl> inner) : IList<T> where T : ISimpleControl
{
    public T this[int index] { get => (T)inner[index]; set => inner[index] = value; }
    public int Count => inner.Count;
    public bool IsReadOnly => inner.IsReadOnly;
    public void Add(T item) => inner.Add(item);
    public void Clear() => inner.Clear();
    public bool Contains(T item) => inner.Contains(item);
    public void CopyTo(T[] array, int arrayIndex)
    {
        foreach (var item in this)
            array[arrayIndex++] = item;
    }
    public IEnumerator<T> GetEnumerator() => inner.Cast<T>().GetEnumerator();
    public int IndexOf(T item) => inner.IndexOf(item);
    public void Insert(int index, T item) => inner.Insert(index, item);
    public bool Remove(T item) => inner.Remove(item);
    public void RemoveAt(int index) => inner.RemoveAt(index);
    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
}

public static class SimpleControlCollectionExtensions
{
    /// <summary>
    /// The collection as a collection of controls.
    /// </summary>
    public static IList<ISimpleControl> WrapCollection(this SimpleControlCollection collection) => collection;
    /// <summary>
    /// A view of a collection of controls as a collection of <typeparamref name="T"/>.
    /// </summary>
    public static IList<T> UnwrapCollection<T>(this IList<ISimpleControl> list) where T : ISimpleControl => new TypedAccessor<T>(list);
}
