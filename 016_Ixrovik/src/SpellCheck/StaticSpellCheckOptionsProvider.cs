/*
 * Hands back the single SpellCheckOptions given at construction, so every Get returns that same
 * object and any change to it reaches all callers.
 */
namespace Ixrovik.SpellCheck
{
	/// <summary>
	/// Returns a fixed options instance.
	/// </summary>
	public sealed class StaticSpellCheckOptionsProvider : ISpellCheckOptionsProvider
	{
		readonly SpellCheckOptions _options;

		public StaticSpellCheckOptionsProvider(SpellCheckOptions options)
		{
			_options = options ?? throw new System.ArgumentNullException(nameof(options));
		}

		public SpellCheckOptions Get()
		{
			return _options;
		}
	}
}
