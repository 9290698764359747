using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ixrovik.Content;
using Ixrovik.Extensions.Comments;

namespace Ixrovik.Reviews {
  /// <summary>
  /// Comment bodies at the boundary with a provider that cannot carry structured
  /// mentions. A body the provider did not write is a flat string, so a mention
  /// crosses as its <c>@name</c> and is read back by asking who the name names.
  /// An image crosses as <see cref="ScreenshotLine"/>.
  /// </summary>
  public static class NativeCommentBodies {
    /// <summary>Written in place of an image this provider cannot display.</summary>
    public const string ScreenshotLine = "(screenshot in Ixrovik)";

    private static readonly Regex ImageToken = new Regex(
      @"!\[[^\]\r\n]*\]\(/ixrovik/comments/image\?id=[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}"
      + @"\)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly char[] TrailingPunctuation = new[] {
      ',', '.', '!', '?', ';', ':', ')', ']', '}', '"', '\'' };

    /// <param name="text">A body as stored on this server.</param>
    /// <param name="personOf">Asks the extension whether a name names someone
    /// it can address; null when it names no one.</param>
    public static IReadOnlyList<CommentBodyPart> ToBody(string text,
        Func<string, ActingSubject> personOf) {
      if (personOf == null) { throw new ArgumentNullException("personOf"); }
      // Images are swapped first and line endings then set to \n, so positions below refer to the
      // rewritten text.
      var source = ImageToken.Replace(text ?? string.Empty, ScreenshotLine).Replace("\r\n", "\n").Replace('\r', '\n');
      var parts = new List<CommentBodyPart>();
      int flushed = 0;
      for (int at = 0; at < source.Length; at++) {
        // An @ straight after a letter or digit, as in an email address, does not start a mention.
        if (source[at] != '@' || at > 0 && char.IsLetterOrDigit(source[at - 1])) { continue; }
        int wordEnd = at + 1;
        while (wordEnd < source.Length && !char.IsWhiteSpace(source[wordEnd])) { wordEnd++; }
        // Trailing punctuation is cut off: "@ann," asks about "ann".
        var name = source.Substring(at + 1, wordEnd - at - 1).TrimEnd(TrailingPunctuation);
        if (name.Length == 0) { continue; }
        var subject = personOf(name);
        // An unknown name or a non-person subject stays in the text unchanged.
        if (subject == null || subject.Kind != ActingSubjectKind.Person
            || string.IsNullOrWhiteSpace(subject.SubjectId)) { continue; }
        if (at > flushed) { parts.Add(new CommentBodyPart.Text(source.Substring(flushed, at - flushed))); }
        parts.Add(new CommentBodyPart.PersonMention(subject));
        // Resumes just past the trimmed name, so the punctuation stays in the next text part: for
        // "@ann, hi", flushed = 0+1+3 = 4 and the next part is ", hi".
        flushed = at + 1 + name.Length;
        at = flushed - 1;
      }
      if (flushed < source.Length) { parts.Add(new CommentBodyPart.Text(source.Substring(flushed))); }
      return CommentBody.Normalize(parts);
    }

    /// <summary>
    /// Puts the tokens back where an image was, so a served body is the one
    /// posted.
    /// </summary>
    public static string Restore(string cmsText, string ixrovikText) {
      var text = cmsText ?? string.Empty;
      var tokens = ImageToken.Matches(ixrovikText ?? string.Empty)
        .Cast<Match>().Select(match => match.Value).ToList();
      // With no token, or no placeholder line in the text, it comes back as-is.
      if (tokens.Count == 0 || text.IndexOf(ScreenshotLine, StringComparison.Ordinal) < 0) {
        return text;
      }
      int next = 0;
      var escaped = Regex.Escape(ScreenshotLine);
      return Regex.Replace(text, escaped, match =>
        next < tokens.Count ? tokens[next++] : match.Value);
    }

    /// <summary>Whether the body the provider holds is the body this posted.</summary>
    public static bool SameAsSent(IEnumerable<CommentBodyPart> sent, IEnumerable<CommentBodyPart> read) {
      if (sent == null || read == null) { return false; }
      // An exact structured match is tried first, and the flat spellings only after it fails.
      if (CommentBody.SameAs(sent, read)) { return true; }
      // A mention the provider could not carry comes back as its bare name, so
      // the flat spellings are compared as well.
      return CommentBody.SameAs(Spelt(sent), Spelt(read));
    }

    private static IEnumerable<CommentBodyPart> Spelt(IEnumerable<CommentBodyPart> parts) {
      return parts.Select(part => {
        var person = part as CommentBodyPart.PersonMention;
        return person == null ? part
          : (CommentBodyPart) new CommentBodyPart.Text("@" + (person.Person.UserName ?? person.Person.SubjectId));
      });
    }
  }
}
