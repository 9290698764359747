/*
 * Newtonsoft contract resolver that keeps members marked with DbIgnoreAttribute out of serialized
 * JSON, offered as a shared instance and ready-made settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection;
using System.Linq;

namespace Ixrovik.Operations;

public class DbContractResolver : DefaultContractResolver
{
    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        var property = base.CreateProperty(member, memberSerialization);
        var hasDbIgnore = member.GetCustomAttributes(typeof(DbIgnoreAttribute), true).Any();

        if (hasDbIgnore)
        {
            // Only writing is suppressed; reading JSON still fills the marked member.
            property.ShouldSerialize = _ => false;
        }
        return property;
    }

    public static readonly DbContractResolver Instance = new DbContractResolver();
    public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings { ContractResolver = Instance };
}
