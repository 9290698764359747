using System;
using System.Collections.Generic;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Security;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Magnolia's truth, answered through the generic vocabulary.
///
/// Every gate says *no* on a doubt (ADR-0008): a read that
/// fails is a "no", not an error.
///
/// MayPublish stays OFF THE PORT: this side has no door for a verb
/// it cannot answer.
/// </summary>
internal sealed class MagnoliaContentAccess(MagnoliaStoreReads reads, MountReader reader, bool writes) : IContentAccess
{
    private bool np = writes;

    private readonly MagnoliaStoreReads _reads = reads ?? throw new ArgumentNullException(nameof(reads));
    private readonly MountReader _reader = reader ?? throw new ArgumentNullException(nameof(reader));

    public bool MayRead(Ixrovik.Content.Contracts.ContentRef reference, ContentSubject subject = null)
    {
        if (!Owns(reference))
        {
            return false;
        }
        var reader = _reader.For(subject);
        if (reader is null)
        {
            return false;
        }

        // The answer:
        //
        //   * a root is readable outright. It always exists.
        //   * anywhere else, "readable" means the node resolves
        //     through the same reader the verb will use.
        if (_reads.Roots.IsRoot(reference.ItemId))
        {
            return true;
        }
        return Readable(reader, reference) is not null;
    }

    /// <summary>
    /// "What may travel in this Locale" asked before "what did you
    /// send" (ADR-0024).
    ///
    /// The store must be this one, the schema must declare the locale,
    /// and the subject it was asked for must be able to read.
    /// </summary>
    public bool MayReadLocale(string storeId, string locale, ContentSubject subject = null)
    {
        return System.StringComparer.Ordinal.Equals(storeId, _reads.StoreId)
            && _reads.Schema.Declares(locale)
            && _reader.For(subject) is not null;
    }

    public bool MayReadLocale(Ixrovik.Content.Contracts.ContentRef reference, ContentSubject subject = null)
        => Owns(reference) && MayReadLocale(reference.StoreId, reference.Locale, subject);

    public bool MayEdit(Ixrovik.Content.Contracts.ContentRef reference, ContentSubject subject = null)
    {
        if (!np || !Owns(reference))
        {
            return false;
        }
        var reader = _reader.For(subject);
        if (reader is null)
        {
            return false;
        }
        var node = Readable(reader, reference);
        return node?.Record?.Access?.Write ?? false;
    }

    /// <summary>
    /// What may be SAVED in the LOCALE about to be written (ADR-0024).
    ///
    /// Writes must be enabled and the LOCALE readable; for a reference
    /// the item has to be editable as well.
    /// </summary>
    public bool MayWriteLocale(string storeId, string locale, ContentSubject subject = null)
        => np && MayReadLocale(storeId, locale, subject);

    public bool MayWriteLocale(Ixrovik.Content.Contracts.ContentRef reference, ContentSubject subject = null)
        => Owns(reference)
        && MayWriteLocale(reference.StoreId, reference.Locale, subject)
        && MayEdit(reference, subject);

    public bool MayCreate(Ixrovik.Content.Contracts.ContentRef parent, string typeKey = null, ContentSubject subject = null)
    {
        if (!np || !Owns(parent))
        {
            return false;
        }
        var reader = _reader.For(subject);
        if (reader is null)
        {
            return false;
        }
        var node = Readable(reader, parent);
        if (node?.Record?.Access?.Write != true || !node.IsTreeItem)
        {
            return false;
        }

        // A per-type create carrying a key the schema does not know
        // is a "no" (ADR-0009: an unknown key is never coerced).
        return typeKey is null
            || MagnoliaCreation.Of(_reads.Schema, node.Workspace, node.Kind, typeKey).Item1 is not null;
    }

    /// <summary>
    /// May a write go ahead NOW (ADR-0034): a node that is being moved
    /// refuses writes.
    /// </summary>
    public bool MayWriteInWorkflow(Ixrovik.Content.Contracts.ContentRef reference, ContentSubject subject = null)
        => Owns(reference) && !reference.IsMoving;

    /// <summary>
    /// What does this store agent's credential ASK for (ADR-0033),
    /// decided BEFORE the request that asks.
    ///
    /// A particular item lock is never asked for up front through this
    /// port, so the answer is always "no".
    /// </summary>
    public bool MayLock(Ixrovik.Content.Contracts.ContentRef reference, ContentSubject subject = null)
    {
        System.ArgumentNullException.ThrowIfNull(reference);
        return false;
    }

    public bool MayDelete(Ixrovik.Content.Contracts.ContentRef reference, ContentSubject subject = null)
    {
        if (!np || !Owns(reference))
        {
            return false;
        }
        var reader = _reader.For(subject);
        if (reader is null)
        {
            return false;
        }
        var node = Readable(reader, reference);
        return node?.Record?.Access?.Remove == true && node.IsTreeItem;
    }

    public bool MayRename(Ixrovik.Content.Contracts.ContentRef reference, ContentSubject subject = null)
    {
        if (!np || !Owns(reference))
        {
            return false;
        }
        var reader = _reader.For(subject);
        if (reader is null)
        {
            return false;
        }
        var node = Readable(reader, reference);
        return node?.Record?.Access?.Write == true && node.IsTreeItem;
    }

    internal bool MayPublish(Ixrovik.Content.Contracts.ContentRef reference, out IReadOnlyList<string> reasons, ContentSubject subject = null)
    {
        reasons = Array.Empty<string>();
        if (!Owns(reference))
        {
            return false;
        }
        var reader = _reader.For(subject);
        if (reader is null)
        {
            return false;
        }

        var node = Readable(reader, reference);
        if (node is null)
        {
            return false;
        }

        var publish = node.Record.Access?.Publish;
        if (publish is null)
        {
            return false;
        }

        // Never a throw: the reasons travel back in the out parameter.
        reasons = publish.Reasons ?? Array.Empty<string>();
        return publish.Allowed;
    }

    // ---- the mount read ----------------------------------------------

    /// <summary>
    /// The node at the reference, asked for ONE item. A root has no
    /// node and reads as null.
    /// </summary>
    private MagnoliaNode Readable(MountReader reader, Ixrovik.Content.Contracts.ContentRef reference)
        => _reads.Roots.IsRoot(reference.ItemId)
            ? null
            : _reads.PointItem(reader, reference.ItemId, reference.Locale, nameof(MayRead));

    private bool Owns(Ixrovik.Content.Contracts.ContentRef reference)
    {
        System.ArgumentNullException.ThrowIfNull(reference);
        return Ixrovik.Content.Contracts.ContentRefGate.Serves(_reads.StoreId, reference);
    }
}
