using System;
using System.Collections.Generic;

namespace Ixrovik.Integrations
{
    /// <summary>
    /// What a content integration tells the host about itself: its identity, kind, databases, capabilities and health.
    /// </summary>
    public sealed class ContentIntegrationDescriptor
    {
        /// <summary>
        /// Plain settable bag; nothing here checks that Id or Name is filled in.
        /// </summary>
        public string Id { get; set; } = "";

        public string Name { get; set; } = "";

        /// <summary>
        /// Defaults to "internal" when the integration says nothing about its kind.
        /// </summary>
        public string Kind { get; set; } = "internal";

        /// <summary>
        /// The list properties have no setters, so callers add to the lists this object owns rather
        /// than replace them.
        /// </summary>
        public List<string> Databases { get; } = new List<string>();

        public List<string> Capabilities { get; } = new List<string>();

        public bool CanWrite { get; set; }

        public string? HealthDetail { get; set; }

        /// <summary>
        /// Starts as Ready, so an integration that reports no health is shown as ready.
        /// </summary>
        public ContentIntegrationHealth Health { get; set; } = ContentIntegrationHealth.Ready;

        public List<ContentIntegrationDetail> Details { get; } = new List<ContentIntegrationDetail>();

        public DateTime? LastRefreshUtc { get; set; }

        public List<ContentIntegrationRoot> Roots { get; } = new List<ContentIntegrationRoot>();

        /// <summary>
        /// Integrations nested in this one, each described the same way.
        /// </summary>
        public List<ContentIntegrationDescriptor> Sources { get; } = new List<ContentIntegrationDescriptor>();

        public string? Description { get; set; }
    }

    /// <summary>
    /// A labelled value shown with an integration's description.
    /// </summary>
    public sealed class ContentIntegrationDetail
    {
        /// <summary>
        /// Both parts are required; neither may be null.
        /// </summary>
        public ContentIntegrationDetail(string label, string value)
        {
            Label = label ?? throw new ArgumentNullException(nameof(label));
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public string Label { get; }

        public string Value { get; }
    }

    /// <summary>
    /// A root of an integration's content tree, with the database it lives in and how it is browsed.
    /// </summary>
    public sealed class ContentIntegrationRoot
    {
        /// <param name="itemId">The root's item id as opaque text; may be the empty string.</param>
        public ContentIntegrationRoot(
            string itemId, string path, string database, string kind, string name)
            : this(itemId, path, database, kind, name, "hierarchy")
        {
        }

        /// <summary>
        /// Every part must be non-null, though empty strings are accepted.
        /// </summary>
        public ContentIntegrationRoot(
            string itemId, string path, string database, string kind, string name,
            string browseShape)
        {
            ItemId = itemId ?? throw new ArgumentNullException(nameof(itemId));
            Path = path ?? throw new ArgumentNullException(nameof(path));
            Database = database ?? throw new ArgumentNullException(nameof(database));
            Kind = kind ?? throw new ArgumentNullException(nameof(kind));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            BrowseShape = browseShape ?? throw new ArgumentNullException(nameof(browseShape));
            // Only these two browse shapes are allowed, compared exactly, so "Hierarchy" is
            // refused.
            if (BrowseShape != "hierarchy"
                && BrowseShape != "collections")
            {
                throw new ArgumentException(
                    "Browse shape must be 'hierarchy' or 'collections'.", nameof(browseShape));
            }
        }

        public string ItemId { get; }

        public string Path { get; }

        public string Database { get; }

        public string Kind { get; }

        public string Name { get; }

        public string BrowseShape { get; }
    }
}
