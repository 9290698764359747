/*
 * Describes one outgoing link: the target's id, name and path, the field holding the link, and
 * whether the target exists.
 */
namespace Ixrovik.Operations;

public class OutgoingItemLinkInfo
{
    public string TargetId { get; set; }
    public string TargetName { get; set; }
    public string TargetPath { get; set; }
    public string FieldName { get; set; }
    public bool TargetExists { get; set; }
}
