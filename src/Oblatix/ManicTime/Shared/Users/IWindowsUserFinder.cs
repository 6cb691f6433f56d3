/*
 * Looks up Windows accounts by SID or account name and maps them to WindowsUser records. The other
 * finder returns null for every lookup.
 */
using System.DirectoryServices.AccountManagement;
using System.Net.Mail;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Users;

public record WindowsUser(string? Username, string? Sid, string? FullName, MailAddress? Email, string? Handle);

public interface IWindowsUserFinder
{
    WindowsUser? FindBySid(string sid);
    WindowsUser? FindByUsername(string username);
    WindowsUser? Find(string username);
}

/// <summary>
/// Finds no one: Windows accounts exist only on Windows.
/// </summary>
public class NoWindowsUserFinder : IWindowsUserFinder
{
    public WindowsUser? FindBySid(string sid) => null;
    public WindowsUser? FindByUsername(string username) => null;
    public WindowsUser? Find(string username) => null;
}

/// <summary>
/// Windows accounts of the machine's domain (or the machine itself).
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsUserFinder : IWindowsUserFinder
{
    public WindowsUser? FindBySid(string sid) => Find(IdentityType.Sid, sid);
    public WindowsUser? FindByUsername(string username) => Find(IdentityType.SamAccountName, username);
    /// <summary>
    /// Same as FindByUsername: the value is matched as an account name.
    /// </summary>
    public WindowsUser? Find(string username) => FindByUsername(username);

    private static WindowsUser? Find(IdentityType identityType, string value)
    {
        // When the process user's domain name equals the machine name, the process runs as a local
        // account, so the machine's accounts are searched; otherwise the domain's accounts are
        // searched.
        using var context = new PrincipalContext(Environment.UserDomainName == Environment.MachineName ? ContextType.Machine : ContextType.Domain);
        using var principal = UserPrincipal.FindByIdentity(context, identityType, value);
        // Values are copied out before the principal is disposed. An empty email gives null, and
        // Handle repeats the SID.
        return principal == null ? null : new WindowsUser(principal.SamAccountName, principal.Sid?.Value, principal.DisplayName,
            string.IsNullOrEmpty(principal.EmailAddress) ? null : new MailAddress(principal.EmailAddress), principal.Sid?.Value);
    }
}
