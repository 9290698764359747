/*
 * A mutable data holder for one signature parameter. EnumValues stays null unless assigned.
 */
namespace Ixrovik.Ai;

public class AgentToolSignatureParameterDto
{
    public string Name { get; set; }
    public string Type { get; set; }
    public bool IsRequired { get; set; }
    public string Description { get; set; }
    public System.Collections.Generic.List<string> EnumValues { get; set; }
}
