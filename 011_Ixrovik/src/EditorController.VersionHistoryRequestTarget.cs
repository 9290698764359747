using System.Web.Mvc;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Revisions;

namespace Ixrovik;

public partial class EditorController
{
    /// <summary>
    /// What a version-history request resolves to: an error, a finished body answer, or the
    /// extension, reference and person the request is served with.
    /// </summary>
    private sealed class VersionHistoryRequestTarget
    {
        public ActionResult Error { get; set; }
        public object Answer { get; set; }
        public IVersionHistoryExtension History { get; set; }
        public ContentRef Reference { get; set; }
        public ActingSubject Person { get; set; }
        public ContentItemDescriptor Item { get; set; }
        public ContentEditCoordinate Coordinate { get; set; }
    }
}
