namespace Ixrovik.Content.Contracts;

using Ixrovik.Utils;

/// <summary>
/// Everything an editing route must agree with between the server that wrote a
/// value and the server that saves it: which backend wrote the value, which
/// envelope schema that backend wrote, and the digest of the content schema
/// the value was written against.
/// </summary>
public sealed class EditingRouteMarker : IEquatable<EditingRouteMarker>
{
    /// <summary>The envelope the legacy profile keeps writing.</summary>
    public const int LegacyEnvelopeSchema = 1;

    /// <summary>The envelope schema the contract envelope writes.</summary>
    public const int ContractEnvelopeSchema = 2;

    /// <summary>
    /// Private so that every marker comes through a factory; the only one shown is ForContract,
    /// which fixes the envelope schema at the contract value.
    /// </summary>
    private EditingRouteMarker(
        string backendId,
        int envelopeSchema,
        string schemaFingerprint)
    {
        BackendId = backendId;
        EnvelopeSchema = envelopeSchema;
        SchemaFingerprint = schemaFingerprint;
    }

    /// <summary>The marker the contract envelope writes.</summary>
    public static EditingRouteMarker ForContract(
        string backendId,
        string schemaFingerprint)
    {
        // Both strings are checked by ContentArguments.Required before the constructor runs, so a
        // marker built here never holds a missing backend or fingerprint.
        return new EditingRouteMarker(
            ContentArguments.Required(backendId, nameof(backendId)),
            ContractEnvelopeSchema,
            ContentArguments.Required(schemaFingerprint, nameof(schemaFingerprint)));
    }

    /// <summary>
    /// Which backend owns the values. Two backends must never trade a value
    /// one of them wrote into the other.
    /// </summary>
    public string BackendId
    {
        get;
    }

    /// <summary>
    /// The envelope schema of the backend that wrote the values:
    /// <c>1</c> for the legacy envelope, <c>2</c> for the contract envelope.
    /// </summary>
    public int EnvelopeSchema
    {
        get;
    }

    /// <summary>
    /// The digest of the content schema the value was written against.
    /// </summary>
    public string SchemaFingerprint
    {
        get;
    }

    public bool Equals(EditingRouteMarker? other)
    {
        // All three parts must match, and the strings compare ordinally, so markers that differ
        // only by letter case are different routes.
        return other is not null &&
               string.Equals(BackendId, other.BackendId, StringComparison.Ordinal) &&
               EnvelopeSchema == other.EnvelopeSchema &&
               string.Equals(SchemaFingerprint, other.SchemaFingerprint, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj)
    {
        return obj is EditingRouteMarker other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Multiplying by the prime 397 before each XOR mixes the parts in order, so swapping the
        // backend and fingerprint strings usually gives a different hash.
        return ((StringComparer.Ordinal.GetHashCode(BackendId) * 397
                ^ EnvelopeSchema) * 397)
               ^ StringComparer.Ordinal.GetHashCode(SchemaFingerprint);
    }

    public override string ToString()
    {
        // The slash-joined form, for example "b1/2/abc", is only for display; Equals never reads
        // it.
        return $"{BackendId}/{EnvelopeSchema}/{SchemaFingerprint}";
    }
}
