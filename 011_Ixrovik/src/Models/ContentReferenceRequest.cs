#nullable disable
namespace Ixrovik.Models;

/// <summary>
/// Request body for the reference of one item named by store, id and locale; the kind picks an
/// entry or an asset reference.
/// </summary>
[PreserveNames]
public class ContentReferenceRequest
{
    public string Store { get; set; }
    public string ItemId { get; set; }
    public string Locale { get; set; }
    public string Kind { get; set; }
}
