using System;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Media;

namespace Ixrovik.Content
{
	/// <summary>
	/// Report a maintenance failure through a native trace log. The failure is reported.
	/// </summary>
	public sealed class TraceContentMaintenanceFeedback : Ixrovik.Hosting.IContentMaintenanceFeedback
	{
		readonly Ixrovik.ITraceLog _trace;

		public TraceContentMaintenanceFeedback(Ixrovik.ITraceLog trace)
		{
			_trace = trace;
		}

		public void Report(Ixrovik.Hosting.ContentMaintenanceFailure failure)
		{
			// A missing blob is printed as "(none)" so the message keeps the same shape whether or
			// not there is a blob.
			_trace.Error<TraceContentMaintenanceFeedback>(
				failure.IntegrationName + " maintenance required in " + failure.DatabaseName + ": " +
				"item " + failure.ItemId + ", blob " +
				(failure.BlobId.HasValue ? failure.BlobId.Value.ToString() : "(none)") +
				": " + failure.Reason);
		}
	}

	/// <summary>
	/// Resolves the trace log to use from the supplied one.
	/// </summary>
	internal static class TraceLogAccess
	{
		internal static Ixrovik.ITraceLog Resolve(Ixrovik.ITraceLog supplied)
		{
			return NativeAdapterAccess.Resolve(supplied, "Native trace log");
		}
	}

	/// <summary>
	/// Image-dimension probing for stream imports without a file, reading the
	/// dimensions from the image's header.
	/// </summary>
	/// <remarks>
	/// The caller requires a readable seekable stream; the stream's position is
	/// restored afterwards and the stream is never disposed here.
	/// </remarks>
	public sealed class SystemDrawingImageDimensionsProbe : IImageDimensionsProbe
	{
		public (int Width, int Height)? TryGetDimensions(System.IO.Stream seekableSpool, string extension)
		{
			if (seekableSpool == null)
			{
				throw new ArgumentNullException("seekableSpool");
			}

			if (!seekableSpool.CanSeek)
			{
				throw new ArgumentException("The dimensions probe requires a seekable spool.", "seekableSpool");
			}

			// The position is saved before probing because the header read moves the stream, and
			// the import reads from that same position afterwards.
			long position = seekableSpool.Position;

			try
			{
				return Ixrovik.Imaging.DecodedImage.TryReadDimensions(seekableSpool);
			}
			catch (Exception)
			{
				// Probing is strictly an optimization: a truncated or corrupt header
				// must fall through to the same "no dimensions" answer the plain
				// stream import gives, never an import failure.
				return null;
			}
			finally
			{
				// The position is restored even when probing fails, so the import that follows
				// always starts where the caller left the stream.
				seekableSpool.Position = position;
			}
		}
	}
}
