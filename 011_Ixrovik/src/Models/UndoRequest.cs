/*
 * Request body for undoing edit operations on an item; it has no JSON attributes, so its keys
 * follow serializer settings.
 */
namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using Ixrovik.Operations;
    using Newtonsoft.Json;
    using System.Text.Json.Serialization;

    [PreserveNames]
    public class UndoRequest
    {
        public ItemDescriptor Item { get; set; }
        public List<string> EditOperationIds { get; set; }
        /// <summary>
        /// Defaults to false when absent.
        /// </summary>
        public bool DiscardOthersChanges { get; set; }
        public List<ContentWriteFailureResponse.Change> ConfirmedChanges { get; set; }
    }
}
