/*
 * Keeps error messages in lists under case-insensitive keys. A null key files under the empty
 * string, and a repeated message for a key is kept again.
 */
using System.Collections.Generic;

namespace System.Web.Mvc;

/// <summary>
/// Binding errors recorded per model key.
/// </summary>
public class ModelStateDictionary
{
    private readonly Dictionary<string, List<string>> _errors = new(StringComparer.OrdinalIgnoreCase);

    public void AddModelError(string key, string errorMessage)
    {
        if (!_errors.TryGetValue(key ?? string.Empty, out var messages))
        {
            _errors[key ?? string.Empty] = messages = new List<string>();
        }

        messages.Add(errorMessage);
    }
}
