/*
 * Wraps an immutable list so that equality and the hash code depend on the element values in their
 * order. This lets the list act like a plain value, for example as a member of a record. Elements
 * are compared with their default equality.
 */
using System.Collections;
using System.Collections.Immutable;

namespace SoftwareCommon.Models.Core;

public sealed class ImmutableEquatableList<T> : IReadOnlyList<T>, IEquatable<ImmutableEquatableList<T>>
{
    private readonly IImmutableList<T> _innerList;

    public ImmutableEquatableList(IEnumerable<T> items) => _innerList = items.ToImmutableList();

    /// <summary>
    /// The list is stored without copying, so AsImmutableList returns this same instance.
    /// </summary>
    public ImmutableEquatableList(IImmutableList<T> items) => _innerList = items;

    public int Count => _innerList.Count;

    public IImmutableList<T> AsImmutableList() => _innerList;

    public IEnumerator<T> GetEnumerator() => _innerList.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _innerList.GetEnumerator();

    public T this[int index] => _innerList[index];

    public bool Equals(ImmutableEquatableList<T>? other)
    {
        if (other is null)
        {
            return false;
        }

        // Order matters here: [1, 2] and [2, 1] are not equal.
        return _innerList.SequenceEqual(other._innerList);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as ImmutableEquatableList<T>);
    }

    public override int GetHashCode()
    {
        HashCode hash = new HashCode();
        // Elements are added in order, so lists that SequenceEqual treats as equal also get equal
        // hashes.
        foreach (T item in _innerList)
        {
            hash.Add(item);
        }

        return hash.ToHashCode();
    }

    public static implicit operator ImmutableEquatableList<T>(ImmutableArray<T> items) => new(items);
    public static implicit operator ImmutableEquatableList<T>(ImmutableList<T> items) => new(items);

    public static bool operator ==(ImmutableEquatableList<T>? left, ImmutableEquatableList<T>? right) =>
        Equals(left, right);

    public static bool operator !=(ImmutableEquatableList<T>? left, ImmutableEquatableList<T>? right) =>
        !Equals(left, right);
}
