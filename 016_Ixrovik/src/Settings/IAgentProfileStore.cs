/*
 * Defines the AI model families and the fixed refusal codes of the comment-tag surface.
 */
using System.Text.Json;

namespace Ixrovik.Settings;

/// <summary>An AI generation model's native family.</summary>
public enum AiModelKind { Chat, Image, Embeddings, Decision }

/// <summary>The comment-tag surface's stable refusal codes.</summary>
public static class CommentTagRefusals
{
    /// <summary>
    /// The codes group by subject: the key (required, invalid, taken, fixed), the label (required,
    /// invalid, taken), the color, a missing tag, ordering (invalid, stale) and missing settings.
    /// Each starts with the comment-tag- prefix, and callers match the exact text.
    /// </summary>
    public const string KeyRequired = "comment-tag-key-required";
    public const string KeyInvalid = "comment-tag-key-invalid";
    public const string KeyTaken = "comment-tag-key-taken";
    public const string KeyFixed = "comment-tag-key-fixed";
    public const string LabelRequired = "comment-tag-label-required";
    public const string LabelInvalid = "comment-tag-label-invalid";
    public const string LabelTaken = "comment-tag-label-taken";
    public const string ColorInvalid = "comment-tag-color-invalid";
    public const string NotFound = "comment-tag-not-found";
    public const string OrderInvalid = "comment-tag-order-invalid";
    public const string OrderStale = "comment-tag-order-stale";
    public const string SettingsMissing = "comment-tag-settings-missing";
}
