/*
 * Declares a user's identity source, user details, authentication kinds, the type name of
 * username-and-password users, and the exception for a missing user.
 */
namespace Oblatix.ManicTime.Shared.Users;

public record UserDetails(string? Name, string? Email);

/// <summary>
/// Trusted identity information of a user.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string? Username { get; }

    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public enum AuthenticationTypes
{
    ManicTime,
    Windows,
    Form,
    OpenIdConnect,
}

public static class ManicTimeUserTypes
{
    public const string UsernamePasswordUser = "ManicTime";
}

public static class UserTypeAndKey
{
    /// <summary>
    /// Example: "ManicTime" and "alice" give "ManicTime:alice".
    /// </summary>
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}

public record GetOrCreateUserResult(ServerUser ServerUser, bool Existed);

public class UserNotFoundException : Exception
{
    /// <summary>
    /// The message is fixed and includes no user detail.
    /// </summary>
    public UserNotFoundException() : base("User not found.")
    {
    }
}
