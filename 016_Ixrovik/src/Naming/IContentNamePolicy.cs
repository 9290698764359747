namespace Ixrovik.Naming;

/// <summary>Applies the content-name policy at the create boundary.</summary>
public interface IContentNamePolicy
{
    /// <summary>
    /// Returns a name adjusted to satisfy the naming policy.
    /// </summary>
    string ProposeValidItemName(string name);
}
