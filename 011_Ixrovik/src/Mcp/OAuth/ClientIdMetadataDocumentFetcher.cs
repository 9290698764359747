using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Mcp.OAuth
{
	/// <summary>
	/// Fetches a Client ID Metadata Document (draft-ietf-oauth-client-id-metadata-document).
	///
	/// Hardened against SSRF: the client supplies the URL, so this deliberately does NOT use
	/// WebClient/HttpClient. It resolves the host, refuses any address the pure
	/// <see cref="CimdAddressPolicy"/> rejects, then connects to the exact validated IP address
	/// and performs HTTPS certificate-name validation against the original host.
	/// Redirects are not followed, the response is size-capped, and the read is time-bounded.
	///
	/// A concurrency slot is held for the whole operation (DNS, connect, TLS, body read), and the
	/// body cap counts bytes as they are read, so the timeout and the cap bound total resource use
	/// regardless of what the peer sends. If a step that has no deadline of its own (notably DNS)
	/// outlasts the timeout, the caller is released then and the slot is released by the abandoned
	/// work itself, so a stalled host cannot pin the fixed pool.
	/// </summary>
	public class ClientIdMetadataDocumentFetcher
	{
		/// <summary>
		/// Cap on the document body after headers and chunked decoding; the raw read limit in
		/// ConnectAndGetAsync is 80 KB so headers and chunk framing fit around a full 64 KB body.
		/// </summary>
		public const int MaxDocumentBytes = 64 * 1024;

		/// <summary>
		/// One deadline covers both waiting for a concurrency slot and the whole fetch, so a caller
		/// can wait up to about twice this value.
		/// </summary>
		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds( 5 );

		/// <summary>
		/// The DNS lookup used here cannot be cancelled per request. A lookup that outlasts the
		/// timeout cannot be cancelled by anything we own, so the caller is released at the timeout
		/// and the slot is released by the abandoned work when it eventually returns. This caps the
		/// number of leaked lookup calls at the pool size instead of letting a slow resolver stall
		/// every sign-in attempt.
		/// </summary>
		internal static readonly SemaphoreSlim Concurrency = new SemaphoreSlim( 2, 2 );

		/// <summary>Shortest cache interval the fetcher hands back to embedders (its contract floor).</summary>
		public static readonly TimeSpan MinCache = TimeSpan.FromHours( 1 );

		public static readonly TimeSpan MaxCache = TimeSpan.FromHours( 24 );

		/// <summary>
		/// Returns a failed result instead of throwing for a malformed client_id, a busy pool, a
		/// timeout or I/O errors.
		/// </summary>
		public async Task<CimdFetchResult> FetchAsync( string clientIdUrl )
		{
			if( !ClientMetadata.IsMetadataDocumentClientId( clientIdUrl ) )
				return Fail( "The client_id is not an https URL with a path." );

			Uri uri = new Uri( clientIdUrl );

			return await RunBoundedAsync( cancel => FetchCoreAsync( uri, cancel ), Timeout ).ConfigureAwait( false );
		}

		/// <summary>
		/// Runs one fetch under a fixed concurrency slot with an overall deadline.
		/// The slot is held as long as the lookup, TCP connect, TLS handshake and body read are
		/// actually running. If one of those still does not answer at the deadline, the caller
		/// is released and the slot is released only when the work really finishes, so a stuck
		/// resolver or TLS handshake cannot be multiplied by time.
		/// </summary>
		internal static async Task<CimdFetchResult> RunBoundedAsync(
			Func<CancellationToken, Task<CimdFetchResult>> work,
			TimeSpan timeout )
		{
			// Waiting for a slot is bounded too; when both slots stay busy past the timeout, the
			// caller gets a "busy" result rather than queueing without limit.
			if( !await Concurrency.WaitAsync( timeout ).ConfigureAwait( false ) )
				return Fail( "The authorization server is busy. Try again shortly." );

			var cts = new CancellationTokenSource();
			bool releaseHere = true;

			try
			{
				Task<CimdFetchResult> fetch = work( cts.Token );

				// Task.Delay is not tied to the fetch, so the deadline still fires when the work
				// ignores its token (DNS has no token here).
				if( await Task.WhenAny( fetch, Task.Delay( timeout ) ).ConfigureAwait( false ) != fetch )
				{
					cts.Cancel();
					// From here the continuation owns the slot and the token source; releasing in
					// finally as well would release the semaphore twice and exceed its count of 2.
					releaseHere = false;
					// Reading t.Exception marks a faulted abandoned fetch as observed, so it does
					// not surface as an unobserved task exception.
					fetch.ContinueWith(
						t => { var unused = t.Exception; cts.Dispose(); Concurrency.Release(); },
						CancellationToken.None,
						TaskContinuationOptions.ExecuteSynchronously,
						TaskScheduler.Default );

					return Fail( "Fetching the client metadata document timed out." );
				}

				// Exceptions thrown by the work surface here and are turned into a failed result
				// by the filter below; other exception types propagate.
				return await fetch.ConfigureAwait( false );
			}
			catch( Exception ex ) when(
				ex is IOException ||
				ex is SocketException ||
				ex is AuthenticationException ||
				ex is OperationCanceledException ||
				ex is InvalidDataException ||
				ex is ObjectDisposedException )
			{
				return Fail( "The client metadata document could not be fetched: " + ex.Message );
			}
			finally
			{
				if( releaseHere )
				{
					cts.Dispose();
					Concurrency.Release();
				}
			}
		}

		private static async Task<CimdFetchResult> FetchCoreAsync( Uri uri, CancellationToken token )
		{
			string hostName = uri.IdnHost;
			IPAddress[] addresses;
			IPAddress literal;

			// IdnHost keeps the brackets of an IPv6 literal, so they are trimmed before parsing; a
			// literal skips DNS but still goes through the address policy.
			if( IPAddress.TryParse( hostName.Trim( '[', ']' ), out literal ) )
				addresses = new[] { literal };
			else
				addresses = await Dns.GetHostAddressesAsync( hostName ).ConfigureAwait( false );

			if( addresses == null || addresses.Length == 0 )
				return Fail( "The client host does not resolve." );

			// Every resolved address is checked, not just the one used, so a host that mixes
			// public and blocked addresses is refused as a whole.
			if( addresses.Any( CimdAddressPolicy.IsBlocked ) )
				return Fail( "The client host resolves to an address the server does not contact." );

			token.ThrowIfCancellationRequested();
			// Connecting to the exact address that was checked stops a second DNS lookup from
			// returning a different, unchecked address.
			return await ConnectAndGetAsync( uri, addresses[ 0 ], token ).ConfigureAwait( false );
		}

		internal static async Task<CimdFetchResult> ConnectAndGetAsync( Uri uri, IPAddress target, CancellationToken token )
		{
			string hostName = uri.IdnHost;

			using( TcpClient tcp = new TcpClient( target.AddressFamily ) )
			using( token.Register( () => CloseQuietly( tcp ) ) )
			{
				token.ThrowIfCancellationRequested();
				await tcp.ConnectAsync( target, uri.Port ).ConfigureAwait( false );
				token.ThrowIfCancellationRequested();

				using( var ssl = new SslStream( tcp.GetStream(), false ) )
				{
					// The original host name, not the IP, is used for certificate name validation,
					// and revocation is checked; only TLS 1.2 is offered.
					await ssl.AuthenticateAsClientAsync( hostName, null, SslProtocols.Tls12, true ).ConfigureAwait( false );
					token.ThrowIfCancellationRequested();

					// Connection: close makes end-of-stream mark the end of the response, which
					// ReadAllAsync relies on; no Accept-Encoding is sent and compressed replies
					// are refused later.
					string request =
						"GET " + uri.PathAndQuery + " HTTP/1.1\r\n" +
						"Host: " + uri.Authority + "\r\n" +
						"Accept: application/json\r\n" +
						"User-Agent: Ixrovik-MCP-Authorization-Server\r\n" +
						"Connection: close\r\n\r\n";

					byte[] rq = Encoding.ASCII.GetBytes( request );

					await ssl.WriteAsync( rq, 0, rq.Length, token ).ConfigureAwait( false );
					await ssl.FlushAsync( token ).ConfigureAwait( false );

					return ParseResponse( await ReadAllAsync( ssl, 80 * 1024, token ).ConfigureAwait( false ) );
				}
			}
		}

		private static void CloseQuietly( TcpClient tcp )
		{
			try
			{
				tcp.Close();
			}
			catch( Exception )
			{
			}
		}

		/// <summary>
		/// Reads at most <paramref name="limit"/> bytes, counting each chunk as it arrives so a peer
		/// that never ends its response (or inflates Content-Length) is cut off mid-stream instead of
		/// being buffered until the body finally closes.
		/// </summary>
		private static async Task<byte[]> ReadAllAsync( Stream stream, int limit, CancellationToken token )
		{
			var buffer = new byte[ 8192 ];

			using( var memory = new MemoryStream() )
			{
				while( true )
				{
					int count = await stream.ReadAsync( buffer, 0, buffer.Length, token ).ConfigureAwait( false );

					if( count <= 0 )
						break;

					memory.Write( buffer, 0, count );

					// Checked after every chunk, so memory use stays under the limit plus one 8 KB
					// buffer whatever the peer sends.
					if( memory.Length > limit )
						throw new InvalidDataException( "The client metadata document is larger than 64 KB." );
				}

				return memory.ToArray();
			}
		}

		/// <summary>Parses a raw HTTP/1.1 response.</summary>
		public static CimdFetchResult ParseResponse( byte[] raw )
		{
			raw = raw ?? new byte[ 0 ];

			// Only the first CRLFCRLF splits headers from body; a response without it is rejected.
			int headerEnd = IndexOf( raw, new byte[] { 13, 10, 13, 10 }, 0 );

			if( headerEnd < 0 )
				return Fail( "The client host sent an invalid HTTP response." );

			string[] headerLines = Encoding.ASCII.GetString( raw, 0, headerEnd ).Split( new[] { "\r\n" }, StringSplitOptions.None );
			string[] status = headerLines[ 0 ].Split( ' ' );
			int code;

			if( status.Length < 2 || !int.TryParse( status[ 1 ], out code ) )
				return Fail( "The client host sent an invalid HTTP status line." );

			// 3xx is reported separately so a redirect is never followed to an address the policy
			// never saw.
			if( code >= 300 && code < 400 )
				return Fail( "The client metadata document URL redirects; redirects are not followed." );

			if( code != 200 )
				return Fail( "The client metadata document returned HTTP " + code + "." );

			bool chunked = false;
			TimeSpan cacheFor = MinCache;

			foreach( string header in headerLines.Skip( 1 ) )
			{
				int colon = header.IndexOf( ':' );

				if( colon <= 0 )
					continue;

				string name = header.Substring( 0, colon ).Trim();
				string value = header.Substring( colon + 1 ).Trim();

				// Any Transfer-Encoding value containing "chunked" enables chunk decoding;
				// Content-Length is ignored and the body runs to end of stream.
				if( name.Equals( "Transfer-Encoding", StringComparison.OrdinalIgnoreCase ) &&
					value.IndexOf( "chunked", StringComparison.OrdinalIgnoreCase ) >= 0 )
				{
					chunked = true;
				}

				if( name.Equals( "Content-Encoding", StringComparison.OrdinalIgnoreCase ) &&
					!value.Equals( "identity", StringComparison.OrdinalIgnoreCase ) )
				{
					return Fail( "The client metadata document must not be compressed." );
				}

				// With several Cache-Control headers, the last one wins.
				if( name.Equals( "Cache-Control", StringComparison.OrdinalIgnoreCase ) )
					cacheFor = ParseMaxAge( value );
			}

			byte[] body = new byte[ raw.Length - headerEnd - 4 ];

			Array.Copy( raw, headerEnd + 4, body, 0, body.Length );

			if( chunked )
			{
				byte[] decoded;

				if( !TryDecodeChunked( body, out decoded ) )
					return Fail( "The client metadata document has an invalid chunked body." );

				body = decoded;
			}

			// Rechecked after decoding because a non-chunked body is taken straight from the raw
			// bytes.
			if( body.Length > MaxDocumentBytes )
				return Fail( "The client metadata document is larger than 64 KB." );

			try
			{
				// UTF-8 decoding throws on invalid bytes; dates stay strings and nesting is capped
				// at 16 levels.
				var document = JsonConvert.DeserializeObject<JToken>(
					new UTF8Encoding( false, true ).GetString( body ),
					new JsonSerializerSettings { DateParseHandling = DateParseHandling.None, MaxDepth = 16 } ) as JObject;

				if( document == null )
					return Fail( "The client metadata document is not a JSON object." );

				return new CimdFetchResult { Document = document, CacheFor = cacheFor };
			}
			catch( Exception ex ) when( ex is JsonException || ex is DecoderFallbackException )
			{
				return Fail( "The client metadata document is not valid UTF-8 JSON." );
			}
		}

		private static bool TryDecodeChunked( byte[] body, out byte[] decoded )
		{
			decoded = null;
			int position = 0;

			using( var output = new MemoryStream() )
			{
				while( true )
				{
					int lineEnd = IndexOf( body, new byte[] { 13, 10 }, position );

					// A size line longer than 16 bytes is refused before parsing, which keeps hex
					// sizes plus extensions short.
					if( lineEnd < 0 || lineEnd - position > 16 )
						return false;

					int size;
					// Chunk extensions after ';' are dropped; trailers after the last chunk are
					// not read.
					string sizeToken = Encoding.ASCII.GetString( body, position, lineEnd - position ).Split( ';' )[ 0 ].Trim();

					if( !int.TryParse( sizeToken, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out size ) )
						return false;

					// Each chunk and the running total stay within MaxDocumentBytes, so an
					// oversized document fails here rather than after buffering.
					if( size < 0 || size > MaxDocumentBytes )
						return false;

					position = lineEnd + 2;

					if( size == 0 )
						break;

					if( position + size > body.Length || output.Length + size > MaxDocumentBytes )
						return false;

					output.Write( body, position, size );
					// Skips the CRLF after the chunk data without checking that those bytes are
					// CRLF.
					position += size + 2;
				}

				decoded = output.ToArray();
				return true;
			}
		}

		private static int IndexOf( byte[] haystack, byte[] needle, int start )
		{
			// Returns -1 when the needle is longer than what remains, including on an empty array.
			for( int i = start; i <= haystack.Length - needle.Length; i++ )
			{
				bool match = true;

				for( int j = 0; j < needle.Length; j++ )
				{
					if( haystack[ i + j ] != needle[ j ] )
					{
						match = false;
						break;
					}
				}

				if( match )
					return i;
			}

			return -1;
		}

		private static TimeSpan ParseMaxAge( string cacheControl )
		{
			foreach( string directive in cacheControl.Split( ',' ) )
			{
				string trimmed = directive.Trim();

				if( trimmed.StartsWith( "max-age=", StringComparison.OrdinalIgnoreCase ) )
				{
					long seconds;

					if( long.TryParse( trimmed.Substring( 8 ), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out seconds ) )
					{
						// Clamped into [MinCache, MaxCache]: max-age=60 gives one hour,
						// max-age=172800 gives 24 hours, and a negative value gives one hour.
						TimeSpan parsed = TimeSpan.FromSeconds( Math.Max( 0L, Math.Min( seconds, (long)MaxCache.TotalSeconds ) ) );

						return parsed < MinCache ? MinCache : parsed;
					}
				}
			}

			// Without a parsable max-age, including no-cache or no-store, the floor of one hour is
			// used.
			return MinCache;
		}

		private static CimdFetchResult Fail( string error )
		{
			return new CimdFetchResult { Error = error };
		}
	}
}
