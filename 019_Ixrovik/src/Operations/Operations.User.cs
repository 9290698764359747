using System;
using Sitecore.Data.Items;

namespace Ixrovik.Operations
{
    /// <summary>
    /// The same record describes human users and AI visitors. The Sitecore-specific fields below
    /// are set only when available, so they can be null.
    /// </summary>
    [PreserveNames]
    public class User
    {
        /// <summary>
        /// Sitecore login name of the user.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Indicates whether the visitor is an AI assistant.
        /// </summary>
        public bool Ai { get; set; }

        /// <summary>
        /// Optional identifier of the AI visitor.
        /// </summary>
        public string AgentId { get; set; }

        /// <summary>
        /// Email address of the Sitecore user, when available.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Full display name of the Sitecore user, when available.
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// Indicates whether this is a limited preview user.
        /// </summary>
        public bool IsLimitedPreviewUser { get; set; }

        /// <summary>
        /// Indicates whether the user belongs to the built-in Sitecore Administrators role.
        /// </summary>
        public bool IsAdministrator { get; set; }
    }

    /// <summary>
    /// ItemId, ItemLanguage and ItemVersion are always part of the entry. ItemPath, ItemName and
    /// Icon become null once the item no longer exists, so consumers must handle that case.
    /// </summary>
    public class UserBrowseHistoryEntry
    {
        /// <summary>
        /// Row identifier of the entry.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// The Sitecore login name of the user who viewed the item.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Full display name of the Sitecore user, when available.
        /// </summary>
        public string UserFullName { get; set; }

        /// <summary>
        /// The Sitecore item GUID that was viewed.
        /// </summary>
        public Guid ItemId { get; set; }

        /// <summary>
        /// Language code of the viewed item version.
        /// </summary>
        public string ItemLanguage { get; set; }

        /// <summary>
        /// Version number of the viewed item.
        /// </summary>
        public int ItemVersion { get; set; }

        /// <summary>
        /// Timestamp of the visit.
        /// </summary>
        public DateTime VisitedAt { get; set; }

        /// <summary>
        /// The editor session in which the visit happened, or <c>null</c> if recorded outside a session.
        /// </summary>
        public Guid? SessionId { get; set; }

        /// <summary>
        /// Content-tree path of the viewed item when it still exists, otherwise <c>null</c>.
        /// </summary>
        public string ItemPath { get; set; }

        /// <summary>
        /// Display name of the viewed item when it still exists, otherwise <c>null</c>.
        /// </summary>
        public string ItemName { get; set; }

        /// <summary>
        /// Sitecore icon path for the viewed item when it still exists, otherwise <c>null</c>.
        /// </summary>
        public string Icon { get; set; }
    }

    /// <summary>
    /// This is a reduced view of a browse history entry that carries only who visited and when,
    /// with no item or session fields.
    /// </summary>
    public class ItemVisitor
    {
        /// <summary>
        /// The Sitecore login name of the user who viewed the item.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Full display name of the Sitecore user, when available.
        /// </summary>
        public string UserFullName { get; set; }

        /// <summary>
        /// Timestamp of the visit.
        /// </summary>
        public DateTime VisitedAt { get; set; }
    }
}
