using Ixrovik.Content.Contracts;
using Ixrovik.Personalization;

namespace Ixrovik.Extensions.Personalization;

/// <summary>Supplies names and readable contexts for personalization rule elements.</summary>
public interface IPersonalizationRuleElementsExtension : IContentExtension
{
    /// <summary>
    /// The canRead predicate filters elements by id, so the list never names an element the caller
    /// may not read.
    /// </summary>
    Task<List<RuleElementDto>> GetElementsAsync(
        string locale, string? actionAllowList, Func<Guid, bool> canRead, CancellationToken cancellationToken = default);
}

/// <summary>Reads and writes the client rule DTO.</summary>
public interface IPersonalizationRulesExtension : IContentExtension
{
    /// <summary>
    /// Parses a client rule payload, returning null when it yields no rule set.
    /// </summary>
    PersonalizationRuleSetDto? ReadClientRules(string payload);
    /// <summary>
    /// Serializes a client rule set, returning null when nothing is written.
    /// </summary>
    string? WriteClientRules(PersonalizationRuleSetDto rules);
}
