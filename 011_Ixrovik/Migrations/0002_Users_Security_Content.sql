-- Accounts, sign-in and MCP OAuth state, key storage, content mounts and media bookkeeping.

CREATE TABLE [dbo].[Ixrovik.Users] (
    [SubjectId] uniqueidentifier NOT NULL PRIMARY KEY,
    [UserName] nvarchar(256) NOT NULL,
    [NormalizedUserName] nvarchar(256) NOT NULL,
    [DisplayName] nvarchar(256) NULL,
    [Email] nvarchar(256) NULL,
    [IsDisabled] bit NOT NULL DEFAULT 0,
    [IsLimitedPreviewUser] bit NOT NULL DEFAULT 0,
    CONSTRAINT [UX_Ixrovik_Users_NormalizedUserName] UNIQUE ([NormalizedUserName])
);
GO

CREATE TABLE [dbo].[Ixrovik.Roles] (
    [RoleId] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(256) NOT NULL,
    [NormalizedName] nvarchar(256) NOT NULL,
    CONSTRAINT [UX_Ixrovik_Roles_NormalizedName] UNIQUE ([NormalizedName])
);
GO

CREATE TABLE [dbo].[Ixrovik.DataProtectionKeys] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [FriendlyName] nvarchar(450) NULL,
    [Xml] nvarchar(max) NOT NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.ReviewLinkSigningKey] (
    [SingletonId] tinyint NOT NULL PRIMARY KEY,
    [ProtectedKey] varbinary(max) NOT NULL,
    [CreatedUtc] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE [dbo].[Ixrovik.OAuthClient] (
    [ClientIdHash] varbinary(32) NOT NULL PRIMARY KEY,
    [ClientId] nvarchar(2048) NOT NULL,
    [Kind] varchar(16) NOT NULL,
    [ClientName] nvarchar(200) NOT NULL,
    [RedirectUrisJson] nvarchar(max) NOT NULL,
    [MetadataJson] nvarchar(max) NULL,
    [CreatedAt] datetime2 NOT NULL,
    [LastSeenAt] datetime2 NULL,
    [MetadataFetchedAt] datetime2 NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.OAuthRequest] (
    [RequestId] uniqueidentifier NOT NULL PRIMARY KEY,
    [ClientIdHash] varbinary(32) NOT NULL,
    [ClientKind] varchar(16) NOT NULL,
    [SubjectId] nvarchar(256) NULL,
    [UserName] nvarchar(256) NULL,
    [Scopes] varchar(200) NOT NULL,
    [RedirectUri] nvarchar(2048) NOT NULL,
    [CodeChallenge] varchar(128) NOT NULL,
    [State] nvarchar(1024) NULL,
    [Resource] nvarchar(2048) NOT NULL,
    [CreatedAt] datetime2 NOT NULL,
    [ExpiresAt] datetime2 NOT NULL,
    [ConsumedAt] datetime2 NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.OAuthGrant] (
    [GrantId] uniqueidentifier NOT NULL PRIMARY KEY,
    [ClientIdHash] varbinary(32) NOT NULL,
    [ClientId] nvarchar(2048) NOT NULL,
    [ClientKind] varchar(16) NOT NULL,
    [ClientName] nvarchar(200) NOT NULL,
    [SubjectId] nvarchar(256) NULL,
    [UserName] nvarchar(256) NULL,
    [Scopes] varchar(200) NOT NULL,
    [AskBeforeWrites] bit NOT NULL DEFAULT 0,
    [Resource] nvarchar(2048) NOT NULL,
    [AgentId] uniqueidentifier NULL,
    [CreatedAt] datetime2 NOT NULL,
    [LastUsedAt] datetime2 NULL,
    [RevokedAt] datetime2 NULL,
    [RevokedReason] nvarchar(200) NULL
);
GO

CREATE INDEX [IX_Ixrovik_OAuthGrant_SubjectId] ON [dbo].[Ixrovik.OAuthGrant] ([SubjectId]);
GO

CREATE TABLE [dbo].[Ixrovik.OAuthCode] (
    [CodeHash] varbinary(32) NOT NULL PRIMARY KEY,
    [GrantId] uniqueidentifier NOT NULL,
    [ClientIdHash] varbinary(32) NOT NULL,
    [RedirectUri] nvarchar(2048) NOT NULL,
    [CodeChallenge] varchar(128) NOT NULL,
    [ExpiresAt] datetime2 NOT NULL,
    [UsedAt] datetime2 NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.OAuthToken] (
    [TokenHash] varbinary(32) NOT NULL PRIMARY KEY,
    [GrantId] uniqueidentifier NOT NULL,
    [ClientIdHash] varbinary(32) NOT NULL,
    [Kind] varchar(16) NOT NULL,
    [IssuedAt] datetime2 NOT NULL,
    [ExpiresAt] datetime2 NOT NULL,
    [LastUsedAt] datetime2 NULL,
    [RevokedAt] datetime2 NULL,
    [SuccessorTokenHash] varbinary(32) NULL,
    [UserAgent] nvarchar(256) NULL
);
GO

CREATE INDEX [IX_Ixrovik_OAuthToken_GrantId] ON [dbo].[Ixrovik.OAuthToken] ([GrantId]);
GO

CREATE TABLE [dbo].[Ixrovik.McpApprovalNonce] (
    [NonceHash] varbinary(32) NOT NULL PRIMARY KEY,
    [GrantId] uniqueidentifier NOT NULL,
    [ExpiresAt] datetime2 NOT NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.CaptureWorkers] (
    [WorkerId] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(200) NOT NULL,
    [KeyHash] varbinary(64) NOT NULL,
    [Capabilities] nvarchar(1000) NOT NULL,
    [CreatedUtc] datetime2 NOT NULL,
    [CreatedBy] nvarchar(256) NULL,
    [RevokedUtc] datetime2 NULL,
    [UpdatePolicy] nvarchar(64) NULL,
    CONSTRAINT [UX_Ixrovik_CaptureWorkers_KeyHash] UNIQUE ([KeyHash])
);
GO

CREATE TABLE [dbo].[Ixrovik.ContentMounts] (
    [Provider] nvarchar(64) NOT NULL,
    [MountKey] nvarchar(64) NOT NULL,
    [StoreId] nvarchar(450) NULL,
    [ConnectionSource] nvarchar(16) NOT NULL,
    [SettingsJson] nvarchar(max) NOT NULL,
    [SecretsEncrypted] nvarchar(max) NULL,
    [MountRevision] int NOT NULL,
    [Revision] int NOT NULL,
    [LastMutationId] uniqueidentifier NULL,
    [UpdatedBy] uniqueidentifier NULL,
    [UpdatedAtUtc] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    PRIMARY KEY ([Provider], [MountKey]),
    CONSTRAINT [UX_Ixrovik_ContentMounts_MountKey] UNIQUE ([MountKey])
);
GO

CREATE TABLE [dbo].[Ixrovik.ContentMountState] (
    [Provider] nvarchar(64) NOT NULL,
    [MountKey] nvarchar(64) NOT NULL,
    [MountRevision] int NOT NULL,
    [Revision] int NOT NULL,
    [LastMutationId] uniqueidentifier NULL,
    [UpdatedBy] uniqueidentifier NULL,
    [UpdatedAtUtc] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [RemoteIdentity] nvarchar(450) NULL,
    PRIMARY KEY ([Provider], [MountKey])
);
GO

CREATE TABLE [dbo].[Ixrovik.ContentServiceReadGrants] (
    [Provider] nvarchar(64) NOT NULL,
    [MountKey] nvarchar(64) NOT NULL,
    [SubjectId] uniqueidentifier NOT NULL,
    [StoreId] nvarchar(450) NOT NULL,
    [GrantedBySubjectId] uniqueidentifier NOT NULL,
    [GrantedAtUtc] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    PRIMARY KEY ([Provider], [MountKey], [SubjectId])
);
GO

CREATE TABLE [dbo].[Ixrovik.ContentChangeLogPositions] (
    [StoreId] nvarchar(256) NOT NULL,
    [Source] nvarchar(128) NOT NULL,
    [Position] bigint NULL,
    [UpdatedAtUtc] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    PRIMARY KEY ([StoreId], [Source])
);
GO

CREATE TABLE [dbo].[Ixrovik.ContentIssuedIds] (
    [StoreId] nvarchar(256) NOT NULL,
    [ItemId] uniqueidentifier NOT NULL,
    [Provider] nvarchar(64) NOT NULL,
    [Kind] tinyint NOT NULL,
    [NativeId] nvarchar(128) NOT NULL,
    PRIMARY KEY ([StoreId], [ItemId])
);
GO

CREATE TABLE [dbo].[Ixrovik.ComponentThumbnails] (
    [ScopeKey] nvarchar(256) NOT NULL,
    [TypeId] nvarchar(256) NOT NULL,
    [MediumId] nvarchar(256) NULL,
    [AlternateText] nvarchar(1000) NULL,
    [Revision] bigint NOT NULL,
    [ModifiedBy] nvarchar(256) NULL,
    [ModifiedUtc] datetime2 NOT NULL,
    PRIMARY KEY ([ScopeKey], [TypeId])
);
GO

CREATE TABLE [dbo].[Ixrovik.MediaUploadSagas] (
    [ItemId] uniqueidentifier NOT NULL,
    [ProviderName] nvarchar(200) NOT NULL,
    [Store] nvarchar(450) NOT NULL,
    [BlobId] uniqueidentifier NULL,
    [TemplateId] uniqueidentifier NULL,
    [AssetId] nvarchar(450) NULL,
    [Name] nvarchar(400) NULL,
    [Extension] nvarchar(50) NULL,
    [MimeType] nvarchar(200) NULL,
    [Size] bigint NULL,
    [AltText] nvarchar(1000) NULL,
    [Width] int NULL,
    [Height] int NULL,
    [SpoolPath] nvarchar(1000) NULL,
    [Phase] nvarchar(50) NOT NULL,
    [UploadId] nvarchar(450) NULL,
    [AssetVersion] int NULL,
    [IsReplace] bit NOT NULL DEFAULT 0,
    [PreviousBlobId] uniqueidentifier NULL,
    [ProcessingRequested] bit NOT NULL DEFAULT 0,
    [SubjectKind] int NOT NULL DEFAULT 0,
    [SubjectId] nvarchar(256) NULL,
    [SubjectUserName] nvarchar(256) NULL,
    [LastError] nvarchar(max) NULL,
    [UpdatedUtc] datetime2 NOT NULL,
    PRIMARY KEY ([ItemId], [ProviderName], [Store])
);
GO

CREATE TABLE [dbo].[Ixrovik.MediaBlobCleanupCandidates] (
    [CandidateId] uniqueidentifier NOT NULL PRIMARY KEY,
    [DatabaseName] nvarchar(200) NOT NULL,
    [ProviderName] nvarchar(200) NOT NULL,
    [ItemId] uniqueidentifier NOT NULL,
    [BlobId] uniqueidentifier NOT NULL,
    [Reason] nvarchar(1000) NOT NULL,
    [State] tinyint NOT NULL DEFAULT 0,
    [CreatedUtc] datetime2 NOT NULL,
    [ArmedUtc] datetime2 NULL,
    [AbandonedUtc] datetime2 NULL
);
GO
