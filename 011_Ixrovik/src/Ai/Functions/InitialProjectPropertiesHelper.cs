/*
 * Builds the parameter description that lets a model pass initial project properties, then turns
 * the parsed arguments into property upsert inputs. BuildInitialPropertiesParameter describes an
 * array of property objects whose field names match the JsonProperty names on PropertyArgs,
 * ItemCollectionArgs and ItemCollectionItemArgs, so the model's arguments bind onto those classes.
 * BuildAsync walks the parsed entries in order and appends to lists the caller owns: each accepted
 * property becomes a ProjectPropertyUpsertInput, and each inline collection it creates is recorded
 * in createdCollectionIds. A validation failure is returned as a message string rather than
 * thrown, and null means every entry was accepted. Entries handled before a failure stay in the
 * lists, and collections already created stay created.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    internal static class InitialProjectPropertiesHelper
    {
        /// <summary>
        /// targetNoun only appears in the top-level description text; the nested shape is fixed.
        /// The keys used here must match the JsonProperty names on the args classes below, or the
        /// model's values would not bind to them.
        /// </summary>
        public static GptFunctionParameter BuildInitialPropertiesParameter(string targetNoun)
        {
            return new GptFunctionParameter
            {
                type = "array",
                description = "Optional initial project properties to create with the " + targetNoun + ". Each property requires propertyKey and valueType. valueType='string' requires stringValue. valueType='itemCollectionRef' accepts either itemCollectionId or itemCollection.",
                items = new ArrayItems
                {
                    type = "object",
                    properties = new Dictionary<string, GptFunctionParameter>
                    {
                        ["propertyKey"] = new GptFunctionParameter
                        {
                            type = "string",
                            description = "Project property key"
                        },
                        ["valueType"] = new GptFunctionParameter
                        {
                            type = "string",
                            description = "Value type: string or itemCollectionRef"
                        },
                        ["stringValue"] = new GptFunctionParameter
                        {
                            type = "string",
                            description = "String value when valueType is string"
                        },
                        ["itemCollectionId"] = new GptFunctionParameter
                        {
                            type = "string",
                            description = "Item collection GUID when valueType is itemCollectionRef"
                        },
                        ["itemCollection"] = new GptFunctionParameter
                        {
                            type = "object",
                            description = "Inline item collection definition when valueType is itemCollectionRef.",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                ["name"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Optional collection name"
                                },
                                ["items"] = new GptFunctionParameter
                                {
                                    type = "array",
                                    description = "Collection items to include",
                                    items = new ArrayItems
                                    {
                                        type = "object",
                                        properties = new Dictionary<string, GptFunctionParameter>
                                        {
                                            ["itemId"] = new GptFunctionParameter
                                            {
                                                type = "string",
                                                description = "Content item GUID"
                                            },
                                            ["store"] = new GptFunctionParameter
                                            {
                                                type = "string",
                                                description = "Required. Exact content store id of the item, as its rows name it under 'store'"
                                            },
                                            ["language"] = new GptFunctionParameter
                                            {
                                                type = "string",
                                                description = "Required exact locale, or '*' for all locales"
                                            },
                                            ["version"] = new GptFunctionParameter
                                            {
                                                type = "integer",
                                                description = "Exact nonnegative version, including Current 0; omitted or null means all versions"
                                            },
                                            ["includeSubitems"] = new GptFunctionParameter
                                            {
                                                type = "boolean",
                                                description = "Optional include descendants flag (default: false)"
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Returns an error message for the first bad entry, or null when all entries were
        /// accepted. initialProperties and createdCollectionIds are appended to, never cleared, so
        /// the caller allocates them and must pass non-null lists whenever an entry reaches them.
        /// </summary>
        public static async Task<string> BuildAsync(
            List<PropertyArgs> properties,
            ItemCollectionStore collectionStore,
            string username,
            List<ProjectPropertyUpsertInput> initialProperties,
            List<Guid> createdCollectionIds)
        {
            // A null properties list is treated as empty: nothing is added and the result is null.
            foreach (var property in properties ?? new List<PropertyArgs>())
            {
                // A null entry or a blank key stops the whole pass; entries accepted before it
                // remain in the output lists.
                if (property == null || string.IsNullOrWhiteSpace(property.PropertyKey))
                {
                    return "Each initialProperties entry must include propertyKey";
                }

                if (string.IsNullOrWhiteSpace(property.ValueType))
                {
                    return "Property '" + property.PropertyKey + "' must include valueType";
                }

                // valueType is matched case-insensitively, but the stored ValueType is always the
                // lowercase literal, so "STRING" is stored as "string".
                if (string.Equals(property.ValueType, "string", StringComparison.OrdinalIgnoreCase))
                {
                    // Only null is rejected; an empty string is a valid value.
                    if (property.StringValue == null)
                    {
                        return "Property '" + property.PropertyKey + "' requires stringValue";
                    }

                    initialProperties.Add(new ProjectPropertyUpsertInput
                    {
                        PropertyKey = property.PropertyKey,
                        ValueType = "string",
                        StringValue = property.StringValue,
                        ItemCollectionId = null
                    });
                    continue;
                }

                if (string.Equals(property.ValueType, "itemCollectionRef", StringComparison.OrdinalIgnoreCase))
                {
                    // A usable explicit id wins: when itemCollectionId parses to a non-empty GUID,
                    // any inline itemCollection is ignored and no collection is created. An
                    // unparseable or empty id is not an error by itself; it falls through to the
                    // inline definition.
                    if (Guid.TryParse(property.ItemCollectionId, out var explicitCollectionId) && explicitCollectionId != Guid.Empty)
                    {
                        initialProperties.Add(new ProjectPropertyUpsertInput
                        {
                            PropertyKey = property.PropertyKey,
                            ValueType = "itemCollectionRef",
                            StringValue = null,
                            ItemCollectionId = explicitCollectionId
                        });
                        continue;
                    }

                    // The error is reached only when there is neither a usable id nor an inline
                    // definition.
                    if (property.ItemCollection == null)
                    {
                        return "Property '" + property.PropertyKey + "' requires either a valid itemCollectionId or itemCollection JSON";
                    }

                    var collectionItems = new List<CollectionItem>();
                    // A null items list gives an empty list, and the collection is still created
                    // below, just with no items.
                    foreach (var item in property.ItemCollection.Items ?? Enumerable.Empty<ItemCollectionItemArgs>())
                    {
                        // Unknown gathers any JSON keys that ItemCollectionItemArgs does not map,
                        // and only the first one is named. This check comes before the itemId
                        // check, so a misspelled argument is reported as such instead of as a
                        // missing itemId.
                        if (item?.Unknown?.Count > 0)
                        {
                            return $"Property '{property.PropertyKey}' has an itemCollection item with unknown argument '{item.Unknown.Keys.First()}'. The arguments are: itemId, store, language, version, includeSubitems.";
                        }
                        if (item == null || string.IsNullOrWhiteSpace(item.ItemId))
                        {
                            return "Property '" + property.PropertyKey + "' has an itemCollection item with missing itemId";
                        }

                        // Guid.Empty is rejected together with unparseable text, so an all-zero id
                        // never reaches the collection.
                        if (!Guid.TryParse(item.ItemId, out var itemId) || itemId == Guid.Empty)
                        {
                            return $"Property '{property.PropertyKey}' has invalid itemCollection itemId '{item.ItemId}'";
                        }

                        // Store, Language and Version pass through unchanged; checking them is
                        // left to ValidateItems. A null Version stays null, and an omitted
                        // includeSubitems becomes false.
                        collectionItems.Add(new CollectionItem
                        {
                            ItemId = itemId,
                            Store = item.Store,
                            Language = item.Language,
                            ItemVersion = item.Version,
                            IncludeSubitems = item.IncludeSubitems ?? false
                        });
                    }

                    // The whole item list is validated before anything is created for this
                    // property, so an invalid item leaves no collection behind for it. Only an
                    // ArgumentException becomes the returned message; any other exception
                    // propagates to the caller.
                    try
                    {
                        ItemCollectionStore.ValidateItems(collectionItems);
                    }
                    catch (ArgumentException ex)
                    {
                        return ex.Message;
                    }

                    // A blank name is passed as null; any other name is trimmed, so "  Docs "
                    // becomes "Docs".
                    var collectionId = await collectionStore.CreateCollectionAsync(
                        string.IsNullOrWhiteSpace(property.ItemCollection.Name) ? null : property.ItemCollection.Name.Trim(),
                        username);
                    // The id is recorded before the items are added, so if AddItemsAsync throws,
                    // the caller's list still names the collection that now exists.
                    createdCollectionIds.Add(collectionId);

                    // For an empty collection the add call is skipped; the collection itself still
                    // exists.
                    if (collectionItems.Count > 0)
                    {
                        await collectionStore.AddItemsAsync(collectionId, collectionItems);
                    }

                    initialProperties.Add(new ProjectPropertyUpsertInput
                    {
                        PropertyKey = property.PropertyKey,
                        ValueType = "itemCollectionRef",
                        StringValue = null,
                        ItemCollectionId = collectionId
                    });
                    continue;
                }

                // Any valueType other than the two accepted ones, compared case-insensitively,
                // ends the pass with this message.
                return $"Property '{property.PropertyKey}' has unsupported valueType '{property.ValueType}'";
            }

            // Null signals success to the caller.
            return null;
        }

        /// <summary>
        /// Binding target for one entry of the initialProperties array; every field stays a raw
        /// string until BuildAsync checks and parses it.
        /// </summary>
        internal class PropertyArgs
        {
            [JsonProperty("propertyKey")]
            public string PropertyKey { get; set; }

            [JsonProperty("valueType")]
            public string ValueType { get; set; }

            [JsonProperty("stringValue")]
            public string StringValue { get; set; }

            [JsonProperty("itemCollectionId")]
            public string ItemCollectionId { get; set; }

            [JsonProperty("itemCollection")]
            public ItemCollectionArgs ItemCollection { get; set; }
        }

        /// <summary>
        /// Inline collection definition; a null Items list is treated as empty.
        /// </summary>
        internal class ItemCollectionArgs
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("items")]
            public List<ItemCollectionItemArgs> Items { get; set; }
        }

        internal class ItemCollectionItemArgs
        {
            [JsonProperty("itemId")]
            public string ItemId { get; set; }

            [JsonProperty("store")]
            public string Store { get; set; }

            [JsonProperty("version")]
            public int? Version { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            [JsonProperty("includeSubitems")]
            public bool? IncludeSubitems { get; set; }

            /// <summary>
            /// Newtonsoft fills this with keys that match no other property, and it stays null when
            /// there are none, which is why BuildAsync checks it with null-conditional access.
            /// </summary>
            [JsonExtensionData]
            public IDictionary<string, Newtonsoft.Json.Linq.JToken> Unknown { get; set; }
        }
    }
}
