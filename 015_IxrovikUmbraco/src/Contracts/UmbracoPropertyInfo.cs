using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>One property of an Umbraco document type as the management catalog reports it.</summary>
/// <param name="Section">The name of the group the property belongs to.</param>
/// <param name="SectionOrder">The sort order of that group.</param>
/// <param name="Order">The property's position WITHIN its group.</param>
internal sealed record UmbracoPropertyInfo(
    Guid Id,
    string Alias,
    string Name,
    string Description,
    Guid DataTypeId,
    bool VariesByCulture,
    bool VariesBySegment,
    UmbracoPropertyValidation Validation,
    string Section,
    int SectionOrder,
    int Order,
    Guid DeclaringTypeId);
