-- Schema of the ManicTime Server SQLite store (<dataDir>/ManicTimeServer.db).
CREATE TABLE IF NOT EXISTS Users (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserType TEXT NOT NULL,
    UserKey TEXT NOT NULL,
    Username TEXT NOT NULL,
    DisplayName TEXT NULL,
    FirstName TEXT NULL,
    LastName TEXT NULL,
    Phone TEXT NULL,
    Email TEXT NULL,
    Sid TEXT NULL,
    WindowsHandle TEXT NULL,
    Password TEXT NULL,
    Token TEXT NULL,
    CookieSecret TEXT NULL,
    LockSecret TEXT NULL,
    PasswordResetSecret TEXT NULL,
    PasswordResetDate TEXT NULL,
    PasswordResetSecretValidUntil TEXT NULL,
    EmailVerificationSecret TEXT NULL,
    EmailVerificationSecretValidUntil TEXT NULL,
    MustBeRecreated INTEGER NOT NULL DEFAULT 0,
    LastErrorMessage TEXT NULL,
    MailError TEXT NULL,
    PrimaryTeamId INTEGER NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    IsArchived INTEGER NOT NULL DEFAULT 0,
    Deleted INTEGER NOT NULL DEFAULT 0,
    IsDeletedInSource INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Roles (
    RoleId TEXT PRIMARY KEY,
    Name TEXT NOT NULL,
    IsDefault INTEGER NULL
);
CREATE TABLE IF NOT EXISTS RoleMembers (
    RoleId TEXT NOT NULL,
    UserId INTEGER NOT NULL,
    PRIMARY KEY (RoleId, UserId)
);
CREATE TABLE IF NOT EXISTS Teams (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS TeamMembers (
    TeamId INTEGER NOT NULL,
    UserId INTEGER NOT NULL,
    EnvironmentId TEXT NULL
);
CREATE TABLE IF NOT EXISTS Timelines (
    TimelineKey TEXT PRIMARY KEY,
    UserId INTEGER NOT NULL,
    SchemaName TEXT NOT NULL,
    DeviceName TEXT NULL,
    EnvironmentId TEXT NULL
);
CREATE TABLE IF NOT EXISTS Activities (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TimelineKey TEXT NOT NULL,
    StartLocalTime TEXT NOT NULL,
    EndLocalTime TEXT NOT NULL,
    Text TEXT NULL
);
CREATE TABLE IF NOT EXISTS Documents (
    Collection TEXT NOT NULL,
    Id TEXT NOT NULL,
    Content TEXT NULL,
    UpdatedUtcTime TEXT NOT NULL,
    PRIMARY KEY (Collection, Id)
);
