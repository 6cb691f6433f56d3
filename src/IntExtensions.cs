using System.Collections.Generic;
using System.Linq;

internal static class IntExtensions
{
    /// <summary>The numbers from <paramref name="from"/> up to, not including, <paramref name="to"/>.</summary>
    public static IEnumerable<int> UpTo(this int from, int to) => Enumerable.Range(from, to - from);

    /// <summary>The upper-case hex digit of a value from 0 to 15.</summary>
    public static char ToHexChar(this int value) => "0123456789ABCDEF"[value];
}
