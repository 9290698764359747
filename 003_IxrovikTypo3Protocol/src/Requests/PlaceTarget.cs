using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Requests;

// Where something goes. `After` names a sibling. A page needs only a parent or a sibling; content inside a
// page needs the page and a column as well; an item inside a composition needs its container's uid too.
// Coordinates left unset are not written.
public sealed record PlaceTarget(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Parent = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? After = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Page = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ColPos = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Container = null)
{
    // Top of a branch, first under its parent. The client names the sibling it meant and never computes a
    // position.
    public static PlaceTarget FirstUnder(long parent) => new(Parent: parent);

    /// <summary>
    /// Sets only After, so Parent, Page, ColPos and Container stay null and are not written; the
    /// sibling alone fixes the place.
    /// </summary>
    public static PlaceTarget AfterPage(long sibling) => new(After: sibling);
}
