using System.Collections.Generic;

namespace Ixrovik.Operations
{
    /// <summary>
    /// A component rearrangement applied as one operation, so that toggling hidden,
    /// adding a component, patching a placeholder and the insert itself are each a
    /// single undoable record instead of five.
    /// </summary>
    public class ComponentInsertOperation : EditOperation
    {
        public string PlaceholderKey { get; set; }
        public int PlaceholderIndex { get; set; }

        /// <summary>
        /// Refuses the insert when the non-hidden component under this index on this
        /// placeholder is no longer the component the author loaded - closing the gap the
        /// client TOCTOU guard covered, so a concurrent edit between the client's index read
        /// and this write cannot land the development on the wrong component.
        /// </summary>
        [DbIgnore]
        public CompositionBase CompositionBase { get; set; }
    }

    /// <summary>
    /// What the author was looking at: which component stood at the addressed index on which
    /// placeholder of the page version that was published. A base is either one component
    /// occupying that position or none occupying it - a component removed since the page was
    /// loaded is a base that no longer matches, which is the condition to refuse on.
    /// </summary>
    public sealed class CompositionBase
    {
        /// <summary>
        /// After names the component the insert follows, and null means the start of the
        /// placeholder.
        /// </summary>
        public string After { get; set; }
        public List<CompositionBaseComponent> Components { get; set; }
    }

    public sealed class CompositionBaseComponent
    {
        public string Id { get; set; }
        /// <summary>
        /// The slot is compared as well as the id, so a component moved to another slot counts as a
        /// changed base.
        /// </summary>
        public string Slot { get; set; }

        /// <summary>
        /// The component's published content revision as the author's view read it - what the
        /// path comparison cannot see, since a root component's path is its index on the
        /// placeholder and stays equal while its data and template are replaced under it.
        /// </summary>
        public string ContentRevision { get; set; }
    }
}
