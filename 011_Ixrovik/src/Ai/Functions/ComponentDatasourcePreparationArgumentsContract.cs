/*
 * Validates the JSON arguments of a datasource-preparation call and produces either a page-only
 * request (page coordinate, optional layout layer and component types) or a complete preparation
 * intent. TryParse rejects duplicate and unknown properties and checks each field's canonical form
 * through PageMutationArgumentsContract. It parses both the page and the datasource parent
 * coordinates by rebuilding them under GetPageContentArgumentsContract's field names. Once any
 * parent-target field appears, every intent field is required. Arguments.ToRequest then turns the
 * parsed intent into a ComponentDatasourceIntentMetadataRequest.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Providers;

namespace Ixrovik.Ai.Functions
{
	/// <summary>The inseparable identifiers of one prepare attempt: either the whole
	/// page coordinate, or the whole exact selected parent, case-sensitive component
	/// type, named placeholder, unique proposed name, and caller-selected child GUID.</summary>
	public static class ComponentDatasourcePreparationArgumentsContract
	{
		/// <summary>
		/// For a page-only parse, the intent properties keep their defaults: null strings, a null
		/// Parent and Guid.Empty as ItemId.
		/// </summary>
		public sealed class Arguments
		{
			public PageMutationArgumentsContract.Arguments Page { get; set; }
			public string[] ComponentTypes { get; set; }
			public string Type { get; set; }
			public string Placeholder { get; set; }
			public string ParentComponentId { get; set; }
			public ContentEditCoordinate Parent { get; set; }
			/// <summary>
			/// After a full parse, this is never Guid.Empty and never equals the page id or the
			/// parent id.
			/// </summary>
			public Guid ItemId { get; set; }
			public string Name { get; set; }
			/// <summary>Whether the page's content store is the unversioned kind. Derived from
			/// <see cref="ContentStoreVersioning"/>; makes (id, language, 0) the only valid
			/// coordinate.</summary>
			public bool UnversionedStore { get; set; }
			/// <summary>
			/// The caller supplies typeId, which is not derived from Type here. The layout kind
			/// comes from Page.IsShared. The intent fields pass through unchanged, so they are null
			/// or empty after a page-only parse.
			/// </summary>
			public ComponentDatasourceIntentMetadataRequest ToRequest(Guid typeId)
			{
				return new ComponentDatasourceIntentMetadataRequest(
					Page.ToCoordinate(),
					Page.IsShared ? Content.Layout.Model.LayoutKind.Shared : Content.Layout.Model.LayoutKind.Final,
					typeId,
					Placeholder,
					Parent,
					ItemId,
					Name,
					UnversionedStore);
			}
		}
		/// <summary>Refusal text naming exactly what preparation accepts. Partial targets
		/// are rejected rather than miscompiled into unrelated whole-page work.</summary>
		public const string PartialPreparationRefusal =
			"Datasource preparation requires the complete exact selected parent, child GUID/name, type and placeholder. " +
			"For the page's schema and placeholders, pass only the page coordinate (optionally layoutLayer and componentTypes).";
		/// <summary>
		/// These names are renamed to coordinateVersion/store/pageId/language/version before the
		/// shared coordinate parser sees them.
		/// </summary>
		public static readonly string[] PageFields = { "coordinateVersion", "pageStore", "pageId", "pageLanguage", "pageVersion" };
		/// <summary>
		/// Either all eight appear, or the request is refused as partial.
		/// </summary>
		public static readonly string[] IntentFields = { "type", "placeholder", "datasourceParentStore", "datasourceParentId",
			"datasourceParentLanguage", "datasourceParentVersion", "datasourceItemId", "componentName" };
		public static bool TryParse(string json, out Arguments parsed, out string error)
		{
			// With no capabilities lookup, UnversionedStore stays false, so only positive versions
			// are exact.
			return TryParse(json, null, out parsed, out error);
		}
		/// <summary>Parses the inseparable intent. When <paramref name="capabilitiesOf"/> resolves
		/// the page's content store (callers may pass null and the parsed
		/// <see cref="Arguments.UnversionedStore"/> stays false, i.e. exact positive versions only),
		/// the null-version coordinate (id, language, 0) becomes accepted exactly when the store
		/// is unversioned, validated against <see cref="ContentStoreVersioning"/>.</summary>
		public static bool TryParse(string json, Func<string, ContentCapabilitySet> capabilitiesOf, out Arguments parsed, out string error)
		{
			parsed = null;
			// This default is the error reported when JSON parsing fails.
			error = "An exact schema request is required";
			JObject value;
			// Duplicate property names throw under this setting. Every parse exception, including
			// a non-object root, returns false with the default error.
			try { value = JObject.Parse(json, new Newtonsoft.Json.Linq.JsonLoadSettings { DuplicatePropertyNameHandling = Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error }); }
			catch { return false; }
			// componentTypes, parentComponentId and layoutLayer are accepted here alongside the
			// page and intent fields.
			if (!PageMutationArgumentsContract.HasOnlyProperties(value,
				PageFields.Concat(IntentFields).Concat(new[] { "componentTypes", "parentComponentId", "layoutLayer" }), out error)) return false;
			// All five page fields are mandatory in both request forms.
			foreach (string name in PageFields)
			{
				JToken ignored;
				if (!PageMutationArgumentsContract.HasCanonicalProperty(value, name, out ignored, out error)) return false;
			}
			GetPageContentArgumentsContract.Arguments pageArg;
			if (!GetPageContentArgumentsContract.TryParse(new JObject {
				["coordinateVersion"] = value["coordinateVersion"], ["store"] = value["pageStore"],
				["pageId"] = value["pageId"], ["language"] = value["pageLanguage"], ["version"] = value["pageVersion"]
			}.ToString(), out pageArg, out error)) return false;
			var parsedValue = new Arguments { Page = new PageMutationArgumentsContract.Arguments {
				PageStore = pageArg.Store, PageId = pageArg.PageId, PageLanguage = pageArg.Language, PageVersion = pageArg.Version } };
			if (value.Property("componentTypes") != null)
			{
				var typesToken = value["componentTypes"] as JArray;
				// An empty array passes this check and yields an empty ComponentTypes.
				if (typesToken == null || typesToken.Any(type => type.Type != JTokenType.String || !Exact((string)type)))
				{
					error = "componentTypes must contain exact component type names";
					return false;
				}
				parsedValue.ComponentTypes = typesToken.Values<string>().ToArray();
			}
			if (value.Property("layoutLayer") != null)
			{
				string layer = PageMutationArgumentsContract.ExactString(value, "layoutLayer");
				if (layer != "shared" && layer != "final") { error = "layoutLayer must be exactly 'shared' or 'final'"; return false; }
				parsedValue.Page.LayoutLayer = layer;
			}
			// intentPresent counts every intent field. The target test below ignores
			// datasourceParentVersion, so a request carrying only that field parses as page-only.
			int intentPresent = IntentFields.Count(name => value.Property(name) != null);
			// parentComponentId alone also counts as a target. With no intent fields present, it
			// then fails as partial.
			bool hasParentTarget = value.Property("parentComponentId") != null || IntentFields.Any(name => name != "datasourceParentVersion" && value.Property(name) != null);
			if (!hasParentTarget)
			{
				parsed = parsedValue;
				return true;
			}
			if (intentPresent != IntentFields.Length)
			{
				error = PartialPreparationRefusal;
				return false;
			}
			// Canonical checks run only after presence is confirmed, so a partial request gets the
			// refusal text rather than a field error.
			foreach (string name in IntentFields)
			{
				JToken ignored;
				if (!PageMutationArgumentsContract.HasCanonicalProperty(value, name, out ignored, out error)) return false;
			}
			parsedValue.Type = PageMutationArgumentsContract.ExactString(value, "type");
			parsedValue.Placeholder = PageMutationArgumentsContract.ExactString(value, "placeholder");
			parsedValue.Name = PageMutationArgumentsContract.ExactString(value, "componentName");
			if (!Exact(parsedValue.Type) || !Exact(parsedValue.Placeholder) || !Exact(parsedValue.Name))
			{
				error = "Exact component type, placeholder and name are required";
				return false;
			}
			// parentComponentId stays optional even in a full intent.
			if (value.Property("parentComponentId") != null)
			{
				parsedValue.ParentComponentId = PageMutationArgumentsContract.ExactString(value, "parentComponentId");
				if (!Exact(parsedValue.ParentComponentId)) { error = "parentComponentId must be an exact component identity"; return false; }
			}
			GetPageContentArgumentsContract.Arguments parentArg;
			// The parent coordinate always uses coordinateVersion 1, whatever the page coordinate
			// declared.
			if (!GetPageContentArgumentsContract.TryParse(new JObject { ["coordinateVersion"] = 1, ["store"] = value["datasourceParentStore"],
				["pageId"] = value["datasourceParentId"], ["language"] = value["datasourceParentLanguage"], ["version"] = value["datasourceParentVersion"] }.ToString(), out parentArg, out error)) return false;
			string guidText = PageMutationArgumentsContract.ExactString(value, "datasourceItemId");
			Guid item;
			// Example: a parent in another store, " abc", an all-zero GUID, or the page's own id
			// as the child each fail here.
			if (parentArg.Store != pageArg.Store || !Exact(guidText) || !Guid.TryParse(guidText, out item) || item == Guid.Empty || item == pageArg.PageId || item == parentArg.PageId)
			{
				error = "Preparation requires an exact parent in the page store and a distinct caller-selected child GUID";
				return false;
			}
			// Only the page store is looked up; the check above has already made the parent store
			// equal to it.
			var capabilities = capabilitiesOf != null ? capabilitiesOf(pageArg.Store) : null;
			parsedValue.UnversionedStore = capabilities != null && ContentStoreVersioning.IsUnversioned(capabilities);
			parsedValue.Parent = new ContentEditCoordinate(new ContentItemAddress(parentArg.Store, parentArg.PageId), parentArg.Language, parentArg.Version);
			// Both coordinates must satisfy the store's version rule. In an unversioned store only
			// version 0 passes, while a versioned store rejects 0.
			if (!ContentStoreVersioning.IsExactVersion(parsedValue.Page.ToCoordinate(), parsedValue.UnversionedStore) || !ContentStoreVersioning.IsExactVersion(parsedValue.Parent, parsedValue.UnversionedStore))
			{
				error = "Preparation page/parent versions (" + pageArg.Version + "/" + parentArg.Version + ") are not exact coordinates of the page store: "
					+ ContentStoreVersioning.ExactVersionRule(parsedValue.UnversionedStore, "page and datasource parent")
					+ (parsedValue.UnversionedStore ? " (the store's Versions capability is None)" : " (the store is versioned; 0 is not a version)");
				return false;
			}
			// A parent with the page's id but a different language or version is refused.
			if (parentArg.PageId == pageArg.PageId && !parsedValue.Parent.Equals(parsedValue.Page.ToCoordinate()))
			{
				error = "When the page is the selected parent, both coordinates must match exactly";
				return false;
			}
			parsedValue.ItemId = item;
			parsed = parsedValue;
			// The error is cleared only on success; every failure path leaves a message set.
			error = null;
			return true;
		}
		/// <summary>
		/// Rejects null, blank values, surrounding whitespace and embedded NUL characters. For
		/// example, "Hero" passes but "Hero " fails.
		/// </summary>
		private static bool Exact(string value) { return !string.IsNullOrWhiteSpace(value) && value == value.Trim() && value.IndexOf('\0') < 0; }
	}
}
