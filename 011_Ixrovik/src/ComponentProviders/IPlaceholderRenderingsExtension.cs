/*
 * Content extension that lists the renderings allowed in a page placeholder for a layout payload
 * and optional device, finds a placeholder's settings item, and reads a placeholder list from a
 * definition field.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.ComponentProviders;

public interface IPlaceholderRenderingsExtension : Ixrovik.Content.Contracts.IContentExtension
{
    IReadOnlyList<Ixrovik.Content.ContentItemDescriptor> AllowedRenderings(
        Ixrovik.Content.ContentItemDescriptor page,
        string placeholderKey,
        string layoutPayload,
        Guid? deviceId = null);

    Ixrovik.Content.ContentItemDescriptor PlaceholderSettingsOf(Ixrovik.Content.ContentItemDescriptor page, string placeholderKey);

    string PlaceholderListOf(Ixrovik.Content.ContentItemDescriptor definition, Guid fieldId);
}
