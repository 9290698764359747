/*
 * Shortens long approval values by keeping the start and end and putting a marker with the number
 * of dropped characters between them, flagging whether anything was cut.
 */
using System;

namespace Ixrovik.Ai.Functions;

internal readonly struct TruncatedApprovalValue
{
  public TruncatedApprovalValue(string value, bool truncated)
  {
    Value = value;
    Truncated = truncated;
  }

  public string Value { get; }
  public bool Truncated { get; }
}

internal static class EditFieldApprovalValueTruncator
{
  internal const int DefaultHeadLength = 20000;
  internal const int DefaultTailLength = 5000;

  internal static TruncatedApprovalValue Truncate(
    string? value,
    int headLength = DefaultHeadLength,
    int tailLength = DefaultTailLength)
  {
    value ??= string.Empty;
    headLength = Math.Max(0, headLength);
    tailLength = Math.Max(0, tailLength);

    if (value.Length <= headLength + tailLength)
    {
      return new TruncatedApprovalValue(value, false);
    }

    var omittedLength = value.Length - headLength - tailLength;
    var marker = $"\u2026[{omittedLength} chars omitted]\u2026";
    // With the defaults, a 30000-char value keeps 20000 + 5000 chars around "…[5000 chars
    // omitted]…"; a tailLength of 0 keeps only the head.
    return new TruncatedApprovalValue(
      value[..headLength] + marker + value[^tailLength..],
      true);
  }
}
