/*
 * Settings for one workspace: its id and the list of sidebars. Sidebars starts as an empty list,
 * so an unset value serializes as [].
 */
namespace Ixrovik.Models
{
    using System.Collections.Generic;

    [PreserveNames]
    public class WorkspaceSettingsDto
    {
        public string Id { get; set; }
        public List<string> Sidebars { get; set; } = new List<string>();
    }
}
