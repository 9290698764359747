-- Single sign-on identities of runtime accounts: an issuer's subject belongs to one Ixrovik user.

CREATE TABLE [dbo].[Ixrovik.ExternalLogins] (
    [Issuer] nvarchar(512) NOT NULL,
    [ExternalSubject] nvarchar(256) NOT NULL,
    [SubjectId] uniqueidentifier NOT NULL,
    [CreatedUtc] datetime2 NOT NULL,
    CONSTRAINT [PK_Ixrovik_ExternalLogins] PRIMARY KEY ([Issuer], [ExternalSubject])
);
GO
