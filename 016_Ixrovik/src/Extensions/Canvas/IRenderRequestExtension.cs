/*
 * A store extension that exposes a render request convention, with ISO 8601 and compact UTC date
 * formats.
 */
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Canvas;

public enum RenderRequestDateFormat
{
    Iso8601,
    CompactUtc
}

public interface IRenderRequestExtension : IContentExtension
{
    RenderRequestConvention Convention { get; }
}
