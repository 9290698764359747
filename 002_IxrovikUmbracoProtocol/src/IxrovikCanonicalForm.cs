namespace Ixrovik.Umbraco.Protocol;

/// <summary>
///     The fixed metadata of the canonical form defined for protocol version 1.
/// </summary>
public static class IxrovikCanonicalForm
{
    /// <summary>The registered form name, "pcf1", whose number equals the protocol version.</summary>
    public const string Name = "pcf1";

    /// <summary>The registration number, equal to the protocol version.</summary>
    public const int Version = 1;
}
