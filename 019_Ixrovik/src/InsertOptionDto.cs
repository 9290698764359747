/*
 * Name, template ID and icon URL for one insert option.
 */
using System;

namespace Ixrovik
{
    public class InsertOptionDto
    {
        public string Name { get; set; }
        public Guid TemplateId { get; set; }
        public string Icon { get; set; }
    }
}
