using System.Collections.Generic;

namespace Ixrovik.Extensions.Changes;

/// <summary>
/// What a store observed about one resource: identified, at a revision, and the values it read there. The revision is
/// the proof and the values attach to it, none borrowed from elsewhere. <see cref="StoreId"/> leads: stores number
/// their own resources, so the pair is the identity.
/// </summary>
public sealed class ObservedValues
{
    /// <summary>
    /// Store, kind and native id must be non-blank; revision and values must be non-null. An empty
    /// values list is accepted and means the observation read nothing.
    /// </summary>
    public ObservedValues(string storeId, string resourceKind, string nativeId, RevisionIdentity revision, IReadOnlyList<ObservedFieldValue> values)
    {
        if (string.IsNullOrWhiteSpace(storeId)) throw new System.ArgumentException("An observation names its store.", nameof(storeId));
        if (string.IsNullOrWhiteSpace(resourceKind)) throw new System.ArgumentException("An observation names its resource kind.", nameof(resourceKind));
        if (string.IsNullOrWhiteSpace(nativeId)) throw new System.ArgumentException("An observation names its resource.", nameof(nativeId));
        StoreId = storeId;
        ResourceKind = resourceKind;
        NativeId = nativeId;
        // The revision is required because the values are only meaningful at the revision they
        // were read at.
        Revision = revision ?? throw new System.ArgumentNullException(nameof(revision));
        Values = values ?? throw new System.ArgumentNullException(nameof(values));
    }

    public string StoreId { get; }

    public string ResourceKind { get; }

    public string NativeId { get; }

    public RevisionIdentity Revision { get; }

    public IReadOnlyList<ObservedFieldValue> Values { get; }
}

/// <summary>One observed value: the field and its value, under the locale it was observed at.</summary>
public sealed class ObservedFieldValue
{
    public ObservedFieldValue(string locale, string fieldId, string value)
    {
        // A null locale becomes empty, so the empty string stands for "no locale" and comparisons
        // never meet null.
        Locale = locale ?? string.Empty;
        FieldId = fieldId ?? throw new System.ArgumentNullException(nameof(fieldId));
        // Value may be null; it is kept as given and not turned into empty.
        Value = value;
    }

    public string Locale { get; }

    public string FieldId { get; }

    public string Value { get; }
}

/// <summary>
/// What Data's change provider knows about one item when it captures an observation: its identity and its default
/// locale.
/// </summary>
public sealed class OutsideItemFacts
{
    public OutsideItemFacts(System.Guid itemId, string defaultLocale)
    {
        // Guid.Empty is rejected, so an item id here is always a real id.
        if (itemId == System.Guid.Empty) throw new System.ArgumentException("An item has an id.", nameof(itemId));
        ItemId = itemId;
        // A null default locale becomes empty rather than null.
        DefaultLocale = defaultLocale ?? string.Empty;
    }

    public System.Guid ItemId { get; }

    public string DefaultLocale { get; }
}

/// <summary>
/// What Data said about a base that had moved: the fresh fields, the observation's values again and what the store
/// knows about who changed the item.
/// </summary>
public sealed class OutsideChangeDetails
{
    /// <summary>
    /// Used when the requested language is no longer held.
    /// </summary>
    public static OutsideChangeDetails GoneResource { get; } = new();

    /// <summary>
    /// Only the GoneResource singleton is built this way: Gone is true, ObservedRevision stays null
    /// and both lists are empty, so callers check Gone before reading the revision.
    /// </summary>
    OutsideChangeDetails()
    {
        Gone = true;
        Values = System.Array.Empty<ObservedFieldValue>();
        Fields = System.Array.Empty<OutsideFieldFacts>();
    }

    public OutsideChangeDetails(RevisionIdentity observedRevision, string observedUpdatedBy, IReadOnlyList<ObservedFieldValue> values, IReadOnlyList<OutsideFieldFacts> fields, string itemName = null)
    {
        ObservedRevision = observedRevision ?? throw new System.ArgumentNullException(nameof(observedRevision));
        // A blank author becomes null, so callers test one value for "no author known".
        ObservedUpdatedBy = string.IsNullOrWhiteSpace(observedUpdatedBy) ? null : observedUpdatedBy;
        Values = values ?? throw new System.ArgumentNullException(nameof(values));
        Fields = fields ?? throw new System.ArgumentNullException(nameof(fields));
        ItemName = itemName;
    }

    public bool Gone { get; }

    public RevisionIdentity ObservedRevision { get; }

    public string ObservedUpdatedBy { get; }

    public IReadOnlyList<ObservedFieldValue> Values { get; }

    public IReadOnlyList<OutsideFieldFacts> Fields { get; }

    /// <summary>The shown language version's name; null where the store holds none.</summary>
    public string ItemName { get; }
}

/// <summary>One field the data source shows, under the data source's own name.</summary>
public sealed class OutsideFieldFacts
{
    /// <summary>
    /// Only the field id is required; name and type key may be null, and a zero contract id is
    /// allowed.
    /// </summary>
    public OutsideFieldFacts(string fieldId, System.Guid contractFieldId, string name, string typeKey)
    {
        FieldId = fieldId ?? throw new System.ArgumentNullException(nameof(fieldId));
        ContractFieldId = contractFieldId;
        Name = name;
        TypeKey = typeKey;
    }

    public string FieldId { get; }

    public System.Guid ContractFieldId { get; }

    public string Name { get; }

    public string TypeKey { get; }
}
