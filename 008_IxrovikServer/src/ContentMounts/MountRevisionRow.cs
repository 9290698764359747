namespace Ixrovik.Server.ContentMounts;

/// <summary>A Settings-managed row at one mount revision, with the CMS' decoded
/// <typeparamref name="TSettings"/>.</summary>
public sealed record MountRevisionRow<TSettings>(int MountRevision, TSettings Settings) where TSettings : class;
