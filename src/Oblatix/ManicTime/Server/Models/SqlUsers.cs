/*
 * Table names used by the server's data code.
 */
namespace Oblatix.ManicTime.Server.Models;

public static class SqlUsers
{
    public const string TableOperatingName = "Users";
}

public static class WorkDaySettings
{
    public const string TableOperatingName = "WorkDaySettings";
}
