-- The token vault of linked CMS accounts: which Ixrovik person holds which CMS user under which
-- provider and scope, with that account's token stored protected. A link that ends is revoked,
-- never rewritten; Version counts the token's replacements.

CREATE TABLE [dbo].[Ixrovik.LinkedCmsTokens] (
    [Id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SubjectId] uniqueidentifier NOT NULL,
    [Provider] nvarchar(64) NOT NULL,
    [Scope] nvarchar(512) NOT NULL,
    [CmsUserId] nvarchar(256) NOT NULL,
    [CmsUserEmail] nvarchar(320) NULL,
    [Origin] int NOT NULL,
    [SecretEncrypted] varbinary(max) NOT NULL,
    [Version] bigint NOT NULL DEFAULT 1,
    [LinkedAtUtc] datetime2 NOT NULL,
    [LastValidatedUtc] datetime2 NULL,
    [BrokenReason] nvarchar(1024) NULL,
    [RevokedAtUtc] datetime2 NULL
);
GO

CREATE INDEX [IX_Ixrovik_LinkedCmsTokens_Subject] ON [dbo].[Ixrovik.LinkedCmsTokens] ([SubjectId], [Provider], [Scope]);
GO

CREATE INDEX [IX_Ixrovik_LinkedCmsTokens_CmsUser] ON [dbo].[Ixrovik.LinkedCmsTokens] ([Provider], [Scope], [CmsUserId]);
GO
