namespace Pribero.Collections
{
    /// <summary>
    /// Indexed read-write access to items that can also be enumerated.
    /// </summary>
    public interface IIndexerProperty<T> : IReadOnlyIndexerProperty<T>
    {
        new T this[int index] { get; set; }
    }
}
