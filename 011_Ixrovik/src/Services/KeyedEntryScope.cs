/*
 * Hides one key of a non-generic dictionary while the scope lives and restores the earlier state
 * on Dispose. It either puts back the saved value or removes any entry added since. A null
 * dictionary makes both steps no-ops, and a null key throws at construction.
 */
using System;
using System.Collections;

namespace Ixrovik.Services
{
	/// <summary>
	/// Temporarily removes an entry from a dictionary-like container and
	/// restores the caller's original value on disposal.
	/// </summary>
	public sealed class KeyedEntryScope : IDisposable
	{
		private readonly IDictionary _items;
		private readonly object _key;
		private readonly bool _hadEntry;
		private readonly object? _savedValue;
		private bool _disposed;

		public KeyedEntryScope(IDictionary items, object key)
		{
			if (key == null)
			{
				throw new ArgumentNullException(nameof(key));
			}

			_items = items;
			_key = key;
			if (_items == null)
			{
				return;
			}

			_hadEntry = _items.Contains(key);
			if (_hadEntry)
			{
				_savedValue = _items[key];
				_items.Remove(key);
			}
		}

		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}

			// Set before any restore work, so a second Dispose call returns without touching the
			// dictionary again.
			_disposed = true;
			if (_items == null)
			{
				return;
			}

			if (_hadEntry)
			{
				_items[_key] = _savedValue;
			}
			else
			{
				_items.Remove(_key);
			}
		}
	}
}
