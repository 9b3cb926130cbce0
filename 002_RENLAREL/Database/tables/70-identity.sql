-- ASP.NET Identity store of the sign-in service (RENLARELIdentityDbContext: users, their external logins, claims and
-- tokens, roles), used when CoreSettings:WindowsAuthentication is off, in the database that
-- IdentityServerConfig:ConnectionString names (RENLARELIdentity). Made in every database created from this folder.

CREATE TABLE AspNetUsers (
    Id NVARCHAR(450) NOT NULL PRIMARY KEY,
    UserName NVARCHAR(256),
    NormalizedUserName NVARCHAR(256),
    Email NVARCHAR(256),
    NormalizedEmail NVARCHAR(256),
    EmailConfirmed BIT NOT NULL,
    PasswordHash NVARCHAR(MAX),
    SecurityStamp NVARCHAR(MAX),
    ConcurrencyStamp NVARCHAR(MAX),
    PhoneNumber NVARCHAR(MAX),
    PhoneNumberConfirmed BIT NOT NULL,
    TwoFactorEnabled BIT NOT NULL,
    LockoutEnd DATETIMEOFFSET,
    LockoutEnabled BIT NOT NULL,
    AccessFailedCount INT NOT NULL
);
CREATE UNIQUE INDEX UserNameIndex ON AspNetUsers (NormalizedUserName) WHERE NormalizedUserName IS NOT NULL;
CREATE INDEX EmailIndex ON AspNetUsers (NormalizedEmail);

CREATE TABLE AspNetUserLogins (
    LoginProvider NVARCHAR(450) NOT NULL,
    ProviderKey NVARCHAR(450) NOT NULL,
    ProviderDisplayName NVARCHAR(MAX),
    UserId NVARCHAR(450) NOT NULL REFERENCES AspNetUsers (Id) ON DELETE CASCADE,
    PRIMARY KEY (LoginProvider, ProviderKey)
);

CREATE TABLE AspNetUserClaims (
    Id INT IDENTITY(1,1) NOT NULL,
    UserId NVARCHAR(450) NOT NULL REFERENCES AspNetUsers (Id) ON DELETE CASCADE,
    ClaimType NVARCHAR(MAX),
    ClaimValue NVARCHAR(MAX)
);

CREATE TABLE AspNetUserTokens (
    UserId NVARCHAR(450) NOT NULL REFERENCES AspNetUsers (Id) ON DELETE CASCADE,
    LoginProvider NVARCHAR(450) NOT NULL,
    Name NVARCHAR(450) NOT NULL,
    Value NVARCHAR(MAX),
    PRIMARY KEY (UserId, LoginProvider, Name)
);

CREATE TABLE AspNetRoles (
    Id NVARCHAR(450) NOT NULL PRIMARY KEY,
    Name NVARCHAR(256),
    NormalizedName NVARCHAR(256),
    ConcurrencyStamp NVARCHAR(MAX)
);
CREATE UNIQUE INDEX RoleNameIndex ON AspNetRoles (NormalizedName) WHERE NormalizedName IS NOT NULL;

CREATE TABLE AspNetRoleClaims (
    Id INT IDENTITY(1,1) NOT NULL,
    RoleId NVARCHAR(450) NOT NULL REFERENCES AspNetRoles (Id) ON DELETE CASCADE,
    ClaimType NVARCHAR(MAX),
    ClaimValue NVARCHAR(MAX)
);

CREATE TABLE AspNetUserRoles (
    UserId NVARCHAR(450) NOT NULL REFERENCES AspNetUsers (Id) ON DELETE CASCADE,
    RoleId NVARCHAR(450) NOT NULL REFERENCES AspNetRoles (Id) ON DELETE CASCADE,
    PRIMARY KEY (UserId, RoleId)
);
