-- Migration journal, settings documents and the cluster registry.

CREATE TABLE [dbo].[Ixrovik.DbJournal] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ScriptName] nvarchar(255) NOT NULL,
    [Applied] datetime2 NOT NULL,
    [Checksum] nvarchar(64) NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.Settings] (
    [Area] nvarchar(100) NOT NULL,
    [Id] uniqueidentifier NOT NULL,
    [Json] nvarchar(max) NOT NULL,
    [Revision] int NOT NULL DEFAULT 1,
    [Updated] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    PRIMARY KEY ([Area], [Id])
);
GO

CREATE TABLE [dbo].[Ixrovik.SettingsImport] (
    [BatchId] uniqueidentifier NOT NULL,
    [Area] nvarchar(100) NOT NULL,
    [Id] uniqueidentifier NOT NULL,
    [Json] nvarchar(max) NOT NULL,
    [SourceHash] nvarchar(128) NOT NULL,
    [DocumentHash] nvarchar(128) NOT NULL,
    [State] nvarchar(32) NOT NULL,
    [Decision] nvarchar(32) NULL,
    [PriorLiveHash] nvarchar(128) NULL,
    [PriorLiveJson] nvarchar(max) NULL,
    [StagedAt] datetimeoffset NOT NULL DEFAULT SYSUTCDATETIME(),
    [PromotedAt] datetimeoffset NULL,
    PRIMARY KEY ([BatchId], [Area], [Id])
);
GO

CREATE TABLE [dbo].[Ixrovik.AgentSettingsMutations] (
    [MutationId] uniqueidentifier NOT NULL PRIMARY KEY,
    [Area] nvarchar(100) NOT NULL,
    [AggregateId] uniqueidentifier NOT NULL,
    [Action] nvarchar(64) NOT NULL,
    [Fingerprint] nvarchar(128) NOT NULL,
    [BaseRevision] nvarchar(64) NULL,
    [IntendedAggregate] nvarchar(max) NOT NULL,
    [Status] nvarchar(32) NOT NULL,
    [ResultEnvelope] nvarchar(max) NULL,
    [CreatedAt] datetimeoffset NOT NULL,
    [ResolvedAt] datetimeoffset NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.InstanceRegistry] (
    [InstanceId] nvarchar(200) NOT NULL PRIMARY KEY,
    [Type] nvarchar(32) NOT NULL,
    [BaseUrl] nvarchar(2048) NULL,
    [Status] nvarchar(32) NOT NULL,
    [LastHeartbeatUtc] datetime2 NOT NULL,
    [LastSeenMachineName] nvarchar(256) NULL,
    [PublicSigningKey] nvarchar(max) NULL,
    [SigningKeyId] nvarchar(200) NULL,
    [CapabilitiesJson] nvarchar(max) NULL,
    [UpdatedAtUtc] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE [dbo].[Ixrovik.SessionRegistry] (
    [SessionId] uniqueidentifier NOT NULL PRIMARY KEY,
    [InstanceId] nvarchar(200) NOT NULL,
    [SubjectId] nvarchar(256) NULL,
    [UserId] nvarchar(256) NULL,
    [BrowserId] nvarchar(200) NULL,
    [ConnectedSinceUtc] datetime2 NOT NULL,
    [LastHeartbeatUtc] datetime2 NOT NULL,
    [ConnectionState] nvarchar(32) NOT NULL DEFAULT N'active',
    [ConsumesLicenseSeat] bit NOT NULL DEFAULT 0,
    [LastSeenMachineName] nvarchar(256) NULL,
    [IsRevoked] bit NOT NULL DEFAULT 0,
    [RevokedAtUtc] datetime2 NULL,
    [RevokedBy] nvarchar(256) NULL,
    [RevokedReason] nvarchar(1000) NULL,
    [RevocationSource] nvarchar(64) NULL,
    [CorrelationId] nvarchar(200) NULL,
    [UpdatedAtUtc] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_SessionRegistry_InstanceId] ON [dbo].[Ixrovik.SessionRegistry] ([InstanceId]);
GO

CREATE INDEX [IX_Ixrovik_SessionRegistry_SubjectId] ON [dbo].[Ixrovik.SessionRegistry] ([SubjectId]);
GO

CREATE TABLE [dbo].[Ixrovik.SubscriptionRegistry] (
    [SessionId] uniqueidentifier NOT NULL,
    [TopicType] nvarchar(64) NOT NULL,
    [TopicKey] nvarchar(400) NOT NULL,
    [InstanceId] nvarchar(200) NOT NULL,
    [SubjectId] nvarchar(256) NULL,
    [UserId] nvarchar(256) NULL,
    [SubscriptionState] nvarchar(32) NOT NULL DEFAULT N'active',
    [LastSeenUtc] datetime2 NOT NULL,
    [ExpiresUtc] datetime2 NULL,
    [UpdatedAtUtc] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    PRIMARY KEY ([SessionId], [TopicType], [TopicKey])
);
GO

CREATE TABLE [dbo].[Ixrovik.ReplayNonces] (
    [SourceInstanceId] nvarchar(200) NOT NULL,
    [KeyId] nvarchar(200) NOT NULL,
    [Nonce] nvarchar(200) NOT NULL,
    [IssuedAtUtc] datetime2 NOT NULL,
    PRIMARY KEY ([SourceInstanceId], [KeyId], [Nonce])
);
GO

CREATE TYPE [dbo].[Ixrovik.GuidList] AS TABLE (
    [Value] uniqueidentifier NOT NULL
);
GO

CREATE TYPE [dbo].[Ixrovik.SessionHeartbeatList] AS TABLE (
    [SessionId] uniqueidentifier NOT NULL,
    [InstanceId] nvarchar(200) NOT NULL,
    [SubjectId] nvarchar(256) NULL,
    [UserId] nvarchar(256) NULL,
    [BrowserId] nvarchar(200) NULL,
    [ConnectedSinceUtc] datetime2 NOT NULL,
    [ConsumesLicenseSeat] bit NOT NULL,
    [LastSeenMachineName] nvarchar(256) NULL
);
GO

CREATE TYPE [dbo].[Ixrovik.SubscriptionHeartbeatList] AS TABLE (
    [SessionId] uniqueidentifier NOT NULL,
    [InstanceId] nvarchar(200) NOT NULL,
    [SubjectId] nvarchar(256) NULL,
    [UserId] nvarchar(256) NULL,
    [TopicType] nvarchar(64) NOT NULL,
    [TopicKey] nvarchar(400) NOT NULL,
    [ExpiresUtc] datetime2 NULL
);
GO
