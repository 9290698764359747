-- OAuth sign-in attempts of the server's CMS connectors: one row from the redirect to the CMS
-- until its callback consumes it. Only hashes of the state and browser correlation are kept; the
-- access token a completed attempt carries is stored protected.

CREATE TABLE [dbo].[Ixrovik.OAuthAttempts] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Provider] nvarchar(64) NOT NULL,
    [SubjectId] uniqueidentifier NULL,
    [Purpose] nvarchar(64) NOT NULL,
    [StateHash] varbinary(32) NOT NULL,
    [CorrelationHash] varbinary(32) NULL,
    [ProtectedToken] nvarchar(max) NULL,
    [MountKey] nvarchar(256) NULL,
    [TargetMountRevision] int NULL,
    [TargetStoreId] nvarchar(256) NULL,
    [TargetScope] nvarchar(512) NULL,
    [ReturnUrl] nvarchar(2048) NULL,
    [Popup] bit NOT NULL DEFAULT 0,
    [PopupAttempt] nvarchar(128) NULL,
    [CreatedAtUtc] datetime2 NOT NULL,
    [ExpiresAtUtc] datetime2 NOT NULL,
    [ConsumedAtUtc] datetime2 NULL
);
GO

CREATE INDEX [IX_Ixrovik_OAuthAttempts_ExpiresAtUtc] ON [dbo].[Ixrovik.OAuthAttempts] ([ExpiresAtUtc]);
GO
