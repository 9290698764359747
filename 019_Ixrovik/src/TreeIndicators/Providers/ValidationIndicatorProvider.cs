/*
 * Turns each tree item's validation results into an error or warning indicator, reusing cached
 * outcomes where it can. GetIndicatorsAsync checks the shared ValidationResultCache for each item.
 * On a miss, it runs ValidateItem on a thread pool thread and stores the result, null included.
 * ValidateItem builds and runs the item's validators, counts errors and warnings, and turns those
 * counts into a severity, tooltip and count. Create passes on the cache given to the public
 * constructor, so all configured instances share it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.Data.Items;
using Sitecore.Data.Validators;
using Ixrovik.Utils;

namespace Ixrovik.TreeIndicators.Providers
{
    /// <summary>
    /// Provides validation error indicators for tree items.
    /// Shows when items have field validation errors or warnings.
    /// </summary>
    public class ValidationIndicatorProvider : IIndicatorProvider
    {
        private readonly Item _configItem;
        /// <summary>
        /// Null-checked by the public constructor and copied into every instance built by Create.
        /// </summary>
        private readonly ValidationResultCache _cache;

        #region Field Names

        private const string LabelFieldName = "Label";
        private const string IconFieldName = "Icon";
        private const string PriorityFieldName = "Priority";

        #endregion

        /// <summary>
        /// Template constructor - creates unconfigured instance for factory.
        /// </summary>
        public ValidationIndicatorProvider(ValidationResultCache cache)
        {
            // The cache is required here because Create has no other source for the cache it hands
            // to configured instances.
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }

        /// <summary>
        /// Runtime constructor - creates configured instance.
        /// </summary>
        private ValidationIndicatorProvider(Item configItem, ValidationResultCache cache)
        {
            _configItem = configItem ?? throw new ArgumentNullException(nameof(configItem));
            // Not checked again: only Create calls this constructor, and it passes a cache that
            // the public constructor has already checked.
            _cache = cache;
        }

        /// <inheritdoc />
        public string ProviderType => "validation";

        /// <inheritdoc />
        public IIndicatorProvider Create(Item configItem)
        {
            return new ValidationIndicatorProvider(configItem, _cache);
        }

        #region Configuration Properties

        /// <inheritdoc />
        public string Id => _configItem.Name.ToLowerInvariant().Replace(" ", "-");

        /// <inheritdoc />
        public string Label => !string.IsNullOrEmpty(_configItem[LabelFieldName])
            ? _configItem[LabelFieldName]
            : "Validation Errors";

        /// <inheritdoc />
        public string Icon => !string.IsNullOrEmpty(_configItem[IconFieldName])
            ? _configItem[IconFieldName]
            : "alert-circle";

        /// <inheritdoc />
        public int Priority
        {
            get
            {
                // Defaults to 10 when the Priority field is empty or not an integer.
                return int.TryParse(_configItem[PriorityFieldName], out var priority)
                    ? priority
                    : 10;
            }
        }

        #endregion

        /// <inheritdoc />
        public async Task GetIndicatorsAsync(
            IEnumerable<Item> items,
            Sitecore.Globalization.Language language,
            Func<IndicatorItemResult, Task> onResult,
            IndicatorContext context = null)
        {
            // Materialised once, so the empty check and the loop enumerate the sequence only a
            // single time.
            var itemList = items.ToList();
            if (itemList.Count == 0)
                return;

            // Process items one at a time to avoid ValidatorSync collection modified errors
            foreach (var item in itemList)
            {
                // A failure for one item is swallowed so the rest of the batch still gets
                // indicators; if it happens during validation, nothing is cached and the item is
                // validated again next time.
                try
                {
                    // The item's GUID is the cache key.
                    var itemId = item.ID.Guid;

                    // Check cache first
                    if (_cache != null && _cache.TryGet(itemId, out var cachedResult))
                    {
                        // A cached null marks an item that passed validation, so the hit sends
                        // nothing and validation is skipped.
                        if (cachedResult != null)
                        {
                            await onResult(cachedResult);
                        }
                        // Item is valid (cached with null result)
                        continue;
                    }

                    // Cache miss - run validation
                    var result = await Task.Run(() => ValidateItem(item));

                    // Cache the result (including null for valid items)
                    _cache?.Set(itemId, result);

                    if (result != null)
                    {
                        await onResult(result);
                    }
                }
                catch (Exception)
                {
                    // Continue with other items
                }
            }
        }

        private IndicatorItemResult ValidateItem(Item item)
        {
            var validators = ValidatorManager.BuildValidators(ValidatorsMode.ValidateButton, item);
            // An item with no validators gets no indicator.
            if (validators == null || validators.Count == 0)
            {
                return null;
            }

            var options = new ValidatorOptions(false);
            // Runs all built validators; each one's Result is read in the loop below.
            ValidatorManager.Validate(validators, options);

            // Count errors and warnings
            var errors = 0;
            var warnings = 0;
            var messages = new List<string>();

            foreach (BaseValidator validator in validators)
            {
                switch (validator.Result)
                {
                    case ValidatorResult.Warning:
                        warnings++;
                        break;
                    case ValidatorResult.Error:
                    case ValidatorResult.FatalError:
                    case ValidatorResult.CriticalError:
                        errors++;
                        // Only error-level messages are kept, at most three; warnings are counted
                        // but carry no text.
                        if (messages.Count < 3)  // Only include first 3 messages
                            messages.Add(ValidationMessageFormatter.Normalize(validator.Text));
                        break;
                    // Valid, Suggestion, Unknown - don't show indicator
                }
            }

            // No problems found
            if (errors == 0 && warnings == 0)
                return null;

            string severity;
            string tooltip;

            // Errors outrank warnings: 2 errors and 5 warnings give "error" with tooltip "2
            // validation errors".
            if (errors > 0)
            {
                severity = "error";
                // A single error shows that validator's normalised message instead of a count.
                if (errors == 1 && messages.Count > 0)
                {
                    tooltip = messages[0];
                }
                else
                {
                    tooltip = $"{errors} validation error{(errors > 1 ? "s" : "")}";
                }
            }
            else
            {
                severity = "warning";
                tooltip = $"{warnings} validation warning{(warnings > 1 ? "s" : "")}";
            }

            // Count is the error count when there are errors, otherwise the warning count; because
            // the method returned earlier when both were zero, it is never null here.
            return new IndicatorItemResult
            {
                ItemId = item.ID,
                Severity = severity,
                Tooltip = tooltip,
                Count = errors > 0 ? errors : (warnings > 0 ? warnings : (int?)null)
            };
        }
    }
}
