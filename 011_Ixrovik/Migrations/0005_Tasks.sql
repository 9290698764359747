-- Projects and tasks, goals, goal issues and QA checks.

CREATE TABLE [dbo].[Ixrovik.Tasks.Projects] (
    [ProjectId] uniqueidentifier NOT NULL PRIMARY KEY,
    [ParentProjectId] uniqueidentifier NULL,
    [Title] nvarchar(400) NOT NULL,
    [Description] nvarchar(max) NULL,
    [Status] nvarchar(50) NOT NULL,
    [TaskPrefix] nvarchar(20) NULL,
    [NextTaskSequence] int NOT NULL DEFAULT 1,
    [CostLimit] decimal(18,6) NULL,
    [CostUsed] decimal(18,6) NOT NULL DEFAULT 0,
    [MaxConcurrentAgents] int NOT NULL DEFAULT 1,
    [DefaultAgentMode] nvarchar(50) NULL,
    [CreatedBy] nvarchar(256) NOT NULL,
    [CreatedBySubjectId] nvarchar(256) NULL,
    [ExecutionUserId] nvarchar(256) NULL,
    [ExecutionSubjectId] nvarchar(256) NULL,
    [ExecutionUserDisplayName] nvarchar(256) NULL,
    [SourceProjectTemplateId] uniqueidentifier NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [UpdatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks.ProjectMembers] (
    [MemberId] uniqueidentifier NOT NULL PRIMARY KEY,
    [ProjectId] uniqueidentifier NOT NULL,
    [MemberType] nvarchar(50) NOT NULL,
    [MemberIdentifier] nvarchar(256) NOT NULL,
    [MemberSubjectId] nvarchar(256) NULL,
    [Permission] nvarchar(50) NOT NULL,
    [AddedBy] nvarchar(256) NOT NULL,
    [AddedBySubjectId] nvarchar(256) NULL,
    [AddedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_TaskProjectMembers_ProjectId] ON [dbo].[Ixrovik.Tasks.ProjectMembers] ([ProjectId]);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks.ProjectDependencies] (
    [ProjectDependencyId] uniqueidentifier NOT NULL PRIMARY KEY,
    [ProjectId] uniqueidentifier NOT NULL,
    [DependsOnProjectId] uniqueidentifier NOT NULL,
    [DependencyType] nvarchar(50) NOT NULL,
    [CreatedBy] nvarchar(256) NOT NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks.ProjectProperties] (
    [PropertyId] uniqueidentifier NOT NULL PRIMARY KEY,
    [ProjectId] uniqueidentifier NOT NULL,
    [PropertyKey] nvarchar(200) NOT NULL,
    [ValueType] nvarchar(50) NOT NULL,
    [StringValue] nvarchar(max) NULL,
    [ItemCollectionId] uniqueidentifier NULL,
    [CreatedBy] nvarchar(256) NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [UpdatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CONSTRAINT [UX_Ixrovik_TaskProjectProperties_ProjectId_PropertyKey] UNIQUE ([ProjectId], [PropertyKey])
);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks] (
    [TaskId] uniqueidentifier NOT NULL PRIMARY KEY,
    [TaskKey] nvarchar(50) NULL,
    [ProjectId] uniqueidentifier NOT NULL,
    [ParentTaskId] uniqueidentifier NULL,
    [TaskType] nvarchar(50) NULL,
    [Title] nvarchar(400) NOT NULL,
    [Description] nvarchar(max) NULL,
    [Status] nvarchar(50) NOT NULL,
    [AssigneeType] nvarchar(50) NULL,
    [AssigneeId] nvarchar(256) NULL,
    [AssignedAgentId] uniqueidentifier NULL,
    [Priority] nvarchar(20) NULL,
    [DueDate] datetime2 NULL,
    [SortOrder] int NOT NULL DEFAULT 0,
    [SourceTaskTemplateId] uniqueidentifier NULL,
    [BatchId] uniqueidentifier NULL,
    [DecisionData] nvarchar(max) NULL,
    [ResultData] nvarchar(max) NULL,
    [TemplateTodoData] nvarchar(max) NULL,
    [CreatedBy] nvarchar(256) NOT NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [UpdatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_Tasks_ProjectId] ON [dbo].[Ixrovik.Tasks] ([ProjectId]);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks.Comments] (
    [CommentId] uniqueidentifier NOT NULL PRIMARY KEY,
    [TaskId] uniqueidentifier NOT NULL,
    [Text] nvarchar(max) NOT NULL,
    [Author] nvarchar(256) NOT NULL,
    [AuthorDisplayName] nvarchar(256) NULL,
    [AuthorType] nvarchar(50) NULL,
    [AuthorAgentId] uniqueidentifier NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_TaskComments_TaskId] ON [dbo].[Ixrovik.Tasks.Comments] ([TaskId]);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks.Dependencies] (
    [DependencyId] uniqueidentifier NOT NULL PRIMARY KEY,
    [TaskId] uniqueidentifier NOT NULL,
    [DependsOnTaskId] uniqueidentifier NOT NULL,
    [DependencyType] nvarchar(50) NOT NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks.Attachments] (
    [AttachmentId] uniqueidentifier NOT NULL PRIMARY KEY,
    [TaskId] uniqueidentifier NOT NULL,
    [FileName] nvarchar(400) NOT NULL,
    [FileType] nvarchar(200) NULL,
    [StoredPath] nvarchar(1000) NOT NULL,
    [FileSize] bigint NOT NULL,
    [UploadedBy] nvarchar(256) NOT NULL,
    [UploadedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [FileContent] varbinary(max) NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks.Goals] (
    [GoalId] uniqueidentifier NOT NULL PRIMARY KEY,
    [ProjectId] uniqueidentifier NOT NULL,
    [Title] nvarchar(400) NOT NULL,
    [Description] nvarchar(max) NULL,
    [SourceGoalTemplateId] uniqueidentifier NULL,
    [SourceGoalTemplateName] nvarchar(400) NULL,
    [Status] nvarchar(50) NOT NULL,
    [DataJson] nvarchar(max) NULL,
    [TargetScopeJson] nvarchar(max) NULL,
    [SortOrder] int NOT NULL DEFAULT 0,
    [IssueRevision] bigint NOT NULL DEFAULT 0,
    [CreatedBy] nvarchar(256) NOT NULL,
    [CreatedByType] nvarchar(50) NOT NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [UpdatedBy] nvarchar(256) NOT NULL,
    [UpdatedByType] nvarchar(50) NOT NULL,
    [UpdatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_TaskGoals_ProjectId] ON [dbo].[Ixrovik.Tasks.Goals] ([ProjectId]);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks.Subgoals] (
    [SubgoalId] uniqueidentifier NOT NULL PRIMARY KEY,
    [GoalId] uniqueidentifier NOT NULL,
    [Title] nvarchar(400) NOT NULL,
    [Description] nvarchar(max) NULL,
    [TargetStore] nvarchar(450) NULL,
    [TargetItemId] uniqueidentifier NULL,
    [TargetItemLanguage] nvarchar(50) NULL,
    [TargetItemPath] nvarchar(1000) NULL,
    [Status] nvarchar(50) NOT NULL,
    [DataJson] nvarchar(max) NULL,
    [SortOrder] int NOT NULL DEFAULT 0,
    [CreatedBy] nvarchar(256) NOT NULL,
    [CreatedByType] nvarchar(50) NOT NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [UpdatedBy] nvarchar(256) NOT NULL,
    [UpdatedByType] nvarchar(50) NOT NULL,
    [UpdatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_TaskSubgoals_GoalId] ON [dbo].[Ixrovik.Tasks.Subgoals] ([GoalId]);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks.GoalIssues] (
    [IssueId] uniqueidentifier NOT NULL PRIMARY KEY,
    [GoalId] uniqueidentifier NOT NULL,
    [SubgoalId] uniqueidentifier NULL,
    [SubjectType] nvarchar(50) NULL,
    [SubjectKey] nvarchar(450) NULL,
    [SubjectLabel] nvarchar(1000) NULL,
    [TargetStore] nvarchar(450) NULL,
    [TargetItemId] uniqueidentifier NULL,
    [Language] nvarchar(50) NULL,
    [CategoryKey] nvarchar(200) NULL,
    [CategoryTitle] nvarchar(400) NULL,
    [OccurrenceKey] nvarchar(450) NULL,
    [IdentityHash] nvarchar(128) NULL,
    [Severity] nvarchar(20) NULL,
    [Title] nvarchar(1000) NULL,
    [Suggestion] nvarchar(max) NULL,
    [LocationJson] nvarchar(max) NULL,
    [EvidenceJson] nvarchar(max) NULL,
    [Disposition] nvarchar(50) NULL,
    [ResolutionMode] nvarchar(50) NULL,
    [ClosureBasis] nvarchar(50) NULL,
    [ClosureReason] nvarchar(max) NULL,
    [ClosedAt] datetime2 NULL,
    [ClosedBy] nvarchar(256) NULL,
    [NeedsHumanReview] bit NOT NULL DEFAULT 0,
    [ReviewReason] nvarchar(max) NULL,
    [Producer] nvarchar(200) NULL,
    [FirstSeenAt] datetime2 NOT NULL,
    [LastSeenAt] datetime2 NOT NULL,
    [CreatedBy] nvarchar(256) NULL,
    [CreatedByType] nvarchar(50) NULL,
    [UpdatedBy] nvarchar(256) NULL,
    [UpdatedByType] nvarchar(50) NULL,
    [UpdatedAt] datetime2 NOT NULL,
    [Version] rowversion NOT NULL
);
GO

CREATE INDEX [IX_Ixrovik_TaskGoalIssues_GoalId] ON [dbo].[Ixrovik.Tasks.GoalIssues] ([GoalId]);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks.GoalIssueHistory] (
    [HistoryId] uniqueidentifier NOT NULL PRIMARY KEY,
    [IssueId] uniqueidentifier NOT NULL,
    [Action] nvarchar(50) NOT NULL,
    [PreviousDisposition] nvarchar(50) NULL,
    [Disposition] nvarchar(50) NULL,
    [Basis] nvarchar(50) NULL,
    [Reason] nvarchar(max) NULL,
    [Actor] nvarchar(256) NULL,
    [ActorType] nvarchar(50) NULL,
    [TaskId] uniqueidentifier NULL,
    [Producer] nvarchar(200) NULL,
    [ObservedAt] datetime2 NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_TaskGoalIssueHistory_IssueId] ON [dbo].[Ixrovik.Tasks.GoalIssueHistory] ([IssueId]);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks.GoalIssueTaskLinks] (
    [LinkId] uniqueidentifier NOT NULL PRIMARY KEY,
    [IssueId] uniqueidentifier NOT NULL,
    [TaskId] uniqueidentifier NULL,
    [OriginalTaskId] uniqueidentifier NOT NULL,
    [TaskTitle] nvarchar(400) NULL,
    [Active] bit NOT NULL DEFAULT 1,
    [CreatedBy] nvarchar(256) NULL,
    [CompletedAt] datetime2 NULL
);
GO

CREATE INDEX [IX_Ixrovik_TaskGoalIssueTaskLinks_IssueId] ON [dbo].[Ixrovik.Tasks.GoalIssueTaskLinks] ([IssueId]);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks.GoalIssueTaskOperations] (
    [GoalId] uniqueidentifier NOT NULL,
    [OperationKey] nvarchar(200) NOT NULL,
    [RequestHash] nvarchar(128) NOT NULL,
    [ResponseJson] nvarchar(max) NOT NULL,
    PRIMARY KEY ([GoalId], [OperationKey])
);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks.QaCheckResults] (
    [GoalId] uniqueidentifier NOT NULL,
    [DomainKey] nvarchar(450) NOT NULL,
    [CheckKey] nvarchar(200) NOT NULL,
    [SubgoalId] uniqueidentifier NULL,
    [Generation] bigint NOT NULL,
    [Fingerprint] nvarchar(128) NOT NULL,
    [State] nvarchar(50) NOT NULL,
    [Outcome] nvarchar(50) NULL,
    [Reason] nvarchar(max) NULL,
    [BeganAt] datetime2 NOT NULL,
    [ReportedAt] datetime2 NULL,
    [BeginKey] uniqueidentifier NOT NULL,
    [BeginHash] nvarchar(128) NOT NULL,
    [ReportHash] nvarchar(128) NULL,
    [ResponseJson] nvarchar(max) NULL,
    [DefinitionJson] nvarchar(max) NOT NULL,
    [SubjectJson] nvarchar(max) NOT NULL,
    [BeginIssuesJson] nvarchar(max) NOT NULL,
    [BeganBy] nvarchar(256) NULL,
    [BeganByAgentId] uniqueidentifier NULL,
    [ReportedBy] nvarchar(256) NULL,
    [AbandonedAt] datetime2 NULL,
    [AbandonedBy] nvarchar(256) NULL,
    [AbandonReason] nvarchar(max) NULL,
    PRIMARY KEY ([GoalId], [DomainKey])
);
GO

CREATE TABLE [dbo].[Ixrovik.Tasks.QaCoordinateReconciliations] (
    [GoalId] uniqueidentifier NOT NULL,
    [PlanToken] nvarchar(200) NOT NULL,
    [Actor] nvarchar(256) NULL,
    [Reason] nvarchar(max) NULL,
    [BeforeJson] nvarchar(max) NULL,
    [ChangesJson] nvarchar(max) NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_TaskQaCoordinateReconciliations_GoalId] ON [dbo].[Ixrovik.Tasks.QaCoordinateReconciliations] ([GoalId]);
GO
