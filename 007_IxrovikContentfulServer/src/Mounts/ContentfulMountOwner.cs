namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>Who owns a Contentful mount's settings: the host's configuration, or Settings in the user interface.</summary>
internal enum ContentfulMountOwner
{
    Configuration,
    UserInterface,
}
