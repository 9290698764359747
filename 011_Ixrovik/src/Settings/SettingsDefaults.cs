/*
 * Fixed GUIDs identify the built-in comment-resolve and validation-fix agent profiles. The root
 * settings controller passes the validation-fix one on.
 */
using System;
using Ixrovik.Ai;

namespace Ixrovik.Settings;

/// <summary>Built-in default agent profile ids.</summary>
internal static class SettingsDefaults
{
    internal static readonly Guid DefaultCommentResolveProfileId =
        new("0cd39321-9453-435e-8b43-8f9b8cde8cab");

    internal static readonly Guid DefaultValidationFixProfileId =
        new("2983390b-b9a6-43d5-ad24-fbf6d1f7d3b2");
}
