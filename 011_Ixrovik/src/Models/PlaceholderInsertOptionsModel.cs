/*
 * Describes the insert options for one placeholder key: the list of component options and whether
 * the list can be edited. It can also point to the settings item and the reference field the
 * options came from, and it records an origin with its locale. Each InsertOptionDto identifies an
 * option by a Guid TypeId and adds display data plus an IsInvalid flag.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Operations;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class PlaceholderInsertOptionsDto
    {
        public string Key { get; set; }
        public List<InsertOptionDto> InsertOptions { get; set; }
        public bool Editable { get; set; }

        /// <summary>
        /// PlaceholderSettingsItem and ReferenceField are both nullable and set independently.
        /// </summary>
        public ItemDescriptor? PlaceholderSettingsItem { get; set; }
        public PlaceholderReferenceFieldDto? ReferenceField { get; set; }

        /// <summary>
        /// IsShared is a nullable bool initialized to null, so it has three states: null, true and
        /// false.
        /// </summary>
        public bool? IsShared { get; set; } = null;
        public string Origin { get; set; }
        public string OriginLocale { get; set; }
    }

    [PreserveNames]
    public class PlaceholderReferenceFieldDto
    {
        public string ItemId { get; set; } = null!;
        public string FieldId { get; set; } = null!;
    }

    [PreserveNames]
    public class InsertOptionDto
    {
        public string Name { get; set; }
        public string Icon { get; set; }
        public string Thumbnail { get; set; }
        public string Group { get; set; }
        public bool IsInvalid { get; set; }
        /// <summary>
        /// TypeId is a non-nullable Guid, so an unset option serializes with Guid.Empty.
        /// </summary>
        public Guid TypeId { get; set; }
    }
}
