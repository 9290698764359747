/*
 * Hashes a migration script to a 64-character lowercase hex SHA-256 digest after normalizing line
 * endings, a leading byte order mark and trailing whitespace; Equals compares two digests ignoring
 * case and surrounding spaces.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Services
{
	/// <summary>
	/// Canonical SHA-256 identity for a schema migration body.
	/// </summary>
	public static class MigrationChecksum
	{
		private const char ByteOrderMark = '\uFEFF';

		public static string Compute(string? script)
		{
			var normalized = Normalize(script ?? string.Empty);
			using (var hash = SHA256.Create())
			{
				var bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(normalized));
				var builder = new StringBuilder(bytes.Length * 2);
				foreach (var value in bytes) builder.Append(value.ToString("x2"));
				return builder.ToString();
			}
		}

		public static bool Equals(string? left, string? right)
		{
			// A blank digest on either side returns false, so two empty values never count as
			// equal.
			if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
			return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
		}

		private static string Normalize(string script)
		{
			// CRLF is replaced first so it becomes one LF, not two: "a\r\nb\r" turns into
			// "a\nb\n", which then loses its trailing LF.
			var value = script.Replace("\r\n", "\n").Replace('\r', '\n');
			if (value.Length > 0 && value[0] == ByteOrderMark) value = value.Substring(1);
			return value.TrimEnd('\n', ' ', '\t');
		}
	}
}
