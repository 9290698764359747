/*
 * Holds the state of one publish target: a code, optional published and valid version numbers, a
 * name and detail text.
 */
namespace Ixrovik.Models;

[PreserveNames]
public class PublishTargetState
{
    public string Code { get; set; }
    public int? PublishedVersion { get; set; }
    public int? ValidVersion { get; set; }
    public string PublishedName { get; set; }
    public string Detail { get; set; }
}
