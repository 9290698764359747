using System;
using System.Collections.Generic;
using Ixrovik.Content;
using Ixrovik.Settings;

namespace Ixrovik.Setup
{
    /// <summary>
    /// <see cref="ISetupSettingsContainer"/> over the shipped schema. The "ensure" steps are
    /// read-only precondition checks; a missing or drifted seed surfaces as a
    /// <see cref="SetupStoreException"/> with a diagnostic instead of being repaired.
    /// </summary>
    public sealed class TypedSetupSettingsContainer : ISetupSettingsContainer
    {
        private readonly ISetupStateProvider _setupState;

        public TypedSetupSettingsContainer(ISetupStateProvider setupState)
        {
            _setupState = setupState ?? throw new ArgumentNullException(nameof(setupState));
        }

        public bool ContainerExists => _setupState.Get().SettingsExist;

        /// <summary>
        /// Throws when the setup state carries a diagnostic code, and never writes anything. On
        /// success it clears the status cache so the next status read picks up the current state,
        /// then returns the all-zero GUID in "D" form.
        /// </summary>
        public string EnsureContainer()
        {
            var state = _setupState.Get();
            if (state.DiagnosticCode != null)
                throw new SetupStoreException(state.DiagnosticCode, state.Remediation);
            SystemStatusBuilder.InvalidateCache();
            return Guid.Empty.ToString("D");
        }

        // The child rows are part of the shipped seed.
        public void EnsureChildren() { }

        /// <summary>
        /// Search is always reported as present with the all-zero GUID, since there is no separate
        /// search row to create.
        /// </summary>
        public (bool Exists, string Id) GetSearchInfo() => (true, Guid.Empty.ToString("D"));

        public string EnsureSearch() => Guid.Empty.ToString("D");

        // The shipped models are already seeded; there is nothing to copy.
        public ContentItemDescriptor GetShippedModelSource(string key) => null;

        /// <summary>
        /// Always false: there is nothing to apply over an installed model.
        /// </summary>
        public bool ApplyShippedModel(string key, AiModelConfig installedModel) => false;

        public string GetModelParentId(SettingsId modelId) => null;

        /// <summary>
        /// False, so this container never keeps or creates MCP tool items. The two folder methods
        /// below return an empty sequence and null.
        /// </summary>
        public bool KeepsMcpToolItems => false;

        public IEnumerable<ContentItemDescriptor> GetMcpToolFolders() => Array.Empty<ContentItemDescriptor>();

        public ContentItemDescriptor GetOrCreateMcpToolsFolder() => null;
    }
}
