/*
 * A stored user as a mutable record. Every change method returns a copy made with `with` and
 * leaves the original as it was. A static cache holds users by id; UserDatabase removes an entry
 * when that user is saved and clears the cache when deleted users' rows are removed. Email strings
 * become MailAddress values, and a malformed address throws.
 */
using System.Collections.Concurrent;
using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user row of the store; the methods return changed copies.
/// </summary>
public record ServerUser
{
    /// <summary>Users read by id, cleared whenever users change outside <see cref="IUserDatabase.SaveAsync"/>.</summary>
    public static ConcurrentDictionary<int, ServerUser> Cache { get; } = new();

    public int Id { get; set; }
    /// <summary>
    /// UserId, Name and FullName are other names for Id and DisplayName; setting FullName sets
    /// DisplayName.
    /// </summary>
    public int UserId => Id;
    public string UserType { get; set; } = "";
    public string UserKey { get; set; } = "";
    public string Username { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Name => DisplayName;
    public string? FullName { get => DisplayName; set => DisplayName = value; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Phone { get; set; }
    public MailAddress? Email { get; set; }
    public string? Sid { get; set; }
    public string? WindowsHandle { get; set; }
    public string? Password { get; set; }
    public string? Token { get; set; }
    public string? CookieSecret { get; set; }
    public string? LockSecret { get; set; }
    public string? PasswordResetSecret { get; set; }
    public DateTime? PasswordResetDate { get; set; }
    public DateTime? PasswordResetSecretValidUntil { get; set; }
    public string? EmailVerificationSecret { get; set; }
    public DateTime? EmailVerificationSecretValidUntil { get; set; }
    public string? LastErrorMessage { get; set; }
    public string? MailError { get; set; }
    public int? PrimaryTeamId { get; set; }
    /// <summary>
    /// New users start active.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool IsArchived { get; set; }
    public bool Deleted { get; set; }
    public bool IsDeletedInSource { get; set; }

    /// <summary>
    /// Id stays 0, so UserDatabase.SaveAsync inserts the user as a new row.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string? displayName, string? email = null,
        string? firstName = null, string? lastName = null, string? phone = null, string? lockSecret = null, bool archived = false) =>
        new()
        {
            UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName, Email = ToAddress(email),
            FirstName = firstName, LastName = lastName, Phone = phone, LockSecret = lockSecret, IsArchived = archived,
        };

    /// <summary>
    /// A null or empty email keeps the current Email rather than clearing it.
    /// </summary>
    public ServerUser Update(string username, string? displayName, string userKey, string? email = null) =>
        this with { Username = username, DisplayName = displayName, UserKey = userKey, Email = ToAddress(email) ?? Email };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    /// <summary>
    /// Sets the new password, token and cookie secret, then clears the lock.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret) => ResetPasswordHard(password, token, cookieSecret) with { LockSecret = null };

    /// <summary>
    /// Also clears the reset secret, its date and its validity end, so the old reset secret is no
    /// longer stored.
    /// </summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret) => ResetPasswordHard(password, token, cookieSecret).RemoveResetPassword();

    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) => this with { Password = password, Token = token, CookieSecret = cookieSecret };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null, PasswordResetSecretValidUntil = null };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };

    public ServerUser Archive() => this with { IsArchived = true };

    public ServerUser Deactivate() => this with { IsActive = false };

    public ServerUser Delete() => this with { Deleted = true };

    /// <summary>
    /// Null or empty text gives null. Any other text must be a valid address, or MailAddress throws
    /// FormatException.
    /// </summary>
    private static MailAddress? ToAddress(string? email) => string.IsNullOrEmpty(email) ? null : new MailAddress(email);
}
