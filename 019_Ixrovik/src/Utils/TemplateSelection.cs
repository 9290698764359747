/*
 * Builds a set of Sitecore template IDs and tests items against it, by their own template and,
 * unless turned off, by their base templates. Each item given to the item constructor, such as a
 * multilist target from FromItemField, is expanded through a shared static cache into the IDs of
 * every template item in its subtree. As a result, selecting a template folder selects all
 * templates beneath it.
 */
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Caching;
using Sitecore;
using Sitecore.Collections;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;

namespace Ixrovik.Utils
{
	public class TemplateSelection
	{
		private static readonly SimpleItemCache<InvariantLanguageItem, List<ID>> Cache = new SimpleItemCache<InvariantLanguageItem, List<ID>>("Ixrovik.TemplateSelectionFromSubtree", new[] { TemplateIDs.Template }, includeDescendents: false, Factory);

		private readonly HashSet<ID> _templateIds;

		/// <summary>
		/// Defaults to true, so selections from FromItemField and the item constructor also match
		/// items built on derived templates.
		/// </summary>
		public bool IncludeInheritedTemplate { get; set; } = true;

		public bool IsEmpty => _templateIds.Count == 0;

		public HashSet<ID> TemplateIds => _templateIds;

		public static TemplateSelection FromItemField(string fieldName, Item settingsItem)
		{
			var templateItems = FieldTools.GetMultilistTargetIds(fieldName, settingsItem)
				.Select(x => settingsItem.Database.GetItem(x, settingsItem.Language))
				.Where(x => x != null);
			return new TemplateSelection(templateItems);
		}

		public static TemplateSelection FromTemplateIds(bool includeInheritedTemplate, params ID[] ids)
		{
			return new TemplateSelection(ids) { IncludeInheritedTemplate = includeInheritedTemplate };
		}

		/// <summary>
		/// Returns the IDs of every item in the key item's subtree, the item itself included, whose
		/// own template is the template template. Inherited templates are not counted because the
		/// temporary selection turns them off. A missing item yields an empty list.
		/// </summary>
		private static List<ID> Factory(InvariantLanguageItem key)
		{
			Item item = key.GetItem();
			if (item == null) return new List<ID>();

			List<Item> fullSubTree = GetUnorderedSubtree(item).ToList();

			// Create a TemplateSelection that matches all template items
			var tempSelection = TemplateSelection.FromTemplateIds(false, TemplateIDs.Template);

			// Apply the IsMatch predicate
			var results = fullSubTree.Where(tempSelection.IsMatch).Select(t => t.ID).ToList();
			return results;
		}

		/// <summary>
		/// Nodes will not be sorted by their definition in the content tree.
		/// Done this way since sorted results in a stack overflow with some trees.
		/// </summary>
		private static IEnumerable<Item> GetUnorderedSubtree(Item root)
		{
			var openNodes = new Stack<Item>();
			openNodes.Push(root);
			while (openNodes.Count > 0)
			{
				var node = openNodes.Pop();
				yield return node;
				// Children are pushed in child-list order and popped in reverse. Security is
				// ignored, so items the current user cannot read are still visited.
				var children = node.GetChildren(ChildListOptions.IgnoreSecurity | ChildListOptions.SkipSorting);
				foreach (var child in children)
				{
					openNodes.Push(child);
				}
			}
		}

		public TemplateSelection(IEnumerable<Item> templatesOrTemplateFolder)
		{
			var ids = templatesOrTemplateFolder.SelectMany(i => Cache.GetValue(new InvariantLanguageItem(i)));
			_templateIds = new HashSet<ID>(ids);
		}

		public TemplateSelection(IEnumerable<ID> templateIds)
		{
			_templateIds = new HashSet<ID>(templateIds);
		}

		public bool IsMatch(Item item)
		{
			Assert.ArgumentNotNull(item, nameof(item));
			if (_templateIds.Contains(item.TemplateID))
				return true;

			if (IncludeInheritedTemplate)
			{
				foreach (ID baseId in ItemUtils.GetBaseTemplateIds(item))
				{
					if (_templateIds.Contains(baseId))
						return true;
				}
			}

			return false;
		}
	}
}
