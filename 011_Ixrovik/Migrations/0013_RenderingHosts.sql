-- Rendering heads registered in the app: one row a head, named by its /ixrovik/proxy/ path
-- segment. Settings are JSON; the editor secret and preview key are kept only protected.
-- Every write names the revision it was made against.

CREATE TABLE [dbo].[Ixrovik.RenderingHosts] (
    [Name] nvarchar(32) NOT NULL PRIMARY KEY,
    [Settings] nvarchar(max) NOT NULL,
    [Secrets] varbinary(max) NOT NULL,
    [Revision] int NOT NULL,
    [UpdatedAtUtc] datetime2 NOT NULL,
    [UpdatedBy] uniqueidentifier NOT NULL
);
GO
