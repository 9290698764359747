/*
 * Lists edit operation ids. Redo processes them in list order.
 */
using System.Collections.Generic;

namespace Ixrovik.Models
{
  public class UndoRequest
  {
    public List<string> EditOperationIds { get; set; }
  }
}
