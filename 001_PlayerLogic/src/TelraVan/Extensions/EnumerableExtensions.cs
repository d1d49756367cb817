namespace TelraVan.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// Cuts the sequence into consecutive parts of the given size; the last part holds what is
    /// left.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> source, int partSize)
    {
        return source.Chunk(partSize);
    }
}
