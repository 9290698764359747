/*
 * Holds one constant Guid, BaseTranslationProviderId, as a shared static value.
 */
using System;

namespace Ixrovik
{
	public static class TranslationTemplates
	{
		public static readonly Guid BaseTranslationProviderId = new Guid("04F66E30-F295-418E-85D9-D8B73558F6D5");
	}
}
