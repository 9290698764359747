-- Agents: the agent rows, their conversation, tool calls, reviews, queues, triggers, allowances
-- and memories.

CREATE TABLE [dbo].[Ixrovik.Agents] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(400) NULL,
    [Description] nvarchar(max) NULL,
    [SessionId] uniqueidentifier NULL,
    [UserId] nvarchar(256) NULL,
    [OwnerSubjectId] nvarchar(256) NULL,
    [RunSubjectId] nvarchar(256) NULL,
    [UserDisplayName] nvarchar(256) NULL,
    [ProfileId] uniqueidentifier NULL,
    [ProfileName] nvarchar(400) NULL,
    [OriginalProfileId] uniqueidentifier NULL,
    [Model] nvarchar(256) NULL,
    [Mode] nvarchar(50) NULL,
    [ReasoningEffort] nvarchar(50) NULL,
    [Status] nvarchar(50) NOT NULL,
    [StatusMessage] nvarchar(max) NULL,
    [VisibilityMode] nvarchar(50) NULL,
    [CreatedDate] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [UpdatedDate] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [LastMessageDate] datetime2 NULL,
    [MessageCount] int NOT NULL DEFAULT 0,
    [CostLimit] decimal(18,6) NULL,
    [Currency] nvarchar(10) NULL,
    [AgentContext] nvarchar(max) NULL,
    [ParentAgentId] uniqueidentifier NULL,
    [ProjectId] uniqueidentifier NULL,
    [TaskId] uniqueidentifier NULL,
    [InstanceId] nvarchar(200) NULL,
    [InstanceAssignedUtc] datetime2 NULL,
    [ApprovalGeneration] bigint NOT NULL DEFAULT 0,
    [SkillToolLoadingVersion] int NOT NULL DEFAULT 0,
    [CacheMarkerMessageIndex] int NULL,
    [CompressionMarkerIndex] int NULL,
    [CompressedSummary] nvarchar(max) NULL,
    [ContextUsedTokens] int NULL,
    [ContextBreakdownJson] nvarchar(max) NULL,
    [TotalTokensUsed] int NOT NULL DEFAULT 0,
    [TotalInputTokens] int NOT NULL DEFAULT 0,
    [TotalOutputTokens] int NOT NULL DEFAULT 0,
    [TotalCachedInputTokens] int NOT NULL DEFAULT 0,
    [TotalCacheWriteTokens] int NOT NULL DEFAULT 0,
    [TotalReasoningTokens] int NOT NULL DEFAULT 0,
    [TotalInputAudioTokens] int NOT NULL DEFAULT 0,
    [TotalOutputAudioTokens] int NOT NULL DEFAULT 0,
    [TotalOutputImageTokens] int NOT NULL DEFAULT 0,
    [TotalReviewTokens] bigint NOT NULL DEFAULT 0,
    [TotalCost] decimal(18,6) NOT NULL DEFAULT 0,
    [TotalInputTokenCost] decimal(18,6) NOT NULL DEFAULT 0,
    [TotalOutputTokenCost] decimal(18,6) NOT NULL DEFAULT 0,
    [TotalCachedInputTokenCost] decimal(18,6) NOT NULL DEFAULT 0,
    [TotalCacheWriteTokenCost] decimal(18,6) NOT NULL DEFAULT 0,
    [TotalImageCost] decimal(18,6) NOT NULL DEFAULT 0,
    [TotalInputAudioCost] decimal(18,6) NOT NULL DEFAULT 0,
    [TotalOutputAudioCost] decimal(18,6) NOT NULL DEFAULT 0,
    [TotalOutputImageCost] decimal(18,6) NOT NULL DEFAULT 0,
    [TotalMarkupCost] decimal(18,6) NOT NULL DEFAULT 0,
    [TotalReportedCost] decimal(18,6) NOT NULL DEFAULT 0,
    [TotalReviewCost] decimal(18,6) NOT NULL DEFAULT 0,
    [DescendantCost] decimal(18,6) NOT NULL DEFAULT 0
);
GO

CREATE INDEX [IX_Ixrovik_Agents_UserId] ON [dbo].[Ixrovik.Agents] ([UserId]);
GO

CREATE INDEX [IX_Ixrovik_Agents_ParentAgentId] ON [dbo].[Ixrovik.Agents] ([ParentAgentId]);
GO

CREATE INDEX [IX_Ixrovik_Agents_ProjectId] ON [dbo].[Ixrovik.Agents] ([ProjectId]);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.Messages] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NOT NULL,
    [MessageIndex] int NOT NULL,
    [Role] nvarchar(50) NOT NULL,
    [Content] nvarchar(max) NULL,
    [Name] nvarchar(256) NULL,
    [ToolCallId] nvarchar(255) NULL,
    [MessageType] nvarchar(50) NULL,
    [IsCompleted] bit NOT NULL DEFAULT 0,
    [InputTokens] int NOT NULL DEFAULT 0,
    [OutputTokens] int NOT NULL DEFAULT 0,
    [CachedInputTokens] int NOT NULL DEFAULT 0,
    [CacheWriteTokens] int NOT NULL DEFAULT 0,
    [ReasoningTokens] int NULL,
    [InputTokenCost] decimal(18,6) NOT NULL DEFAULT 0,
    [OutputTokenCost] decimal(18,6) NOT NULL DEFAULT 0,
    [CachedInputTokenCost] decimal(18,6) NOT NULL DEFAULT 0,
    [CacheWriteTokenCost] decimal(18,6) NOT NULL DEFAULT 0,
    [TotalCost] decimal(18,6) NOT NULL DEFAULT 0,
    [Currency] nvarchar(10) NULL,
    [ResponseTimeMs] int NULL,
    [TimeToFirstChunkMs] int NULL,
    [CreatedDate] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [EditOperations] nvarchar(max) NULL,
    [LongRunningTaskIds] nvarchar(max) NULL,
    [Metadata] nvarchar(max) NULL,
    [Reasoning] nvarchar(max) NULL,
    [ReasoningDetails] nvarchar(max) NULL,
    [RequestId] uniqueidentifier NULL,
    [LogicalTurnId] uniqueidentifier NULL,
    [AttemptId] uniqueidentifier NULL,
    [RunId] uniqueidentifier NULL,
    [ModelItemId] uniqueidentifier NULL,
    [ProviderItemId] uniqueidentifier NULL,
    [ModelName] nvarchar(256) NULL,
    [ProviderName] nvarchar(256) NULL,
    [ProviderUsageJson] nvarchar(max) NULL,
    CONSTRAINT [UX_Ixrovik_AgentMessages_AgentId_MessageIndex] UNIQUE ([AgentId], [MessageIndex])
);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.ToolCalls] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [MessageId] uniqueidentifier NOT NULL,
    [ToolCallId] nvarchar(255) NOT NULL,
    [CallOrdinal] int NULL,
    [FunctionName] nvarchar(100) NOT NULL,
    [FunctionArguments] nvarchar(max) NULL,
    [FunctionResult] nvarchar(max) NULL,
    [FunctionError] nvarchar(max) NULL,
    [ThoughtSignature] nvarchar(max) NULL,
    [IsCompleted] bit NOT NULL DEFAULT 0,
    [ResponseTimeMs] int NULL,
    [ResultBytes] bigint NULL,
    [CreatedDate] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [ApprovalBy] nvarchar(256) NULL,
    [ApprovalAt] datetime2 NULL,
    [ApprovalSource] nvarchar(32) NULL,
    [ApprovalBatchId] nvarchar(64) NULL,
    [ApprovalFingerprint] char(64) NULL,
    [ApprovalGeneration] bigint NULL,
    [AncestorGenerationsDigest] char(64) NULL,
    [FrozenApprovalRequirement] nvarchar(64) NULL,
    [BindingVersion] int NULL,
    [AutoReviewId] uniqueidentifier NULL,
    [AutoApprovalRunId] uniqueidentifier NULL,
    [ExecutionClaimId] uniqueidentifier NULL,
    [ExecutionSource] nvarchar(32) NULL,
    [ExecutionStartedAt] datetime2 NULL,
    [ExecutionCompletedAt] datetime2 NULL,
    [IsPruned] bit NULL,
    [PrunedAt] datetime2 NULL,
    CONSTRAINT [UX_Ixrovik_AgentToolCalls_MessageId_ToolCallId] UNIQUE ([MessageId], [ToolCallId])
);
GO

CREATE UNIQUE INDEX [UX_Ixrovik_AgentToolCalls_MessageId_CallOrdinal] ON [dbo].[Ixrovik.Agents.ToolCalls] ([MessageId], [CallOrdinal]) WHERE [CallOrdinal] IS NOT NULL;
GO

CREATE TABLE [dbo].[Ixrovik.Agents.ToolCallRichContent] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [MessageId] uniqueidentifier NOT NULL,
    [ToolCallId] nvarchar(255) NOT NULL,
    [ContentJson] nvarchar(max) NOT NULL,
    [CreatedDate] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [UpdatedDate] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CONSTRAINT [UX_Ixrovik_AgentToolCallRichContent_MessageId_ToolCallId] UNIQUE ([MessageId], [ToolCallId])
);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.AutoReviews] (
    [ReviewId] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NOT NULL,
    [MessageId] uniqueidentifier NULL,
    [ToolCallId] nvarchar(255) NOT NULL,
    [BatchId] nvarchar(64) NOT NULL,
    [RunId] uniqueidentifier NULL,
    [Fingerprint] char(64) NULL,
    [Generation] bigint NOT NULL,
    [State] nvarchar(32) NOT NULL,
    [Decision] nvarchar(32) NOT NULL,
    [RecommendedOutcome] nvarchar(64) NULL,
    [RiskLevel] nvarchar(32) NULL,
    [UserAuthorization] nvarchar(64) NULL,
    [ReasonCode] nvarchar(64) NULL,
    [Rationale] nvarchar(1000) NULL,
    [Failure] nvarchar(1000) NULL,
    [PromptVersion] nvarchar(32) NOT NULL,
    [PolicyVersion] nvarchar(32) NOT NULL,
    [ModelItemId] uniqueidentifier NULL,
    [ModelName] nvarchar(256) NULL,
    [BatchInputTokens] int NULL,
    [BatchOutputTokens] int NULL,
    [BatchCost] decimal(18,6) NULL,
    [DurationMs] int NULL,
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_AgentAutoReviews_AgentId] ON [dbo].[Ixrovik.Agents.AutoReviews] ([AgentId]);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.AutoReviewRequests] (
    [RequestId] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NOT NULL,
    [MessageId] uniqueidentifier NULL,
    [BatchId] nvarchar(64) NOT NULL,
    [RunId] uniqueidentifier NULL,
    [Generation] bigint NOT NULL,
    [Attempt] int NOT NULL,
    [ModelName] nvarchar(256) NULL,
    [PromptVersion] nvarchar(32) NOT NULL,
    [SystemPrompt] nvarchar(max) NULL,
    [UserPrompt] nvarchar(max) NULL,
    [Response] nvarchar(max) NULL,
    [Error] nvarchar(1000) NULL,
    [InputTokens] int NULL,
    [OutputTokens] int NULL,
    [Cost] decimal(18,6) NULL,
    [DurationMs] int NULL,
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.Requests] (
    [RequestId] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NOT NULL,
    [Origin] nvarchar(64) NOT NULL,
    [Status] nvarchar(32) NOT NULL,
    [ParentRequestId] uniqueidentifier NULL,
    [AttemptsJson] nvarchar(max) NULL,
    [Revision] bigint NOT NULL DEFAULT 0,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [UpdatedAt] datetime2 NULL,
    [CompletedAt] datetime2 NULL
);
GO

CREATE INDEX [IX_Ixrovik_AgentRequests_AgentId] ON [dbo].[Ixrovik.Agents.Requests] ([AgentId]);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.Logs] (
    [LogId] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NULL,
    [ProjectId] uniqueidentifier NULL,
    [TaskId] uniqueidentifier NULL,
    [RunId] uniqueidentifier NULL,
    [SessionId] uniqueidentifier NULL,
    [UserId] nvarchar(256) NULL,
    [ParentAgentId] uniqueidentifier NULL,
    [MessageId] uniqueidentifier NULL,
    [ToolCallId] nvarchar(255) NULL,
    [EventType] nvarchar(100) NOT NULL,
    [Stage] nvarchar(100) NULL,
    [Status] nvarchar(100) NULL,
    [Source] nvarchar(100) NULL,
    [Seq] int NULL,
    [Summary] nvarchar(max) NULL,
    [PayloadPreview] nvarchar(max) NULL,
    [ResultPreview] nvarchar(max) NULL,
    [MetadataJson] nvarchar(max) NULL,
    [DurationMs] int NULL,
    [Success] bit NULL,
    [Error] nvarchar(max) NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_AgentLogs_AgentId_CreatedAt] ON [dbo].[Ixrovik.Agents.Logs] ([AgentId], [CreatedAt]);
GO

CREATE INDEX [IX_Ixrovik_AgentLogs_ProjectId_CreatedAt] ON [dbo].[Ixrovik.Agents.Logs] ([ProjectId], [CreatedAt]);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.Members] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NOT NULL,
    [PrincipalType] nvarchar(50) NOT NULL,
    [PrincipalIdentifier] nvarchar(256) NOT NULL,
    [PrincipalSubjectId] nvarchar(256) NULL,
    [AccessLevel] nvarchar(50) NOT NULL,
    [AddedBy] nvarchar(256) NULL,
    [AddedBySubjectId] nvarchar(256) NULL,
    [AddedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_AgentMembers_AgentId] ON [dbo].[Ixrovik.Agents.Members] ([AgentId]);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.AssignedSkills] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NOT NULL,
    [SkillId] uniqueidentifier NOT NULL,
    [AssignedBy] nvarchar(256) NULL,
    [Reason] nvarchar(max) NULL,
    [ToolSelectionJson] nvarchar(max) NULL,
    [AssignedDate] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_AgentAssignedSkills_AgentId] ON [dbo].[Ixrovik.Agents.AssignedSkills] ([AgentId]);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.LoadedTools] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NOT NULL,
    [ToolName] nvarchar(200) NOT NULL,
    [LoadedBy] nvarchar(256) NULL,
    [Reason] nvarchar(max) NULL,
    [GrantSourcesJson] nvarchar(max) NULL,
    [LoadedDate] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CONSTRAINT [UX_Ixrovik_AgentLoadedTools_AgentId_ToolName] UNIQUE ([AgentId], [ToolName])
);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.LoadedMemories] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NOT NULL,
    [MemoryId] uniqueidentifier NOT NULL,
    [LoadedBy] nvarchar(256) NULL,
    [Reason] nvarchar(max) NULL,
    [LoadedDate] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CONSTRAINT [UX_Ixrovik_AgentLoadedMemories_AgentId_MemoryId] UNIQUE ([AgentId], [MemoryId])
);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.Documents] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NOT NULL,
    [FileName] nvarchar(400) NOT NULL,
    [FileSize] bigint NOT NULL,
    [ContentType] nvarchar(200) NULL,
    [FileContent] varbinary(max) NULL,
    [ExtractedText] nvarchar(max) NULL,
    [UploadedBy] nvarchar(256) NOT NULL,
    [UploadedDate] datetime2 NOT NULL,
    [Source] nvarchar(16) NULL,
    [Title] nvarchar(400) NULL,
    [Revision] int NOT NULL DEFAULT 1,
    [UpdatedDate] datetime2 NULL
);
GO

CREATE INDEX [IX_Ixrovik_AgentDocuments_AgentId] ON [dbo].[Ixrovik.Agents.Documents] ([AgentId]);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.PromptQueue] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [TargetAgentId] uniqueidentifier NOT NULL,
    [SourceAgentId] uniqueidentifier NULL,
    [UserId] nvarchar(256) NULL,
    [Prompt] nvarchar(max) NOT NULL,
    [Data] nvarchar(max) NULL,
    [Priority] int NOT NULL DEFAULT 0,
    [Status] int NOT NULL DEFAULT 0,
    [DedupeKey] nvarchar(200) NULL,
    [RequestId] uniqueidentifier NULL,
    [CreatedDate] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [ScheduledFor] datetime2 NULL,
    [ProcessedDate] datetime2 NULL
);
GO

CREATE INDEX [IX_Ixrovik_AgentPromptQueue_TargetAgentId_Status] ON [dbo].[Ixrovik.Agents.PromptQueue] ([TargetAgentId], [Status]);
GO

CREATE UNIQUE INDEX [UX_Ixrovik_AgentPromptQueue_TargetAgentId_DedupeKey] ON [dbo].[Ixrovik.Agents.PromptQueue] ([TargetAgentId], [DedupeKey]) WHERE [DedupeKey] IS NOT NULL;
GO

CREATE TABLE [dbo].[Ixrovik.Agents.TriggerSubscriptions] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NOT NULL,
    [TriggerName] nvarchar(100) NOT NULL,
    [Filter] nvarchar(max) NULL,
    [IsActive] bit NOT NULL DEFAULT 1,
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_AgentTriggerSubscriptions_TriggerName] ON [dbo].[Ixrovik.Agents.TriggerSubscriptions] ([TriggerName]);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.TriggerWindows] (
    [AgentId] uniqueidentifier NOT NULL,
    [TriggerName] nvarchar(100) NOT NULL,
    [WindowStartUtc] datetime2(0) NOT NULL,
    [WindowEndUtc] datetime2(0) NOT NULL,
    [PromptLimit] int NOT NULL,
    [Admitted] int NOT NULL DEFAULT 0,
    [Coalesced] int NOT NULL DEFAULT 0,
    [State] tinyint NOT NULL DEFAULT 0,
    [ClosedAtUtc] datetime2 NULL,
    [DoneAtUtc] datetime2 NULL,
    [Outcome] nvarchar(200) NULL,
    PRIMARY KEY ([AgentId], [TriggerName], [WindowStartUtc])
);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.TriggerAdmissions] (
    [Seq] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NOT NULL,
    [TriggerName] nvarchar(100) NOT NULL,
    [WindowStartUtc] datetime2(0) NOT NULL,
    [AdmissionKey] nvarchar(200) NOT NULL,
    [Coalesced] bit NOT NULL DEFAULT 0,
    [AdmittedAtUtc] datetime2 NOT NULL,
    [Store] nvarchar(450) NULL,
    [ItemId] uniqueidentifier NULL,
    [TypeId] uniqueidentifier NULL,
    [Line] nvarchar(1000) NULL,
    CONSTRAINT [UX_Ixrovik_AgentTriggerAdmissions_Key] UNIQUE ([AgentId], [TriggerName], [AdmissionKey])
);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.FilesystemAllowances] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NULL,
    [ProjectId] uniqueidentifier NULL,
    [NormalizedPath] nvarchar(1000) NOT NULL,
    [OperationType] nvarchar(100) NOT NULL,
    [Source] nvarchar(100) NULL,
    [GrantedBy] nvarchar(256) NULL,
    [GrantedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [RevokedAt] datetime2 NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.Agents.OperationAllowances] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AgentId] uniqueidentifier NULL,
    [ProjectId] uniqueidentifier NULL,
    [TaskId] uniqueidentifier NULL,
    [Store] nvarchar(450) NULL,
    [ItemId] uniqueidentifier NULL,
    [OperationType] nvarchar(100) NOT NULL,
    [ScopeType] nvarchar(50) NULL,
    [Source] nvarchar(100) NULL,
    [GrantedBy] nvarchar(256) NULL,
    [GrantedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [RevokedAt] datetime2 NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.AgentMemories] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [UserId] nvarchar(256) NULL,
    [ProfileId] uniqueidentifier NULL,
    [ScopeId] uniqueidentifier NULL,
    [ScopeStore] nvarchar(450) NULL,
    [Languages] nvarchar(400) NULL,
    [LoadMode] nvarchar(50) NULL,
    [Title] nvarchar(400) NULL,
    [Content] nvarchar(max) NOT NULL,
    [CreatedBy] nvarchar(256) NULL,
    [CreatedDate] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [UpdatedDate] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_AgentMemories_UserId_ProfileId] ON [dbo].[Ixrovik.AgentMemories] ([UserId], [ProfileId]);
GO
