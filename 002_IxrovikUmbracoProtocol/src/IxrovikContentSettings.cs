/*
 * Immutable record with one optional flag; null leaves the setting unspecified.
 */
namespace Ixrovik.Umbraco.Protocol;

public sealed record IxrovikContentSettings(
    bool? AllowEditInvariantFromNonDefault);
