using System.Collections;

namespace ElviTia;

/// <summary>A sequence holding exactly one item, for helpers that measure a group of parts.</summary>
public sealed class SingleItemSequence<T>(T item) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator() { yield return item; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
