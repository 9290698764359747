/*
 * Immutable records with value equality describe a document type's parts: property types with
 * their validation, containers, allowed types and compositions. They link to one another through
 * UmbracoReference values, not nested objects.
 */
using System;
using Ixrovik.Integrations.Kit;
using Ixrovik.Preview.Protocol;

namespace Ixrovik.Umbraco.Management;

public sealed record UmbracoPropertyValidation(
    bool Mandatory,
    string MandatoryMessage,
    string RegEx,
    string RegExMessage);

public sealed record UmbracoPropertyType(
    Guid Id,
    UmbracoReference Container,
    int SortOrder,
    string Alias,
    string Name,
    string Description,
    UmbracoReference DataType,
    bool VariesByCulture,
    bool VariesBySegment,
    UmbracoPropertyValidation Validation);

/// <summary>
/// Parent links one container to another, so containers can nest.
/// </summary>
public sealed record UmbracoPropertyContainer(
    Guid Id,
    UmbracoReference Parent,
    string Name,
    string Type,
    int SortOrder);

public sealed record UmbracoAllowedDocumentType(
    UmbracoReference DocumentType,
    int SortOrder);

public sealed record UmbracoTypeComposition(
    UmbracoReference DocumentType,
    string CompositionType);
