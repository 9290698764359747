/*
 * Flattens a comment-create request into a JSON record and rebuilds it later. From copies the
 * entry, parent, field, author and body, turning each body part into a record tagged "text",
 * "person" or "cms". ToJson and Parse handle the stored form, and the JsonIgnore properties turn
 * the flat fields back into an author, a field reference and normalized body parts. ToRequest puts
 * these together into a fresh request aimed at the entry's current version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Comments;

namespace Ixrovik.Reviews {
  /// <summary>
  /// The request a posting attempt AND a belated reconciliation both decode, so
  /// an adopting server knows what the intent was for.
  /// </summary>
  public sealed class NativeCommentRequestRecord {
    public static NativeCommentRequestRecord From(
      CommentCreateRequest request, bool fieldRefused = false) {
      // A null request throws; a request without a field stores null key and locale, and a null
      // author subject id is stored as an empty string.
      if (request == null) { throw new ArgumentNullException("request"); }
      return new NativeCommentRequestRecord {
        EntryStore = request.Entry.StoreId,
        EntryId = request.Entry.ItemId,
        EntryLocale = request.Entry.Locale,
        ParentNativeId = request.ParentNativeId,
        FieldKey = request.Field?.FieldKey,
        FieldLocale = request.Field?.Locale,
        Body = request.Body.Select(NativeCommentBodyPartRecord.From).ToList(),
        AuthorSubjectId = request.Author.SubjectId ?? string.Empty,
        AuthorUserName = request.Author.UserName,
        FieldRefused = fieldRefused
      };
    }

    [CanBeNull]
    public static NativeCommentRequestRecord Parse(string json) {
      // Blank input or a JsonException gives null rather than an exception, so callers must check
      // for null.
      if (string.IsNullOrWhiteSpace(json)) { return null; }
      try { return JsonConvert.DeserializeObject<NativeCommentRequestRecord>(json); }
      catch (JsonException) { return null; }
    }

    /// <summary>Format version of the record.</summary>
    [JsonProperty("v")] public int FormatVersion { get; set; } = 1;
    /// <summary>Target entry store id.</summary>
    [JsonProperty("entryStore")] public string EntryStore { get; set; } = string.Empty;
    [JsonProperty("entryId")] public Guid EntryId { get; set; }
    [JsonProperty("entryLocale")] public string EntryLocale { get; set; } = string.Empty;
    [JsonProperty("parentNativeId")] public string ParentNativeId { get; set; }
    [JsonProperty("fieldKey")] public string FieldKey { get; set; }
    [JsonProperty("fieldLocale")] public string FieldLocale { get; set; }
    [JsonProperty("body")] public List<NativeCommentBodyPartRecord> Body { get; set; }
      = new List<NativeCommentBodyPartRecord>();
    [JsonProperty("authorSubjectId")] public string AuthorSubjectId { get; set; } = string.Empty;
    [JsonProperty("authorUserName")] public string AuthorUserName { get; set; }
    /// <summary>
    /// Only set when the caller passes fieldRefused to From; nothing here reads it back.
    /// </summary>
    [JsonProperty("fieldRefused")] public bool FieldRefused { get; set; }

    [JsonIgnore]
    public ActingSubject Author { get {
      // The author is always rebuilt as a Person, whatever kind the original subject had.
      return new ActingSubject(ActingSubjectKind.Person, AuthorSubjectId, AuthorUserName);
    } }
    [JsonIgnore]
    public CommentFieldReference Field {
      get {
        // Both parts must be non-blank: key "title" with an empty locale gives no field reference
        // at all.
        return string.IsNullOrWhiteSpace(FieldKey) || string.IsNullOrWhiteSpace(FieldLocale)
          ? null : new CommentFieldReference(FieldKey, FieldLocale);
      }
    }
    [JsonIgnore]
    public IReadOnlyList<CommentBodyPart> BodyParts {
      // The body is mapped and normalized again on every read, so callers get a fresh list each
      // time.
      get { return CommentBody.Normalize(Body.Select(part => part.ToPart())); }
    }

    public CommentCreateRequest ToRequest() {
      // The rebuilt request always targets VersionSelector.Current, not any version the original
      // request held.
      return new CommentCreateRequest(
        new ContentRef(EntryStore, EntryId, EntryLocale, VersionSelector.Current),
        ParentNativeId, Field, BodyParts, Author);
    }

    public string ToJson() { return JsonConvert.SerializeObject(this); }
  }

  public sealed class NativeCommentBodyPartRecord {
    /// <summary>Text, person or cms.</summary>
    [JsonProperty("t")] public string Kind { get; set; } = "text";
    /// <summary>
    /// Null properties are left out of the JSON, so a text part writes only "t" and "v".
    /// </summary>
    [JsonProperty("v", NullValueHandling = NullValueHandling.Ignore)]
    public string Value { get; set; }
    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    public string Id { get; set; }
    /// <summary>Display name of the mentioned person.</summary>
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    public string Name { get; set; }

    public static NativeCommentBodyPartRecord From(CommentBodyPart part) {
      // Person, CMS user and text are the only part types handled; any other CommentBodyPart
      // subtype throws ArgumentException.
      switch (part) {
        case CommentBodyPart.PersonMention person: return new NativeCommentBodyPartRecord {
          Kind = "person", Id = person.Person.SubjectId, Name = person.Person.UserName };
        case CommentBodyPart.CmsUserMention cms: return new NativeCommentBodyPartRecord {
          Kind = "cms", Id = cms.CmsUserId, Name = cms.DisplayName };
        case CommentBodyPart.Text text: return new NativeCommentBodyPartRecord {
          Kind = "text", Value = text.Value };
        default:
          throw new ArgumentException("An unknown body part.", "part");
      }
    }

    public CommentBodyPart ToPart() {
      switch (Kind) {
        // For a person, Name carries the subject's UserName, so it comes back as the UserName of
        // the rebuilt subject.
        case "person": return new CommentBodyPart.PersonMention(
          new ActingSubject(ActingSubjectKind.Person, Id, Name));
        case "cms": return new CommentBodyPart.CmsUserMention(Id ?? string.Empty, Name);
        // Any unknown Kind string falls back to a text part holding Value, or an empty string when
        // Value is missing.
        default: return new CommentBodyPart.Text(Value ?? string.Empty);
      }
    }
  }
}
