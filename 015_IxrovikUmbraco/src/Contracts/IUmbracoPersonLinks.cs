using Ixrovik.Content;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>The link between a person and an Umbraco user, within one scope.</summary>
public interface IUmbracoPersonLinks
{
    /// <summary>
    /// The link between this person and an Umbraco user, in the given scope.
    /// </summary>
    UmbracoPersonLink LinkOf(string scope, ActingSubject person);
}
