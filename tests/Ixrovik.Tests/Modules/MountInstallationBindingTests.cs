/*
 * Exercises MountInstallationBinding, which records which installation a mount is tied to, either
 * by id or by address origin only. Decide takes the stored binding, the installation id reached
 * now, the configured address, a further address, the mount key and texts. It returns the binding
 * to keep, a Resolved message and a ProblemPath naming the setting at fault. Spell and Parse
 * convert a binding to and from its stored string, and ServingRefusal stops two mounts on one host
 * from serving the same installation. The TYPO3 check shows that its own reader treats a stored
 * origin as an error.
 */
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Typo3.Server.Mounts;
using Xunit;

namespace Ixrovik.Tests.Modules;

public class MountInstallationBindingTests
{
    /// <summary>
    /// These texts build the messages; the tests check that the CMS name and the install hint
    /// appear in refusals.
    /// </summary>
    private static readonly MountInstallationTexts Texts = new(
        "Magnolia", "Magnolia author", "author", "no Ixrovik connector answers there",
        "Install the Ixrovik connector there", "with the Ixrovik connector installed");

    private static readonly Uri Address = new("https://author.example.org:8443/magnolia");
    private static readonly Guid Bound = Guid.Parse("5b0f6f3e-2c1a-4a8e-9a51-0d3e1c2b7f10");
    private static readonly Guid Other = Guid.Parse("e1d2c3b4-a596-4788-99aa-bbccddeeff00");

    [Fact]
    public void AnUnboundMountBindsToTheInstallationItReaches()
    {
        // With no stored binding, the reached installation becomes the binding, with no message
        // and no problem path.
        var decision = MountInstallationBinding.Decide(null, Bound, Address, null, "news", Texts);

        Assert.Null(decision.Resolved);
        Assert.Null(decision.ProblemPath);
        Assert.Equal(Bound, decision.Binding!.Installation);
        // An id binding is stored as the GUID in "D" format: hyphenated, without braces.
        Assert.Equal(Bound.ToString("D"), decision.Binding.Spelling);
    }

    [Fact]
    public void ABoundMountRefusesAnotherInstallationOrNoneAtAll()
    {
        var bound = MountInstallationBinding.Of(Bound, Address);

        var other = MountInstallationBinding.Decide(bound, Other, Address, null, "news", Texts);
        // Reaching Other while bound to Bound is reported against the Installation setting. The
        // message names both ids, and the binding stays on Bound.
        Assert.Equal("Installation", other.ProblemPath);
        Assert.Contains(Bound.ToString("D"), other.Resolved);
        Assert.Contains(Other.ToString("D"), other.Resolved);
        Assert.Equal(Bound, other.Binding!.Installation);

        // Reaching no installation at all is reported against BaseUrl, with the install hint.
        var none = MountInstallationBinding.Decide(bound, null, Address, null, "news", Texts);
        Assert.Equal("BaseUrl", none.ProblemPath);
        Assert.Contains("Install the Ixrovik connector there", none.Resolved);

        Assert.Null(MountInstallationBinding.Decide(bound, Bound, Address, null, "news", Texts).Resolved);
    }

    [Fact]
    public void AnAddressOnlyBindingHoldsTheMountToItsOrigin()
    {
        // An address-only binding keeps only scheme, host and port; the "/magnolia" path is left
        // out of the spelling.
        var held = MountInstallationBinding.Of(null, Address);
        Assert.Equal("https://author.example.org:8443", held.Spelling);

        var moved = MountInstallationBinding.Decide(held, Bound, Address, new Uri("https://other.example.org"), "news", Texts);
        Assert.Equal("BaseUrl", moved.ProblemPath);

        var same = MountInstallationBinding.Decide(held, Bound, Address, Address, "news", Texts);
        Assert.Null(same.Resolved);
        Assert.Equal(Bound, same.Binding!.Installation);
    }

    [Fact]
    public void StoredSpellingsReadBackOrFailLoudly()
    {
        // A null spelling means the mount is unbound. A GUID reads back as an installation and an
        // absolute origin as an address. Any other text throws InvalidOperationException instead
        // of being read as unbound.
        Assert.Null(MountInstallationBinding.Parse(null, "news", Texts));
        Assert.Equal(Bound, MountInstallationBinding.Parse(MountInstallationBinding.Spell(Bound), "news", Texts)!.Installation);
        Assert.Equal(new Uri("https://author.example.org:8443"),
            MountInstallationBinding.Parse("https://author.example.org:8443", "news", Texts)!.Address);
        Assert.Throws<InvalidOperationException>(() => MountInstallationBinding.Parse("not an installation", "news", Texts));

        // A stored origin names no installation: for a TYPO3 row that is a fault, never unbound.
        Assert.Null(Typo3Installations.BoundOf(null, "site"));
        Assert.Equal(Bound, Typo3Installations.BoundOf(Bound.ToString("D"), "site"));
        Assert.Throws<InvalidOperationException>(() => Typo3Installations.BoundOf("https://t3.example.org", "site"));
    }

    [Fact]
    public void OneInstallationIsServedByOneMountOnAHost()
    {
        // Each tuple holds a mount key, its binding and a nullable installation id. "shop" is
        // bound to Other but has null as its third item.
        var claims = new List<(string MountKey, MountInstallationBinding Binding, Guid? InstallationId)>
        {
            ("news", MountInstallationBinding.Of(Bound, Address), Bound),
            ("shop", MountInstallationBinding.Of(Other, Address), null),
        };

        Assert.Null(MountInstallationBinding.ServingRefusal("news", Bound, claims, Texts));

        // "news" is bound to Bound, so serving Other from it is refused, and the message names
        // that mount.
        var taken = MountInstallationBinding.ServingRefusal("news", Other, claims, Texts);
        Assert.Contains("'news' belongs to installation", taken);

        // "blog" has no claim of its own, but Other is already claimed by "shop", so the refusal
        // names that Magnolia mount.
        var elsewhere = MountInstallationBinding.ServingRefusal("blog", Other, claims, Texts);
        Assert.Contains("Magnolia mount 'shop'", elsewhere);
    }
}
