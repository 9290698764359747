using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout.Model;

namespace Ixrovik.Extensions.Layout;

/// <summary>One item's presentation layout.</summary>
public interface ILayoutExtension : IContentExtension
{
    /// <summary>The parsed layout of part of an <see cref="ContentRef"/>'s presentation.</summary>
    LayoutDocument LayoutOf(ContentRef item, LayoutKind kind);

    /// <summary>The default device id (the built-in <c>default</c> device).</summary>
    Guid? DefaultDeviceId();

    /// <summary>Initializes a newly created item's layout.</summary>
    void InitializeLayout(ContentRef target, LayoutDocument layout);
}

/// <summary>The read and capture of one layout's raw payload string.</summary>
public interface ILayoutPayloadExtension : IContentExtension
{
    /// <summary>A parsed rendering layout.</summary>
    RenderingLayout ReadRendering(string? payload, RenderingLayout? inherited = null);

    /// <summary>The payload of a rendering layout.</summary>
    string CaptureRendering(RenderingLayout rendering);

    /// <summary>The personalization rule block with its stable client action ids.</summary>
    PersonalizationRuleSet ReadRules(string? payload);

    /// <summary>Parses the personalization rules from their JSON form.</summary>
    PersonalizationRuleSet ReadRulesJson(string? payload);
    /// <summary>
    /// Serializes the personalization rules back to a payload string, the counterpart of ReadRules.
    /// </summary>
    string WriteRules(PersonalizationRuleSet rules);

    /// <summary>A layout definition's extra key-value parameters (e.g. <c>columns</c>).</summary>
    IReadOnlyDictionary<string, string> ReadParameters(string? payload);

    /// <summary>Serializes the extra parameters.</summary>
    string WriteParameters(IReadOnlyDictionary<string, string> parameters);

    /// <summary>Serializes the whole layout.</summary>
    string WriteLayout(LayoutDocument document);
}

/// <summary>A page's layout document as seen by one person.</summary>
public interface ILayoutDocumentViewExtension : IContentExtension
{
    /// <summary>
    /// Resolves the page's layout as the given person sees it, so two people may get different
    /// views of one page.
    /// </summary>
    Task<LayoutDocumentView> DocumentViewAsync(ContentRef page, ActingSubject person, CancellationToken cancellationToken = default);
}

/// <summary>Duplicates one component on a page.</summary>
public interface IComponentDuplicationExtension : IContentExtension
{
    /// <summary>
    /// Copies one component on a page and reports the result as a mutation outcome, not an
    /// exception.
    /// </summary>
    Task<MutationOutcome> DuplicateAsync(ComponentDuplication request, CancellationToken cancellationToken = default);
}
