/*
 * Summarizes goal issues into counts by disposition, review need, subject and severity. Each issue
 * becomes a count row of weight 1, so the same Calculate also serves grouped rows whose Count is
 * larger. Disposition totals use all rows, while the review, subject and severity figures use
 * unresolved rows only.
 */
namespace Ixrovik.Tasks;

using Models;

/// <summary>
/// Count defaults to 1, so a row for a single issue counts once and a grouped row sets a higher
/// weight.
/// </summary>
public sealed class IssueCountRow{public Guid?SubgoalId{get;set;}public string SubjectType{get;set;}public string SubjectKey{get;set;}public string Severity{get;set;}public string Disposition{get;set;}public bool NeedsHumanReview{get;set;}public int Count{get;set;}=1;}
public static class IssueTally{public static IssueSummary Calculate(IEnumerable<GoalIssue>input)=>Calculate(input.Select(x=>new IssueCountRow{SubgoalId=x.SubgoalId,SubjectType=x.SubjectType,SubjectKey=x.SubjectKey,Severity=x.Severity,Disposition=x.Disposition,NeedsHumanReview=x.NeedsHumanReview,Count=1}));
    /// <summary>
    /// Subjects are counted by distinct "type:key" and ignore Count: two unresolved rows for one
    /// subject with Count 3 each give 1 subject but 6 in the totals. The severity map has an entry
    /// for every known severity, with 0 for absent ones.
    /// </summary>
    public static IssueSummary Calculate(IEnumerable<IssueCountRow>input){var l=input.ToList();var unresolved=l.Where(x=>IssueLifecycle.Unresolved(x.Disposition)).ToList();return new(){Total=CountOf(l),Open=CountOf(l.Where(x=>x.Disposition=="Open")),AwaitingConfirmation=CountOf(l.Where(x=>x.Disposition=="AwaitingConfirmation")),Resolved=CountOf(l.Where(x=>x.Disposition=="Resolved")),Dismissed=CountOf(l.Where(x=>x.Disposition=="Dismissed")),NeedsHumanReview=CountOf(unresolved.Where(x=>x.NeedsHumanReview)),SubjectsWithUnresolvedIssues=unresolved.Select(x=>$"{x.SubjectType}:{x.SubjectKey}").Distinct().Count(),UnresolvedBySeverity=IssueLifecycle.Severities.ToDictionary(s=>s,s=>CountOf(unresolved.Where(x=>x.Severity==s)))};}
    internal static int CountOf(IEnumerable<IssueCountRow>set)=>set.Sum(x=>x.Count);}
