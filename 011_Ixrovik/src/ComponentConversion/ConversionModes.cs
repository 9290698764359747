/*
 * Names the per-field conversion modes as lower-case strings; IsAi is true only for rewrite and
 * generate, compared ignoring case.
 */
using System;

namespace Ixrovik.ComponentConversion
{
  /// <summary>Per-field modes used by both tabs.</summary>
  public static class ConversionModes
  {
    public const string Copy = "copy";
    public const string Convert = "convert";
    public const string Rewrite = "rewrite";
    public const string Generate = "generate";
    public const string Empty = "empty";

    public static bool IsAi(string mode)
    {
      return string.Equals(mode, Rewrite, StringComparison.OrdinalIgnoreCase)
          || string.Equals(mode, Generate, StringComparison.OrdinalIgnoreCase);
    }
  }
}
