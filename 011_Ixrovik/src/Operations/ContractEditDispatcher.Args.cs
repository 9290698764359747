using System.Collections.Generic;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

public sealed partial class ContractEditDispatcher
{
    /// <summary>
    /// The target whose alias pages are gathered, and the pages gathered so far.
    /// </summary>
    private struct AliasArgs
    {
        public ContentRef target;
        public List<ContentRef> pages;
    }

    /// <summary>
    /// The restriction kinds an item holds.
    /// </summary>
    private struct RestrictionBase
    {
        public PublishingRestrictionKinds kinds;
    }
}
