/*
 * Request body for ChangeTemplate. NewTemplateId is parsed with Guid.Parse.
 */
namespace Ixrovik.Models
{
  public class ChangeTemplateRequest
  {
    public Ixrovik.Operations.ItemDescriptor Item { get; set; }
    public string NewTemplateId { get; set; }
  }
}
