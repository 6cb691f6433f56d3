/*
 * Checks the user service against a fresh server: creating, unlocking and locking accounts,
 * password resets by secret and by e-mail, field changes, deletion, clearing expired resets,
 * archiving past the seats, and renaming duplicate usernames. Most tests start from
 * CreateUnlockedAsync and read stored state back with ReloadAsync, which also sees users marked as
 * deleted. The mail test runs a local netDumbster SMTP server on a free port and points the
 * smtpSettings setting at it.
 */
using System.Net;
using System.Net.Sockets;
using netDumbster.smtp;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UsersTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Creates the user with the uppercased name as display name and lock secret lock, then unlocks
    /// it with that same secret plus a password, token and cookie; the unlocked user is returned.
    /// </summary>
    internal static async Task<ServerUser> CreateUnlockedAsync(TestServer server, string username, string password = "pw")
    {
        var users = server.Get<UserService>();
        await users.CreateUserAsync(new ManicTimeUser(username, username.ToUpperInvariant(), lockSecret: "lock"), None);
        return await users.UnlockUserAsync(new ManicTimeUser(username, null, password, "token", "cookie", "lock"), None);
    }

    private static async Task<ServerUser> ReloadAsync(TestServer server, int id) =>
        (await server.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(id) with { IncludeMarkedAsDeleted = true }, None)).Single();

    [Fact]
    public async Task CreateUnlockAndLock()
    {
        using var server = new TestServer();
        var users = server.Get<UserService>();
        var created = await users.CreateUserAsync(new ManicTimeUser("Bob", "Bob B", lockSecret: "secret"), None);
        Assert.NotNull(created.LockSecret);
        // The user key is the username in lower case.
        Assert.Equal("bob", created.UserKey);

        // A wrong lock secret leaves the user locked and returns null.
        Assert.Null(await users.UnlockUserAsync(new ManicTimeUser("Bob", null, "pw", "t", "c", "wrong"), None));
        var unlocked = await users.UnlockUserAsync(new ManicTimeUser("Bob", null, "pw", "t", "c", "secret"), None);
        Assert.Null(unlocked.LockSecret);
        // Unlocking clears the lock secret and stores the password hashed, which is checked here
        // through PasswordHasher.
        Assert.True(server.Get<PasswordHasher>().VerifyHashedPassword(unlocked.Password, "pw"));

        var locked = await users.LockUserAsync(new ManicTimeUser("Bob", lockSecret: "again"), None);
        // Locking stores a new lock secret, which shows on reload.
        Assert.NotNull((await ReloadAsync(server, locked!.Id)).LockSecret);
    }

    [Fact]
    public async Task CreateRefusesMissingSecretOrBadEmail()
    {
        using var server = new TestServer();
        var users = server.Get<UserService>();
        // A new user needs a lock secret, and any email given must be a valid address.
        await Assert.ThrowsAsync<ArgumentException>(() => users.CreateUserAsync(new ManicTimeUser("Bob"), None));
        await Assert.ThrowsAsync<ArgumentException>(() => users.CreateUserAsync(new ManicTimeUser("Bob", lockSecret: "s") { Email = "not an address" }, None));
        // GetOrCreateUserAsync does not create an unknown user here; it throws instead.
        await Assert.ThrowsAsync<UserNotFoundException>(() => users.GetOrCreateUserAsync(new ManicTimeUser("nobody"), None));
    }

    [Fact]
    public async Task ForgetThenResetPassword()
    {
        using var server = new TestServer();
        var users = server.Get<UserService>();
        var bob = await CreateUnlockedAsync(server, "bob");
        await users.ForgetPasswordAsync(new ManicTimeUser("bob", passwordResetSecret: "reset") { PasswordResetDate = DateTime.UtcNow }, None);

        // A wrong reset secret changes nothing and returns null.
        Assert.Null(await users.ResetPasswordAsync(new ManicTimeUser("bob", null, "new", "t2", "c2", passwordResetSecret: "wrong"), None));
        var reset = await users.ResetPasswordAsync(new ManicTimeUser("bob", null, "new", "t2", "c2", passwordResetSecret: "reset"), None);
        Assert.True(server.Get<PasswordHasher>().VerifyHashedPassword(reset.Password, "new"));
        // A successful reset clears the stored reset secret.
        Assert.Null((await ReloadAsync(server, bob.Id)).PasswordResetSecret);
    }

    [Fact]
    public async Task ResetPasswordHardMailsTheResetCode()
    {
        using var server = new TestServer();
        var users = server.Get<UserService>();
        var bob = await CreateUnlockedAsync(server, "bob");
        var source = new ManicTimeUser("bob") { Email = "bob@example.com" };

        // With no SMTP settings saved, the hard reset fails with this message.
        var error = await Assert.ThrowsAsync<Exception>(() => users.ResetPasswordHardAsync(source, None));
        Assert.Equal("Password reset e-mail cannot be sent at this moment.", error.Message);

        // A free port is found the same way as in TestServer.FreeUrl and handed to the SMTP
        // server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var smtp = SimpleSmtpServer.Start(port);
        using (var updater = await server.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("smtpSettings", new SmtpSettings { Host = "127.0.0.1", Port = port, Authenticate = false }.ToXmlString(true));
            await updater.CommitAsync();
        }

        await users.ResetPasswordHardAsync(source, None);
        var mail = Assert.Single(smtp.ReceivedEmail);
        Assert.Equal("bob@example.com", mail.ToAddresses.Single().Address);
        var stored = await ReloadAsync(server, bob.Id);
        // The reset secret is stored encrypted with TripleDesCipher, and its plain value is what
        // the mail carries.
        Assert.Contains(TripleDesCipher.Decrypt(stored.PasswordResetSecret!), mail.MessageParts[0].BodyData);
        // The hard reset also clears the user's token.
        Assert.Null(stored.Token);
    }

    [Fact]
    public async Task ChangesShowOnReload()
    {
        using var server = new TestServer();
        var users = server.Get<UserService>();
        var bob = await users.CreateUserAsync(new ManicTimeUser("bob", lockSecret: "lock"), None);
        var alice = await CreateUnlockedAsync(server, "alice");

        await users.ChangeUserEmailAsync(bob.Id, "bob@example.com", None);
        await users.SetMailErrorAsync(bob.Id, "mailbox full", None);
        await users.SetPrimaryTeamAsync(bob.Id, 7, None);
        var reloaded = await ReloadAsync(server, bob.Id);
        // ChangeUserEmailAsync stores the address as the username.
        Assert.Equal(("bob@example.com", "mailbox full", 7), (reloaded.Username, reloaded.MailError, reloaded.PrimaryTeamId));

        // Unlocked alice refuses a mail error that locked bob accepted, and an unknown id gives
        // NotFoundException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.SetMailErrorAsync(alice.Id, "x", None));
        await Assert.ThrowsAsync<NotFoundException>(() => users.ChangeUserEmailAsync(999, "x@example.com", None));
    }

    [Fact]
    public async Task DeleteRemovesTheUserAndItsRows()
    {
        using var server = new TestServer();
        var bob = await CreateUnlockedAsync(server, "bob");
        await Database.ExecuteAsync("INSERT INTO TeamMembers (TeamId, UserId) VALUES (1, $id)", [new("$id", bob.Id)]);
        await server.Get<UserService>().DeleteAsync(bob.Id, None);
        // Deletion removes the row outright rather than only marking it, and takes the user's team
        // memberships with it.
        Assert.Empty(await server.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, None));
        Assert.Empty(await Database.QueryAsync("SELECT UserId FROM TeamMembers", [], reader => reader.GetInt32(0)));
    }

    [Fact]
    public async Task ExpiredPasswordResetsAreCleared()
    {
        using var server = new TestServer();
        var users = server.Get<UserService>();
        var old = await CreateUnlockedAsync(server, "old");
        var recent = await CreateUnlockedAsync(server, "recent");
        await users.ForgetPasswordAsync(new ManicTimeUser("old", passwordResetSecret: "a") { PasswordResetDate = DateTime.UtcNow.AddDays(-2) }, None);
        await users.ForgetPasswordAsync(new ManicTimeUser("recent", passwordResetSecret: "b") { PasswordResetDate = DateTime.UtcNow }, None);

        // With the null argument, only old, whose reset date is two days back, is cleared; the
        // reset set just now stays.
        await users.RemoveAllExpiredPasswordResetsAsync(None, null);
        Assert.Null((await ReloadAsync(server, old.Id)).PasswordResetSecret);
        Assert.NotNull((await ReloadAsync(server, recent.Id)).PasswordResetSecret);

        // Moving every PasswordResetSecretValidUntil a day back makes the recent reset expired as
        // well.
        await Database.ExecuteAsync("UPDATE Users SET PasswordResetSecretValidUntil = $past", [new("$past", DateTime.UtcNow.AddDays(-1))]);
        await users.RemoveAllExpiredPasswordResetsAsync(None);
        Assert.Null((await ReloadAsync(server, recent.Id)).PasswordResetSecret);
    }

    [Fact]
    public async Task UsersPastTheSeatsAreArchived()
    {
        using var server = new TestServer();
        var first = await CreateUnlockedAsync(server, "first");
        var second = await CreateUnlockedAsync(server, "second");
        Assert.False(first.IsArchived);
        // On a fresh server with no license written, the second user created comes out archived.
        Assert.True(second.IsArchived);

        var operations = await server.Get<UserService>().BuildUsersAllowedOperationsAsync([first, second], first.Id, None);
        // The first user may edit itself and others, while the archived user is allowed nothing.
        Assert.Equal([ServerUserOperation.EditSelf, ServerUserOperation.EditOthers], operations[first.Id].Order());
        Assert.Empty(operations[second.Id]);
        var allowed = await server.Get<UserService>().GetAllowedOperationsAsync([first], first.Id, None);
        // GetAllowedOperationsAsync gives the first user the same EditOthers right.
        Assert.Contains(ServerUserOperation.EditOthers, allowed[first.Id]);
    }

    [Fact]
    public async Task DuplicateUsernamesAreRenamed()
    {
        using var server = new TestServer();
        var database = server.Get<IUserDatabase>();
        foreach (var key in new[] { "a", "b", "c" })
        {
            // Three users with different keys share the username Sam.
            await database.SaveAsync(ServerUser.CreateNew("ManicTime", key, "Sam", null), None);
        }

        await server.Get<UserService>().RenameDuplicateUsernames(None);
        // The first keeps Sam and the others get _old and then _old1, in the order they were
        // saved.
        Assert.Equal(["Sam", "Sam_old", "Sam_old1"], (await database.GetAllUsersAsync(None)).Select(u => u.Username));
    }
}
