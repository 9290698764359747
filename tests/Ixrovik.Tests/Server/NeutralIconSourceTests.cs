/*
 * Checks that the neutral icon source lists one picker icon for each neutral content icon,
 * resolves every icon path, and serves its placeholder as SVG.
 */
using Ixrovik.Integrations;
using Ixrovik.Server;
using Xunit;

namespace Ixrovik.Tests.Server;

public sealed class NeutralIconSourceTests
{
	[Fact]
	public void EveryNeutralIconIsEmbeddedAndListedForThePicker()
	{
		var source = new NeutralIconSource();

		Assert.Equal(NeutralContentIcons.All.Count, source.GetPickerIcons().Count);
		Assert.All(NeutralContentIcons.All, path => Assert.True(source.TryGetIcon(path, out _), path));
		Assert.Equal("image/svg+xml", source.Placeholder.ContentType);
	}
}
