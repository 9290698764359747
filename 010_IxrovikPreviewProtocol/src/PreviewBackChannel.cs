using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Preview.Protocol
{
    // What may cross the back channel: the design's status, a bounded body and
    // the refusal and review-scope headers.
    internal static class PreviewBackChannel
    {
        // A bound on the answer, so a design that answers a large body cannot grow a
        // session without limit.
        internal const int MaxBodyBytes = 64 * 1024;

        // The answer the caller receives: the status the design answered, the body
        // it answered (null where it was empty), and the two headers.
        internal sealed class Answer
        {
            internal Answer(int status, string body, string refusalHeader, string reviewScopeHeader)
            {
                Status = status;
                Body = body;
                RefusalHeader = refusalHeader;
                ReviewScopeHeader = reviewScopeHeader;
            }

            internal int Status { get; }

            internal string Body { get; }

            internal string RefusalHeader { get; }

            internal string ReviewScopeHeader { get; }
        }

        // The answer back to the caller, or null where the connection was lost or
        // redirected. One cancellation bounds both the headers and the body.
        // Where a design is redirected it answers from a different site, so the
        // exchange is treated as unreachable.
        internal static async Task<Answer> SendAsync(
            HttpClient http, HttpRequestMessage request, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Kept before sending, so the final request uri can be compared against it once any
            // redirects have been followed.
            var asked = request.RequestUri;
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                HttpResponseMessage response;
                try
                {
                    // Covers the header read here and the body read below, because both use the
                    // linked token.
                    linked.CancelAfter(timeout);
                    response = await http.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
                }
                // A connection that failed or timed out. Where the caller itself
                // stopped the request, that must not be answered as a lost session.
                catch (Exception error) when (
                    IsTransportFailure(error) && !cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                // Disposing the response on every path below releases the connection, whether the
                // answer is kept or dropped.
                using (response)
                {
                    var status = (int)response.StatusCode;
                    // A 3xx that reaches this point was not followed, and a changed final uri
                    // means it was followed; both count as unreachable.
                    if ((status >= 300 && status < 400) || !SameUri(response.RequestMessage?.RequestUri, asked))
                    {
                        return null;
                    }

                    string body;
                    try
                    {
                        // A body that goes past MaxBodyBytes comes back null, so an oversized
                        // answer looks the same as an empty one.
                        body = await ReadBodyAsync(response.Content, linked.Token).ConfigureAwait(false);
                    }
                    catch (Exception error) when (
                        IsTransportFailure(error) && !cancellationToken.IsCancellationRequested)
                    {
                        return null;
                    }

                    return new Answer(
                        status, body,
                        HeaderValue(response, "Ixrovik-Preview-Refusal"),
                        HeaderValue(response, "Ixrovik-Review-Scope"));
                }
            }
        }

        /// <summary>
        /// Only the first value of a repeated header is kept; a missing header gives null.
        /// </summary>
        private static string HeaderValue(HttpResponseMessage response, string name)
        {
            if (!response.Headers.TryGetValues(name, out var values))
            {
                return null;
            }

            foreach (var value in values)
            {
                return value;
            }

            return null;
        }

        private static async Task<string> ReadBodyAsync(HttpContent content, CancellationToken cancellationToken)
        {
            if (content == null)
            {
                return null;
            }

            using (var stream = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[8192];
                int read;
                while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, cancellationToken)
                    .ConfigureAwait(false)) > 0)
                {
                    // Checked before the chunk is written, so the buffer never holds more than
                    // MaxBodyBytes.
                    if (buffer.Length + read > MaxBodyBytes)
                    {
                        return null;
                    }

                    buffer.Write(chunk, 0, read);
                }

                // An empty body gives null rather than "", matching Answer.Body.
                return buffer.Length == 0 ? null : Encoding.UTF8.GetString(buffer.ToArray());
            }
        }

        // The failures that look like a lost session: a failed request, a
        // cancellation or timeout, a disposed client and a broken stream.
        private static bool IsTransportFailure(Exception error)
        {
            // InvalidOperationException is counted here too, so a misused or disposed client reads
            // as a lost session, not a crash.
            return error is HttpRequestException
                || error is OperationCanceledException
                || error is InvalidOperationException
                || error is IOException;
        }

        // An answer whose final request uri differs from the one asked was
        // redirected.
        private static bool SameUri(Uri answered, Uri asked)
        {
            // A null final uri counts as the same, and the comparison ignores case.
            return answered == null || Uri.Compare(
                answered, asked, UriComponents.HttpRequestUrl,
                UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
