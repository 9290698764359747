-- The administratorships CMS identity providers grant through their sign-ins: one row per account,
-- provider and scope, confirmed again with every administrative sign-in and withdrawn once the
-- confirmation lapses.

CREATE TABLE [dbo].[Ixrovik.CmsAdministratorGrants] (
    [SubjectId] uniqueidentifier NOT NULL,
    [Provider] nvarchar(64) NOT NULL,
    [Scope] nvarchar(512) NOT NULL,
    [GrantedAtUtc] datetime2 NOT NULL,
    [ConfirmedAtUtc] datetime2 NOT NULL,
    CONSTRAINT [PK_Ixrovik_CmsAdministratorGrants] PRIMARY KEY ([SubjectId], [Provider], [Scope])
);
GO

-- An administrator who took a provider-granted administratorship away by hand keeps the provider
-- from granting it again until the mark is cleared.
ALTER TABLE [dbo].[Ixrovik.Users] ADD [AdministratorRemovedByHand] bit NOT NULL DEFAULT 0;
GO

-- Legacy account names and the accounts they resolve to, for the administrator's repair page.
CREATE TABLE [dbo].[Ixrovik.IdentityMigrationMap] (
    [LegacyName] nvarchar(256) NOT NULL PRIMARY KEY,
    [SubjectId] uniqueidentifier NULL,
    [ResolutionSource] nvarchar(64) NOT NULL,
    [IsAmbiguous] bit NOT NULL DEFAULT 0,
    [IsHidden] bit NOT NULL DEFAULT 0,
    [UpdatedUtc] datetime2 NOT NULL
);
GO
