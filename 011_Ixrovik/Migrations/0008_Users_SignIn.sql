-- Local sign-in for runtime accounts: password hash, lockout, security stamp, role membership and
-- the one-time setup code of the first administrator.

ALTER TABLE [dbo].[Ixrovik.Users] ADD [IsAdministrator] bit NOT NULL DEFAULT 0;
GO

ALTER TABLE [dbo].[Ixrovik.Users] ADD [MustChangePassword] bit NOT NULL DEFAULT 0;
GO

ALTER TABLE [dbo].[Ixrovik.Users] ADD [SecurityStamp] uniqueidentifier NULL;
GO

ALTER TABLE [dbo].[Ixrovik.Users] ADD [LockoutEndUtc] datetime2 NULL;
GO

ALTER TABLE [dbo].[Ixrovik.Users] ADD [AccessFailedCount] int NOT NULL DEFAULT 0;
GO

ALTER TABLE [dbo].[Ixrovik.Users] ADD [PasswordHash] varbinary(max) NULL;
GO

ALTER TABLE [dbo].[Ixrovik.Users] ADD [PasswordSalt] varbinary(max) NULL;
GO

ALTER TABLE [dbo].[Ixrovik.Users] ADD [PasswordIterations] int NOT NULL DEFAULT 0;
GO

ALTER TABLE [dbo].[Ixrovik.Users] ADD [LastSignInUtc] datetime2 NULL;
GO

CREATE TABLE [dbo].[Ixrovik.UserRoles] (
    [SubjectId] uniqueidentifier NOT NULL,
    [RoleId] uniqueidentifier NOT NULL,
    CONSTRAINT [PK_Ixrovik_UserRoles] PRIMARY KEY ([SubjectId], [RoleId])
);
GO

CREATE TABLE [dbo].[Ixrovik.AdministratorSetupCode] (
    [Id] int NOT NULL PRIMARY KEY,
    [CodeHash] varbinary(64) NOT NULL,
    [ExpiresUtc] datetime2 NOT NULL,
    [FailedAttempts] int NOT NULL DEFAULT 0
);
GO
