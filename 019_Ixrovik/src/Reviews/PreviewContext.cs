/*
 * Plain data holders: PreviewUser carries a reviewer's identity fields, and PreviewContext pairs
 * that user with a read-only string property map.
 */
using System.Collections.Generic;

namespace Ixrovik.Reviews
{
    public sealed class PreviewUser
    {
        public string Id { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string DisplayName { get; set; }
    }

    public sealed class PreviewContext
    {
        public PreviewUser User { get; set; }
        public IReadOnlyDictionary<string, string> Properties { get; set; }
    }
}
