-- Outside edits: the journal of Ixrovik's own writes, the values observed per revision, the
-- bursts of outside changes per resource and the outbox of settled edits still to record.

CREATE TABLE [dbo].[Ixrovik.ContentLocalWriteJournal] (
    [OperationId] uniqueidentifier NOT NULL PRIMARY KEY,
    [StoreId] nvarchar(256) NOT NULL,
    [ResourceKind] nvarchar(128) NOT NULL,
    [NativeId] nvarchar(256) NOT NULL,
    [BaseRevisionId] nvarchar(128) NOT NULL,
    [BaseRevisionOrdinal] bigint NOT NULL,
    [BaseRevisionPredecessorId] nvarchar(128) NULL,
    [BaseRevisionGap] bit NOT NULL DEFAULT 0,
    [ActorNativeId] nvarchar(256) NULL,
    [Journalled] bit NOT NULL DEFAULT 0,
    [State] tinyint NOT NULL,
    [AckRevisionId] nvarchar(128) NULL,
    [AckRevisionOrdinal] bigint NULL,
    [AckRevisionPredecessorId] nvarchar(128) NULL,
    [AckRevisionGap] bit NOT NULL DEFAULT 0,
    [DeltasKnown] bit NOT NULL DEFAULT 0,
    [DeltasJson] nvarchar(max) NULL,
    [CreatedAtUtc] datetime2 NOT NULL,
    [UpdatedAtUtc] datetime2 NOT NULL
);
GO

CREATE INDEX [IX_Ixrovik_ContentLocalWriteJournal_Resource] ON [dbo].[Ixrovik.ContentLocalWriteJournal] ([StoreId], [ResourceKind], [NativeId]);
GO

CREATE TABLE [dbo].[Ixrovik.ContentObservedValues] (
    [Id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [StoreId] nvarchar(256) NOT NULL,
    [ResourceKind] nvarchar(128) NOT NULL,
    [NativeId] nvarchar(256) NOT NULL,
    [RevisionId] nvarchar(128) NOT NULL,
    [RevisionOrdinal] bigint NOT NULL,
    [RevisionPredecessorId] nvarchar(128) NULL,
    [RevisionGap] bit NOT NULL DEFAULT 0,
    [ValuesJson] nvarchar(max) NOT NULL,
    [ObservedAtUtc] datetime2 NOT NULL
);
GO

CREATE INDEX [IX_Ixrovik_ContentObservedValues_Resource] ON [dbo].[Ixrovik.ContentObservedValues] ([StoreId], [ResourceKind], [NativeId], [RevisionOrdinal]);
GO

CREATE TABLE [dbo].[Ixrovik.ContentOutsideBursts] (
    [BurstId] uniqueidentifier NOT NULL PRIMARY KEY,
    [SubscriptionId] uniqueidentifier NOT NULL,
    [StoreId] nvarchar(256) NOT NULL,
    [ResourceKind] nvarchar(128) NOT NULL,
    [NativeId] nvarchar(256) NOT NULL,
    [ItemId] uniqueidentifier NULL,
    [FirstRevisionJson] nvarchar(1024) NOT NULL,
    [LatestRevisionJson] nvarchar(1024) NOT NULL,
    [LastObservedRevisionJson] nvarchar(1024) NULL,
    [ActorsJson] nvarchar(max) NOT NULL,
    [LowerReads] int NOT NULL DEFAULT 0,
    [LastDeliveredAtUtc] datetime2 NOT NULL,
    [DeadlineUtc] datetime2 NOT NULL,
    [StartedAtUtc] datetime2 NOT NULL,
    [State] tinyint NOT NULL,
    [SettledRevisionJson] nvarchar(1024) NULL,
    [SettledWithValues] bit NOT NULL DEFAULT 0,
    [Reason] nvarchar(1024) NULL,
    [TemplateId] uniqueidentifier NULL,
    [Untracked] bit NOT NULL DEFAULT 0,
    [EndedAtUtc] datetime2 NULL
);
GO

CREATE INDEX [IX_Ixrovik_ContentOutsideBursts_Resource] ON [dbo].[Ixrovik.ContentOutsideBursts] ([StoreId], [ResourceKind], [NativeId], [State]);
GO

CREATE TABLE [dbo].[Ixrovik.ContentOutsideOutbox] (
    [BurstId] uniqueidentifier NOT NULL PRIMARY KEY,
    [StoreId] nvarchar(256) NOT NULL,
    [OutsideEditJson] nvarchar(max) NOT NULL,
    [Attempts] int NOT NULL DEFAULT 0,
    [NextAttemptUtc] datetime2 NOT NULL,
    [ResultJson] nvarchar(max) NULL,
    [CreatedAtUtc] datetime2 NOT NULL,
    [DoneAtUtc] datetime2 NULL
);
GO
