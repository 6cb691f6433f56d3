using System.Collections.Frozen;

namespace Oblatix.ManicTime.Shared.Users;

public enum ServerUserOperation
{
    EditSelf,
    EditOthers,
}

/// <summary>
/// What the current user may do with a user: anything with themselves; with an active user while the license has seats, edit that user's own details.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public HashSet<ServerUserOperation> Build(ServerUser user) =>
        user.UserId == currentUserId ? [ServerUserOperation.EditSelf, ServerUserOperation.EditOthers]
        : user.IsActive && !user.Deleted && isUserCountBelowLicenseLimit ? [ServerUserOperation.EditSelf]
        : [];
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
{
    public HashSet<ServerUserOperation> GetAllowedOperations(ServerUser user) => userBuilder.Build(user);

    public IReadOnlySet<ServerUserOperation> FinalizeOperations(ServerUser user) => GetAllowedOperations(user).ToFrozenSet();
}
