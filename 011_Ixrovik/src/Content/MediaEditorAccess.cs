namespace Ixrovik.Content
{
	using Ixrovik.Content.Contracts;
	using Ixrovik.Content.Editor;

	/// <summary>
	/// The native media-editing resolution the editor uses; hosts without
	/// native media editing answer null.
	/// </summary>
	internal static class MediaEditorAccess
	{
		/// <summary>
		/// A new resolution is made on each read; callers must handle null when there is no native
		/// media editing.
		/// </summary>
		public static IMediaEditor? Current
			=> NativeAdapterAccess.Resolve<IMediaEditor>(default, "Native media editing");
	}
}
