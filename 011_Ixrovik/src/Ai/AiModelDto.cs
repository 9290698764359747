using System.Linq;

namespace Ixrovik.Ai
{
    /// <summary>
    /// The wire shape of <see cref="AiModel"/> for the editor UI — a projection that sends only part of the
    /// model's fields (see <see cref="FromModel"/>), plus the resolved reasoning fields.
    /// </summary>
    [PreserveNames]
    public class AiModelDto
    {
        public System.Guid Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The model's default reasoning-effort level.
        /// </summary>
        public string ReasoningEffort { get; set; }

        /// <summary>The reasoning-effort levels the model supports.</summary>
        public System.Collections.Generic.List<string> SupportedReasoningLevels { get; set; }

        /// <summary>The model's reasoning-effort lock.</summary>
        public string ReasoningEffortLocked { get; set; }

        /// <summary>
        /// The clamped reasoning-effort level for each ladder level and for the no-effort key (<c>""</c>).
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> EffectiveReasoningEfforts { get; set; }

        /// <summary>
        /// The <c>""</c> key of <see cref="EffectiveReasoningEfforts"/> — the level
        /// <see cref="ReasoningEffortLocked"/> always resolves to, null when unlocked.
        /// </summary>
        public string EffectiveLockedReasoningEffort { get; set; }

        /// <summary>
        /// Builds the wire model from the resolved model snapshot plus one server-client capability verdict.
        /// </summary>
        internal static AiModelDto FromModel(AiModel model, bool native)
        {
            // Each ladder level, plus "", the level used when no effort is asked for, maps to the
            // level actually sent after the lock, the default and the supported levels are
            // applied. A null result is stored as "" so every key is present.
            var effective = ReasoningEffortLevels.Ladder
                .Concat(new[] { "" })
                .ToDictionary(v => v, v => ReasoningEffortLevels.Clamp(
                    ReasoningEffortLevels.Pick(model.ReasoningEffortLock, v, model.ReasoningEffort),
                    model.SupportedReasoningLevels, native) ?? "");
            return new AiModelDto
            {
                Id = model.ItemId ?? System.Guid.Empty,
                Name = model.Name,
                // Not projected: DisplayName, ProviderType, ProviderId,
                // ServiceTier, ServiceTierLock, MaxResponseTokens,
                // MaxContextWindowTokens, Providers, AdditionalParameters, every pricing field.
                ReasoningEffort = model.ReasoningEffort,
                SupportedReasoningLevels = model.SupportedReasoningLevels,
                ReasoningEffortLocked = model.ReasoningEffortLock,
                EffectiveReasoningEfforts = effective,
                EffectiveLockedReasoningEffort = string.IsNullOrWhiteSpace(model.ReasoningEffortLock) ? null : effective[""],
            };
        }
    }
}
