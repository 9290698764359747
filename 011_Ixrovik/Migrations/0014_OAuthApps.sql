-- The OAuth app of each provider saved in Settings, one row a provider and scope: the client id
-- as written and the client secret only protected. Every save names the revision it was made
-- against; the last change's id makes a repeated save answer without saving again.

CREATE TABLE [dbo].[Ixrovik.OAuthApps] (
    [Provider] nvarchar(64) NOT NULL,
    [Scope] nvarchar(256) NOT NULL,
    [ClientId] nvarchar(512) NOT NULL,
    [ProtectedSecret] nvarchar(max) NOT NULL,
    [Revision] int NOT NULL,
    [LastMutationId] uniqueidentifier NOT NULL,
    [UpdatedBy] uniqueidentifier NOT NULL,
    [UpdatedAtUtc] datetime2 NOT NULL,
    PRIMARY KEY ([Provider], [Scope])
);
GO
