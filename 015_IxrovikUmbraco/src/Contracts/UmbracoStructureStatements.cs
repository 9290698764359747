using Ixrovik.Integrations.Kit.Contracts;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The capability declarations Lanlerio registers for a mount – what its service offers, separate
/// from what an account may do with that offer.
/// </summary>
internal sealed class UmbracoStructureStatement : IUmbracoHierarchyWriteStatement, IUmbracoCreationStatement, IUmbracoLayoutWriteStatement { private UmbracoStructureStatement() { } public static UmbracoStructureStatement Instance { get; } = new(); }
/// <summary>
/// Media upload is declared apart from the structure writes, so a mount can offer one without the
/// other.
/// </summary>
internal sealed class UmbracoMediaStatement : IUmbracoMediaUploadStatement { private UmbracoMediaStatement() { } public static UmbracoMediaStatement Instance { get; } = new(); }
