using System;
namespace Ixrovik.Umbraco.Protocol
{
    /// <summary>A property as it appears in the definition, alongside the guid it is keyed by.</summary>
    /// <param name="Alias">The property type's alias.</param>
    /// <param name="Key">The property type's guid.</param>
    public sealed record IxrovikSchemaProperty(string Alias, Guid Key);
}
