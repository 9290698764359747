namespace Ixrovik.Magnolia.Server.Reads;

/// <summary>
/// What one read proof is remembered under: the store, the subject it was proven for, the link
/// incarnation it was proven at and the Magnolia username it was proven as. A relink or another
/// username is another key, so it is proven afresh.
/// </summary>
internal sealed record MagnoliaReadProofKey(string StoreId, string Subject, long Incarnation, string Username);
