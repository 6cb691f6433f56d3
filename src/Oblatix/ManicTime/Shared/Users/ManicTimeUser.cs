/*
 * A username-and-password user as an identity source. It stores the given credentials and secrets,
 * derives its key from the username, and answers detail requests from its own display name and
 * email.
 */
using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user who signs in with a username and a password kept by the server.
/// </summary>
public class ManicTimeUser : IUserSource
{
    public ManicTimeUser(string username, string? displayName = null, string? password = null, string? token = null,
        string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    {
        Username = username;
        DisplayName = displayName;
        Password = password;
        Token = token;
        CookieSecret = cookieSecret;
        LockSecret = lockSecret;
        PasswordResetSecret = passwordResetSecret;
    }

    public string Username { get; }
    public string? DisplayName { get; }
    public string? Password { get; }
    public string? Token { get; }
    public string? CookieSecret { get; }
    public string? LockSecret { get; }
    public string? PasswordResetSecret { get; }
    public DateTime? PasswordResetDate { get; init; }
    public string? Email { get; init; }

    public string UserType => ManicTimeUserTypes.UsernamePasswordUser;
    /// <summary>
    /// The username is lowercased invariantly, so "Alice" and "alice" share a key.
    /// </summary>
    public string UserKey => Username.ToLowerInvariant();
    public AuthenticationTypes AuthenticationType => AuthenticationTypes.ManicTime;
    public string? Domain => null;
    public (string Username, string? Password) Credentials => (Username, Password);
    public bool ValidateEmail() => Email == null || MailAddress.TryCreate(Email, out var address) && address.Address == Email;

    /// <summary>
    /// Completes at once from the stored values, without waiting.
    /// </summary>
    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(DisplayName, Email));
}
