using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Content
{
	/// <summary>
	/// The body of an editor route naming one item in one store: the store id as the
	/// registry declares it, the item id, the locale and, optionally, the stored version.
	///
	/// The locale is optional on the editor's wire: the store's own
	/// <see cref="IContentBackend.DefaultLocale"/> stands in when a request names none.
	///
	/// A graphql/query request additionally carries the query text (GraphQL's "query"
	/// member, either case).
	/// </summary>
	public sealed class StorePanelRequest
	{
		public StorePanelRequest(string store, string itemId, string locale, int? version, string query = null)
		{
			Store = store;
			ItemId = itemId;
			Locale = locale;
			Version = version;
			Query = query;
		}

		public string Store { get; }

		public string ItemId { get; }

		public string Locale { get; }

		public int? Version { get; }

		/// <summary>The GraphQL query text of a graphql/query request; <c>null</c> elsewhere.</summary>
		public string Query { get; }

		/// <summary>
		/// Parses the body one editor route receives; <c>null</c> when the body is not a
		/// JSON object or a member has the wrong shape.
		/// </summary>
		/// <remarks>
		/// Member names are matched case-insensitively.
		/// </remarks>
		public static StorePanelRequest Parse(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
			{
				return null;
			}

			try
			{
				// Dates are kept as text here too, so a date-like store id, item id or locale
				// stays exactly as sent.
				JToken document = StorePanelReads.ParseKept(json);
				JObject body = document as JObject;

				if (body == null)
				{
					return null;
				}

				return new StorePanelRequest(
					Text(body, "store"),
					Text(body, "itemId"),
					Text(body, "locale"),
					Number(body, "version"),
					Text(body, "query"));
			}
			catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
			{
				// A malformed body or a member of the wrong type gives null instead of an
				// exception; the caller treats null as a bad request.
				return null;
			}
		}

		/// <summary>The named member, whatever its case.</summary>
		static JToken Field(JObject body, string name)
		{
			// When a body has the same member in two casings, the first one in document order
			// wins.
			return body.Properties()
				.FirstOrDefault(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
				?.Value;
		}

		/// <summary>The named member as text: absent or null is unspecified, any other token type a bad request.</summary>
		static string Text(JObject body, string name)
		{
			JToken value = Field(body, name);

			if (value == null || value.Type == JTokenType.Null)
			{
				return null;
			}

			if (value.Type != JTokenType.String)
			{
				throw new FormatException(name + " is not a string.");
			}

			return (string)value;
		}

		/// <summary>The named member as a number: absent or null is unspecified, any other token type a bad request.</summary>
		static int? Number(JObject body, string name)
		{
			JToken value = Field(body, name);

			if (value == null || value.Type == JTokenType.Null)
			{
				return null;
			}

			if (value.Type != JTokenType.Integer)
			{
				throw new FormatException(name + " is not a whole number.");
			}

			// Json.NET throws OverflowException for integers outside the int range, and Parse
			// turns that into a null request.
			return (int)value;
		}

		/// <summary>
		/// The item the request names, on the store it names. <c>null</c> with a
		/// <paramref name="problem"/> meaning the request is malformed, or names a
		/// store, item or locale the registry cannot resolve.
		/// </summary>
		public ContentRef Resolve(IContentStores stores, out string problem)
		{
			Guid item;

			problem = null;

			// An empty Guid is rejected as if the item id were missing, so "0000...0" never
			// resolves.
			if (string.IsNullOrWhiteSpace(Store) || !Guid.TryParse(ItemId, out item) || item == Guid.Empty)
			{
				problem = "The request names no store and item.";
				return null;
			}

			string store = Store.Trim();

			ContentBackend backend;
			try
			{
				backend = stores == null ? null : stores.Resolve(store);
			}
			catch (KeyNotFoundException)
			{
				backend = null;
			}

			if (backend == null)
			{
				problem = "No store '" + store + "' serves this editor.";
				return null;
			}

			// "*" asks for the store's default locale, the same as leaving the locale out.
			string locale = string.IsNullOrWhiteSpace(Locale) || Locale.Trim() == "*"
				? backend.DefaultLocale
				: Locale.Trim();

			if (string.IsNullOrWhiteSpace(locale))
			{
				problem = "The request names no locale, and store '" + backend.StoreId + "' declares no default one.";
				return null;
			}

			try
			{
				// A positive version names the store's persisted version; otherwise the current one.
				VersionSelector at = Version.HasValue && Version.Value > 0
					? backend.Editable.SelectorForPersistedVersion(Version.Value)
					: VersionSelector.Current;

				return new ContentRef(backend.StoreId, item, locale, at);
			}
			catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is InvalidOperationException)
			{
				// Version is written out as given; when it is null, the message shows an empty
				// version.
				problem = "Store '" + backend.StoreId + "' has no version " + Version + " of this item: " + ex.Message;
				return null;
			}
		}
	}
}
