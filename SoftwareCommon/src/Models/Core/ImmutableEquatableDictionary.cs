/*
 * Wraps an immutable dictionary so that two instances compare equal when they hold the same keys
 * mapped to equal values, whatever the order of insertion. Lookups and enumeration go straight to
 * the inner dictionary. Equals, GetHashCode and both operators rest on the same key and value
 * comparison, so they agree with one another. The implicit conversions let an ordinary or
 * immutable dictionary be used wherever this type is expected.
 */
using System.Collections;
using System.Collections.Immutable;

namespace SoftwareCommon.Models.Core;

/// <summary>
///     Provides an immutable dictionary with value-based equality.
/// </summary>
public sealed class ImmutableEquatableDictionary<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>,
    IEquatable<ImmutableEquatableDictionary<TKey, TValue>>
    where TKey : notnull
{
    private readonly IImmutableDictionary<TKey, TValue> _innerDict;

    /// <summary>
    /// A null sequence gives an empty dictionary, and duplicate keys make ToImmutableDictionary
    /// throw.
    /// </summary>
    public ImmutableEquatableDictionary(IEnumerable<KeyValuePair<TKey, TValue>>? items) =>
        _innerDict = items?.ToImmutableDictionary() ?? ImmutableDictionary<TKey, TValue>.Empty;

    /// <summary>
    /// The given dictionary is stored as is, so its own key comparer decides the lookups made by
    /// Equals.
    /// </summary>
    public ImmutableEquatableDictionary(IImmutableDictionary<TKey, TValue> dictionary) =>
        _innerDict = dictionary ?? ImmutableDictionary<TKey, TValue>.Empty;

    public int Count => _innerDict.Count;

    public IEnumerable<TKey> Keys => _innerDict.Keys;

    public IEnumerable<TValue> Values => _innerDict.Values;

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _innerDict.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool ContainsKey(TKey key) => _innerDict.ContainsKey(key);

    public bool TryGetValue(TKey key, out TValue value) => _innerDict.TryGetValue(key, out value);

    public TValue this[TKey key] => _innerDict[key];

    public bool Equals(ImmutableEquatableDictionary<TKey, TValue>? other)
    {
        // Once the counts match, finding each of this instance's keys in other means that other
        // holds no extra key.
        if (other == null || Count != other.Count)
        {
            return false;
        }

        foreach (KeyValuePair<TKey, TValue> pair in _innerDict)
        {
            if (!other._innerDict.TryGetValue(pair.Key, out TValue? value))
            {
                return false;
            }

            // Values use their default equality, so nested collections compare by reference unless
            // their type overrides Equals.
            if (!EqualityComparer<TValue>.Default.Equals(pair.Value, value))
            {
                return false;
            }
        }

        return true;
    }

    public override bool Equals(object? obj) => Equals(obj as ImmutableEquatableDictionary<TKey, TValue>);

    public override int GetHashCode()
    {
        int hashCode = 0;
        // An empty dictionary hashes to 0. A null value adds only its key's hash, and {a:1, b:2}
        // hashes the same as {b:2, a:1}.
        foreach (KeyValuePair<TKey, TValue> pair in _innerDict)
        {
            // XOR is used to ensure order-insensitive hash combination.
            hashCode ^= HashCode.Combine(pair.Key.GetHashCode(), pair.Value?.GetHashCode() ?? 0);
        }

        return hashCode;
    }

    public static implicit operator ImmutableEquatableDictionary<TKey, TValue>(
        ImmutableDictionary<TKey, TValue> dictionary) => new(dictionary);

    public static implicit operator ImmutableEquatableDictionary<TKey, TValue>(
        Dictionary<TKey, TValue> dictionary) => new(dictionary);

    /// <summary>
    /// The static object.Equals returns true when both sides are null and false when only one side
    /// is null; otherwise it calls the override.
    /// </summary>
    public static bool operator ==(
        ImmutableEquatableDictionary<TKey, TValue>? left,
        ImmutableEquatableDictionary<TKey, TValue>? right)
        => Equals(left, right);

    public static bool operator !=(
        ImmutableEquatableDictionary<TKey, TValue>? left,
        ImmutableEquatableDictionary<TKey, TValue>? right)
        => !Equals(left, right);
}
