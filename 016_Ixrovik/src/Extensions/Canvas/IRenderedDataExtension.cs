/*
 * A store extension that answers a rendered-data read for a person over the vocabularies it lists.
 * RenderedDataRefusals holds the string codes for refused reads.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Canvas;

public static class RenderedDataRefusals
{
    public const string EntityNotShown = "rendered-data-entity-not-shown";
    public const string PersonRefused = "rendered-data-person-refused";
    public const string NotReadable = "rendered-data-not-readable";
    public const string Unavailable = "rendered-data-unavailable";
}

public interface IRenderedDataExtension : IContentExtension
{
    IReadOnlyCollection<string> Vocabularies { get; }

    Task<RenderedDataAnswer> ReadAsync(
        RenderedDataRead read,
        ActingSubject person,
        CancellationToken cancellationToken);
}
