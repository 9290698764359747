using System.Collections.Generic;
using System.Linq;

namespace System.Web.Mvc;

/// <summary>
/// Restricts an action to the listed HTTP verbs.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class AcceptVerbsAttribute : ActionMethodSelectorAttribute
{
    public AcceptVerbsAttribute(HttpVerbs verbs)
        : this(Enum.GetValues<HttpVerbs>()
            .Where(verb => verb != HttpVerbs.None && verbs.HasFlag(verb))
            .Select(verb => verb.ToString().ToUpperInvariant())
            .ToArray())
    {
    }

    public AcceptVerbsAttribute(params string[] verbs)
    {
        if (verbs == null || verbs.Length == 0)
        {
            throw new ArgumentException("At least one verb is required.", nameof(verbs));
        }

        Verbs = verbs.ToList().AsReadOnly();
    }

    /// <summary>
    /// The verbs as given (upper case when taken from <see cref="HttpVerbs"/>); callers compare
    /// them case-insensitively.
    /// </summary>
    public ICollection<string> Verbs { get; }
}
