using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace Ixrovik
{
	public partial class EditorController : BaseController
	{
		/// <summary>
		/// POST a media item file to replace the contents of an existing media item. The client must pass the
		/// current media revision (obtained from the media item list) back in the
		/// <c>X-Item-Revision</c> header. The replacement is fenced against that revision so a stale view
		/// fails rather than overwriting a newer upload. On success the item's server-assigned path, MIME type,
		/// size, and new revision are returned for the client to apply.
		/// </summary>
		private static async Task<Ixrovik.Content.MediaItemReceipt> replaceMediaContentsAsync(
				Ixrovik.Content.Contracts.ContentRef shownAt,
				Ixrovik.Content.Contracts.ContentStub existingItem,
				HttpPostedFileBase file,
				string expectedRevision)
		{
			// An explicit display reference wins over the item's own reference.
			var reference = shownAt ?? existingItem.Reference;

			// Rewind the upload stream when possible, so the replacement reads the whole file even
			// if something already consumed part of it; a non-seekable stream is passed on as it
			// stands.
			if (file.InputStream.CanSeek)
				file.InputStream.Position = 0;

			// The fence runs before the write: a stale expected revision yields a failure message
			// and nothing is replaced. The revision it returns is the one handed to the
			// replacement, so the write is tied to the revision the fence accepted.
			var (currentRevision, fenceFailure) = await Operations.ContractMediaReads.ReplaceFenceAsync(reference, expectedRevision);

			if (fenceFailure != null)
				throw new InvalidOperationException(fenceFailure);

			var replacement = new Ixrovik.Content.Contracts.ContentMediaReplacement(
				file.FileName,
				string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType,
				file.InputStream,
				file.ContentLength,
				null,
				currentRevision);

			var outcome = await Operations.ContractMediaReads.ReplaceAsync(reference, replacement);

			// Any outcome other than Succeeded becomes an exception carrying the store's own
			// failure text, so callers never see a partial receipt.
			if (outcome is not Ixrovik.Content.Contracts.MutationOutcome.Succeeded success)
				throw new InvalidOperationException(Operations.ContractMediaReads.ReplaceFailureOf(outcome));

			var media = success.Receipt.Media;
			// Assumes the receipt lists at least one touched item; an empty list throws here after
			// the replacement has already been stored.
			var guidIdOfItem = success.Receipt.Touched[0].ItemId;
			// The receipt has no separate media id, so an empty Guid is sent in that slot.
			var guidIdOfMedia = Guid.Empty;
			var extension = media?.Extension ?? string.Empty;
			// Prefer the facts the store recorded, falling back to what the client sent; for
			// example a missing media size falls back to the uploaded ContentLength.
			var mimeType = media?.MimeType ?? file.ContentType ?? string.Empty;
			var size = media?.Size ?? file.ContentLength;
			var newRevision = success.Receipt.NewRevision?.Value ?? string.Empty;
			var result = new Ixrovik.Content.MediaItemReceipt(guidIdOfItem, guidIdOfMedia, extension, mimeType, size, newRevision);

			return result;
		}

		/// <summary>
		/// Replaces the media item's contents with the request's first posted file, fenced against
		/// the revision the request names in <c>expectedRevision</c>, as shown at its own reference.
		/// </summary>
		private Task<Ixrovik.Content.MediaItemReceipt> ReplaceMediaAsync(Ixrovik.Content.Contracts.ContentStub existingItem)
			=> ReplaceMediaAsync(existingItem, existingItem.Reference);

		/// <summary>As <see cref="ReplaceMediaAsync(Ixrovik.Content.Contracts.ContentStub)"/>, as shown at <paramref name="shownAt"/>.</summary>
		private Task<Ixrovik.Content.MediaItemReceipt> ReplaceMediaAsync(
				Ixrovik.Content.Contracts.ContentStub existingItem,
				Ixrovik.Content.Contracts.ContentRef shownAt)
			=> ReplaceMediaAsync(existingItem, shownAt, Request.Files[0], Request["expectedRevision"]);

		/// <summary>Replaces the media item's contents with <paramref name="file"/>, fenced against <paramref name="expectedRevision"/>.</summary>
		private static Task<Ixrovik.Content.MediaItemReceipt> ReplaceMediaAsync(
				Ixrovik.Content.Contracts.ContentStub existingItem,
				Ixrovik.Content.Contracts.ContentRef shownAt,
				HttpPostedFileBase file,
				string expectedRevision)
			=> replaceMediaContentsAsync(shownAt, existingItem, file, expectedRevision);

		#region Ixrovik Legacy Mappers

		/// <summary>
		/// Remove specified property from JSON, only for JSON object with properties.
		/// </summary>
		/// <param name="json">Specified input JSON.</param>
		/// <param name="propertyName">Specified property name which you want to remove.</param>
		/// <returns>Return JSON without specified property.</returns>
		private static string removeJsonProperty(string json, string propertyName)
		{
			var jsonObject = Newtonsoft.Json.Linq.JObject.Parse(json);
			// Property names match case-insensitively, and only the first match is removed; a
			// second property differing only in case stays. Invalid JSON or a non-object root
			// throws from Parse.
			var property = jsonObject.Properties().FirstOrDefault(x => string.Equals(x.Name, propertyName, StringComparison.OrdinalIgnoreCase));

			if (property != null)
			{
				var targetProperty = jsonObject.Properties().First(x => x == property);
				targetProperty.Remove();
			}

			// Re-serialised with default indented formatting, so the output may differ in
			// whitespace from the input even when nothing is removed.
			return jsonObject.ToString();
		}

		private static async Task<ItemDto> describeItemAsync(Ixrovik.Content.EditorContentReadOperation operation, Operations.ContractRow row, bool checkChildren, IReadOnlyList<Ixrovik.Content.Contracts.ContentWellKnownType> roles, string[] includes, string idPathPrefix)
		{
			if (row == null)
				throw new ArgumentNullException(nameof(row));

			var rowStub = row.Stub;
			var reference = rowStub.Reference;
			var storeProductId = reference.StoreId;
			var itemId = reference.ItemId;
			var locale = reference.Locale;
			var presentation = Operations.ContractBrowseTree.PresentationOf(storeProductId, itemId, locale);

			// The child lookup only runs when asked for, since it costs an authorized query per
			// item.
			var hasChildren = checkChildren && await HasAuthorizedChildAsync(operation, reference, roles);
			var itemxpath = $"{storeProductId}/{itemId:D}/{locale}/{row.Version.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
			// Navigation-only items get a reduced description: no layout, permissions or media
			// facts.
			if (rowStub.NavigationOnly)
			{
				return new ItemDto
				{
					Id = itemId,
					Name = rowStub.Name,
					DisplayName = rowStub.DisplayName,
					TemplateId = rowStub.Type,
					TemplateName = TypeLabelOf(rowStub),
					Language = locale,
					Version = row.Version,
					HasChildren = hasChildren,
					Path = includes.Contains("path") ? rowStub.Place : null,
					PathIsAddress = includes.Contains("path") && rowStub.Place != null && !rowStub.PlaceIsAddress ? (bool?)false : null,
					Icon = Helper.IconUrlFor(itemxpath, presentation),
					LargeIcon = Helper.IconUrlFor(itemxpath, presentation, true),
					IdPath = idPathPrefix is null ? null : $"{idPathPrefix}/{Ixrovik.Utils.ContentIdFormat.Braced(itemId)}",
					NavigationOnly = true,
				};
			}

			var dto = new ItemDto
			{
				Id = itemId,
				Name = rowStub.Name,
				DisplayName = rowStub.DisplayName,
				TemplateId = rowStub.Type,
				TemplateName = TypeLabelOf(rowStub),
				Language = locale,
				Version = row.Version,
				HasChildren = hasChildren,
				HasLayout = rowStub.IsMediaItem ? presentation != null && presentation.HasLayout : operation.Components == null ? presentation != null && presentation.HasLayout : operation.Components.CanHandlePage(PageReferenceOf(row)),
				Path = includes.Contains("path") ? rowStub.Place : null,
				PathIsAddress = includes.Contains("path") && rowStub.Place != null && !rowStub.PlaceIsAddress ? (bool?)false : null,
				Icon = Helper.IconUrlFor(itemxpath, presentation),
				LargeIcon = Helper.IconUrlFor(itemxpath, presentation, true),
				IdPath = idPathPrefix is null ? null : $"{idPathPrefix}/{Ixrovik.Utils.ContentIdFormat.Braced(itemId)}",
				CanCreate = Operations.ContractBrowseTree.MayCreate(reference),
				CanWrite = Operations.ContractBrowseTree.MayEdit(reference)
			};

			if (!rowStub.IsMediaItem)
				return dto;

			// An unknown publication state is sent as null rather than "unknown".
			dto.Publication = rowStub.Publication != Ixrovik.Content.ContentPublishState.Unknown ? rowStub.Publication.ToString().ToLowerInvariant() : null;

			var facts = Operations.ContractMediaReads.FactsOf(reference);
			var extraction = facts?.Extension;
			var mediaType = Helper.DecidingMimeTypeOf(facts);

			dto.Extension = Helper.MediaExtensionOf(extraction, rowStub.Name, dto.TemplateName);
			dto.MimeType = string.IsNullOrWhiteSpace(mediaType) ? null : mediaType;

			var statistics = rowStub.Statistics;

			dto.Created = Helper.StatisticInstant(statistics?.Created);
			dto.CreatedBy = statistics?.CreatedBy;
			dto.Updated = Helper.StatisticInstant(statistics?.Updated);
			dto.UpdatedBy = statistics?.UpdatedBy;

			var isImage = Helper.IsImageMedia(Operations.ContractTypes.IsWellKnown(storeProductId, rowStub.Type, Ixrovik.Content.Contracts.ContentWellKnownType.Image), mediaType, extraction, rowStub.Name);

			// Preview and download links are built only for image media.
			if (!isImage)
				return dto;

			var appHost = Ixrovik.Hosting.RequestOrigin.Current;
			// Preview addresses name the row's own version.
			string mediaUrlOf(Ixrovik.Content.Contracts.ContentMediaPreviewOptions options, Ixrovik.Content.EditorContentReadOperation readOperation)
				=> Ixrovik.Content.EditorMediaPreviewAddresses.PreviewAddressOf(readOperation, storeProductId, itemId, locale, row.Version, options);

			dto.ThumbUrl = mediaUrlOf(new Ixrovik.Content.Contracts.ContentMediaPreviewOptions(width: 140, height: 140, origin: appHost), operation);
			dto.PreviewUrl = mediaUrlOf(new Ixrovik.Content.Contracts.ContentMediaPreviewOptions(width: 500, height: 500, origin: appHost), operation);
			dto.DownloadUrl = mediaUrlOf(new Ixrovik.Content.Contracts.ContentMediaPreviewOptions(origin: appHost), operation);

			dto.Width = facts?.Width is int wDimension ? wDimension.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
			dto.Height = facts?.Height is int hDimension ? hDimension.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
			// A zero or negative size is treated as unknown and sent as null. Sizes and dimensions
			// are formatted with the invariant culture so digits never carry locale separators.
			dto.Size = facts == null || facts.Size <= 0 ? null : facts.Size.ToString(System.Globalization.CultureInfo.InvariantCulture);

			return dto;
		}

		#endregion
	}

}
