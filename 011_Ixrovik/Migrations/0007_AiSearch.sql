-- AI search: embedding rows with their sketch columns and tags, centroids, generations,
-- embedding requests and provider batches, and the coarse candidate search.

CREATE TABLE [dbo].[Ixrovik.EmbeddingGenerations] (
    [GenerationId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Status] nvarchar(20) NOT NULL,
    [ProviderItemId] uniqueidentifier NULL,
    [ModelItemId] uniqueidentifier NULL,
    [ModelName] nvarchar(256) NULL,
    [Dimensions] int NULL,
    [SupportsImages] bit NOT NULL DEFAULT 0,
    [QueryPrefix] nvarchar(400) NULL,
    [DocumentPrefix] nvarchar(400) NULL,
    [PayloadVersion] int NOT NULL DEFAULT 1,
    [RebuildId] nvarchar(100) NULL,
    [CreatedUtc] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [ActivatedUtc] datetime2 NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.Embeddings] (
    [RowId] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Store] nvarchar(450) NULL,
    [ItemID] uniqueidentifier NOT NULL,
    [Languages] nvarchar(100) NOT NULL DEFAULT N'',
    [Embedding] varbinary(max) NOT NULL,
    [ClusterId] int NOT NULL DEFAULT 0,
    [GenerationId] int NOT NULL DEFAULT 0,
    [S1] real NOT NULL,
    [S2] real NOT NULL,
    [S3] real NOT NULL,
    [S4] real NOT NULL,
    [S5] real NOT NULL,
    [S6] real NOT NULL,
    [S7] real NOT NULL,
    [S8] real NOT NULL,
    [S9] real NOT NULL,
    [S10] real NOT NULL,
    [S11] real NOT NULL,
    [S12] real NOT NULL,
    [S13] real NOT NULL,
    [S14] real NOT NULL,
    [S15] real NOT NULL,
    [S16] real NOT NULL,
    [Hash] varbinary(32) NULL,
    [DateTime] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE UNIQUE INDEX [UX_Ixrovik_Embeddings_StoreItemLanguageGeneration] ON [dbo].[Ixrovik.Embeddings] ([Store], [ItemID], [Languages], [GenerationId], [RowId]);
GO

CREATE INDEX [IX_Ixrovik_Embeddings_StoreGenerationCluster] ON [dbo].[Ixrovik.Embeddings] ([Store], [GenerationId], [ClusterId]);
GO

CREATE TABLE [dbo].[Ixrovik.EmbeddingTags] (
    [RowId] bigint NOT NULL,
    [RefItemID] nvarchar(450) NOT NULL,
    [Store] nvarchar(450) NULL
);
GO

CREATE INDEX [IX_Ixrovik_EmbeddingTags_RowId_RefItemID] ON [dbo].[Ixrovik.EmbeddingTags] ([RowId], [RefItemID]);
GO

CREATE INDEX [IX_Ixrovik_EmbeddingTags_RefItemID] ON [dbo].[Ixrovik.EmbeddingTags] ([RefItemID]);
GO

CREATE TABLE [dbo].[Ixrovik.Centroids] (
    [GenerationId] int NOT NULL,
    [ClusterId] int NOT NULL,
    [Center] varbinary(max) NOT NULL,
    PRIMARY KEY ([GenerationId], [ClusterId])
);
GO

CREATE TABLE [dbo].[Ixrovik.EmbeddingRequests] (
    [Id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Store] nvarchar(450) NULL,
    [RebuildId] nvarchar(100) NOT NULL,
    [GenerationId] int NOT NULL DEFAULT 0,
    [ItemId] uniqueidentifier NOT NULL,
    [Language] nvarchar(50) NULL,
    [Kind] nvarchar(20) NOT NULL DEFAULT N'text',
    [ContentHash] varbinary(32) NULL,
    [TextContent] nvarchar(max) NOT NULL,
    [EstimatedTokens] int NOT NULL DEFAULT 0,
    [Status] nvarchar(20) NOT NULL,
    [RetryCount] int NOT NULL DEFAULT 0,
    [LastError] nvarchar(max) NULL,
    [Priority] int NOT NULL DEFAULT 0,
    [BatchId] bigint NULL,
    [CreatedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE INDEX [IX_Ixrovik_EmbeddingRequests_Status] ON [dbo].[Ixrovik.EmbeddingRequests] ([Status], [GenerationId]);
GO

CREATE INDEX [IX_Ixrovik_EmbeddingRequests_RebuildId] ON [dbo].[Ixrovik.EmbeddingRequests] ([RebuildId]);
GO

CREATE TABLE [dbo].[Ixrovik.EmbeddingBatches] (
    [Id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [RebuildId] nvarchar(100) NOT NULL,
    [ProviderId] nvarchar(256) NOT NULL,
    [ProviderBatchId] nvarchar(256) NULL,
    [ProviderInputFileId] nvarchar(256) NULL,
    [ProviderOutputFileId] nvarchar(256) NULL,
    [Status] nvarchar(20) NOT NULL,
    [RequestCount] int NOT NULL DEFAULT 0,
    [SubmittedAt] datetime2 NULL,
    [CompletedAt] datetime2 NULL,
    [ErrorMessage] nvarchar(max) NULL
);
GO

CREATE TABLE [dbo].[Ixrovik.EmbeddingBatchRequests] (
    [BatchId] bigint NOT NULL,
    [RequestId] bigint NOT NULL,
    PRIMARY KEY ([BatchId], [RequestId])
);
GO

CREATE TABLE [dbo].[Ixrovik.ProcessedEmbeddingOutputs] (
    [OutputFileId] nvarchar(256) NOT NULL PRIMARY KEY,
    [BatchId] bigint NULL,
    [RebuildId] nvarchar(100) NULL,
    [ProcessedAt] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
GO

CREATE TYPE [dbo].[Ixrovik.IntList] AS TABLE (
    [Value] int NOT NULL
);
GO

CREATE TYPE [dbo].[Ixrovik.BigList] AS TABLE (
    [Value] bigint NOT NULL
);
GO

CREATE TYPE [dbo].[Ixrovik.StringList] AS TABLE (
    [Value] nvarchar(450) NOT NULL
);
GO

CREATE TYPE [dbo].[Ixrovik.ClusterUpdateList] AS TABLE (
    [RowId] bigint NOT NULL,
    [ClusterId] int NOT NULL
);
GO

-- Coarse candidates of one store and generation within the probed clusters, ranked by the dot
-- product of the stored sketch with the query sketch. A row must carry at least one @RefAny tag
-- (when any is given), every @RefAll tag and no @RefNot tag. @TopK * @Alpha rows at most.
CREATE PROCEDURE [dbo].[IxrovikVectorSearchCoarse_ByTags]
    @Store nvarchar(450),
    @Clusters [dbo].[Ixrovik.IntList] READONLY,
    @RefAny [dbo].[Ixrovik.StringList] READONLY,
    @RefAll [dbo].[Ixrovik.StringList] READONLY,
    @RefNot [dbo].[Ixrovik.StringList] READONLY,
    @q1 real,
    @q2 real,
    @q3 real,
    @q4 real,
    @q5 real,
    @q6 real,
    @q7 real,
    @q8 real,
    @q9 real,
    @q10 real,
    @q11 real,
    @q12 real,
    @q13 real,
    @q14 real,
    @q15 real,
    @q16 real,
    @TopK int,
    @Alpha int,
    @GenerationId int
AS
BEGIN
    SELECT TOP (@TopK * @Alpha)
        e.[RowId],
        e.[ItemID],
        e.[Languages],
        CAST(e.[S1] * @q1 + e.[S2] * @q2 + e.[S3] * @q3 + e.[S4] * @q4 + e.[S5] * @q5 + e.[S6] * @q6 + e.[S7] * @q7 + e.[S8] * @q8 + e.[S9] * @q9 + e.[S10] * @q10 + e.[S11] * @q11 + e.[S12] * @q12 + e.[S13] * @q13 + e.[S14] * @q14 + e.[S15] * @q15 + e.[S16] * @q16 AS real) AS [Coarse],
        e.[Store]
    FROM [dbo].[Ixrovik.Embeddings] e
    WHERE e.[Store] = @Store
      AND e.[GenerationId] = @GenerationId
      AND e.[ClusterId] IN (SELECT c.[Value] FROM @Clusters c)
      AND (NOT EXISTS (SELECT 1 FROM @RefAny)
           OR EXISTS (SELECT 1 FROM [dbo].[Ixrovik.EmbeddingTags] t JOIN @RefAny a ON a.[Value] = t.[RefItemID] WHERE t.[RowId] = e.[RowId]))
      AND (SELECT COUNT(DISTINCT t.[RefItemID]) FROM [dbo].[Ixrovik.EmbeddingTags] t JOIN @RefAll a ON a.[Value] = t.[RefItemID] WHERE t.[RowId] = e.[RowId])
          = (SELECT COUNT(DISTINCT r.[Value]) FROM @RefAll r)
      AND NOT EXISTS (SELECT 1 FROM [dbo].[Ixrovik.EmbeddingTags] t JOIN @RefNot n ON n.[Value] = t.[RefItemID] WHERE t.[RowId] = e.[RowId])
    ORDER BY [Coarse] DESC, e.[RowId];
END
GO
