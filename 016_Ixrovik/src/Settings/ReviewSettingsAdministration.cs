/*
 * Lets an administrator read and change the review settings through a JSON client model. Read
 * gathers the stored general settings, the shipped values from SettingsDefaultsProvider, the
 * reviewer groups with their mappings and the agent profiles into one ReviewSettingsAnswer.
 * SaveGeneral, SaveGroup and AddMapping check the client's strings before they reach the injected
 * stores, and throw ReviewerSettingsRefusedException with a short code when a value is refused.
 * The same filtered profile list fills the options the client shows and decides which profile ids
 * a save accepts, so the two always agree. DeleteGroup and RemoveMapping pass their ids straight
 * to the reviewer store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Hosting;

namespace Ixrovik.Settings {

    /// <summary>
    /// Reader and writer for the review settings an administrator edits: the invitation wording, sender and link base, the
    /// comment-resolution agent profile, and reviewer groups with the mappings connecting them to content items. It answers the
    /// client model — the administrator's values beside the shipped ones, the placeholders, the agent profile options and the groups
    /// beside the special default group — and reports a refused entry as a ReviewerSettingsRefusedException that carries a code.
    /// </summary>
    public sealed class ReviewSettingsAdministration
    {
        /// <summary>Longest invitation subject: one display line.</summary>
        public const int MaxSubjectLength = 500;

        /// <summary>Longest invitation text the editor keeps.</summary>
        public const int MaxBodyLength = 20000;

        /// <summary>Placeholders the invitation writing understands, in the order the editor lists them.</summary>
        public static readonly IReadOnlyList<string> InvitationPlaceholders = new[]
        {
            "{reviewTitle}", "{recipientName}", "{recipientEmail}", "{previewUrl}", "{itemPath}", "{expiresAt}",
        };

        private readonly IReviewsSettingsStore _settings;
        private readonly IReviewerSettingsStore _reviewers;
        private readonly SettingsDefaultsProvider _defaults;
        private readonly IAgentProfileStore _profiles;
        private readonly IContentStores _stores;
        private readonly Guid _defaultCommentResolveProfileId;
        private readonly IHostSettings _hostSettings;

        public ReviewSettingsAdministration(
            IReviewsSettingsStore settings,
            IReviewerSettingsStore reviewers,
            SettingsDefaultsProvider defaults,
            IAgentProfileStore profiles,
            IContentStores stores,
            Guid defaultCommentResolveProfileId,
            IHostSettings hostSettings = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _reviewers = reviewers ?? throw new ArgumentNullException(nameof(reviewers));
            _defaults = defaults ?? throw new ArgumentNullException(nameof(defaults));
            // The profile store and content stores may be null. ProfileOptions then yields no
            // profiles, and AddMapping skips its store-name check.
            _profiles = profiles;
            _stores = stores;
            _defaultCommentResolveProfileId = defaultCommentResolveProfileId;
            // May be null; InstallationSender then reads HostSettings.Current.
            _hostSettings = hostSettings;
        }

        // The installation's invitation sender from the host settings; null when none is set.
        private string InstallationSender()
        {
            // Read returns the trimmed host value, or null when it is missing or blank.
            return ReviewInvitationSenderSetting.Read(_hostSettings ?? HostSettings.Current);
        }

        /// <summary>The general settings beside their shipped values, the groups and their mappings, and the agent profile options.</summary>
        public ReviewSettingsAnswer Read()
        {
            var settings = _settings.Get();
            var shipped = _defaults.GetReviewsDefaults();
            var mappings = _reviewers.GetMappings();
            var groups = new List<ReviewerGroupDto>();
            // The default group always comes first. When the store has none, an empty config
            // marked IsDefault stands in, so the client always gets a default entry. It is given
            // no mappings, whatever the store holds.
            var defaultGroup = _reviewers.GetDefaultGroup(null);
            groups.Add(ReviewerGroupDto.From(defaultGroup ?? new ReviewerGroupConfig { IsDefault = true }, isDefault: true, System.Linq.Enumerable.Empty<ReviewerMappingConfig>()));
            foreach (var group in _reviewers.GetGroups())
            {
                // Mappings are matched to a group by comparing ReviewerGroupId with the group's Id
                // value.
                groups.Add(ReviewerGroupDto.From(group, isDefault: false, mappings.Where(mapping => mapping.ReviewerGroupId == group.Id.Value)));
            }

            // General holds only the administrator's own values: Custom blanks any value equal to
            // the shipped one. For example, a stored subject "Please review" with the same shipped
            // subject shows as "". The profile id shows only when it is set and differs from the
            // shipped profile. Defaults lets the client show what a blank field falls back to.
            return new ReviewSettingsAnswer
            {
                General = new ReviewGeneralSettingsDto
                {
                    InvitationEmailSubject = Custom(settings.InvitationEmailSubject, shipped.InvitationEmailSubject),
                    InvitationEmailBody = Custom(settings.InvitationEmailBody, shipped.InvitationEmailBody),
                    InvitationFromEmailAddress = Custom(settings.InvitationFromEmailAddress, shipped.InvitationFromEmailAddress),
                    InvitationBaseUrl = Custom(settings.InvitationBaseUrl, shipped.InvitationBaseUrl),
                    CommentResolveProfileId = settings.CommentResolveProfileId is { } profile && profile.Value != shipped.CommentResolveProfileId?.Value
                        ? profile.Value.ToString("D")
                        : string.Empty,
                },
                Defaults = new ReviewGeneralSettingsDto
                {
                    InvitationEmailSubject = shipped.InvitationEmailSubject,
                    InvitationEmailBody = shipped.InvitationEmailBody,
                    InvitationFromEmailAddress = InstallationSender() ?? shipped.InvitationFromEmailAddress,
                    InvitationBaseUrl = shipped.InvitationBaseUrl,
                    CommentResolveProfileId = (shipped.CommentResolveProfileId?.Value ?? _defaultCommentResolveProfileId).ToString("D"),
                },
                Placeholders = InvitationPlaceholders.ToList(),
                Groups = groups,
                AgentProfiles = ProfileOptions().Select(profile => new ReviewAgentProfileOptionDto { Id = profile.Id.Value.ToString("D"), Name = profile.Key }).ToList(),
            };
        }

        /// <summary>
        /// Stores the general settings the administrator kept; anything they cleared is left for the shipped value.
        /// </summary>
        public void SaveGeneral(ReviewGeneralSettingsDto request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // The subject is trimmed before the single-line check, so a trailing line break that
            // trimming removes is accepted. The 500-character limit applies to the trimmed text.
            var subject = Trimmed(request.InvitationEmailSubject);
            if (subject.IndexOf('\n') >= 0 || subject.IndexOf('\r') >= 0 || subject.Length > MaxSubjectLength)
            {
                throw Refuse("invitation-subject-invalid", $"The email subject is one line of at most {MaxSubjectLength} characters.");
            }

            // Windows line endings become "\n" before the length check, so each line break counts
            // as one character toward MaxBodyLength. Apart from that, the body keeps its own
            // whitespace.
            var body = (request.InvitationEmailBody ?? string.Empty).Replace("\r\n", "\n");
            if (body.Length > MaxBodyLength)
            {
                throw Refuse("invitation-body-invalid", $"The email text can have at most {MaxBodyLength} characters.");
            }

            // A body of only whitespace counts as empty and is stored as null below.
            if (body.Trim().Length == 0)
            {
                body = string.Empty;
            }

            var from = Trimmed(request.InvitationFromEmailAddress);
            // An empty sender is allowed. Any other value must pass
            // ReviewerSettingsRules.IsEmailAddress.
            if (from.Length > 0 && !ReviewerSettingsRules.IsEmailAddress(from))
            {
                throw Refuse("invitation-sender-invalid", "\"" + from + "\" is not an email address.");
            }

            var baseUrl = Trimmed(request.InvitationBaseUrl).TrimEnd('/');
            if (baseUrl.Length > 0
                && (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var absolute)
                    || (absolute.Scheme != Uri.UriSchemeHttps && absolute.Scheme != Uri.UriSchemeHttp)
                    || !string.IsNullOrEmpty(absolute.Query)
                    || !string.IsNullOrEmpty(absolute.Fragment)))
            {
                throw Refuse("invitation-base-url-invalid", "The link address is a full web address such as https://cms.example.com, without a query.");
            }

            var profile = Trimmed(request.CommentResolveProfileId);
            SettingsId? resolveProfileId = null;
            if (profile.Length > 0)
            {
                // The id must parse and be one of the listed profiles. With no profile store that
                // list is empty, so every non-blank id is refused.
                if (!Guid.TryParse(profile, out var parsed) || !KnownProfiles().Contains(parsed))
                {
                    throw Refuse("agent-profile-unknown", "Pick one of the listed agent profiles.");
                }

                resolveProfileId = new SettingsId(parsed);
            }

            // All five fields are sent, each empty one as null, so one call covers every general
            // setting together.
            _settings.Update(new ReviewsSettingsPatch
            {
                InvitationEmailSubject = PatchValue<string>.Of(subject.Length == 0 ? null : subject),
                InvitationEmailBody = PatchValue<string>.Of(body.Length == 0 ? null : body),
                InvitationFromEmailAddress = PatchValue<string>.Of(from.Length == 0 ? null : from),
                InvitationBaseUrl = PatchValue<string>.Of(baseUrl.Length == 0 ? null : baseUrl),
                CommentResolveProfileId = PatchValue<SettingsId?>.Of(resolveProfileId),
            });
        }

        /// <summary>Adds or corrects a reviewer group. An empty Id adds one; a known Id corrects it. Returns the stored group's Id.</summary>
        public Guid SaveGroup(ReviewerGroupRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var profiles = new List<Guid>();
            // A null list means no agents. Each id must parse and be a listed profile. Duplicates
            // are kept as sent.
            foreach (var raw in request.AgentProfileIds ?? new List<string>())
            {
                if (!Guid.TryParse(raw, out var parsed) || !KnownProfiles().Contains(parsed))
                {
                    throw Refuse("agent-profile-unknown", "Pick agents from the list.");
                }

                profiles.Add(parsed);
            }

            // The name goes in as the Key without checks here, with null turned into an empty
            // string.
            var group = new ReviewerGroupConfig
            {
                Key = request.Name ?? string.Empty,
                ReviewAgentProfileIds = profiles,
                Reviewers = (request.Reviewers ?? new List<ReviewerDto>())
                    .Where(reviewer => reviewer != null)
                    .Select(reviewer =>
                    {
                        return new ReviewerConfig
                        {
                            Id = Guid.TryParse(reviewer.Id, out var knownId) ? new SettingsId(knownId) : SettingsId.Empty,
                            Name = reviewer.Name,
                            Email = reviewer.Email,
                        };
                    })
                    .ToList(),
            };
            // IsDefault comes before any Id, so the default group is replaced whatever Id was
            // sent. Its Id is then read back from the store, and is Guid.Empty when the store
            // returns no default group.
            if (request.IsDefault)
            {
                _reviewers.SetDefaultGroup(group);
                return _reviewers.GetDefaultGroup(null)?.Id.Value ?? Guid.Empty;
            }

            // A blank Id means a new group; the Id returned is the one the store assigns.
            if (string.IsNullOrWhiteSpace(request.Id))
            {
                return _reviewers.CreateGroup(group);
            }

            // Only the Guid's form is checked here. Whether a group with this Id exists is left to
            // UpdateGroup.
            if (!Guid.TryParse(request.Id, out var groupId) || groupId == Guid.Empty)
            {
                throw Refuse("group-not-found", "This group no longer exists.");
            }

            group.Id = new SettingsId(groupId);
            _reviewers.UpdateGroup(group);
            return groupId;
        }

        /// <summary>Removes a reviewer group.</summary>
        public void DeleteGroup(Guid groupId)
        {
            // No checks here; what happens to an unknown Id or to the group's mappings depends on
            // the reviewer store.
            _reviewers.DeleteGroup(groupId);
        }

        /// <summary>Adds a mapping connecting a content item to a group; the store is checked against the listed content stores.</summary>
        public Guid AddMapping(ReviewerMappingRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // The store name is trimmed and required. It is compared ordinally, so case matters,
            // and only when content stores were injected.
            var store = Trimmed(request.Store);
            if (store.Length == 0)
            {
                throw Refuse("mapping-store-required", "Say which content store the item is in.");
            }

            if (_stores != null && !IsListed(store))
            {
                throw Refuse("mapping-store-unknown", "There is no content store \"" + store + "\".");
            }

            // The item must be a non-empty Guid; it is stored as the mapping's TargetSubtreeId.
            if (!Guid.TryParse(request.ItemId, out var itemId) || itemId == Guid.Empty)
            {
                throw Refuse("mapping-target-required", "Pick the content item the group applies to.");
            }

            // The group Id is checked for form only, not against the stored groups.
            if (!Guid.TryParse(request.GroupId, out var groupId) || groupId == Guid.Empty)
            {
                throw Refuse("group-not-found", "This group no longer exists.");
            }

            // Returns the Id the reviewer store gives the new mapping.
            return _reviewers.AddMapping(new ReviewerMappingConfig
            {
                TargetStore = store,
                TargetSubtreeId = itemId,
                ReviewerGroupId = groupId,
            });
        }

        /// <summary>Removes a mapping.</summary>
        public void RemoveMapping(Guid mappingId)
        {
            _reviewers.RemoveMapping(mappingId);
        }

        private IEnumerable<AgentProfileConfig> ProfileOptions()
        {
            // A null profile store gives an empty list. Null profiles and profiles with an empty
            // Id are skipped, and the rest are ordered by Key ignoring case. This is the order the
            // client lists them in.
            var all = _profiles?.GetAll() ?? new List<AgentProfileConfig>();
            return all
                .Where(profile => profile != null && !profile.Id.IsEmpty)
                .OrderBy(profile => profile.Key, StringComparer.OrdinalIgnoreCase);
        }

        private HashSet<Guid> KnownProfiles()
        {
            // Built from ProfileOptions, so a save accepts exactly the profiles the client was
            // offered.
            return new HashSet<Guid>(ProfileOptions().Select(profile => profile.Id.Value));
        }

        private bool IsListed(string storeId)
        {
            try
            {
                // Any exception while listing the stores counts as "not listed", so AddMapping
                // refuses the mapping with mapping-store-unknown.
                return _stores.Stores != null && _stores.Stores.Any(store => store != null && string.Equals(store.Id, storeId, StringComparison.Ordinal));
            }
            catch (Exception)
            {
                return false;
            }
        }

        // A stored value that is not the shipped one is the installation's own; otherwise the field shows the shipped wording.
        private static string Custom(string effective, string shipped)
        {
            // Null and empty count as equal. A stored null against a shipped "" returns "", and
            // "Hi" against a shipped "Hello" returns "Hi".
            return string.Equals(effective ?? string.Empty, shipped ?? string.Empty, StringComparison.Ordinal)
                ? string.Empty
                : effective ?? string.Empty;
        }

        private static string Trimmed(string value) => (value ?? string.Empty).Trim();

        /// <summary>
        /// Only builds the exception; each caller throws it.
        /// </summary>
        private static ReviewerSettingsRefusedException Refuse(string code, string message) => new ReviewerSettingsRefusedException(code, message);
    }

    /// <summary>
    /// The JsonProperty names are the camel-case keys the client reads.
    /// </summary>
    [PreserveNames]
    public sealed class ReviewSettingsAnswer
    {
        [JsonProperty("general")]
        public ReviewGeneralSettingsDto General { get; set; } = new ReviewGeneralSettingsDto();

        /// <summary>
        /// Shipped values, with the host's sender and the configured fallback profile filled in;
        /// General beside it holds only values that differ.
        /// </summary>
        [JsonProperty("defaults")]
        public ReviewGeneralSettingsDto Defaults { get; set; } = new ReviewGeneralSettingsDto();

        /// <summary>The placeholders the invitation writing understands, in the order the editor lists them.</summary>
        [JsonProperty("placeholders")]
        public List<string> Placeholders { get; set; } = new List<string>();

        [JsonProperty("groups")]
        public List<ReviewerGroupDto> Groups { get; set; } = new List<ReviewerGroupDto>();

        [JsonProperty("agentProfiles")]
        public List<ReviewAgentProfileOptionDto> AgentProfiles { get; set; } = new List<ReviewAgentProfileOptionDto>();
    }

    /// <summary>
    /// Used both for Read's answer and for SaveGeneral's request. An empty string means "use the
    /// shipped value".
    /// </summary>
    [PreserveNames]
    public sealed class ReviewGeneralSettingsDto
    {
        [JsonProperty("invitationEmailSubject")]
        public string InvitationEmailSubject { get; set; } = string.Empty;

        [JsonProperty("invitationEmailBody")]
        public string InvitationEmailBody { get; set; } = string.Empty;

        [JsonProperty("invitationFromEmailAddress")]
        public string InvitationFromEmailAddress { get; set; } = string.Empty;

        [JsonProperty("invitationBaseUrl")]
        public string InvitationBaseUrl { get; set; } = string.Empty;

        /// <summary>
        /// The profile Guid in "D" form, or empty.
        /// </summary>
        [JsonProperty("commentResolveProfileId")]
        public string CommentResolveProfileId { get; set; } = string.Empty;
    }

    [PreserveNames]
    public sealed class ReviewAgentProfileOptionDto
    {
        /// <summary>
        /// The profile's Guid in "D" form; Name carries the profile's Key.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;
    }

    [PreserveNames]
    public sealed class ReviewerDto
    {
        /// <summary>
        /// Null for a reviewer stored with an empty Id. On save, a value that does not parse also
        /// becomes an empty Id.
        /// </summary>
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("email")]
        public string? Email { get; set; }
    }

    [PreserveNames]
    public sealed class ReviewerMappingDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        [JsonProperty("store")]
        public string Store { get; set; } = string.Empty;

        /// <summary>
        /// The mapped content item's TargetSubtreeId in "D" form.
        /// </summary>
        [JsonProperty("itemId")]
        public string ItemId { get; set; } = string.Empty;
    }

    [PreserveNames]
    public sealed class ReviewerGroupDto
    {
        /// <summary>
        /// Empty for the default group, which is addressed through IsDefault rather than an Id.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("isDefault")]
        public bool IsDefault { get; set; }

        [JsonProperty("reviewers")]
        public List<ReviewerDto> Reviewers { get; set; } = new List<ReviewerDto>();

        [JsonProperty("agentProfileIds")]
        public List<string> AgentProfileIds { get; set; } = new List<string>();

        [JsonProperty("mappings")]
        public List<ReviewerMappingDto> Mappings { get; set; } = new List<ReviewerMappingDto>();

        /// <summary>
        /// For the default group, Id and Name are blanked whatever the config holds. Null reviewer
        /// and profile lists become empty lists. Mappings are ordered by store name ordinally.
        /// </summary>
        internal static ReviewerGroupDto From(ReviewerGroupConfig group, bool isDefault, IEnumerable<ReviewerMappingConfig> mappings)
        {
            return new ReviewerGroupDto
            {
                Id = isDefault ? string.Empty : group.Id.Value.ToString("D"),
                Name = isDefault ? string.Empty : group.Key ?? string.Empty,
                IsDefault = isDefault,
                Reviewers = (group.Reviewers ?? new List<ReviewerConfig>()).Select(reviewer => new ReviewerDto
                {
                    Id = reviewer.Id.IsEmpty ? null : reviewer.Id.Value.ToString("D"),
                    Name = reviewer.Name ?? string.Empty,
                    Email = reviewer.Email ?? string.Empty,
                }).ToList(),
                AgentProfileIds = (group.ReviewAgentProfileIds ?? new List<Guid>()).Select(id => id.ToString("D")).ToList(),
                Mappings = mappings.Select(mapping => new ReviewerMappingDto { Id = mapping.Id.Value.ToString("D"), Store = mapping.TargetStore ?? string.Empty, ItemId = mapping.TargetSubtreeId.ToString("D") })
                    .OrderBy(mapping => mapping.Store, StringComparer.Ordinal).ToList(),
            };
        }
    }

    [PreserveNames]
    public sealed class ReviewerGroupRequest
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        /// <summary>
        /// When true, SaveGroup replaces the default group and ignores Id.
        /// </summary>
        [JsonProperty("isDefault")]
        public bool IsDefault { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("reviewers")]
        public List<ReviewerDto>? Reviewers { get; set; }

        [JsonProperty("agentProfileIds")]
        public List<string>? AgentProfileIds { get; set; }
    }

    [PreserveNames]
    public sealed class ReviewerMappingRequest
    {
        /// <summary>
        /// All three values arrive as strings; AddMapping trims Store and parses GroupId and ItemId
        /// as non-empty Guids.
        /// </summary>
        [JsonProperty("groupId")]
        public string? GroupId { get; set; }

        [JsonProperty("store")]
        public string? Store { get; set; }

        [JsonProperty("itemId")]
        public string? ItemId { get; set; }
    }
}
