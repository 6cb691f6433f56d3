namespace Oblatix.ManicTime.Server.Models;

public static class SqlUsers
{
    public const string TableOperatingName = "Users";
}
