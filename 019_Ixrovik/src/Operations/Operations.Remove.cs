using System;
using System.Collections.Generic;
using Sitecore.Data;
using Ixrovik.Utils;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Classe per gestire l'operazione di eliminazione di versioni
    /// </summary>
    public class RemoveVersionOperation : EditOperation, IPromoteItemId
    {
        /// <summary>
        /// This is the item whose version is removed.
        /// </summary>
        public ItemDescriptor Item { get; set; }
        [DbIgnore] public Guid ItemId { get; set; }
        /// <summary>
        /// Version is paired with SerializedVersionData. When that snapshot is null or empty,
        /// PopulateUndoSupport marks the operation as not undoable.
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// Serialized snapshot of the removed version captured at execution
        /// time. Restoring re-applies the snapshot when the version has to be put back.
        /// </summary>
        public string SerializedVersionData { get; set; }
    }

    /// <summary>
    /// Classe per l'eliminazione di componenti (rendering) da una specificata pagina
    /// </summary>
    public class RemoveComponentsOperation : EditOperation
    {
        /// <summary>
        /// Uniq ids of the components to delete.
        /// </summary>
        public System.Collections.Generic.IList<string> ComponentIds { get; set; }

        /// <summary>
        /// Data serialized of each component to remove. It holds enough information to be able to restore the removed data.
        /// </summary>
        public Dictionary<string, RestoreComponentData> RestoreData { get; set; }
    }

    /// <summary>
    /// Models some informations needed to later restore a removed component from a page.
    /// </summary>
    public class RestoreComponentData
    {
        /// <summary>
        /// The placeholder key the component placed at.
        /// </summary>
        public string PlaceholderKey { get; set; }

        /// <summary>
        /// The index of the component at the moment of removal.
        /// </summary>
        public int PlaceholderIndex { get; set; }
        public string ComponentTypeId { get; set; }
        public ItemYamlSerializer.SerializedItems DatasourceItems { get; set; }
        public ID LayoutItemId { get; set; }
        public ID LayoutFieldId { get; set; }
        public string ComponentParameters { get; set; }
    }
}
