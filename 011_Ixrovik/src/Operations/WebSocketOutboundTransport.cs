namespace Ixrovik.Operations
{
	using System;
	using System.Net.WebSockets;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>
	/// WebSocket implementation of <see cref="IOutboundTransport"/>. Sends are forwarded to
	/// <see cref="WebSocket.SendAsync(ArraySegment{byte}, WebSocketMessageType, bool, CancellationToken)"/>
	/// without an intermediate copy.
	/// </summary>
	public sealed class WebSocketOutboundTransport : IOutboundTransport
	{
		private readonly WebSocket _socket;

		public WebSocketOutboundTransport(WebSocket socket)
		{
			_socket = socket ?? throw new ArgumentNullException(nameof(socket));
		}

		/// <inheritdoc />
		public TransportKind Kind => TransportKind.WebSocket;

		/// <inheritdoc />
		public bool IsOpen => _socket != null
			&& _socket.State == WebSocketState.Open;

		public WebSocket Socket => _socket;

		/// <inheritdoc />
		public Task SendAsync(byte[] payload, CancellationToken ct)
		{
			// Each payload goes out as one complete text frame, so it must be UTF-8 text; binary
			// data would be mislabelled.
			return _socket.SendAsync(
				new ArraySegment<byte>(payload),
				WebSocketMessageType.Text,
				true,
				ct);
		}

		/// <inheritdoc />
		public void Abort()
		{
			// Abort may be called on a socket that is already closed or aborted; any exception it
			// throws is swallowed so teardown never fails.
			try { _socket.Abort(); } catch { /* already aborted */ }
		}
	}
}
