/*
 * Fetches a URL with GET under a policy check, a size cap and manual redirect handling, and
 * returns the final URL, content type and body bytes. Before any request goes out,
 * SafeUrlPolicy.ValidateHttpUri checks each hop against live DNS lookups and the optional trust
 * object. The request goes through an ISafeHttpResponse delegate, so the internal overload can run
 * with any sender while the public overloads use HttpWebRequest. Every failure surfaces as a
 * SafeHttpFetchException that pairs a detailed reason with a shorter PublicMessage.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Ixrovik.Ai
{
    public sealed class SafeHttpFetchResult
    {
        public string? FinalUrl { get; set; }
        public string? ContentType { get; set; }
        public byte[]? Data { get; set; }
    }

    /// <summary>
    /// Reason holds the detailed cause and also becomes the exception message. PublicMessage holds
    /// shorter text such as "Fetch failed.".
    /// </summary>
    public sealed class SafeHttpFetchException : Exception
    {
        public string? Reason { get; private set; }
        public string? NormalizedHost { get; private set; }
        public string? PublicMessage { get; private set; }

        public SafeHttpFetchException( string? reason, string? normalizedHost, string? publicMessage, Exception? innerException = null )
            : base( reason, innerException )
        {
            Reason = reason;
            NormalizedHost = normalizedHost;
            PublicMessage = publicMessage;
        }
    }

    public static class SafeHttpFetcher
    {
        /// <summary>
        /// The 45 seconds apply to both the request timeout and the read/write timeout. The size
        /// cap of 5 MiB is 5,242,880 bytes.
        /// </summary>
        public const int DefaultTimeoutMilliseconds = 45000;
        public const int DefaultMaxRedirects = 3;
        public const int DefaultMaxBytes = 5 * 1024 * 1024;

        public static Task<SafeHttpFetchResult> FetchAsync( string? url )
        {
            return FetchAsync( url, DefaultMaxBytes, DefaultMaxRedirects );
        }

        public static async Task<SafeHttpFetchResult> FetchAsync( string? url, int maxBytes, int maxRedirects )
        {
            return await FetchAsync( url, maxBytes, maxRedirects, SendHttpWebRequestAsync );
        }

        // Network-level trust overload, for fetches the backend itself initiates:
        // the user's pasted URL is declared trusted, and every redirect or
        // subresource target stays public. Never pass a trust decision through
        // the URL value - a separate object keeps a crafted URL from expressing
        // "trusted" as something parseable.
        public static Task<SafeHttpFetchResult> FetchAsync( string url, WebFetchTrust trust )
        {
            // The trust object reaches the policy check for the first URL and for every redirect
            // target.
            return FetchAsync( url, DefaultMaxBytes, DefaultMaxRedirects, SendHttpWebRequestAsync, trust );
        }

        internal static async Task<SafeHttpFetchResult> FetchAsync(
            string url,
            int maxBytes,
            int maxRedirects,
            Func<Uri, Task<ISafeHttpResponse>> sendAsync,
            WebFetchTrust? trust = null )
        {
            // Only absolute URLs pass, so a relative or null URL is rejected before any DNS lookup
            // or request.
            if( !Uri.TryCreate( url, UriKind.Absolute, out Uri? uri ) )
            {
                throw new SafeHttpFetchException(
                    "Invalid URL.",
                    normalizedHost: null,
                    publicMessage: "Invalid URL." );
            }

            // redirectCount counts redirects already followed. With the default of 3, the loop
            // allows the first request plus three redirects, and a fourth redirect response
            // throws.
            int redirectCount = 0;
            while( redirectCount <= maxRedirects )
            {
                // This check runs at the top of every pass, so each hop is validated again just
                // before it is requested, not only when it first appears as a redirect target.
                SafeUrlDecision decision = SafeUrlPolicy.ValidateHttpUri( uri, Dns.GetHostAddresses, trust );
                if( !decision.Allowed )
                {
                    throw new SafeHttpFetchException(
                        decision.Reason,
                        decision.NormalizedHost,
                        "URL is not allowed." );
                }

                try
                {
                    using( ISafeHttpResponse response = await sendAsync( uri ) )
                    {
                        if( response == null )
                        {
                            throw new SafeHttpFetchException(
                                "HTTP response was empty.",
                                decision.NormalizedHost,
                                "Invalid response." );
                        }

                        if( IsRedirect( response.StatusCode ) )
                        {
                            // The count is checked before a redirect is followed, so once the
                            // limit is used up any further redirect response ends the fetch.
                            if( redirectCount == maxRedirects )
                            {
                                throw new SafeHttpFetchException(
                                    "Too many redirects.",
                                    decision.NormalizedHost,
                                    "Too many redirects." );
                            }

                            string? location = response.GetHeader( "Location" );
                            if( string.IsNullOrWhiteSpace( location ) ||
                                !Uri.TryCreate( uri, location, out Uri? redirectUri ) )
                            {
                                throw new SafeHttpFetchException(
                                    "Invalid redirect.",
                                    decision.NormalizedHost,
                                    "Invalid redirect." );
                            }

                            // A disallowed target fails here with the redirect-specific message.
                            // An allowed target is checked once more at the top of the next pass.
                            SafeUrlDecision redirectDecision = SafeUrlPolicy.ValidateHttpUri( redirectUri, Dns.GetHostAddresses, trust );
                            if( !redirectDecision.Allowed )
                            {
                                throw new SafeHttpFetchException(
                                    redirectDecision.Reason,
                                    redirectDecision.NormalizedHost,
                                    "Redirect URL is not allowed." );
                            }

                            uri = redirectUri;
                            redirectCount++;
                            continue;
                        }

                        // HttpWebResponse reports an unknown length as -1, which passes this early
                        // check and leaves the streaming limit to enforce maxBytes.
                        if( response.ContentLength > maxBytes )
                        {
                            throw new SafeHttpFetchException(
                                "Response exceeds maximum allowed size.",
                                decision.NormalizedHost,
                                "Response is too large." );
                        }

                        using( Stream? responseStream = response.GetResponseStream() )
                        {
                            if( responseStream == null )
                            {
                                throw new SafeHttpFetchException(
                                    "Response stream is empty.",
                                    decision.NormalizedHost,
                                    "Invalid response." );
                            }

                            byte[] data = await ReadWithLimitAsync( responseStream, maxBytes, decision.NormalizedHost );

                            return new SafeHttpFetchResult
                            {
                                FinalUrl = uri.ToString(),
                                ContentType = response.ContentType,
                                Data = data
                            };
                        }
                    }
                }
                catch( SafeHttpFetchException )
                {
                    // The fetcher's own errors pass through unchanged. Only WebException and
                    // TaskCanceledException are translated below, and those report uri.Host of the
                    // current hop.
                    throw;
                }
                catch( WebException ex )
                {
                    // Only a WebException timeout gets the timeout message. Every other status,
                    // including the protocol errors HttpWebRequest raises for error status codes,
                    // becomes a generic failure.
                    if( ex.Status == WebExceptionStatus.Timeout )
                    {
                        throw new SafeHttpFetchException(
                            "HTTP fetch timed out.",
                            uri.Host,
                            "Fetch timed out.",
                            ex );
                    }

                    throw new SafeHttpFetchException(
                        "HTTP fetch failed.",
                        uri.Host,
                        "Fetch failed.",
                        ex );
                }
                catch( TaskCanceledException ex )
                {
                    throw new SafeHttpFetchException(
                        "HTTP fetch timed out.",
                        uri.Host,
                        "Fetch timed out.",
                        ex );
                }
            }

            // Reached only when the loop never runs, which happens when maxRedirects is negative.
            throw new SafeHttpFetchException(
                "Too many redirects.",
                uri.Host,
                "Too many redirects." );
        }

        internal static async Task<byte[]> ReadWithLimitAsync(
            Stream stream,
            int maxBytes,
            string? normalizedHost )
        {
            // Reads in 80 KiB chunks into memory. The size check runs before each write, so the
            // buffered data never exceeds maxBytes, and a body of exactly maxBytes is accepted.
            byte[] buffer = new byte[81920];
            using( MemoryStream ms = new MemoryStream() )
            {
                while( true )
                {
                    int bytesRead = await stream.ReadAsync( buffer, 0, buffer.Length );
                    if( bytesRead == 0 )
                    {
                        return ms.ToArray();
                    }

                    // With maxBytes at 5,242,880 and 5,200,000 bytes buffered, an 81,920-byte read
                    // would make 5,281,920 and throws, even if it is the last chunk.
                    if( ms.Length + bytesRead > maxBytes )
                    {
                        throw new SafeHttpFetchException(
                            "Response exceeded maximum allowed size while streaming.",
                            normalizedHost,
                            "Response is too large." );
                    }

                    ms.Write( buffer, 0, bytesRead );
                }
            }
        }

        /// <summary>
        /// Any status from 300 to 399 is treated as a redirect, so a 3xx reply without a usable
        /// Location header fails as an invalid redirect.
        /// </summary>
        private static bool IsRedirect( HttpStatusCode statusCode )
        {
            int code = ( int )statusCode;
            return code >= 300 && code <= 399;
        }

        private static async Task<ISafeHttpResponse> SendHttpWebRequestAsync( Uri uri )
        {
            // Auto-redirect is off so that every hop comes back to FetchAsync for its policy
            // check. Gzip and deflate bodies are decompressed before the byte limit counts them.
            HttpWebRequest request = ( HttpWebRequest )WebRequest.Create( uri );
            request.Method = "GET";
            request.AllowAutoRedirect = false;
            request.Timeout = DefaultTimeoutMilliseconds;
            request.ReadWriteTimeout = DefaultTimeoutMilliseconds;
            request.UserAgent = "AlpacaEditorBot/1.0";
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            return new HttpWebResponseAdapter((HttpWebResponse)await request.GetResponseAsync());
        }

        /// <summary>
        /// Exposes an HttpWebResponse through ISafeHttpResponse; disposing the adapter disposes the
        /// underlying response.
        /// </summary>
        private sealed class HttpWebResponseAdapter : ISafeHttpResponse
        {
            private readonly HttpWebResponse _response;

            public HttpWebResponseAdapter(HttpWebResponse response)
            {
                _response = response;
            }

            public HttpStatusCode StatusCode => _response.StatusCode;
            public string? ContentType => _response.ContentType;
            public long ContentLength => _response.ContentLength;

            public string? GetHeader(string name)
            {
                return _response.Headers[name];
            }

            public Stream? GetResponseStream()
            {
                return _response.GetResponseStream();
            }

            public void Dispose()
            {
                _response.Dispose();
            }
        }

        /// <summary>
        /// FetchAsync uses only these members: status, content type, declared length, header lookup
        /// and body stream, and it disposes the response after each hop.
        /// </summary>
        internal interface ISafeHttpResponse : IDisposable
        {
            HttpStatusCode StatusCode { get; }
            string? ContentType { get; }
            long ContentLength { get; }
            string? GetHeader( string name );
            Stream? GetResponseStream();
        }
    }
}
