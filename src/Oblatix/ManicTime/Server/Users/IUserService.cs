using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken);
    Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken);
    Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken);
}
