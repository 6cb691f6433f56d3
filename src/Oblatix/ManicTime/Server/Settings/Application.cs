/*
 * Process-wide application values with fixed defaults.
 */
namespace Oblatix.ManicTime.Server.Settings;

public class Application
{
    public static Application Current { get; } = new();

    /// <summary>
    /// Per-database timeout used by the UserService update helpers.
    /// </summary>
    public int SqlCommandExecuteMaximumSeconds { get; init; } = 30;
}
