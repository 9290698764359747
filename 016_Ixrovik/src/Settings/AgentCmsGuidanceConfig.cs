/*
 * Holds one provider-tagged, named set of CMS guidance instructions; Clone returns a shallow
 * memberwise copy of its identifier and three strings.
 */
namespace Ixrovik.Settings
{
    public class AgentCmsGuidanceConfig
    {
        public SettingsId Id { get; set; }
        public string Provider { get; set; } = string.Empty;
        public string DisplayName { get; set; }
        public string Instructions { get; set; }

        public AgentCmsGuidanceConfig Clone()
        {
            return (AgentCmsGuidanceConfig)MemberwiseClone();
        }
    }
}
