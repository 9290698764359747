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
