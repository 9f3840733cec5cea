namespace SoftwareCommon.Models.Core;

/// <summary>
///     Combination of an item and a flag whether it is null.
///     Allows providing null details within a dictionary.
///     Not needed for structs as they are defaulted instead by dictionaries internally.
/// </summary>
public readonly struct NullableKey<T>
{
    /// <summary>
    /// Lets IsNull be set separately from the item; the public constructor derives it from the
    /// item.
    /// </summary>
    private NullableKey(T item, bool isNull)
    {
        IsNull = isNull;
        Item = item;
    }

    /// <summary>
    ///     Creates a NullableKey based on the item provided.
    ///     IsNull is determined by comparing to null.
    /// </summary>
    public NullableKey(T item)
        : this(item, item == null)
    {
    }

    public T Item { get; }
    public bool IsNull { get; }

    public override string? ToString() => Item == null ? "NULL" : Item.ToString();

    /// <summary>
    /// A null object matches only a null key. A bare T is wrapped first, so a key equals its plain
    /// item.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return IsNull;
        }

        if (obj is not NullableKey<T> and not T)
        {
            return false;
        }

        NullableKey<T> nullableDetail = obj is NullableKey<T> key ? key : new NullableKey<T>((T)obj);

        if (IsNull)
        {
            return nullableDetail.IsNull;
        }

        if (nullableDetail.IsNull)
        {
            return false;
        }

        return Item.Equals(nullableDetail.Item);
    }

    /// <summary>
    /// Null keys hash to 0. Non-negative item hashes move up by one (0 becomes 1, 5 becomes 6) and
    /// negative ones stay as they are, so no item shares hash 0 with null.
    /// </summary>
    public override int GetHashCode()
    {
        if (IsNull)
        {
            return 0;
        }

        int hash = Item.GetHashCode();

        // Avoid hash collisions for default(T) items
        if (hash >= 0)
        {
            hash++;
        }

        return hash;
    }

    // Implicit conversion operators
    public static implicit operator T(NullableKey<T> nullableKey) => nullableKey.Item;

    /// <summary>
    /// Lets a plain T, including null, be passed wherever a key is expected.
    /// </summary>
    public static implicit operator NullableKey<T>(T item) => new(item);
}
