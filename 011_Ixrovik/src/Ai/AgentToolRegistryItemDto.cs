/*
 * A plain mutable data holder describing one tool registry entry: its keys, implementation
 * details, descriptions, signature and parameters, storage location and override flag. It has no
 * behaviour of its own.
 */
namespace Ixrovik.Ai;

public class AgentToolRegistryItemDto
{
    public string Key { get; set; }
    public string ImplementationKey { get; set; }
    public string ImplementationClassName { get; set; }
    public string ImplementationFullName { get; set; }
    public string ImplementationType { get; set; }
    public string RegistrationLocation { get; set; }
    public string Description { get; set; }
    public string ShortDescription { get; set; }
    public string Signature { get; set; }
    public string SignatureError { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new instance can be enumerated without a null check unless a
    /// caller assigns null.
    /// </summary>
    public System.Collections.Generic.List<AgentToolSignatureParameterDto> SignatureParameters { get; set; } = new System.Collections.Generic.List<AgentToolSignatureParameterDto> ();
    public string DefaultFolderName { get; set; }
    public string ItemId { get; set; }
    public string ItemPath { get; set; }
    public string TemplateId { get; set; }
    public string ServerName { get; set; }
    public string Origin { get; set; }
    public bool HasOverride { get; set; }
    public string FolderPath { get; set; }
}
