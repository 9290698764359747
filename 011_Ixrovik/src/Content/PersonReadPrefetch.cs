using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Content;

/// <summary>
/// The person surface prefetch: the item names a request body or a response record addresses are
/// resolved under a prefetch scope before the work runs.
/// </summary>
/// <remarks>
/// Callers wrap their work with <see cref="RunAsync{T}"/> or <see cref="RunOwnAsync{T}"/>, prefetch
/// under an active scope with <see cref="PrefetchAsync"/>, or prefetch the names of stored records
/// (<see cref="NamesOfRecord"/>/<see cref="StoredAsync{T}"/>).
/// </remarks>
public static class PersonReadPrefetch
{
	/// <summary>
	/// The editor operation endpoint path: its request body is an operation object whose own top-level
	/// id is not taken as a name; every other body is scanned whole.
	/// </summary>
	public const string OperationEndpointPath = "/ixrovik/edit";

	/// <summary>
	/// The editor wire's non-item <c>*Id</c> property names, excluded from the name scan.
	/// </summary>
	public static readonly IReadOnlyList<string> EditorWireNotItemSuffixes = new[]
	{
		"fieldid", "fieldids", "templateid", "templateids", "renderingid", "renderingids", "deviceid",
		"uid", "uids", "instanceid", "placeholderid", "layoutid", "operationids"
	};

	/// <summary>
	/// The names a request body addresses: for the editor endpoint the operation object without its
	/// own top-level <c>id</c>; for anything else the bounded scan of the whole body.
	/// </summary>
	public static IReadOnlyList<ContentPrefetchName> NamesOfRequestBody(string? path, byte[]? utf8, int count)
	{
		// An absent body or a non-positive count yields no names without parsing.
		if (utf8 == null || count <= 0) return Array.Empty<ContentPrefetchName>();
		// Trailing slashes are trimmed and case is ignored, so "/Ixrovik/Edit/" also counts as the
		// operation endpoint.
		if (!string.Equals(path?.TrimEnd('/'), OperationEndpointPath, StringComparison.OrdinalIgnoreCase))
			return ContentPrefetchNames.FromJson(utf8, count, 256, EditorWireNotItemSuffixes);
		try
		{
			// count is clamped to the array length, so a count larger than the buffer decodes only
			// the bytes present.
			return NamesWithoutOwnId(JToken.Parse(Encoding.UTF8.GetString(utf8, 0, Math.Min(count, utf8.Length))));
		}
		catch (JsonException) { return Array.Empty<ContentPrefetchName>(); }
	}

	/// <summary>The names of an operation object, without its own top-level <c>id</c> properties.</summary>
	private static IReadOnlyList<ContentPrefetchName> NamesWithoutOwnId(JToken operation)
	{
		// Only the first level is stripped; deeper `id` properties stay part of the scan.
		if (operation is JObject top)
			foreach (var own in top.Properties().Where(property => string.Equals(property.Name, "id", StringComparison.OrdinalIgnoreCase)).ToList())
				own.Remove();
		// The stripped object is re-serialised compactly and scanned as text, with the same
		// non-item suffix exclusions.
		return ContentPrefetchNames.FromJson(operation.ToString(Formatting.None), 256, EditorWireNotItemSuffixes);
	}

	/// <summary>
	/// Join the enclosing prefetch boundary, prefetch the names, and run the call inside it.
	/// </summary>
	public static async Task<T> RunAsync<T>(string? boundary, IEnumerable<ContentPrefetchName>? names,
		IContentStores? registry, Func<Task<T>> call, CancellationToken cancellationToken = default)
	{
		if (call == null) throw new ArgumentNullException(nameof(call));
		// Joining reuses the enclosing boundary; the scope is disposed after the call has
		// completed.
		using var scope = ContentPrefetchScope.Join(boundary);
		await PrefetchAsync(names, registry, cancellationToken).ConfigureAwait(false);
		return await call().ConfigureAwait(false);
	}

	/// <summary>
	/// Open an own prefetch boundary, prefetch the names, and run the call inside it.
	/// </summary>
	public static async Task<T> RunOwnAsync<T>(string? boundary, IEnumerable<ContentPrefetchName>? names,
		IContentStores? registry, Func<Task<T>> call, CancellationToken cancellationToken = default)
	{
		if (call == null) throw new ArgumentNullException(nameof(call));
		// An own boundary, so names prefetched here stay out of an enclosing scope.
		using var scope = ContentPrefetchScope.Open(boundary);
		await PrefetchAsync(names, registry, cancellationToken).ConfigureAwait(false);
		return await call().ConfigureAwait(false);
	}

	/// <summary>
	/// The names a record addresses: a collection is handled per element; an edit operation is
	/// serialised and scanned without its own top-level id; any other record is serialised and scanned.
	/// A record that does not serialise yields no names.
	/// </summary>
	public static IReadOnlyList<ContentPrefetchName> NamesOfRecord(object? record)
	{
		if (record == null) return Array.Empty<ContentPrefetchName>();
		// Each element of a collection gets its own names.
		if (record is System.Collections.IEnumerable enumerable and not string and not System.Collections.IDictionary and not JToken) return NamesOfRecords(enumerable);
		try
		{
			// An edit operation goes through JToken so its own top-level id can be removed before
			// the scan.
			if (record is Operations.EditOperation operation) return NamesWithoutOwnId(JToken.FromObject(operation, Newtonsoft.Json.JsonSerializer.Create(RecordSettings)));
			return ContentPrefetchNames.FromJson(JsonConvert.SerializeObject(record, RecordSettings), 256, EditorWireNotItemSuffixes);
		}
		catch (Exception) { return Array.Empty<ContentPrefetchName>(); }
	}

	/// <summary>
	/// The union of the names of every record.
	/// </summary>
	public static IReadOnlyList<ContentPrefetchName> NamesOfRecords(System.Collections.IEnumerable? records)
	{
		if (records == null) return Array.Empty<ContentPrefetchName>();
		var aggregate = new List<IReadOnlyList<ContentPrefetchName>>();
		// Each element is handled by NamesOfRecord, so nested collections recurse and a null
		// element adds no names.
		foreach (var element in records) aggregate.Add(NamesOfRecord(element));
		return ContentPrefetchNames.Union(aggregate);
	}

	/// <summary>
	/// Serialisation settings for the records: reference loops are ignored, depth is bounded and
	/// serialisation errors are skipped.
	/// </summary>
	private static readonly JsonSerializerSettings RecordSettings = new Newtonsoft.Json.JsonSerializerSettings
	{
		ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
		MaxDepth = 32,
		Error = (sender, args) => { args.ErrorContext.Handled = true; }
	};

	/// <summary>
	/// Name the names on the active prefetch scope and prefetch them through the stores' browse reads.
	/// A no-op without an active scope or without a registry.
	/// </summary>
	public static Task PrefetchAsync(IEnumerable<ContentPrefetchName>? names, IContentStores? registry,
		CancellationToken cancellationToken = default)
	{
		var scope = ContentPrefetchScope.Current;
		// Without an active scope there is nowhere to record the names, so nothing is prefetched.
		if (scope == null || registry == null) return Task.CompletedTask;
		// Names are recorded on the scope first; the prefetch then reads what the scope has named,
		// not the names argument directly.
		scope.Name(names);
		return ContentPrefetch.PrefetchNamedAsync(PersonReadRoute.Registered(registry),
			storeId => PersonReadRoute.BrowseForPrefetch(registry, storeId), cancellationToken);
	}

	/// <summary>
	/// Prefetch the names through the stored row stores.
	/// </summary>
	public static Task PrefetchStoredAsync(IEnumerable<ContentPrefetchName>? names, CancellationToken cancellationToken = default)
		=> PrefetchAsync(names, ContractRowReads.Stores, cancellationToken);

	/// <summary>
	/// Prefetch the names through the stored row stores for a presence check: null names are skipped and
	/// every name is given presence coverage.
	/// </summary>
	public static Task PrefetchStoredPresenceAsync(IEnumerable<ContentPrefetchName>? names, CancellationToken cancellationToken = default)
		=> PrefetchStoredAsync(names?.Where(name => name != null).Select(name => name.Coverage == ContentPrefetchCoverage.Presence
			? name : new ContentPrefetchName(name.ItemId, name.StoreHint, name.NativeId, name.Locale, ContentPrefetchCoverage.Presence)), cancellationToken);

	/// <summary>
	/// Prefetch the names of a record through the stored row stores and return the record.
	/// </summary>
	public static async Task<T> StoredAsync<T>(T record, CancellationToken cancellationToken = default)
	{
		// The record is returned after its names are prefetched, so callers can wrap a return
		// value in this call.
		await PrefetchStoredAsync(NamesOfRecord(record), cancellationToken).ConfigureAwait(false);
		return record;
	}

	/// <summary>The names of the non-empty references, in the references' own shape.</summary>
	public static IReadOnlyList<ContentPrefetchName> NamesOf(IEnumerable<ContentRef>? references)
	{
		// A reference kept as stored names no locale.
		var names = new List<ContentPrefetchName>();
		// An empty list rather than a shared empty array, returned on the same path as the filled
		// list.
		if (references == null) return names;
		foreach (var reference in references)
			if (reference != null && reference.ItemId != Guid.Empty)
				names.Add(new ContentPrefetchName(reference.ItemId, reference.StoreId, reference.NativeId,
					ContentLookupLocales.IsAsStored(reference) ? null : reference.Locale,
					ContentPrefetchCoverage.Full));
		return names;
	}
}
