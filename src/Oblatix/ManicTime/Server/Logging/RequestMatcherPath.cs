/*
 * Matches request paths exactly, or by prefix when the configured pattern ends in '*'.
 */
namespace Oblatix.ManicTime.Server.Logging;

public record RequestMatcherPath(string Path, string? StartsWithPath)
{
    public static RequestMatcherPath Parse(string path)
    {
        return path.Length > 0 && path[path.Length - 1] == '*'
            ? new RequestMatcherPath(path[..^1].TrimEnd('/'), path[..^1])
            : new RequestMatcherPath(path.TrimEnd('/'), null);
    }

    public bool Matches(string path) => Path == path || StartsWithPath != null && path.StartsWith(StartsWithPath);
}
