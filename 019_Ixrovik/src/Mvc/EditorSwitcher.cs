/*
 * A bool Switcher whose CurrentValue the marker pipeline steps check.
 */
using Sitecore.Common;

namespace Ixrovik.Mvc
{


	public class EditorSwitcher : Switcher<bool, EditorSwitcher>
	{
		public EditorSwitcher(bool state) : base(state)
		{
		}
	}
}
