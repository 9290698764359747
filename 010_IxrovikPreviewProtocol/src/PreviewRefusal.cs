using System;
using System.Linq;
using System.Text.Json;

namespace Ixrovik.Preview.Protocol
{
    // A refusal carrying its own name and status. The status is independent of
    // the name, which lets a design refuse with a name under another vocabulary
    // (review-scope-) at the status a consumer already handles for it.
    public sealed class PreviewRefusal
    {
        public const int MaxNameLength = 64;
        public const int MaxMessageLength = 300;

        // The longest body the protocol reads a refusal from: a body past this is
        // not read at all.
        private const int MaxBodyCharacters = 65536;

        public PreviewRefusal(string code, int status, string message)
        {
            if (!IsName(code))
            {
                throw new ArgumentException(
                    "A refusal name is \"preview-\" or \"review-scope-\" plus lower-case words.",
                    nameof(code));
            }

            // The status is checked separately from the name, so a refusal can never be built with
            // a success status.
            if (status < 400 || status > 599)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(status), "A refusal is answered with a 4xx or 5xx status.");
            }

            Code = code;
            Status = status;
            Message = message ?? string.Empty;
        }

        // The refusal's own name, what a client branches on.
        public string Code { get; }

        // The HTTP status to answer with, independent of the name.
        public int Status { get; }

        public string Message { get; }

        // Lower-case ASCII words and digits joined by single hyphens, under one of
        // the namespaces the protocol owns. The check is STRICT: a leading,
        // trailing or doubled hyphen is refused alongside every other character.
        public static bool IsName(string value)
        {
            if (value == null || value.Length > MaxNameLength)
            {
                return false;
            }

            // The first matching prefix wins; "preview-" and "review-scope-" cannot both match.
            var prefix = NamePrefixes.FirstOrDefault(candidate => value.StartsWith(candidate, StringComparison.Ordinal));
            // A bare prefix such as "preview-" has no word after it and is refused.
            if (prefix == null || value.Length <= prefix.Length)
            {
                return false;
            }

            // Starts as true so that a hyphen right after the prefix counts as doubled;
            // "preview--x" is refused.
            var endedWithHyphen = true;
            for (var index = prefix.Length; index < value.Length; index++)
            {
                var character = value[index];
                if (character == '-')
                {
                    if (endedWithHyphen)
                    {
                        return false;
                    }

                    endedWithHyphen = true;
                }
                else if ((character >= 'a' && character <= 'z') || (character >= '0' && character <= '9'))
                {
                    endedWithHyphen = false;
                }
                else
                {
                    return false;
                }
            }

            // A trailing hyphen is refused: "preview-x-" ends with endedWithHyphen still true.
            return !endedWithHyphen;
        }

        // Turns a refusal answer into the refusal the caller receives: its own
        // name, the design's status, and as much of the design's message as the
        // protocol keeps. A named code in the body wins over the header.
        public static PreviewRefusal FromRefusedAnswer(
            int status, string refusalHeader, string body, string unnamedCode, string fallbackMessage)
        {
            // A status that is not 4xx or 5xx, a 200 for example, becomes 502 so the constructor's
            // range check cannot throw.
            var answeredStatus = status >= 400 && status <= 599 ? status : 502;
            // A body that is missing, oversized or not JSON leaves both outputs null instead of
            // throwing.
            ReadError(body, out var bodyCode, out var message);

            // An unnamed refusal falls back to the caller's own code.
            var code = IsName(bodyCode)
                ? bodyCode
                : IsName(refusalHeader) ? refusalHeader : unnamedCode;

            if (string.IsNullOrEmpty(message))
            {
                message = fallbackMessage;
            }
            else if (message.Length > MaxMessageLength)
            {
                // Cut to 300 UTF-16 units, which can split a surrogate pair.
                message = message.Substring(0, MaxMessageLength);
            }

            return new PreviewRefusal(code, answeredStatus, message);
        }

        private static void ReadError(string body, out string code, out string message)
        {
            code = null;
            message = null;
            // Measured in characters, before parsing, so a huge body is never parsed at all.
            if (string.IsNullOrEmpty(body) || body.Length > MaxBodyCharacters)
            {
                return;
            }

            try
            {
                using (var document = JsonDocument.Parse(body))
                {
                    // Only {"error":{"code":...,"message":...}} is read; a field that is not a
                    // string is ignored.
                    if (document.RootElement.ValueKind != JsonValueKind.Object
                        || !document.RootElement.TryGetProperty("error", out var error)
                        || error.ValueKind != JsonValueKind.Object)
                    {
                        return;
                    }

                    if (error.TryGetProperty("code", out var codeValue)
                        && codeValue.ValueKind == JsonValueKind.String)
                    {
                        code = codeValue.GetString();
                    }

                    if (error.TryGetProperty("message", out var messageValue)
                        && messageValue.ValueKind == JsonValueKind.String)
                    {
                        message = messageValue.GetString();
                    }
                }
            }
            catch (JsonException)
            {
                // Not a body this protocol reads: the unnamed code stands.
            }
        }

        // The namespaces the protocol owns: one per capability, so consumers can
        // branch on the prefix.
        private static readonly string[] NamePrefixes = { "preview-", "review-scope-" };
    }
}
