using System.Net.Http.Json;
using Ixrovik.Umbraco.Http;

namespace Ixrovik.Umbraco.Management;

/// <summary>The fields a created document is given and at which variants, in one request.</summary>
public sealed record UmbracoDocumentCreate(
    Guid Id,
    Guid? ParentId,
    Guid DocumentTypeId,
    Guid? TemplateId,
    IReadOnlyList<UmbracoVariantName> Variants);
