using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.GraphQL;
using Ixrovik.Extensions.Layout;

namespace Ixrovik.Content
{
	/// <summary>
	/// The two reads a store offers beyond the tree walk, as the editor presents them:
	/// its public GraphQL API and its page layout. Both are answered as acting person.
	///
	/// The GraphQL API is the store's <see cref="IGraphQLExtension"/>: one request
	/// body, answered by the store's own engine. The answer is the store's, at the
	/// status the store chose.
	///
	/// Layout depends on the kind the store serves. A store serving a
	/// <b>document view</b> of layouts (<see cref="ILayoutDocumentViewExtension"/>) has
	/// the page's layout document read and answered as JSON.
	/// A store composing pages is read through its <see cref="IContentComposition"/>
	/// as the person, and the answer is that backend's composition — slots, components
	/// and placements — not a page layout. Declaring both settles the single layout to
	/// the document view.
	/// </summary>
	public static class StorePanelReads
	{
		/// <summary>The editor route carrying the GraphQL API besides an item's own tree.</summary>
		public const string EndpointPath = "/ixrovik/content/graphql/endpoint";

		/// <summary>The editor route whose body carries one GraphQL query and answers the engine's document.</summary>
		public const string QueryPath = "/ixrovik/content/graphql/query";

		/// <summary>The editor route answering the page's layout.</summary>
		public const string LayoutPath = "/ixrovik/content/layout";

		/// <summary>The longest query an editor request may carry.</summary>
		public const int MaxQueryLength = 65536;

		/// <summary>The largest request body either route reads.</summary>
		public const int MaxBodyBytes = 256 * 1024;

		/// <summary>How a store's composition is named beside its layout document.</summary>
		public const string CompositionName = "Composition (slots, components and placements)";

		/// <summary>
		/// What one store cannot answer — reported verbatim to editors.
		/// </summary>
		public static string AbsenceReason(string storeId)
		{
			// The store id is inserted as given, with no quoting or escaping, and this text goes
			// to editors unchanged.
			return "The store '" + storeId + "' offers no GraphQL API that Ixrovik can query as you.";
		}

		/// <summary>
		/// The store's description of its GraphQL API for this item.
		/// </summary>
		public static async Task<StorePanelAnswer> GraphQLEndpointAsync(
			IContentStores stores, IContentExtensions extensions, StorePanelRequest request,
			ActingSubject person, CancellationToken cancellationToken, Action<Exception, string> warn = null)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			if (person == null)
			{
				throw new ArgumentNullException("person");
			}

			string problem;
			// Resolve fails for a malformed request as well as for an unknown store, item or
			// locale; both cases are answered with 404.
			ContentRef item = request.Resolve(stores, out problem);

			if (item == null)
			{
				return Unavailable(null, problem, 404);
			}

			// A store that is known but has no GraphQL extension gets 200 with Available false,
			// not an error status, so the editor can show the reason.
			IGraphQLExtension api = extensions == null
				? null
				: extensions.Of<IGraphQLExtension>(item.StoreId);

			if (api == null)
			{
				return Unavailable(item.StoreId, AbsenceReason(item.StoreId), 200);
			}

			GraphQLEndpoint endpoint;

			try
			{
				// Cancellation is left to propagate. Any other failure in the store's API becomes
				// a 502 that carries the exception message.
				endpoint = await api.EndpointAsync(item, person, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex) when (!(ex is OperationCanceledException))
			{
				if (warn != null)
				{
					warn(ex, "The GraphQL endpoint of store '" + item.StoreId + "' could not be described.");
				}

				return Unavailable(
					item.StoreId,
					"The GraphQL API of store '" + item.StoreId + "' could not be described: " + ex.Message,
					502);
			}

			// A null endpoint means the store holds no such item in that locale, so it is answered
			// with 404, not 502.
			if (endpoint == null)
			{
				return Unavailable(
					item.StoreId,
					"The store '" + item.StoreId + "' holds no item " + item.ItemId.ToString("D") + " in " + item.Locale + " for its GraphQL API.",
					404);
			}

			return Json(200, new StorePanelEndpointAnswer
			{
				Available = true,
				Store = item.StoreId,
				Name = endpoint.Name,
				Address = endpoint.Address,
				Locale = endpoint.Locale,
				Drafts = endpoint.Drafts,
				Credential = endpoint.Credential,
				BaseItemQuery = endpoint.BaseItemQuery,
				Refusal = endpoint.Refusal
			});
		}

		/// <summary>
		/// Null members are left out of the output, so unset optional fields never reach the editor
		/// as explicit nulls.
		/// </summary>
		static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
		{
			NullValueHandling = NullValueHandling.Ignore
		};

		/// <summary>An answer saying the store cannot serve the read, with the reason and status given.</summary>
		static StorePanelAnswer Unavailable(string store, string reason, int status = 200)
		{
			return Json(status, new StorePanelUnavailableAnswer
			{
				Available = false,
				Store = store,
				Reason = reason
			});
		}

		/// <summary>Serializes an editor answer's payload the way every editor route is answered.</summary>
		internal static StorePanelAnswer Json(int status, object payload)
		{
			return new StorePanelAnswer(status, JsonConvert.SerializeObject(payload, Settings));
		}

		/// <summary>Forwards the store's own answer — in GraphQL's own envelope, at its own status.</summary>
		static StorePanelAnswer Envelope(GraphQLAnswer answer)
		{
			// The body is passed through untouched; the status is the store's own and may not be
			// 200.
			return new StorePanelAnswer(answer.Status, answer.Body);
		}

		/// <summary>
		/// The response of one GraphQL query on behalf of this person, the store's own
		/// answer forwarded verbatim.
		/// </summary>
		/// <remarks>
		/// Refusals an editor can act on — no query, an oversized one, an item that
		/// cannot be resolved, a store offering no API — are answered in GraphQL's own
		/// envelope. A store whose API fails while answering is answered with 502.
		/// </remarks>
		public static async Task<StorePanelAnswer> GraphQLQueryAsync(
			IContentStores stores, IContentExtensions extensions, StorePanelRequest request,
			ActingSubject person, CancellationToken cancellationToken, Action<Exception, string> warn = null)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			if (person == null)
			{
				throw new ArgumentNullException("person");
			}

			string query = request.Query;

			// The query is checked before the item is resolved, so a request without a query gets
			// 400 even when it also names no item.
			if (string.IsNullOrWhiteSpace(query))
			{
				return Envelope(GraphQLAnswer.Refused(400, "The request carries no query."));
			}

			// The limit counts UTF-16 characters, not bytes. A query of 65536 characters is
			// accepted and one of 65537 is refused with 413.
			if (query.Length > MaxQueryLength)
			{
				return Envelope(GraphQLAnswer.Refused(
					413,
					"A query is at most " + MaxQueryLength + " characters; this one has " + query.Length + "."));
			}

			string problem;
			ContentRef item = request.Resolve(stores, out problem);

			if (item == null)
			{
				return Envelope(GraphQLAnswer.Refused(404, problem));
			}

			IGraphQLExtension api = extensions == null
				? null
				: extensions.Of<IGraphQLExtension>(item.StoreId);

			if (api == null)
			{
				// This differs from the endpoint route: a store without a GraphQL API is a 404
				// here, inside GraphQL's envelope.
				return Envelope(GraphQLAnswer.Refused(404, AbsenceReason(item.StoreId)));
			}

			try
			{
				return Envelope(await api.QueryAsync(item, query, person, cancellationToken).ConfigureAwait(false));
			}
			catch (Exception ex) when (!(ex is OperationCanceledException))
			{
				if (warn != null)
				{
					warn(ex, "The GraphQL query of store '" + item.StoreId + "' failed.");
				}

				return Envelope(GraphQLAnswer.Refused(
					502,
					"The GraphQL API of store '" + item.StoreId + "' could not answer: " + ex.Message));
			}
		}

		/// <summary>The page's layout, as the store serves it — provided or composed.</summary>
		/// <remarks>
		/// A <b>document view</b> store answers the page's layout document here. Any
		/// other store composes pages, so its composition is read through the store's
		/// <see cref="IContentComposition"/> as the person instead.
		///
		/// When the store serves both, the document view is answered.
		/// </remarks>
		public static async Task<StorePanelAnswer> LayoutAsync(
			IContentStores stores, IContentExtensions extensions, StorePanelRequest request,
			ActingSubject person, CancellationToken cancellationToken,
			Func<Func<Task<StorePanelAnswer>>, Task<StorePanelAnswer>> runAsPerson)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			if (person == null)
			{
				throw new ArgumentNullException("person");
			}

			if (runAsPerson == null)
			{
				throw new ArgumentNullException("runAsPerson");
			}

			string problem;
			ContentRef page = request.Resolve(stores, out problem);

			if (page == null)
			{
				return Unavailable(null, problem, 404);
			}

			// A store whose capabilities cannot be found counts as keeping no layouts, and is
			// answered with 200 and Available false.
			if (LayoutOf(stores, page.StoreId) == CapabilitySupport.None)
			{
				return Unavailable(page.StoreId, "The store '" + page.StoreId + "' keeps no page layouts.", 200);
			}

			ILayoutDocumentViewExtension documents = extensions == null
				? null
				: extensions.Of<ILayoutDocumentViewExtension>(page.StoreId);

			if (documents != null)
			{
				// Unlike the GraphQL reads, a failure while reading the document view is not
				// caught here, so it reaches the caller.
				LayoutDocumentView view = await documents.DocumentViewAsync(page, person, cancellationToken).ConfigureAwait(false);

				if (view == null)
				{
					return Unavailable(
						page.StoreId,
						"The store '" + page.StoreId + "' holds no layout document of item " + page.ItemId.ToString("D") + " in " + page.Locale + ".",
						404);
				}

				// A refusal from the store takes priority over its content and is answered with
				// 403, using the store's own wording.
				if (view.Refusal != null)
				{
					return Unavailable(page.StoreId, view.Refusal, 403);
				}

				JToken document;

				try
				{
					// Dates are kept as written, so the layout document goes back to the editor
					// with its date strings unchanged.
					document = ParseKept(view.Json);
				}
				catch (JsonException)
				{
					return Unavailable(
						page.StoreId,
						"The store '" + page.StoreId + "' answered a layout document that is not JSON.",
						502);
				}

				return Json(200, new StorePanelLayoutAnswer
				{
					Available = true,
					Store = page.StoreId,
					Kind = "document",
					Name = view.Name,
					Document = document
				});
			}

			// No document view: the store composes pages, so what the page holds is a
			// composition, read through the store's own composition contract as the person.
			return await runAsPerson(async () =>
				{
					// The composition is found and loaded inside runAsPerson, so both steps run as
					// the acting person, not as the service.
					IContentComposition composition = PersonReadRoute.InScope(stores)?.Resolve(page)?.Composition;

					if (composition == null)
					{
						return Unavailable(page.StoreId, "The store '" + page.StoreId + "' composes no pages Ixrovik can read as you.", 200);
					}

					CompositionView view = await composition.LoadCompositionAsync(page, cancellationToken).ConfigureAwait(false);

					// A null view covers both a missing composition and one this person may not
					// read; the two cannot be told apart, and both get 404.
					if (view == null)
					{
						return Unavailable(
							page.StoreId,
							"The store '" + page.StoreId + "' has no composition of item " + page.ItemId.ToString("D") + " in " + page.Locale + " that you may read.",
							404);
					}

					return Json(200, new StorePanelLayoutAnswer
					{
						Available = true,
						Store = page.StoreId,
						Kind = "composition",
						Name = CompositionName,
						Document = StorePanelCompositionDocument.Of(view)
					});
				}).ConfigureAwait(false);
		}

		static CapabilitySupport LayoutOf(IContentStores stores, string storeId)
		{
			try
			{
				StoreOperationCapabilities capabilities = stores.CapabilitiesOf(storeId);
				// A registered store that returns no capabilities is treated the same as an
				// unknown one.
				return capabilities == null ? CapabilitySupport.None : capabilities.Capabilities.Get(ContentCapability.Layout);
			}
			catch (KeyNotFoundException)
			{
				return CapabilitySupport.None;
			}
		}

		/// <summary>
		/// Reads a whole JSON document, keeping date-like strings as the text they were
		/// written as.
		/// </summary>
		internal static JToken ParseKept(string text)
		{
			// DateParseHandling.None stops Json.NET from turning ISO-looking strings into DateTime
			// values, which would change their text when serialized again.
			using (JsonTextReader reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
			{
				// ReadFrom reads only the first token. Callers check the token type themselves,
				// for example that it is an object.
				return JToken.ReadFrom(reader);
			}
		}
	}
}
