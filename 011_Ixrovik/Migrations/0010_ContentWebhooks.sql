-- Instant updates: one subscription row per store and CMS webhook, the ordered inbox of the
-- deliveries they keep, and the durable positions of the inbox's readers. Only hashes of the
-- webhook secrets are kept.

CREATE TABLE [dbo].[Ixrovik.ContentWebhookSubscriptions] (
    [SubscriptionId] uniqueidentifier NOT NULL PRIMARY KEY,
    [StoreId] nvarchar(256) NOT NULL,
    [IntegrationKind] nvarchar(128) NOT NULL,
    [State] tinyint NOT NULL,
    [SecretHash] varbinary(32) NOT NULL,
    [PreviousSecretHash] varbinary(32) NULL,
    [PreviousValidUntilUtc] datetime2 NULL,
    [CallbackUrl] nvarchar(2048) NULL,
    [RemoteDefinitionId] nvarchar(512) NULL,
    [RemoteCleanupPending] bit NOT NULL DEFAULT 0,
    [CreatedBy] nvarchar(256) NOT NULL,
    [CreatedBySubjectId] uniqueidentifier NULL,
    [CreatedAtUtc] datetime2 NOT NULL,
    [LastDeliveryAtUtc] datetime2 NULL,
    [LastRefusalAtUtc] datetime2 NULL,
    [LastRefusalReason] nvarchar(1024) NULL,
    [JournalingEffectiveAtUtc] datetime2 NULL,
    [DisabledAtUtc] datetime2 NULL,
    [Revision] int NOT NULL
);
GO

CREATE INDEX [IX_Ixrovik_ContentWebhookSubscriptions_StoreId] ON [dbo].[Ixrovik.ContentWebhookSubscriptions] ([StoreId]);
GO

CREATE TABLE [dbo].[Ixrovik.ContentWebhookInbox] (
    [Position] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SubscriptionId] uniqueidentifier NOT NULL,
    [DeliveryKey] nvarchar(256) NOT NULL,
    [StoreId] nvarchar(256) NOT NULL,
    [ResourceKind] nvarchar(128) NOT NULL,
    [NativeId] nvarchar(256) NOT NULL,
    [ItemId] uniqueidentifier NULL,
    [Kind] tinyint NOT NULL,
    [RevisionId] nvarchar(128) NULL,
    [RevisionOrdinal] bigint NULL,
    [RevisionPredecessorId] nvarchar(128) NULL,
    [RevisionGap] bit NOT NULL DEFAULT 0,
    [NativeActor] nvarchar(256) NULL,
    [OccurredAtUtc] datetime2 NULL,
    [TemplateId] uniqueidentifier NULL,
    [ReceivedAtUtc] datetime2 NOT NULL,
    [Outcome] nvarchar(256) NULL,
    [ResolvedAtUtc] datetime2 NULL
);
GO

CREATE INDEX [IX_Ixrovik_ContentWebhookInbox_Delivery] ON [dbo].[Ixrovik.ContentWebhookInbox] ([SubscriptionId], [DeliveryKey]);
GO

CREATE TABLE [dbo].[Ixrovik.ContentWebhookCursors] (
    [Reader] nvarchar(128) NOT NULL PRIMARY KEY,
    [Position] bigint NOT NULL,
    [UpdatedAtUtc] datetime2 NOT NULL
);
GO
