/*
 * Plain settable record naming one field, by id and name, on an item.
 */
using System;

namespace Ixrovik.Operations
{
  [PreserveNames]
  public class FieldDescriptor
  {
    public FieldDescriptor()
    {
    }

    public ItemDescriptor Item { get; set; }

    public Guid FieldId { get; set; }

    public string FieldName { get; set; }
  }
}
