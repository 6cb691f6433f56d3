/*
 * Small helpers: case-insensitive ordinal string equality, where two nulls count as equal, and
 * removing several items from a collection.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    public static bool EqualsIgnoringCase(this string? value, string? other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
}

public static class CollectionExtensions
{
    public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        // Copying the items first lets them be a view over the collection itself.
        foreach (var item in items.ToArray())
        {
            collection.Remove(item);
        }
    }
}
