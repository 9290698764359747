namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// One block in a slot: its content key, its element type, its settings key (null when the
/// block type keeps no settings) and whether it shows under the page's culture.
/// </summary>
internal sealed record UmbracoSlotEntry(Guid Key, Guid ContentTypeKey, Guid? SettingsKey, bool Shown);
