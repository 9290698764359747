-- Per-person preview: the one-time codes a rendering host redeems, and the tickets they become.
-- Only hashes of codes and tickets are kept. A ticket carries its code's grant (person, host,
-- audience key, stores, bindings) so a gateway read needs no join.

CREATE TABLE [dbo].[Ixrovik.PreviewCodes] (
    [CodeId] uniqueidentifier NOT NULL PRIMARY KEY,
    [CodeHash] varbinary(32) NOT NULL,
    [SubjectId] uniqueidentifier NOT NULL,
    [UserName] nvarchar(256) NOT NULL,
    [SecurityStamp] uniqueidentifier NOT NULL,
    [HostName] nvarchar(256) NOT NULL,
    [Audience] varbinary(max) NOT NULL,
    [Stores] nvarchar(max) NOT NULL,
    [EditSessionId] uniqueidentifier NULL,
    [ReviewId] uniqueidentifier NULL,
    [ReviewAssignmentId] uniqueidentifier NULL,
    [MintAuthority] nvarchar(512) NULL,
    [CaptureJobId] uniqueidentifier NULL,
    [CaptureAttemptId] uniqueidentifier NULL,
    [IssuedUtc] datetime2 NOT NULL,
    [ExpiresUtc] datetime2 NOT NULL,
    [CapUtc] datetime2 NOT NULL,
    [SpentUtc] datetime2 NULL,
    [Outcome] nvarchar(64) NULL,
    [TicketId] uniqueidentifier NULL,
    [RevokedUtc] datetime2 NULL,
    [RevokedReason] nvarchar(32) NULL,
    CONSTRAINT [UX_Ixrovik_PreviewCodes_CodeHash] UNIQUE ([CodeHash])
);
GO

CREATE INDEX [IX_Ixrovik_PreviewCodes_SubjectId] ON [dbo].[Ixrovik.PreviewCodes] ([SubjectId]);
GO

CREATE TABLE [dbo].[Ixrovik.PreviewTickets] (
    [TicketId] uniqueidentifier NOT NULL PRIMARY KEY,
    [TicketHash] varbinary(32) NOT NULL,
    [CodeId] uniqueidentifier NOT NULL,
    [SubjectId] uniqueidentifier NOT NULL,
    [UserName] nvarchar(256) NOT NULL,
    [SecurityStamp] uniqueidentifier NOT NULL,
    [HostName] nvarchar(256) NOT NULL,
    [Audience] varbinary(max) NOT NULL,
    [Stores] nvarchar(max) NOT NULL,
    [EditSessionId] uniqueidentifier NULL,
    [ReviewId] uniqueidentifier NULL,
    [ReviewAssignmentId] uniqueidentifier NULL,
    [CaptureJobId] uniqueidentifier NULL,
    [IssuedUtc] datetime2 NOT NULL,
    [ExpiresUtc] datetime2 NOT NULL,
    [CapUtc] datetime2 NOT NULL,
    [ReplacedUtc] datetime2 NULL,
    [RevokedUtc] datetime2 NULL,
    [RevokedReason] nvarchar(32) NULL,
    [RefusalStatus] int NULL,
    [RefusalCode] nvarchar(64) NULL,
    [RefusalMessage] nvarchar(1000) NULL,
    [RefusalStore] nvarchar(256) NULL,
    [RefusalAtUtc] datetime2 NULL,
    CONSTRAINT [UX_Ixrovik_PreviewTickets_TicketHash] UNIQUE ([TicketHash])
);
GO

CREATE INDEX [IX_Ixrovik_PreviewTickets_SubjectId] ON [dbo].[Ixrovik.PreviewTickets] ([SubjectId]);
GO

CREATE INDEX [IX_Ixrovik_PreviewTickets_CodeId] ON [dbo].[Ixrovik.PreviewTickets] ([CodeId]);
GO
