namespace Ixrovik.EditorModel.Serializers
{
  using System;

  using Ixrovik.Content.Contracts;
  using Ixrovik.Content.Editor;
  using Ixrovik.Media;

  /// <summary>
  /// Gate for an item's display media — the previews image, link and attachment editor fields embed.
  /// A preview is only produced when the reader may read the item and its locale; a denied preview is
  /// simply omitted rather than failing the editor read.
  /// </summary>
  internal static class EditorMediaPreview
  {
    /// <summary>
    /// The gated content URL of the item's binary; <c>null</c> when the store carries no media capability, the reader
    /// may not see it, or there is no binary. Without a registration lookup or access check, the plain media URL.
    /// </summary>
    public static string? Resolve(EditorBuildContext context, string? storeId, Guid itemId, string? locale)
      => context.FindRegistration is null || context.Access is null
        ? MediaUrl.Build(itemId, null, context.RequestOrigin)
        : ContentMediaPreview.ValidStore(storeId) && ContentMediaPreview.ValidLocale(locale)
          ? AddressOf(context, storeId!, itemId, locale!, 0, new ContentMediaPreviewOptions(origin: context.RequestOrigin))
          : null;

    /// <summary>
    /// The gated content URL of the item's binary at a content version (<c>0</c> = current); transform options
    /// shape the rendered representation. Null when gated or media-less.
    /// </summary>
    public static string? AddressOf(
      EditorBuildContext context,
      string? storeId,
      Guid itemId,
      string? locale,
      int version,
      ContentMediaPreviewOptions options)
    {
      // Version is applied without spelling when it is 0, so current-version previews do not
      // depend on the store's versioning capability.
      if (Gated(context, storeId, itemId, locale, version, false) is not (var media, var reference))
      {
        return null;
      }

      try
      {
        return media.PreviewAddressOf(reference, options);
      }
      catch (Exception)
      {
        // A store gives no preview address back; nothing is rendered for it.
        return null;
      }
    }

    /// <summary>Display file name and content type for an attachment display, current version and gated.</summary>
    public static (string? FileName, string? Extension, string? MimeType) FileOf(
      EditorBuildContext context,
      string? storeId,
      Guid itemId,
      string? locale)
    {
      if (Gated(context, storeId, itemId, locale, 0, true) is not (var media, var reference))
      {
        return (null, null, null);
      }

      string? fileName = null;
      try
      {
        // File name and facts are read separately, so a failure reading one still leaves the other
        // available.
        fileName = media.OpenBinary(reference)?.FileName;
      }
      catch (Exception)
      {
        fileName = null;
      }

      string? extension = null;
      string? mimeType = null;
      try
      {
        var facts = media.FactsOf(reference);
        extension = facts?.Extension;
        mimeType = facts?.MimeType;
      }
      catch (Exception)
      {
        extension = null;
        mimeType = null;
      }

      return (fileName, extension, mimeType);
    }

    /// <summary>
    /// Whether the latest content version carries no upload binary. True exactly when the store answers
    /// <c>FactsOf</c> with no facts; <c>false</c> when a binary exists, when the reader is denied, or
    /// when the store fails to answer.
    /// </summary>
    public static bool IsNoMedium(EditorBuildContext context, string? storeId, Guid itemId, string? locale)
    {
      if (Gated(context, storeId, itemId, locale, 0, true) is not (var media, var reference))
      {
        return false;
      }

      try
      {
        // No facts means there is no binary; a denied reader or a failing store counts as having
        // one, so no empty picker is offered.
        return media.FactsOf(reference) == null;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>The preview URL of the current version, viewable and gated; <c>null</c> otherwise.</summary>
    public static string? CurrentAddressOf(EditorBuildContext context, string? storeId, Guid itemId, string? locale, ContentMediaPreviewOptions options)
    {
      if (Gated(context, storeId, itemId, locale, 0, true) is not (var media, var reference))
      {
        return null;
      }

      try
      {
        return media.PreviewAddressOf(reference, options);
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// The store's media capability and its content reference, provided the registration answers for the given
    /// store id, the reader may read the item and locale, and the version spells to a selector.
    /// </summary>
    private static (IContentMedia Media, ContentRef Reference)? Gated(
      EditorBuildContext context,
      string? storeId,
      Guid itemId,
      string? locale,
      int version,
      bool spellCurrent)
    {
      // Missing registration lookup or access check yields null here, while Resolve falls back to
      // the plain media URL in that case.
      if (context.FindRegistration is not { } find
        || context.Access is not { } access
        || !ContentMediaPreview.ValidStore(storeId)
        || !ContentMediaPreview.ValidLocale(locale)
        || version < 0
        || itemId == Guid.Empty)
      {
        return null;
      }

      var registration = find(storeId!);
      // The registration must answer for exactly this store id, compared ordinally; a registration
      // for a different store is refused.
      if (registration == null || !string.Equals(registration.Store.Id, storeId, StringComparison.Ordinal))
      {
        return null;
      }

      if (registration.GetCapability<IContentMedia>() is not { } media)
      {
        return null;
      }

      var editable = registration.GetCapability<IEditableContent>();
      // For example, version 3 that the store cannot spell gives a null selector, and the result
      // is denied even when access is granted.
      var selector = version == 0 && !spellCurrent
        ? VersionSelector.Current
        : Spell(editable, version) ?? (version == 0 ? VersionSelector.Current : null);
      var reference = new ContentRef(storeId!, itemId, locale!, selector ?? VersionSelector.Current);
      // Access is checked against the current selector when none was spelled, but no media is
      // returned for an unspelled non-zero version.
      return access.MayRead(reference) && access.MayReadLocale(reference.StoreId, reference.Locale)
        ? selector is null ? null : (media, new ContentRef(storeId!, itemId, locale!, selector))
        : null;
    }

    /// <summary>
    /// The version digit as the named version, by the store's own spelling; <c>null</c> for an index
    /// the store never minted or a store omitting the capability.
    /// </summary>
    private static VersionSelector? Spell(IEditableContent? editable, int version)
    {
      if (editable is null)
      {
        return null;
      }

      try
      {
        return editable.SelectorForPersistedVersion(version);
      }
      catch (Exception)
      {
        return null;
      }
    }
  }
}
