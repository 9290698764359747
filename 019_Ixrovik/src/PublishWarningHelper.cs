/*
 * Compares an item's currently valid version with what each publishing target database holds, and
 * produces a status for each target. Both methods walk the same publishing targets through the
 * same decision tree. First they check whether a valid version exists now and whether the item
 * passed in is that version. Then they check whether the target copy exists in the language and
 * matches its name, version number and revision. GetPublishStatusMessages returns plain text keyed
 * by target database; GetPublishWarningMessage returns concatenated HTML fragments and adds
 * nothing for an up-to-date target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sitecore.Data.Items;
using Sitecore.Data;
using Sitecore.Publishing;
using Sitecore.SecurityModel;

namespace Ixrovik
{
    public class PublishWarningHelper
    {
        /// <summary>
        /// Returns one message per resolvable target, keyed by its Target database field; targets
        /// naming the same database overwrite each other, the last one winning.
        /// </summary>
        public static Dictionary<string, string> GetPublishStatusMessages(Item item)
        {
            var publishTargets = PublishManager.GetPublishingTargets(item.Database);

            var dict = new Dictionary<string, string>();
            // Security is disabled so that reading target items and publishing data is not limited
            // by the current user's access rights.
            using (new SecurityDisabler())
            {
                foreach (Item publishTargetItem in publishTargets)
                {
                    var builder = new StringBuilder();
                    var publishTargetName = publishTargetItem["Target database"];
                    // GetDatabase with false gives null for an unknown database name, and such a
                    // target is skipped without an entry.
                    var publishTarget = Sitecore.Configuration.Factory.GetDatabase(publishTargetName, false);
                    if (publishTarget != null)
                    {
                        // Null when the item is not publishable at the current time; otherwise the
                        // version the publishing rules select for this target, evaluated at
                        // DateTime.Now.
                        var validVersion = item.Publishing.IsPublishable(DateTime.Now, true) ? item.Publishing.GetValidVersion(DateTime.Now, true, publishTarget) : null;
                        // Same ID and language in the target; an item present there without
                        // versions in this language comes back non-null with Versions.Count of
                        // zero.
                        var published = publishTarget.GetItem(item.ID, item.Language);

                        if (validVersion == null)
                        {
                            if (published != null && published.Versions.Count > 0)
                            {
                                builder.Append($"Item has no valid version, but version {published.Version} is still published.");
                            }
                            else
                            {
                                builder.Append("This item has no valid version and will not be published. If you want this item to be published, check publish restrictions.");
                            }
                        }
                        else
                        {
                            // The item passed in is the version that would be published; checks
                            // run from coarsest to finest: existence, language version, name,
                            // version number, revision.
                            if (validVersion.Version.Number == item.Version.Number)
                            {
                                if (published == null)
                                    builder.Append("Item is not yet published");
                                else
                                {
                                    if (published.Versions.Count == 0)
                                    {
                                        builder.Append("Language version is not yet published.");
                                    }
                                    else
                                    {
                                        // A rename is reported before version numbers are
                                        // compared, so a renamed target copy reports only its
                                        // name.
                                        if (published.Name != validVersion.Name)
                                        {
                                            builder.Append("Published item has a different name: " + published.Name);
                                        }
                                        else
                                        {
                                            if (published.Version.Number != validVersion.Version.Number)
                                            {
                                                builder.Append($"Version is not yet published: Currently published version: {published.Version.Number}");
                                            }
                                            else
                                            {
                                                // Same version number but a different revision means
                                                // the version changed since publishing; e.g. valid
                                                // version 3 at revision A against target version 3
                                                // at revision B reports revision B.
                                                if (published.Statistics.Revision != validVersion.Statistics.Revision)
                                                {
                                                    builder.Append("Version is not yet published. Published revision: " + published.Statistics.Revision);
                                                }
                                                else
                                                    builder.Append("Published");
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // The item passed in is not the valid version; the message says
                                // whether the target still holds this version number.
                                if (published == null)
                                    builder.Append("Item is not yet published");
                                else if (published.Version.Number == item.Version.Number)
                                {
                                    builder.Append($"This version is still published even though it is not the valid version. Valid version is {validVersion.Version.Number}.");
                                }
                                else
                                    builder.Append($"This version will not be published. Valid version is {validVersion.Version.Number}.");
                            }
                        }
                        // Every resolvable target gets an entry, including "Published" when
                        // nothing differs.
                        dict[publishTargetName] = builder.ToString();
                    }

                }
            }
            return dict;
        }
        /// <summary>
        /// Builds one HTML warning across all resolvable targets, each fragment in a div prefixed
        /// with the bold target name; an empty string means no target produced a warning.
        /// </summary>
        public static string GetPublishWarningMessage(Item item)
        {
            var builder = new StringBuilder();

            var publishTargets = PublishManager.GetPublishingTargets(item.Database);

            using (new SecurityDisabler())
            {
                foreach (Item publishTargetItem in publishTargets)
                {
                    var sb = new StringBuilder();
                    var publishTargetName = publishTargetItem["Target database"];
                    var publishTarget = Sitecore.Configuration.Factory.GetDatabase(publishTargetName, false);
                    if (publishTarget != null)
                    {
                        var validVersion = item.Publishing.IsPublishable(DateTime.Now, true) ? item.Publishing.GetValidVersion(DateTime.Now, true, publishTarget) : null;
                        var published = publishTarget.GetItem(item.ID, item.Language);

                        var targetName = $"<b>{publishTargetName}</b>:";

                        if (validVersion == null)
                        {
                            if (published != null && published.Versions.Count > 0)
                            {
                                sb.Append($"<div>{targetName} Version is still published.</div>");
                            }
                            else
                            {
                                sb.Append($"<div>{targetName} This item will not be published. <br><b>If you want this item to be published, check publish restrictions</b></div>");
                            }
                        }
                        else
                        {
                            if (validVersion.Version.Number == item.Version.Number)
                            {
                                if (published == null)
                                    sb.Append($"<div>{targetName} Item is not yet published.</div>");
                                else
                                {
                                    if (published.Versions.Count == 0)
                                    {
                                        sb.Append($"<div>{targetName} Language version is not yet published.</div>");
                                    }
                                    else
                                    {
                                        if (published.Name != validVersion.Name)
                                        {
                                            sb.Append($"<div>{targetName} has a different name: " + published.Name + "</div>");
                                        }
                                        else
                                        {
                                            if (published.Version.Number != validVersion.Version.Number)
                                            {
                                                sb.Append($"<div>{targetName} Version is not yet published: Currently published version: {published.Version.Number}</div>");
                                            }
                                            else
                                            {
                                                // When revisions match, nothing is appended, so an
                                                // up-to-date target adds no text, unlike the
                                                // Published status in the other method.
                                                if (published.Statistics.Revision != validVersion.Statistics.Revision)
                                                {
                                                    sb.Append($"<div>{targetName} Version is not yet published. Published revision: " + published.Statistics.Revision + "</div>");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Unlike GetPublishStatusMessages, this does not tell apart a
                                // target missing the item from one still holding this version;
                                // every such case shares one message.
                                sb.Append($"<div>{targetName} This version will not be published. <br><b>If you want this version to be published, check publish restrictions and workflow</b></div>");
                            }
                        }
                        // Fragments are joined without separators; each div wrapper keeps them on
                        // its own line when shown as HTML.
                        builder.Append(sb);
                    }

                }
            }
            return builder.ToString();
        }
    }
}
