/*
 * Parses the server's command line into known options and rejects anything else.
 */
namespace Oblatix.ManicTime.Server.Setup;

/// <summary>
/// The server's command line: --dataDir, --urls, --consoleOutput json, --adminUsername, --adminPassword.
/// </summary>
public class ServerStartupArguments
{
    public string? DataDir { get; private init; }
    public string Urls { get; private init; } = "http://localhost:8080";
    public string? ConsoleOutput { get; private init; }
    public string? AdminUsername { get; private init; }
    public string? AdminPassword { get; private init; }

    /// <summary>
    /// Every argument must be a "--name value" pair. A lone word, or a name with no value after it,
    /// throws.
    /// </summary>
    public static ServerStartupArguments Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--") || i + 1 >= args.Length)
            {
                throw new ArgumentException("Unknown argument: " + args[i]);
            }

            // Names ignore case, and a repeated name keeps its last value.
            values[args[i][2..]] = args[++i];
        }

        // Each known name is removed as it is read, so whatever remains is unknown.
        var arguments = new ServerStartupArguments
        {
            DataDir = values.Remove("dataDir", out var dataDir) ? dataDir : null,
            Urls = values.Remove("urls", out var urls) ? urls : "http://localhost:8080",
            ConsoleOutput = values.Remove("consoleOutput", out var consoleOutput) ? consoleOutput : null,
            AdminUsername = values.Remove("adminUsername", out var adminUsername) ? adminUsername : null,
            AdminPassword = values.Remove("adminPassword", out var adminPassword) ? adminPassword : null,
        };
        // For example, ["--dataDir", "d", "--extra", "x"] throws "Unknown argument: --extra".
        return values.Count == 0 ? arguments : throw new ArgumentException("Unknown argument: --" + values.Keys.First());
    }
}
