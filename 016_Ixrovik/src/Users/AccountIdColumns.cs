/*
 * A static catalog of the database columns that hold an account or role name, each paired with the
 * id column its resolution goes into, the identity space it belongs to, an optional T-SQL row
 * filter and a flag for whether the id is written on every save. Entries are built through the P
 * and R helpers, and Of narrows the list to one space by comparing Kind. Where one name column
 * holds both users and roles, two entries share it and the filters send each row to one id column:
 * in Ixrovik.Tasks a NULL AssigneeType passes the person filter, N'Role' passes the role filter,
 * and N'Agent' passes neither. NotReferences is a separate case-insensitive map, keyed by table
 * and column, of lookalike columns with the reason each is not a reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Users;

/// <summary>
/// One account-referencing <c>*Name</c> column and the <c>*Id</c> column that
/// may carry its resolution.
/// </summary>
public sealed class AccountIdColumn
{
    /// <summary>
    /// Nothing here is validated, so a null table or column name is stored as given. An omitted
    /// filter stays null, which the Filter summary defines as every row, and an omitted writesId
    /// leaves the column out of the synchronous startup pass.
    /// </summary>
    public AccountIdColumn(string table, string nameColumn, string idColumn, AccountReferenceKind kind, string filter = null, bool writesId = false)
    {
        // Every property is get-only, so an entry is fixed once built and the shared All list
        // cannot be altered through its items.
        Table = table;
        NameColumn = nameColumn;
        IdColumn = idColumn;
        Kind = kind;
        Filter = filter;
        WritesId = writesId;
    }

    /// <summary>Schema-qualified table, e.g. <c>Ixrovik.Tasks.Projects</c>.</summary>
    public string Table { get; }

    /// <summary>The account name column.</summary>
    public string NameColumn { get; }

    /// <summary>The companion id column (<c>*Id</c>).</summary>
    public string IdColumn { get; }

    /// <summary>
    /// Either Person or Role. Of filters on this value, and the helper that built the entry sets
    /// it, so a column's identity space follows from whether it was declared with P or R.
    /// </summary>
    public AccountReferenceKind Kind { get; }

    /// <summary>
    /// T-SQL predicate selecting the rows this column can reference, or
    /// <c>null</c> for every row.
    /// </summary>
    public string Filter { get; }

    /// <summary>
    /// Whether the application writes this column on every save. The
    /// synchronous startup pass of the backfill resolves only these.
    /// </summary>
    public bool WritesId { get; }

    /// <summary>"Table.Name-&gt;Id".</summary>
    public string Key => Table + "." + NameColumn + "->" + IdColumn;

    /// <summary>
    /// Returns Key, so a Projects creator entry prints as
    /// "Ixrovik.Tasks.Projects.CreatedBy-&gt;CreatedBySubjectId". That is why entries read well in
    /// logs and debugger views without any extra formatting.
    /// </summary>
    public override string ToString() => Key;
}

/// <summary>
/// Every column that stores an account or role name in the databases, and
/// the ones that merely look like one.
/// </summary>
public static class AccountIdColumns
{
    /// <summary>
    /// A predicate template whose {0} is replaced with the name of the column holding the
    /// principal's type. For example, string.Format(UserPrincipal, "PrincipalType") gives
    /// "[PrincipalType] = N'User'", which is the person filter for Ixrovik.Agents.Members. The
    /// square brackets quote the column name as T-SQL expects, and the N prefix marks the literal
    /// as Unicode to match nvarchar columns. Because this is a const, it already has its value when
    /// the static All initializer runs, so declaration order does not matter.
    /// </summary>
    private const string UserPrincipal = "[{0}] = N'User'";
    /// <summary>
    /// This is the role counterpart of UserPrincipal, and the two are used in pairs on the same
    /// type column. A row whose type is NULL or anything other than User or Role matches neither
    /// predicate, so such a row is resolved into neither id column.
    /// </summary>
    private const string RolePrincipal = "[{0}] = N'Role'";

    /// <summary>
    /// Builds a Person entry. The filter is optional and writesId defaults to false. This is the
    /// only helper that can set writesId, and in All just four entries set it: OAuthGrant,
    /// OAuthRequest, PreviewCodes and PreviewTickets, each mapping UserName to SubjectId.
    /// </summary>
    private static AccountIdColumn P(string table, string name, string id, string filter = null, bool writesId = false) => new AccountIdColumn(table, name, id, AccountReferenceKind.Person, filter, writesId);

    /// <summary>
    /// Builds a Role entry. The filter parameter has no default, so every role column must be
    /// declared with its row filter, and writesId is fixed to false. Role columns are therefore
    /// never part of the synchronous startup pass. All has three of these, one each for
    /// Agents.Members, Tasks and Tasks.ProjectMembers.
    /// </summary>
    private static AccountIdColumn R(string table, string name, string id, string filter) => new AccountIdColumn(table, name, id, AccountReferenceKind.Role, filter, writesId: false);

    /// <summary>All columns of one identity space.</summary>
    public static IEnumerable<AccountIdColumn> Of(AccountReferenceKind kind) => All.Where(column => column.Kind == kind);

    /// <summary>
    /// Every account-referencing column together with its companion id column.
    /// </summary>
    public static IReadOnlyList<AccountIdColumn> All { get; } = new[]
    {
        P("Ixrovik.Agents", "UserId", "OwnerSubjectId"),
        P("Ixrovik.Agents.Members", "PrincipalIdentifier", "PrincipalSubjectId", string.Format(UserPrincipal, "PrincipalType")),
        R("Ixrovik.Agents.Members", "PrincipalIdentifier", "PrincipalRoleId", string.Format(RolePrincipal, "PrincipalType")),
        P("Ixrovik.Agents.Members", "AddedBy", "AddedBySubjectId"),
        P("Ixrovik.Agents.AssignedSkills", "AssignedBy", "AssignedBySubjectId"),
        P("Ixrovik.Agents.Documents", "UploadedBy", "UploadedBySubjectId"),
        P("Ixrovik.Agents.FilesystemAllowances", "GrantedBy", "GrantedBySubjectId"),
        P("Ixrovik.Agents.OperationAllowances", "GrantedBy", "GrantedBySubjectId"),
        P("Ixrovik.Agents.LoadedTools", "LoadedBy", "LoadedBySubjectId"),
        P("Ixrovik.Agents.LoadedMemories", "LoadedBy", "LoadedBySubjectId"),
        P("Ixrovik.Agents.Logs", "UserId", "SubjectId"),
        P("Ixrovik.Agents.PromptQueue", "UserId", "SubjectId"),
        P("Ixrovik.Agents.ToolCalls", "ApprovalBy", "ApprovalBySubjectId"),
        P("Ixrovik.AgentMemories", "UserId", "SubjectId"),
        P("Ixrovik.AgentMemories", "CreatedBy", "CreatedBySubjectId"),
        P("Ixrovik.AiUsage", "UserId", "SubjectId"),
        P("Ixrovik.OAuthGrant", "UserName", "SubjectId", writesId: true),
        P("Ixrovik.OAuthRequest", "UserName", "SubjectId", writesId: true),
        P("Ixrovik.MediaUploadSagas", "SubjectUserName", "SubjectId"),
        P("Ixrovik.Tasks", "AssigneeId", "AssigneeSubjectId", filter: "ISNULL([AssigneeType], N'') NOT IN (N'Role', N'Agent')"),
        R("Ixrovik.Tasks", "AssigneeId", "AssigneeRoleId", "[AssigneeType] = N'Role'"),
        P("Ixrovik.Tasks", "CreatedBy", "CreatedBySubjectId"),
        P("Ixrovik.Tasks.Attachments", "UploadedBy", "UploadedBySubjectId"),
        P("Ixrovik.Tasks.Comments", "Author", "AuthorSubjectId"),
        P("Ixrovik.Tasks.Goals", "CreatedBy", "CreatedBySubjectId"),
        P("Ixrovik.Tasks.Goals", "UpdatedBy", "UpdatedBySubjectId"),
        P("Ixrovik.Tasks.Subgoals", "CreatedBy", "CreatedBySubjectId"),
        P("Ixrovik.Tasks.Subgoals", "UpdatedBy", "UpdatedBySubjectId"),
        P("Ixrovik.Tasks.GoalIssues", "CreatedBy", "CreatedBySubjectId"),
        P("Ixrovik.Tasks.GoalIssues", "UpdatedBy", "UpdatedBySubjectId"),
        P("Ixrovik.Tasks.GoalIssues", "ClosedBy", "ClosedBySubjectId"),
        P("Ixrovik.Tasks.GoalIssueHistory", "Actor", "ActorSubjectId"),
        P("Ixrovik.Tasks.GoalIssueTaskLinks", "CreatedBy", "CreatedBySubjectId"),
        P("Ixrovik.Tasks.QaCheckResults", "BeganBy", "BeganBySubjectId"),
        P("Ixrovik.Tasks.QaCheckResults", "ReportedBy", "ReportedBySubjectId"),
        P("Ixrovik.Tasks.QaCheckResults", "AbandonedBy", "AbandonedBySubjectId"),
        P("Ixrovik.Tasks.ProjectDependencies", "CreatedBy", "CreatedBySubjectId"),
        P("Ixrovik.Tasks.ProjectMembers", "MemberIdentifier", "MemberSubjectId", string.Format(UserPrincipal, "MemberType")),
        R("Ixrovik.Tasks.ProjectMembers", "MemberIdentifier", "MemberRoleId", string.Format(RolePrincipal, "MemberType")),
        P("Ixrovik.Tasks.ProjectMembers", "AddedBy", "AddedBySubjectId"),
        P("Ixrovik.Tasks.ProjectProperties", "CreatedBy", "CreatedBySubjectId"),
        P("Ixrovik.Tasks.Projects", "CreatedBy", "CreatedBySubjectId"),
        P("Ixrovik.Tasks.Projects", "ExecutionUserId", "ExecutionSubjectId"),
        P("Ixrovik.Notifications", "UserId", "SubjectId"),
        P("Ixrovik.Notifications.Subscriptions", "UserId", "SubjectId"),
        P("Ixrovik.SessionRegistry", "UserId", "SubjectId"),
        P("Ixrovik.SessionRegistry", "RevokedBy", "RevokedBySubjectId"),
        P("Ixrovik.SubscriptionRegistry", "UserId", "SubjectId"),
        P("Ixrovik.UserAvatars", "UserName", "SubjectId"),
        P("Ixrovik.UserBrowseHistory", "UserName", "SubjectId"),
        P("Ixrovik.UserDirectory", "UserName", "SubjectId"),
        P("Ixrovik.UserFavorites", "UserId", "SubjectId"),
        P("Ixrovik.UserPreferences", "UserName", "SubjectId"),
        P("Ixrovik.TranslationBatches", "InitiatedByUser", "InitiatedBySubjectId"),
        P("Ixrovik.Comments", "Author", "AuthorSubjectId"),
        P("Ixrovik.Comments", "ResolvedBy", "ResolvedBySubjectId"),
        P("Ixrovik.Comments.Images", "UploadedBy", "UploadedBySubjectId"),
        P("Ixrovik.CommentTags", "CreatedBy", "CreatedBySubjectId"),
        P("Ixrovik.SuggestedEdits", "Author", "AuthorSubjectId"),
        P("Ixrovik.SuggestedEdits", "UpdatedBy", "UpdatedBySubjectId"),
        P("Ixrovik.EditOperations", "Username", "SubjectId"),
        P("Ixrovik.ItemCollections", "CreatedBy", "CreatedBySubjectId"),
        P("Ixrovik.Reviews", "CreatedBy", "CreatedBySubjectId"),
        P("Ixrovik.ReviewAssignments", "ReviewerUserName", "ReviewerSubjectId"),
        P("Ixrovik.ReviewAssignments", "AssignedBy", "AssignedBySubjectId"),
        P("Ixrovik.PreviewCodes", "UserName", "SubjectId", writesId: true),
        P("Ixrovik.PreviewTickets", "UserName", "SubjectId", writesId: true),
        P("Ixrovik.RenderingAiChecks", "CheckedBy", "CheckedBySubjectId"),
        P("Ixrovik.RenderingAiCheckOverrides", "OverriddenBy", "OverriddenBySubjectId"),
        P("Ixrovik.SpellCheckWords", "CreatedBy", "CreatedBySubjectId"),
        P("Ixrovik.ComponentThumbnails", "ModifiedBy", "ModifiedBySubjectId"),
        P("Ixrovik.ContentWebhookSubscriptions", "CreatedBy", "CreatedBySubjectId")
    };

    /// <summary>
    /// Columns that look like an account or role name but are not one - each
    /// with the reason.
    /// </summary>
    public static IReadOnlyDictionary<string, string> NotReferences { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Ixrovik.Users.UserName"] = "the account itself",
        ["Ixrovik.Users.NormalizedUserName"] = "the account itself",
        ["Ixrovik.Agents.UserDisplayName"] = "display-name snapshot (fallback for a deleted account)",
        ["Ixrovik.Tasks.Comments.AuthorDisplayName"] = "display-name snapshot (fallback for a deleted account)",
        ["Ixrovik.Tasks.Projects.ExecutionUserDisplayName"] = "display-name snapshot (fallback for a deleted account)",
        ["Ixrovik.UserBrowseHistory.UserFullName"] = "display-name snapshot (fallback for a deleted account)",
        ["Ixrovik.Comments.AuthorDisplayName"] = "display-name snapshot (fallback for a deleted account)",
        ["Ixrovik.SuggestedEdits.AuthorDisplayName"] = "display-name snapshot (fallback for a deleted account)",
        ["Ixrovik.ReviewAssignments.ReviewerName"] = "the invitee's display name (guests have no account)",
        ["Ixrovik.ReviewAssignments.ReviewerEmail"] = "an email address (guests are invited by email)",
        ["Ixrovik.Comments.CmsAuthorId"] = "the CMS's own user id",
        ["Ixrovik.LinkedCmsTokens.CmsUserId"] = "the CMS's own user id",
        ["Ixrovik.LinkedCmsTokens.CmsUserEmail"] = "the CMS's own email",
        ["Ixrovik.ContentLocalWriteJournal.ActorNativeId"] = "the CMS's own user id",
        ["Ixrovik.ContentOutsideBursts.ActorsJson"] = "the CMS's own user ids",
        ["Ixrovik.ContentWebhookInbox.NativeActor"] = "the CMS's own user id",
        ["Ixrovik.FieldLocks.OwnerId"] = "a browser session id",
        ["Ixrovik.CaptureWorkers.CreatedBy"] = "display-name snapshot of who paired a capture worker (1105; shown in Settings, never resolved)",
        ["Ixrovik.PreviewCodes.MintAuthority"] = "the host[:port] a preview code was minted at (1100)",
        ["Ixrovik.OAuthToken.UserAgent"] = "an HTTP user agent",
        ["Ixrovik.IdentityMigrationMap.LegacyName"] = "the 1050 legacy-name map (admin repair)",
        ["Ixrovik.TranslationBatches__guid_rebuild.InitiatedByUser"] = "a transient rebuild table of migration 0002",
        ["Ixrovik.TranslationBatches.InitiatorSessionId"] = "a browser session id",
        ["Ixrovik.Agents.AutoReviewRequests.UserPrompt"] = "prompt text",
        ["Ixrovik.Agents.AutoReviews.UserAuthorization"] = "an authorization kind",
        ["Ixrovik.AccountIdBackfill.UnresolvedNames"] = "the backfill journal's own report",
        ["Ixrovik.Tasks.QaCoordinateReconciliations.Actor"] = "receipt with a fixed shape (1065); phase P2 decides",
        ["Ixrovik.Agents.Members.PrincipalType"] = "the kind of principal (User, Role)",
        ["Ixrovik.Tasks.ProjectMembers.MemberType"] = "the kind of member (User, Role)",
        ["Ixrovik.Tasks.AssigneeType"] = "the kind of assignee (user, Role, Agent)",
        ["Ixrovik.Tasks.Comments.AuthorType"] = "the kind of author (User, Agent)",
        ["Ixrovik.Tasks.GoalIssueHistory.ActorType"] = "the kind of actor",
        ["Ixrovik.FieldLocks.OwnerType"] = "the kind of lock owner (BrowserSession)",
        ["Ixrovik.Agents.Messages.Role"] = "the chat role of a message (user, assistant)"
    };
}
