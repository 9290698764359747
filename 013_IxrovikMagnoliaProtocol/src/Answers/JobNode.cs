namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// One node a declared step has reached, with its <paramref name="Version"/> and
/// its <paramref name="Activation"/>.
/// </summary>
public sealed record JobNode(string Uuid, string Version, NodeActivation Activation);
