/*
 * Checks and builds media field values through a per-store codec taken from a shared extension
 * registry. Refusal first asks the codec to check the value's format. It then checks each medium
 * the value names: the id must parse and point to a media item that is not a folder. That item
 * must have a binary whose MIME type matches image or video, and the binary must open as a stream.
 * A store with no codec accepts any value. Helper lookups swallow exceptions and return null or
 * false, which callers read as missing.
 */
using System;
using System.IO;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Extensions.Media;

namespace Ixrovik.Operations
{
  // A store is asked for its media-field codec; lacking one, operations
  // accept the value and leave its meaning to that store.
  internal static class StoreMediaFields
  {
    /// <summary>
    /// Shared by every caller; the Extensions setter replaces the registry for all of them.
    /// </summary>
    private static readonly LocatedOnce<IContentExtensions> Registry = new LocatedOnce<IContentExtensions>();

    internal static IContentExtensions Extensions
    {
      get => Registry.Value;
      set => Registry.Value = value;
    }

    /// <summary>
    /// A failed lookup is logged here and read as no codec, so ShapeOf and ValueFor fall back to
    /// their defaults.
    /// </summary>
    internal static IMediaFieldCodecExtension CodecOf(string storeId) => TryCodecOf(Extensions, storeId, out var codec) ? codec : null;

    internal static bool TryCodecOf(IContentExtensions registry, string storeId, out IMediaFieldCodecExtension codec)
    {
      // True with a null codec means the store has no codec, and false means asking failed. A
      // blank store id or missing registry counts as no codec.
      codec = null;
      if (string.IsNullOrWhiteSpace(storeId) || registry == null)
      {
        return true;
      }

      try
      {
        codec = registry.Of<IMediaFieldCodecExtension>(storeId);
        return true;
      }
      catch (Exception failure)
      {
        // One store's absent or broken codec must not make operations fail.
        try
        {
          // Logging is best effort; a failure to log is swallowed and the method still returns
          // false.
          Ixrovik.TraceLogResolver.Resolve()
            .Warn<IMediaFieldCodecExtension>($"The media-field codec of store '{storeId}' could not be asked ({failure.GetType().Name}: {failure.Message}).");
        }
        catch (Exception)
        {
          // Tracing may be unavailable.
        }

        return false;
      }
    }

    internal static string CodecUnavailableRefusal(string fieldName) =>
      "Field '" + fieldName + "' was not saved: its content store could not say how it spells media, so the value could not be checked. Try again.";

    internal static MediaFieldFacts FactsOf(ContentTypeFieldView field) =>
      new MediaFieldFacts(field.FieldId, field.Name, field.TypeKey);

    internal static MediaFieldFacts FactsOf(ContentFieldDescriptor field) =>
      new MediaFieldFacts(field.Id, field.Name, field.TypeKey);

    internal static MediaFieldFacts ItemThumbnail =>
      new MediaFieldFacts(WellKnownSystemFields.ItemThumbnail, null, null);

    internal static MediaFieldShape ShapeOf(string storeId, MediaFieldFacts field) => CodecOf(storeId)?.ShapeOf(field) ?? MediaFieldShape.None;

    internal static string Refusal(string storeId, MediaFieldFacts field, string value) =>
      Refusal(Extensions, storeId, field, value);

    internal static string Refusal(IContentExtensions registry, string storeId, MediaFieldFacts field, string value)
    {
      if (field == null)
      {
        throw new ArgumentNullException(nameof(field));
      }

      // Blank values need no check, and null from Refusal means the value is accepted.
      if (string.IsNullOrWhiteSpace(value))
      {
        return null;
      }

      // Only a failed lookup refuses here, because the value cannot be checked. A store that
      // simply has no codec accepts the value at the next step.
      if (!TryCodecOf(registry, storeId, out var codec))
      {
        return CodecUnavailableRefusal(field.Name);
      }

      if (codec == null)
      {
        return null;
      }

      // The codec's format check runs first, so only well-formed values are split into media. The
      // first refusal found is returned.
      var formatRefusal = codec.FormatRefusal(field, value);
      if (formatRefusal != null)
      {
        return formatRefusal;
      }

      foreach (var medium in codec.MediaOf(field, value))
      {
        var mediumRefusal = MediumRefusal(field.Name, storeId, medium.Spelling, KindOf(medium.Kind));
        if (mediumRefusal != null)
        {
          return mediumRefusal;
        }
      }

      return null;
    }

    internal static Guid? PrimaryImageOf(string storeId, MediaFieldFacts field, string value)
    {
      if (field == null)
      {
        throw new ArgumentNullException(nameof(field));
      }

      if (string.IsNullOrWhiteSpace(value))
      {
        return null;
      }

      var codec = CodecOf(storeId);
      if (codec == null)
      {
        return null;
      }

      // Returns the first image medium whose spelling parses as a Guid. Videos and unparsable
      // spellings are skipped, and no codec or no match gives null.
      foreach (var medium in codec.MediaOf(field, value))
      {
        if (medium.Kind == MediaFieldMediumKind.Image && Guid.TryParse(medium.Spelling, out var id))
        {
          return id;
        }
      }

      return null;
    }

    /// <summary>
    /// Reads a thumbnail token as a value of the well-known item thumbnail field.
    /// </summary>
    internal static Guid? ThumbnailMediumOf(string storeId, string token) => PrimaryImageOf(storeId, ItemThumbnail, token);

    internal static string ValueFor(
      string storeId,
      MediaFieldFacts field,
      string currentValue,
      Guid? medium,
      string altText = null,
      string renditionName = null) => CodecOf(storeId)?.ValueFor(field, currentValue, medium, altText, renditionName);

    /// <summary>
    /// Any kind other than Video maps to "image"; StubRefusal uses the result as the MIME prefix.
    /// </summary>
    internal static string KindOf(MediaFieldMediumKind kind) => kind == MediaFieldMediumKind.Video ? "video" : "image";

    internal static string MediumRefusal(string fieldName, string storeId, string spelling, string kind)
    {
      if (string.IsNullOrWhiteSpace(spelling))
      {
        return null;
      }

      // Whitespace and braces are trimmed first, so " {id} " parses. An empty Guid is accepted
      // without a lookup.
      if (!Guid.TryParse(spelling.Trim().Trim('{', '}'), out var mediumId))
      {
        return "Field '" + fieldName + "' contains an invalid media ID.";
      }

      if (mediumId == Guid.Empty)
      {
        return null;
      }

      var backend = ResolveBackend(storeId);
      // Without a backend or a browse service, stub stays null and StubRefusal reports the medium
      // as missing.
      var stub = backend?.Browse == null ? null : ContractBrowseTree.Describe(storeId, mediumId);

      return StubRefusal(fieldName, backend, storeId, stub, kind);
    }

    internal static string StubRefusal(string fieldName, ContentBackend backend, string storeId, ContentStub stub, string kind)
    {
      // Missing stubs, non-media items and folders share one message. A folder check that throws
      // counts as not a folder.
      if (stub == null || !stub.IsMediaItem || IsWellKnown(backend, storeId, stub.Type, ContentWellKnownType.Folder))
      {
        return $"Select a {kind} file for '{fieldName}'. Folders and missing media cannot be used.";
      }

      var binary = OpenBinary(backend, stub.Reference);
      if (binary == null)
      {
        return "The selected " + kind + " has no file. Upload a file or select different media.";
      }

      // A null MIME type never matches. Kind "image" accepts "IMAGE/png" but refuses "video/mp4".
      if (!(binary.MimeType ?? string.Empty).StartsWith(kind + "/", StringComparison.OrdinalIgnoreCase))
      {
        return $"The selected media is not a {kind} file. Choose a compatible file for '{fieldName}'.";
      }

      // The stream is opened only to prove the file is readable, and it is disposed at once.
      using (var stream = OpenStream(binary))
      {
        if (stream == null)
        {
          return "The selected " + kind + " has no file. Upload a file or select different media.";
        }
      }

      return null;
    }

    private static ContentBackend ResolveBackend(string storeId)
    {
      if (string.IsNullOrWhiteSpace(storeId))
      {
        return null;
      }

      try
      {
        return ContractBrowseTree.Stores?.Resolve(storeId);
      }
      catch (Exception)
      {
        return null;
      }
    }

    private static bool IsWellKnown(ContentBackend backend, string storeId, string typeKey, ContentWellKnownType wellKnown)
    {
      var types = backend?.Types;
      if (types == null || string.IsNullOrEmpty(storeId) || string.IsNullOrEmpty(typeKey))
      {
        return false;
      }

      try
      {
        return types.IsOfWellKnownType(storeId, typeKey, wellKnown);
      }
      catch (Exception)
      {
        return false;
      }
    }

    private static ContentMediaBinary OpenBinary(ContentBackend backend, ContentRef reference)
    {
      var media = backend?.Media;
      // A moving reference is treated as having no binary.
      if (media == null || reference == null || reference.IsMoving)
      {
        return null;
      }

      try
      {
        return media.OpenBinary(reference);
      }
      catch (Exception)
      {
        return null;
      }
    }

    private static Stream OpenStream(ContentMediaBinary binary)
    {
      try
      {
        return binary.Open();
      }
      catch (Exception)
      {
        return null;
      }
    }
  }
}
