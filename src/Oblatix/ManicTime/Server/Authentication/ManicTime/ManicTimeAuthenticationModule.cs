/*
 * Adds HTTP Basic authentication for ManicTime users to ASP.NET Core through Autofac. The module
 * registers the scheme in a ServiceCollection and copies it into the container. The handler parses
 * the Authorization header and finds the user by lower-cased username. It checks the lock state
 * and the password hash, then turns the user's server roles, id and name into claims. A challenge
 * adds a Basic WWW-Authenticate header.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Registers the ManicTime authentication scheme: HTTP Basic credentials of a ManicTime user.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    public const string SchemeName = "ManicTime";

    protected override void Load(ContainerBuilder builder)
    {
        var services = new ServiceCollection();
        // Passing the scheme name to AddAuthentication also makes it the default scheme. The null
        // argument leaves AuthenticationSchemeOptions at their defaults.
        services.AddAuthentication(SchemeName).AddScheme<AuthenticationSchemeOptions, ManicTimeAuthenticationHandler>(SchemeName, null);
        // Populate copies the framework's authentication registrations into the Autofac builder,
        // because a module only has the builder to work with.
        builder.Populate(services);
    }
}

/// <summary>
/// Accepts the Basic credentials of a stored, unlocked, not archived nor deleted ManicTime user; the user's roles become role claims.
/// </summary>
public class ManicTimeAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IUserDatabase userDatabase,
    PasswordHasher passwordHasher,
    ServerRoleDatabase serverRoleDatabase)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing header, a scheme other than exactly "Basic" (the comparison is case-sensitive)
        // or an empty parameter yields NoResult rather than Fail, so the request goes on
        // unauthenticated.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || header.Scheme != "Basic" || header.Parameter == null)
        {
            return AuthenticateResult.NoResult();
        }

        string[] credentials;
        try
        {
            // Splitting at the first colon only lets the password contain colons: "alice:a:b"
            // gives ["alice", "a:b"]. Text with no colon gives one element, which the length check
            // below rejects. Base64 that does not parse throws FormatException.
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("Invalid Basic credentials.");
        }

        // The username key is lower-cased and archived users are left out. SingleOrDefault throws
        // if more than one user matches.
        var query = UserDatabaseQuery.All.WithUserTypeAndKey(ManicTimeUserTypes.UsernamePasswordUser, credentials[0].ToLowerInvariant()) with { IncludeArchived = false };
        var user = (await userDatabase.GetAsync(query, Context.RequestAborted).ConfigureAwait(false)).SingleOrDefault();
        // A user that still has a lock secret is rejected. The length check comes before
        // credentials[1], so a missing password fails here instead of throwing.
        if (user == null || user.LockSecret != null || credentials.Length != 2 || !passwordHasher.VerifyHashedPassword(user.Password, credentials[1]))
        {
            return AuthenticateResult.Fail("Invalid username or password.");
        }

        var roles = await serverRoleDatabase.GetRolesOfUserAsync(user.Id, Context.RequestAborted).ConfigureAwait(false);
        // The claims are the role names, then the user id as NameIdentifier, then the username.
        // Giving the identity the scheme name as its authentication type marks it as
        // authenticated.
        var identity = new ClaimsIdentity(
            roles.Select(r => new Claim(ClaimTypes.Role, r.Name)).Append(new Claim(ClaimTypes.NameIdentifier, user.Id.ToString())).Append(new Claim(ClaimTypes.Name, user.Username)),
            Scheme.Name);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // The header is set before the base call, which sets the 401 status.
        Response.Headers.WWWAuthenticate = "Basic realm=\"ManicTime Server\"";
        return base.HandleChallengeAsync(properties);
    }
}
