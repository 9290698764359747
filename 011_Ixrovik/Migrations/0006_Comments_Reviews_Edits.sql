-- Comments and their mirror of native backend comments, suggested edits, reviews and item
-- collections, edit history with field locks, and rendering AI checks.

CREATE TABLE [dbo].[Ixrovik.Comments] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [MainItemStore] nvarchar(450) NULL,
    [MainItemId] uniqueidentifier NOT NULL,
    [Language] nvarchar(50) NOT NULL,
    [Version] int NOT NULL,
    [ItemId] uniqueidentifier NULL,
    [FieldId] uniqueidentifier NULL,
    [FieldValue] nvarchar(max) NULL,
    [ParentCommentId] uniqueidentifier NULL,
    [QuoteParentComment] bit NOT NULL DEFAULT 0,
    [RangeStart] int NULL,
    [RangeEnd] int NULL,
    [Author] nvarchar(255) NULL,
    [AuthorDisplayName] nvarchar(255) NULL,
    [Created] datetime NOT NULL,
    [Text] nvarchar(max) NOT NULL,
    [IsResolved] bit NOT NULL DEFAULT 0,
    [ResolvedBy] nvarchar(255) NULL,
    [ResolvedDate] datetime NULL,
    [Tags] nvarchar(max) NULL,
    [SuggestedEditId] uniqueidentifier NULL,
    [TargetKind] nvarchar(20) NULL,
    [TargetStore] nvarchar(450) NULL,
    [TargetLanguage] nvarchar(50) NULL,
    [TargetVersion] int NULL,
    [Residence] nvarchar(20) NOT NULL DEFAULT N'local',
    [Origin] nvarchar(20) NULL,
    [NativeState] nvarchar(20) NULL,
    [NativeId] nvarchar(100) NULL,
    [NativeParentId] nvarchar(100) NULL,
    [NativeVersion] bigint NULL,
    [NativeFieldKey] nvarchar(200) NULL,
    [CmsAuthorId] nvarchar(100) NULL,
    [LocaleScope] nvarchar(10) NULL,
    [ContextMainStore] nvarchar(450) NULL,
    [ContextMainId] uniqueidentifier NULL,
    [ContextMainLanguage] nvarchar(50) NULL,
    [ContextMainVersion] int NULL,
    [NativeRequest] nvarchar(max) NULL,
    [NativeBeforeSet] nvarchar(max) NULL
);
GO

CREATE INDEX [IX_Ixrovik_Comments_MainItem] ON [dbo].[Ixrovik.Comments] ([MainItemStore], [MainItemId]);
GO

CREATE INDEX [IX_Ixrovik_Comments_Native] ON [dbo].[Ixrovik.Comments] ([TargetStore], [NativeId]);
GO

CREATE UNIQUE INDEX [UX_IxrovikComments_OnePosting] ON [dbo].[Ixrovik.Comments] ([MainItemStore], [MainItemId], [Author]) WHERE [Residence] = N'native' AND [NativeState] = N'posting';
GO

CREATE TABLE [dbo].[Ixrovik.CommentTags] (
    [CommentId] uniqueidentifier NOT NULL,
    [Store] nvarchar(450) NULL,
    [ItemId] uniqueidentifier NOT NULL,
    [ReferenceKind] nvarchar(20) NULL,
    [Created] datetime NOT NULL,
    [CreatedBy] nvarchar(256) NULL
);
GO

CREATE INDEX [IX_Ixrovik_CommentTags_CommentId] ON [dbo].[Ixrovik.CommentTags] ([CommentId]);
GO

CREATE INDEX [IX_Ixrovik_CommentTags_ItemId] ON [dbo].[Ixrovik.CommentTags] ([ItemId]);
GO

CREATE TABLE [dbo].[Ixrovik.CommentMirrorGenerations] (
    [Store] nvarchar(450) NOT NULL,
    [EntryId] uniqueidentifier NOT NULL,
    [Generation] bigint NOT NULL DEFAULT 0,
    [ListedUtc] datetime2 NULL,
    PRIMARY KEY ([Store], [EntryId])
);
GO

CREATE TABLE [dbo].[Ixrovik.CommentMirrorTombstones] (
    [Store] nvarchar(450) NOT NULL,
    [NativeId] nvarchar(100) NOT NULL,
    [EntryId] uniqueidentifier NOT NULL,
    [TombstonedUtc] datetime2 NOT NULL,
    PRIMARY KEY ([Store], [NativeId])
);
GO

CREATE TABLE [dbo].[Ixrovik.Comments.Images] (
    [ImageId] uniqueidentifier NOT NULL PRIMARY KEY,
    [Scope] nvarchar(50) NOT NULL,
    [ScopeId] uniqueidentifier NULL,
    [ScopeStore] nvarchar(450) NULL,
    [ScopeLanguage] nvarchar(50) NULL,
    [ScopeVersion] int NULL,
    [CommentId] uniqueidentifier NULL,
    [ContentType] nvarchar(100) NOT NULL,
    [FileName] nvarchar(400) NOT NULL,
    [FileSize] bigint NOT NULL,
    [Content] varbinary(max) NOT NULL,
    [UploadedBy] nvarchar(256) NOT NULL,
    [UploadedAt] datetime2 NOT NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.SuggestedEdits] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [MainItemStore] nvarchar(450) NULL,
    [TargetStore] nvarchar(450) NULL,
    [MainItemId] uniqueidentifier NOT NULL,
    [MainItemLanguage] nvarchar(50) NOT NULL,
    [MainItemVersion] int NOT NULL,
    [ItemId] uniqueidentifier NOT NULL,
    [ItemLanguage] nvarchar(50) NULL,
    [ItemVersion] int NULL,
    [FieldId] uniqueidentifier NULL,
    [OldValue] nvarchar(max) NOT NULL,
    [NewValue] nvarchar(max) NOT NULL,
    [Author] nvarchar(255) NULL,
    [AuthorDisplayName] nvarchar(255) NULL,
    [Created] datetime2 NOT NULL,
    [Status] nvarchar(50) NOT NULL,
    [UpdatedBy] nvarchar(255) NOT NULL,
    [Updated] datetime2 NOT NULL,
    [Comments] nvarchar(max) NULL,
    [Type] nvarchar(50) NOT NULL
);
GO

CREATE INDEX [IX_Ixrovik_SuggestedEdits_MainItem] ON [dbo].[Ixrovik.SuggestedEdits] ([MainItemStore], [MainItemId]);
GO

CREATE TABLE [dbo].[Ixrovik.ItemCollections] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(400) NULL,
    [CreatedBy] nvarchar(256) NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE [dbo].[Ixrovik.ItemCollectionItems] (
    [CollectionId] uniqueidentifier NOT NULL,
    [Store] nvarchar(450) NOT NULL,
    [ItemId] uniqueidentifier NOT NULL,
    [Language] nvarchar(50) NOT NULL,
    [ItemVersion] int NULL,
    [IncludeSubitems] bit NOT NULL DEFAULT 0,
    PRIMARY KEY ([CollectionId], [Store], [ItemId], [Language])
);
GO

CREATE TABLE [dbo].[Ixrovik.Reviews] (
    [ReviewId] uniqueidentifier NOT NULL PRIMARY KEY,
    [CollectionId] uniqueidentifier NOT NULL,
    [Title] nvarchar(400) NULL,
    [Language] nvarchar(50) NULL,
    [CreatedBy] nvarchar(256) NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [ExpiresAtUtc] datetime2 NULL,
    [SecretHash] nvarchar(200) NULL,
    [RequiredApprovals] int NULL,
    [UpdateWorkflowOnCompletion] bit NOT NULL DEFAULT 0,
    [ShareCommentsAndSuggestions] bit NOT NULL DEFAULT 0,
    [FinalDecision] nvarchar(50) NULL,
    [FinalDecisionDate] datetime2 NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.ReviewAssignments] (
    [AssignmentId] uniqueidentifier NOT NULL PRIMARY KEY,
    [ReviewId] uniqueidentifier NOT NULL,
    [ReviewerEmail] nvarchar(256) NOT NULL,
    [ReviewerName] nvarchar(256) NULL,
    [ReviewerUserName] nvarchar(256) NULL,
    [AssignedBy] nvarchar(256) NULL,
    [AssignedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [InvitationSentDate] datetime2 NULL,
    [LinkToken] uniqueidentifier NULL
);
GO

CREATE INDEX [IX_Ixrovik_ReviewAssignments_ReviewId] ON [dbo].[Ixrovik.ReviewAssignments] ([ReviewId]);
GO

CREATE INDEX [IX_Ixrovik_ReviewAssignments_LinkToken] ON [dbo].[Ixrovik.ReviewAssignments] ([LinkToken]);
GO

CREATE TABLE [dbo].[Ixrovik.ReviewDecisions] (
    [DecisionId] uniqueidentifier NOT NULL PRIMARY KEY,
    [AssignmentId] uniqueidentifier NOT NULL,
    [Store] nvarchar(450) NOT NULL,
    [ItemId] uniqueidentifier NOT NULL,
    [ItemLanguage] nvarchar(50) NOT NULL,
    [ItemVersion] int NULL,
    [Decision] nvarchar(50) NULL,
    [DecisionDate] datetime2 NULL,
    CONSTRAINT [UX_Ixrovik_ReviewDecisions_Item] UNIQUE ([AssignmentId], [Store], [ItemId], [ItemLanguage], [ItemVersion])
);
GO

CREATE TYPE [dbo].[Ixrovik.ScopedReviewItemList] AS TABLE (
    [Store] nvarchar(450) NOT NULL,
    [ItemId] uniqueidentifier NOT NULL,
    [ItemLanguage] nvarchar(50) NOT NULL,
    [ItemVersion] int NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.EditOperations] (
    [Id] nvarchar(100) NOT NULL PRIMARY KEY,
    [Type] nvarchar(100) NOT NULL,
    [MainItemId] uniqueidentifier NOT NULL,
    [MainItemLanguage] nvarchar(50) NULL,
    [MainItemVersion] int NOT NULL,
    [MainItemPath] nvarchar(1000) NULL,
    [MainItemStore] nvarchar(450) NULL,
    [Parameters] nvarchar(max) NULL,
    [IsUndone] bit NOT NULL DEFAULT 0,
    [SubjectId] nvarchar(256) NULL,
    [Username] nvarchar(256) NULL,
    [Date] datetime2 NOT NULL,
    [UndoDate] datetime2 NULL,
    [SessionId] uniqueidentifier NULL,
    [Title] nvarchar(400) NULL,
    [AI] bit NOT NULL DEFAULT 0,
    [Focus] nvarchar(max) NULL,
    [ItemId] uniqueidentifier NULL,
    [FieldId] uniqueidentifier NULL,
    [AgentId] uniqueidentifier NULL,
    [ToolCallId] nvarchar(255) NULL,
    [Description] nvarchar(max) NULL,
    [ExecutionStatus] nvarchar(50) NULL,
    [TargetStore] nvarchar(450) NULL,
    [TargetLanguage] nvarchar(50) NULL,
    [TargetVersion] int NULL
);
GO

CREATE INDEX [IX_Ixrovik_EditOperations_MainItemId] ON [dbo].[Ixrovik.EditOperations] ([MainItemId]);
GO

CREATE INDEX [IX_Ixrovik_EditOperations_SessionId] ON [dbo].[Ixrovik.EditOperations] ([SessionId]);
GO

CREATE TYPE [dbo].[Ixrovik.EditOperationList] AS TABLE (
    [Id] nvarchar(100) NOT NULL,
    [Type] nvarchar(100) NULL,
    [MainItemId] uniqueidentifier NULL,
    [MainItemLanguage] nvarchar(50) NULL,
    [MainItemVersion] int NULL,
    [Parameters] nvarchar(max) NULL,
    [IsUndone] bit NULL,
    [SubjectId] nvarchar(256) NULL,
    [Username] nvarchar(256) NULL,
    [Date] datetime2 NULL,
    [UndoDate] datetime2 NULL,
    [SessionId] uniqueidentifier NULL,
    [Title] nvarchar(400) NULL,
    [AI] bit NULL,
    [Focus] nvarchar(max) NULL,
    [ItemId] uniqueidentifier NULL,
    [FieldId] uniqueidentifier NULL,
    [AgentId] uniqueidentifier NULL,
    [ToolCallId] nvarchar(255) NULL,
    [Description] nvarchar(max) NULL,
    [MainItemPath] nvarchar(1000) NULL,
    [ExecutionStatus] nvarchar(50) NULL,
    [MainItemStore] nvarchar(450) NULL,
    [TargetStore] nvarchar(450) NULL,
    [TargetLanguage] nvarchar(50) NULL,
    [TargetVersion] int NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.FieldLocks] (
    [FieldLockId] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Store] nvarchar(450) NOT NULL,
    [SessionId] uniqueidentifier NOT NULL,
    [ItemId] uniqueidentifier NOT NULL,
    [Language] nvarchar(50) NOT NULL,
    [Version] int NOT NULL,
    [FieldId] uniqueidentifier NOT NULL,
    [LockDate] datetime2 NOT NULL,
    [OwnerType] nvarchar(50) NULL,
    [OwnerId] nvarchar(100) NULL,
    CONSTRAINT [UX_Ixrovik_FieldLocks_Field] UNIQUE ([Store], [ItemId], [Language], [Version], [FieldId])
);
GO

CREATE INDEX [IX_Ixrovik_FieldLocks_SessionId] ON [dbo].[Ixrovik.FieldLocks] ([SessionId]);
GO

CREATE TABLE [dbo].[Ixrovik.RenderingAiChecks] (
    [ApprovalHash] varchar(64) NOT NULL,
    [PromptVersion] nvarchar(32) NOT NULL,
    [RenderingId] uniqueidentifier NOT NULL,
    [ModelName] nvarchar(256) NULL,
    [Summary] nvarchar(2000) NULL,
    [Findings] nvarchar(max) NOT NULL,
    [HighCount] int NOT NULL DEFAULT 0,
    [InputTokens] int NULL,
    [OutputTokens] int NULL,
    [Cost] decimal(18,6) NULL,
    [DurationMs] int NULL,
    [CheckedBy] nvarchar(256) NOT NULL,
    [CheckedAtUtc] datetime2 NOT NULL,
    PRIMARY KEY ([ApprovalHash], [PromptVersion])
);
GO

CREATE TABLE [dbo].[Ixrovik.RenderingAiCheckOverrides] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ApprovalHash] varchar(64) NOT NULL,
    [PromptVersion] nvarchar(32) NOT NULL,
    [RenderingId] uniqueidentifier NOT NULL,
    [OverriddenBy] nvarchar(256) NOT NULL,
    [OverriddenAtUtc] datetime2 NOT NULL,
    [Reason] nvarchar(2000) NOT NULL,
    [Findings] nvarchar(max) NULL
);
GO

CREATE INDEX [IX_Ixrovik_RenderingAiCheckOverrides_ApprovalHash] ON [dbo].[Ixrovik.RenderingAiCheckOverrides] ([ApprovalHash]);
GO
