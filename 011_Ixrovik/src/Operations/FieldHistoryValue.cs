/*
 * Maps a null history field value to the empty string, else unchanged.
 */
namespace Ixrovik.Operations
{
  internal static class FieldHistoryValue
  {
    public static string Normalize(string value)
    {
      return value ?? string.Empty;
    }
  }
}
