/*
 * Checks small rules for detecting concurrent edits. FieldValueHash fingerprints text and
 * validates stored fingerprints. NameHolds and ParentHolds accept a current value only if it
 * equals the value read or the value written. RemovalVerdict tells whether a component removal
 * still has work left, is refused, or has nothing left to do.
 */
using System;
using Ixrovik.Content;
using Ixrovik.Operations;
using Xunit;

namespace Ixrovik.Tests.Operations;

public class ConcurrentEditRuleTests
{
    [Fact]
    public void FieldValueHashIsTheSha256OfTheTextInLowerHex()
    {
        // The expected value is the lowercase hex SHA-256 of "abc"; null hashes the same as the
        // empty string.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", FieldValueHash.Of("abc"));
        Assert.Equal(FieldValueHash.Of(""), FieldValueHash.Of(null));
        Assert.True(FieldValueHash.IsWellFormed(FieldValueHash.Of("abc")));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("ba7816bf")]
    [InlineData("zz7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad")]
    public void ABaseThatIsNoFingerprintIsNotWellFormed(string? hash)
    {
        // Null, empty, a short prefix, and a full-length string with non-hex letters are all
        // rejected as fingerprints.
        Assert.False(FieldValueHash.IsWellFormed(hash));
    }

    [Fact]
    public void ANameHoldsWhileItIsTheOneReadOrTheOneWritten()
    {
        Assert.True(ConcurrentItemEdit.NameHolds("home", "home", "start"));
        Assert.True(ConcurrentItemEdit.NameHolds("start", "home", "start"));
        // The comparison is case-sensitive: "Home" differs from the read name "home".
        Assert.False(ConcurrentItemEdit.NameHolds("Home", "home", "start"));
        // When nothing was written, only the read name counts.
        Assert.False(ConcurrentItemEdit.NameHolds("other", "home", null));
    }

    [Fact]
    public void AParentHoldsWhileItIsTheOneReadOrTheOneWritten()
    {
        Guid read = Guid.NewGuid(), written = Guid.NewGuid();
        Assert.True(ConcurrentItemEdit.ParentHolds(read, read, written));
        Assert.True(ConcurrentItemEdit.ParentHolds(written, read, written));
        Assert.False(ConcurrentItemEdit.ParentHolds(Guid.NewGuid(), read, written));
        // A missing parent never holds.
        Assert.False(ConcurrentItemEdit.ParentHolds(null, read, written));
    }

    [Fact]
    public void ARemovalOfComponentsAlreadyGoneLeavesNothingToWrite()
    {
        // With no components remaining and "a" already gone, nothing is left to write, and that is
        // not a refusal.
        var gone = RemovalVerdict.Of(Array.Empty<string>(), new[] { "a" });
        Assert.True(gone.NothingLeft);
        Assert.False(gone.Refused);

        var refused = RemovalVerdict.No("moved elsewhere");
        Assert.True(refused.Refused);
        Assert.False(refused.NothingLeft);

        // Remaining gives back the components that still need removing.
        Assert.Equal(new[] { "b" }, RemovalVerdict.Of(new[] { "b" }, new[] { "a" }).Remaining);
    }
}
