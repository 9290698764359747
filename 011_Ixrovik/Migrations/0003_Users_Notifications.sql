-- Per-user data: directory, preferences, avatars, favorites, browse history, usage, custom
-- spelling words and notifications.

CREATE TABLE [dbo].[Ixrovik.UserDirectory] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserName] nvarchar(256) NOT NULL,
    [FullName] nvarchar(256) NULL,
    [Email] nvarchar(256) NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [UpdatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [LastSeenAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CONSTRAINT [UX_Ixrovik_UserDirectory_UserName] UNIQUE ([UserName])
);
GO

CREATE TABLE [dbo].[Ixrovik.UserDirectoryMeta] (
    [Id] int NOT NULL PRIMARY KEY,
    [SeedCompletedUtc] datetime2 NULL,
    [SeedProcessedUsers] int NULL,
    [SeedTotalUsers] int NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.UserPreferences] (
    [Id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SubjectId] nvarchar(256) NULL,
    [UserName] nvarchar(256) NOT NULL,
    [Preferences] nvarchar(max) NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [UpdatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_UserPreferences_UserName] ON [dbo].[Ixrovik.UserPreferences] ([UserName]);
GO

CREATE TABLE [dbo].[Ixrovik.UserAvatars] (
    [Id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SubjectId] nvarchar(256) NULL,
    [UserName] nvarchar(256) NOT NULL,
    [ContentType] nvarchar(100) NOT NULL,
    [ImageData] varbinary(max) NOT NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [UpdatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_UserAvatars_UserName] ON [dbo].[Ixrovik.UserAvatars] ([UserName]);
GO

CREATE TABLE [dbo].[Ixrovik.UserFavorites] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [SubjectId] nvarchar(256) NULL,
    [UserId] nvarchar(256) NOT NULL,
    [Store] nvarchar(450) NOT NULL,
    [ItemId] uniqueidentifier NOT NULL,
    [Language] nvarchar(50) NOT NULL,
    [Priority] int NOT NULL DEFAULT 0,
    [Name] nvarchar(400) NULL,
    [CreatedDate] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [UpdatedDate] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_UserFavorites_UserId] ON [dbo].[Ixrovik.UserFavorites] ([UserId]);
GO

CREATE TABLE [dbo].[Ixrovik.UserBrowseHistory] (
    [Id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SubjectId] nvarchar(256) NULL,
    [UserName] nvarchar(256) NOT NULL,
    [UserFullName] nvarchar(256) NULL,
    [Store] nvarchar(450) NOT NULL,
    [ItemId] uniqueidentifier NOT NULL,
    [ItemLanguage] nvarchar(50) NOT NULL,
    [ItemVersion] int NOT NULL,
    [VisitedAt] datetime2 NOT NULL,
    [SessionId] uniqueidentifier NULL,
    [ItemPath] nvarchar(1000) NULL,
    [ItemName] nvarchar(400) NULL
);
GO

CREATE INDEX [IX_Ixrovik_UserBrowseHistory_UserName_VisitedAt] ON [dbo].[Ixrovik.UserBrowseHistory] ([UserName], [VisitedAt]);
GO

CREATE TABLE [dbo].[Ixrovik.AiUsage] (
    [Id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserId] nvarchar(255) NULL,
    [Tokens] int NOT NULL DEFAULT 0,
    [TokenCost] decimal(18,6) NOT NULL DEFAULT 0,
    [Images] int NOT NULL DEFAULT 0,
    [ImageCost] decimal(18,6) NOT NULL DEFAULT 0,
    [Timestamp] datetime2 NOT NULL
);
GO

CREATE INDEX [IX_Ixrovik_AiUsage_Timestamp] ON [dbo].[Ixrovik.AiUsage] ([Timestamp]);
GO

CREATE TABLE [dbo].[Ixrovik.SpellCheckWords] (
    [Language] nvarchar(100) NOT NULL,
    [WordKey] nvarchar(200) NOT NULL,
    [Word] nvarchar(200) NOT NULL,
    [Created] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [Updated] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [CreatedBy] nvarchar(256) NOT NULL DEFAULT N'',
    PRIMARY KEY ([Language], [WordKey])
);
GO

CREATE TABLE [dbo].[Ixrovik.Notifications] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [UserId] nvarchar(256) NOT NULL,
    [SubjectId] nvarchar(256) NULL,
    [Type] nvarchar(100) NOT NULL,
    [Priority] nvarchar(20) NULL,
    [Title] nvarchar(500) NOT NULL,
    [Message] nvarchar(max) NULL,
    [ContextJson] nvarchar(max) NULL,
    [ContextStore] nvarchar(450) NULL,
    [DeduplicationKey] nvarchar(450) NULL,
    [IsRead] bit NOT NULL DEFAULT 0,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_Notifications_UserId_CreatedAt] ON [dbo].[Ixrovik.Notifications] ([UserId], [CreatedAt]);
GO

CREATE TABLE [dbo].[Ixrovik.Notifications.Subscriptions] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [SubjectId] nvarchar(256) NULL,
    [UserId] nvarchar(256) NOT NULL,
    [TargetType] nvarchar(50) NOT NULL,
    [TargetId] nvarchar(450) NOT NULL,
    [TargetItemId] AS TRY_CONVERT(uniqueidentifier, [TargetId]),
    [TargetStore] nvarchar(450) NULL,
    [IncludeDescendants] bit NOT NULL DEFAULT 0,
    [Language] nvarchar(50) NULL,
    [IsAuto] bit NOT NULL DEFAULT 0,
    [IsMuted] bit NOT NULL DEFAULT 0,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_NotificationSubscriptions_Target] ON [dbo].[Ixrovik.Notifications.Subscriptions] ([TargetType], [TargetId]);
GO

CREATE TABLE [dbo].[Ixrovik.Notifications.SubscriptionEventTypes] (
    [SubscriptionId] uniqueidentifier NOT NULL,
    [EventType] nvarchar(100) NOT NULL,
    PRIMARY KEY ([SubscriptionId], [EventType])
);
GO
