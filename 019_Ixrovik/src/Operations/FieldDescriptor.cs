/*
 * Describes a Sitecore field by its owning item, field GUID and name, and records a field lock as
 * an item plus field GUID; the second constructor copies these from a live field.
 */
using System;

namespace Ixrovik.Operations
{


    [PreserveNames]
    public class FieldDescriptor
    {

        public FieldDescriptor () { }

        public FieldDescriptor (Sitecore.Data.Fields.Field field)
        {
            this.Item = new ItemDescriptor(field.Item);
            this.FieldId = field.ID.Guid;
            this.FieldName = field.Name;
        }

        public ItemDescriptor Item { get; set; }
        public Guid FieldId { get; set; }
        public string FieldName { get; set; }

    }

    public class FieldLock
    {

        public ItemDescriptor Item { get; set; }
        public Guid FieldId { get; set; }
    }
}
