/*
 * Keeps stored server users in step with Windows directory accounts.
 * UpdateUserDetailsFromActiveDirectoryAsync looks up each given user by SID, then by username. It
 * writes the found account's details to the database and copies them onto the caller's object.
 * RenameDuplicateUsernamesAsync loads every user and groups them by case-insensitive username. In
 * each group with more than one user, a member with a SID is either refreshed from the directory
 * or renamed and flagged as deleted in the source. Both methods rely on the injected user database
 * and Windows user finder.
 */
using Autofac;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider;
    private readonly LicenseStatusLoader _licenseReader;

    public UserService(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase,
        LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase, IWindowsUserFinder windowsUserFinder, ITimelineService timelineService,
        PasswordHasher passwordHasher, ScreenshotsDiagnosticsService screenshotsDiagnosticsService, GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger, TokenGenerator tokenGenerator, IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings, NotificationService notificationService, IServiceProvider serviceProvider, TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase, AssignmentUpdaterFactory assignmentUpdaterFactory, TimeProvider timeProvider)
    {
        _userDatabase = userDatabase;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _leaveTypeDatabase = leaveTypeDatabase;
        _teamDatabase = teamDatabase;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _windowsUserFinder = windowsUserFinder;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _annualLeaveDatabase = annualLeaveDatabase;
        // The license loader comes from the service provider rather than a constructor parameter.
        // GetRequiredService throws if no LicenseStatusLoader is registered, so construction fails
        // without one.
        _licenseReader = serviceProvider.GetRequiredService<LicenseStatusLoader>();
        _leaveService = leaveService;
        _serverRoleDatabase = serverRoleDatabase;
        _timelineService = timelineService;
        _timeProvider = timeProvider;
        _passwordHasher = passwordHasher;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
    }

    /// <summary>
    /// This implementation always allows user editing.
    /// </summary>
    public bool CanEditUsers => true;

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        await _userDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users,
        CancellationToken cancellationToken)
    {
        foreach (ServerUser user in users)
        {
            // SID lookup takes priority, and the username is tried only when it returns null. A
            // null Sid or Username is passed as an empty string.
            WindowsUser? windowsUser = _windowsUserFinder.FindBySid(user.Sid ?? "") ??
                _windowsUserFinder.FindByUsername(user.Username ?? "");

            // A user with no matching directory account is left untouched here. It is neither
            // updated nor flagged as deleted in the source.
            if (windowsUser == null)
                continue;

            await _userDatabase.UpdateAsync(
                identity: user,
                update: storedUser =>
                {
                    storedUser.Username = windowsUser.Username ?? "";
                    storedUser.Sid = windowsUser.Sid;
                    storedUser.FullName = windowsUser.FullName;
                    storedUser.Email = windowsUser.Email;
                    storedUser.IsDeletedInSource = false;
                },
                cancellationToken);

            user.Username = windowsUser.Username ?? "";
            user.Sid = windowsUser.Sid;
            user.FullName = windowsUser.FullName;
            user.Email = windowsUser.Email;
            user.IsDeletedInSource = false;
        }
    }

    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        // Ordering by Id makes each username group list its users from lowest to highest Id.
        IList<ServerUser> existingUsers = await _userDatabase.SelectAsync(users => users.OrderBy(user => user.Id), cancellationToken);

        // The case-insensitive comparer puts "JDoe" and "jdoe" in one group, so names that differ
        // only by case count as duplicates.
        Dictionary<string?, IList<ServerUser>> usersGroupedByUsername = new(StringComparer.OrdinalIgnoreCase);

        foreach (ServerUser user in existingUsers)
        {
            if (!usersGroupedByUsername.ContainsKey(user.Username))
            {
                usersGroupedByUsername[user.Username] = [];
            }

            usersGroupedByUsername[user.Username].Add(user);
        }

        // Only usernames shared by two or more users are processed. For users "jdoe", "JDoe" and
        // "mary", only the two-member "jdoe" group is visited.
        foreach (var duplicateUsernameGroup in usersGroupedByUsername.Where(pair => pair.Value.Count > 1))
        {
            foreach (var user in duplicateUsernameGroup.Value)
            {
                // Duplicates without a SID are skipped and keep their shared username, because
                // there is no reliable key to check them against the directory.
                if (user.Sid != null)
                {
                    if (_windowsUserFinder.FindBySid(user.Sid) is { } active)
                    {
                        user.Username = active.Username ?? "";
                        user.Sid = active.Sid;
                        user.FullName = active.FullName;
                        user.Email = active.Email;
                        user.IsDeletedInSource = false;
                        await _userDatabase.UpdateAsync(user, cancellationToken);
                    }
                    else
                    {
                        // The suffix makes the name distinct from the live account. A user "jdoe"
                        // whose SID no longer resolves becomes "jdoe (Deleted in Active
                        // Directory)" and is flagged as deleted in the source.
                        user.Username = $"{user.Username} (Deleted in Active Directory)";
                        user.IsDeletedInSource = true;
                        await _userDatabase.UpdateAsync(user, cancellationToken);
                    }
                }
            }
        }
    }

}
