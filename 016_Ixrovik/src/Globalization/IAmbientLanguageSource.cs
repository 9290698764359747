/*
 * Exposes the current language as one read-only string.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Globalization;

public interface IAmbientLanguageSource
{
    string Current { get; }
}
