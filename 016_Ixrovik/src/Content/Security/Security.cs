/*
 * Models item access rules and converts them to and from pipe-delimited ACL text. Parse reads
 * tokens into ContentAccessRule values, Serialize writes them back through Append, and
 * AccessRightNames.For maps the ContentAccessRight enum onto the namespaced right strings those
 * rules carry. EditorAccessDecision holds one editor's write permissions and workflow position.
 */
namespace Ixrovik.Content.Security;

/// <summary>One content security expectation, preserving the ACL's entity scope.</summary>
public sealed class ContentAccessRule
{
    public ContentAccessRule(
        string accountName, string rightName, AccessRulePropagation propagation, AccessRulePermission permission)
    {
        AccountName = accountName ?? throw new ArgumentNullException(nameof(accountName));
        RightName = rightName ?? throw new ArgumentNullException(nameof(rightName));
        Propagation = propagation;
        Permission = permission;
    }
    public string AccountName { get; }
    public string RightName { get; }
    public AccessRulePropagation Propagation { get; }
    public AccessRulePermission Permission { get; }
    /// <summary>
    /// Display text, not the wire format: propagation prints by enum name and permission as a sign,
    /// e.g. "domain\Editor Entity +item:read".
    /// </summary>
    public override string ToString() => $"{AccountName} {Propagation} {(Permission == AccessRulePermission.Allow ? '+' : '-')}{RightName}";
}

/// <summary>Namespaced Sitecore rights and their centralized command mapping.</summary>
public static class AccessRightNames
{
    public const string ItemRead = "item:read";
    public const string ItemWrite = "item:write";
    public const string ItemCreate = "item:create";
    public const string ItemDelete = "item:delete";
    public const string ItemRename = "item:rename";
    public const string ItemAdmin = "item:admin";
    public const string LanguageRead = "language:read";
    public const string LanguageWrite = "language:write";
    public const string WorkflowStateWrite = "workflowState:write";
    public const string Any = "*";
    /// <summary>
    /// Only the seven listed enum values map; any other value throws ArgumentOutOfRangeException.
    /// ItemAdmin, WorkflowStateWrite and Any are reachable only as constants.
    /// </summary>
    public static string For(ContentAccessRight right) => right switch
    {
        ContentAccessRight.Read => ItemRead,
        ContentAccessRight.Write => ItemWrite,
        ContentAccessRight.Create => ItemCreate,
        ContentAccessRight.Rename => ItemRename,
        ContentAccessRight.Delete => ItemDelete,
        ContentAccessRight.LanguageRead => LanguageRead,
        ContentAccessRight.LanguageWrite => LanguageWrite,
        _ => throw new ArgumentOutOfRangeException(nameof(right), right, null)
    };
}

/// <summary>Stable serialization for Sitecore's pipe-delimited ACL transport.</summary>
public static class AccessRuleCodec
{
    public static IReadOnlyList<ContentAccessRule> Parse(string? value)
    {
        var rules = new List<ContentAccessRule>();
        // Null, empty or whitespace input yields an empty list rather than throwing.
        if (string.IsNullOrWhiteSpace(value)) return rules;
        var tokens = new List<string>();
        // Empty segments, such as the one after a trailing pipe, are dropped so they never count
        // as tokens.
        foreach (var token in value.Split('|')) { var trimmed = token.Trim(); if (trimmed.Length > 0) tokens.Add(trimmed); }
        for (var index = 0; index < tokens.Count;)
        {
            // Skips any token that is not an ar marker; an ar as the final token also ends the
            // loop, because index then passes the count.
            if (!string.Equals(tokens[index], "ar", StringComparison.OrdinalIgnoreCase) || ++index >= tokens.Count) { index++; continue; }
            // Propagation resets for each ar segment, so signed rights before that segment's pe or
            // pd are ignored. Example: ar|domain\Editor|pe|+item:read|pd|-item:write yields an
            // Entity allow of item:read and a Descendants deny of item:write.
            var account = tokens[index++]; AccessRulePropagation? propagation = null;
            while (index < tokens.Count && !string.Equals(tokens[index], "ar", StringComparison.OrdinalIgnoreCase))
            {
                var token = tokens[index++];
                // A later pe or pd switches propagation for the rights that follow; other tokens
                // without a sign and at least one more character are skipped.
                if (string.Equals(token, "pe", StringComparison.OrdinalIgnoreCase)) propagation = AccessRulePropagation.Entity;
                else if (string.Equals(token, "pd", StringComparison.OrdinalIgnoreCase)) propagation = AccessRulePropagation.Descendants;
                else if (propagation is not null && token.Length >= 2 && (token[0] is '+' or '-'))
                    rules.Add(new ContentAccessRule(account, token[1..], propagation.Value, token[0] == '+' ? AccessRulePermission.Allow : AccessRulePermission.Deny));
            }
        }
        return rules;
    }

    public static string Serialize(IEnumerable<ContentAccessRule> rules)
    {
        if (rules is null) throw new ArgumentNullException(nameof(rules));
        var output = new System.Text.StringBuilder();
        foreach (var rule in rules)
        {
            // Any has no single marker, so it is written twice, pe then pd; Parse reads these back
            // as separate Entity and Descendants rules.
            if (rule.Propagation == AccessRulePropagation.Any) { Append(output, rule, "pe"); Append(output, rule, "pd"); }
            else Append(output, rule, rule.Propagation == AccessRulePropagation.Entity ? "pe" : "pd");
        }
        // Each segment ends with a pipe; no rules gives an empty string, which Parse reads back as
        // no rules.
        return output.ToString();
    }
    private static void Append(System.Text.StringBuilder builder, ContentAccessRule rule, string propagation) =>
        builder.Append("ar|").Append(rule.AccountName).Append('|').Append(propagation).Append('|')
            .Append(rule.Permission == AccessRulePermission.Allow ? '+' : '-').Append(rule.RightName).Append('|');
}

public sealed class EditorAccessDecision
{
    /// <summary>
    /// Stores values as given; isFinalState is kept separately from workflowState.IsFinal, and
    /// workflowState may be null.
    /// </summary>
    public EditorAccessDecision(
        bool canWriteItem, bool canWriteLanguage, bool canWriteWorkflow, bool hasWorkflow,
        Ixrovik.Content.Workflows.WorkflowStateDescriptor? workflowState, bool isFinalState)
    {
        CanWriteItem = canWriteItem; CanWriteLanguage = canWriteLanguage;
        CanWriteWorkflow = canWriteWorkflow; HasWorkflow = hasWorkflow;
        WorkflowState = workflowState; IsFinalState = isFinalState;
    }
    public bool CanWriteItem { get; }
    public bool CanWriteLanguage { get; }
    public bool CanWriteWorkflow { get; }
    public bool HasWorkflow { get; }
    public Ixrovik.Content.Workflows.WorkflowStateDescriptor? WorkflowState { get; }
    public bool IsFinalState { get; }
}
