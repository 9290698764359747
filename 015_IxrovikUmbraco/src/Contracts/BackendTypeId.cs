using System.Collections;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The id of one type in the backend, passed where a list of type ids is read: it reads as a
/// list holding just itself.
/// </summary>
internal readonly record struct BackendTypeId<T>(T Value) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator()
    {
        yield return Value;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
