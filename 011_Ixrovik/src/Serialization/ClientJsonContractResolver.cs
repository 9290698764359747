using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Reflection;

namespace Ixrovik.Serialization
{
    /// <summary>
    /// Serializer configuration for the two client transport boundaries.
    /// The REST API camel-cases member names, dictionary keys and explicitly specified JSON names.
    /// Realtime events camel-case member names while preserving dictionary keys and explicitly
    /// specified JSON names.
    /// </summary>
    public sealed class ClientJsonContractResolver : DefaultContractResolver
    {
        public static readonly ClientJsonContractResolver Api = new ClientJsonContractResolver(
            processDictionaryKeys: true,
            overrideSpecifiedNames: true);

        public static readonly ClientJsonContractResolver Realtime = new ClientJsonContractResolver(
            processDictionaryKeys: false,
            overrideSpecifiedNames: false);

        private ClientJsonContractResolver(bool processDictionaryKeys, bool overrideSpecifiedNames)
        {
            // Api camel-cases dictionary keys and names given in JsonProperty. Realtime leaves
            // both unchanged and camel-cases only the default member names.
            NamingStrategy = new CamelCaseNamingStrategy(
                processDictionaryKeys,
                overrideSpecifiedNames);
        }

        protected override JsonProperty CreateProperty(
            MemberInfo member,
            MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            // Members carrying the attribute, including inherited ones, are omitted from both Api
            // and Realtime output, while deserialization is unaffected.
            if (member.IsDefined(typeof(ServerHistoryOnlyAttribute), inherit: true))
                property.ShouldSerialize = _ => false;
            return property;
        }
    }

    /// <summary>
    /// Marks diagnostics that remain available server-side but are intentionally withheld from both
    /// REST and realtime client contracts.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Property | AttributeTargets.Field,
        Inherited = true)]
    public sealed class ServerHistoryOnlyAttribute : Attribute
    {
    }
}
