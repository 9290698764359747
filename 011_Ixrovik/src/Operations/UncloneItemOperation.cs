/*
 * Records an unclone of one item under the type key "unclone-item", with ItemId marked DbIgnore.
 */
using System;
using Newtonsoft.Json;
using Ixrovik.Serialization;

namespace Ixrovik.Operations
{
	/// <summary>
	/// Represents an uncloning operation.
	/// </summary>

  public class UncloneItemOperation : EditOperation, IPromoteItemId
    {
        public const string OperationType = "unclone-item";

        public ItemDescriptor Item { get; set; }
        
        [DbIgnore]
        public Guid ItemId{ get; set; }
    }
}
