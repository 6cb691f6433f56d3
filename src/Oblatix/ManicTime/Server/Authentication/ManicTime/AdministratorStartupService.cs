/*
 * Seeds a first administrator when the server starts. The admin username and password arguments
 * must both be non-empty and the user database must hold no users; otherwise nothing happens. In
 * that case the service creates a ManicTime user, unlocks it with the password, and adds the
 * unlocked user's id to the Administrators role, creating that role if it is missing. Every path
 * reports Started, and stopping does no work.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Setup;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// On an empty user store, creates the --adminUsername/--adminPassword ManicTime user and puts it in Administrators.
/// </summary>
public class AdministratorStartupService(ServerStartupArguments arguments, IUserDatabase userDatabase, IUserService userService,
    ServerRoleDatabase serverRoleDatabase, TokenGenerator tokenGenerator) : IStartupService
{
    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // The user count check means that once any user exists, a restart with the same arguments
        // adds no further user.
        if (arguments.AdminUsername is not { Length: > 0 } username || arguments.AdminPassword is not { Length: > 0 } password
            || (await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Length > 0)
        {
            return StartupServiceStartResult.Started;
        }

        // The user is created holding only this lock secret and no password. The unlock call
        // passes the password, two newly generated tokens and the same secret, and the user it
        // returns supplies the Id used below.
        var lockSecret = tokenGenerator.Generate();
        await userService.CreateUserAsync(new ManicTimeUser(username, username, lockSecret: lockSecret), cancellationToken).ConfigureAwait(false);
        var admin = await userService.UnlockUserAsync(
            new ManicTimeUser(username, username, password, tokenGenerator.Generate(), tokenGenerator.Generate(), lockSecret), cancellationToken).ConfigureAwait(false);

        var roles = await serverRoleDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // If no role carries the administrators name, a new RoleModel with an empty user list is
        // built here and saved below.
        var administrators = roles.FirstOrDefault(r => r.Name == ServerRoleDatabase.AdministratorsRoleName)
            ?? new RoleModel { Name = ServerRoleDatabase.AdministratorsRoleName, Users = [] };
        // The id is appended, so existing members are kept, and it is stored as its string form.
        administrators.Users = [.. administrators.Users, admin.Id.ToString()];
        await serverRoleDatabase.SaveAsync(administrators, cancellationToken).ConfigureAwait(false);
        return StartupServiceStartResult.Started;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
