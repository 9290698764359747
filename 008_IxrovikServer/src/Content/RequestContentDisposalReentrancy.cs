namespace Ixrovik.Server.Content;

/// <summary>
/// The request views whose release is running on the current flow, so a projection that
/// disposes its own view while being released does not wait on itself.
/// </summary>
internal static class RequestContentDisposalReentrancy
{
	private static readonly AsyncLocal<Entry?> Current = new();

	public static bool Contains(RequestContentView view)
	{
		for (var entry = Current.Value; entry is not null; entry = entry.Outer)
		{
			if (ReferenceEquals(entry.View, view))
				return true;
		}

		return false;
	}

	/// <summary>Marks <paramref name="view"/> as releasing until the returned handle is disposed.</summary>
	public static IDisposable Enter(RequestContentView view)
	{
		var entry = new Entry(view, Current.Value);
		Current.Value = entry;
		return new Exit(entry);
	}

	private sealed record Entry(RequestContentView View, Entry? Outer);

	private sealed class Exit(Entry entry) : IDisposable
	{
		public void Dispose()
		{
			if (ReferenceEquals(Current.Value, entry))
				Current.Value = entry.Outer;
		}
	}
}
