/*
 * Checks the shared signing helpers, the mapping from content items to item descriptors, and the
 * translation of store finding severities into editor validation levels. Each test calls static
 * helpers directly with fixed inputs, so the tests share no state.
 */
using System;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Validation;
using Xunit;

namespace Ixrovik.Tests.Operations;

/// <summary>
/// Signed tokens, item descriptors and the validation levels the editor reads from store findings.
/// </summary>
public class SignedTokenAndDescriptorTests
{
    [Fact]
    public void ASignatureVerifiesOnlyUnderItsOwnSecretAndPayload()
    {
        string signature = SignedTokenHelper.ComputeSignature("review:42", "a-long-enough-secret");

        // Recomputing with the same payload and secret must match. Changing one character of the
        // payload, or changing the secret, must not. A null candidate compares unequal rather than
        // throwing.
        Assert.True(SignedTokenHelper.ConstantTimeEquals(signature, SignedTokenHelper.ComputeSignature("review:42", "a-long-enough-secret")));
        Assert.False(SignedTokenHelper.ConstantTimeEquals(signature, SignedTokenHelper.ComputeSignature("review:43", "a-long-enough-secret")));
        Assert.False(SignedTokenHelper.ConstantTimeEquals(signature, SignedTokenHelper.ComputeSignature("review:42", "another-secret")));
        Assert.False(SignedTokenHelper.ConstantTimeEquals(signature, null));
        Assert.DoesNotContain('=', signature);
    }

    [Fact]
    public void Base64UrlRoundTripsWithoutPadding()
    {
        var bytes = new byte[] { 0xfb, 0xff, 0xbf, 0x01 };
        string encoded = SignedTokenHelper.Base64UrlEncode(bytes);

        // Padded Base64 would spend eight characters on four bytes, two of them '='. The URL form
        // drops the padding, leaving six, and uses '-' and '_' where the standard alphabet has '+'
        // and '/'.
        Assert.Equal("-_-_AQ", encoded);
        Assert.True(SignedTokenHelper.TryBase64UrlDecode(encoded, out var decoded));
        Assert.Equal(bytes, decoded);
        // Five characters can never be a whole Base64 length, even with padding restored, and '$'
        // is outside the URL alphabet, so both are refused.
        Assert.False(SignedTokenHelper.TryBase64UrlDecode("abcde", out _));
        Assert.False(SignedTokenHelper.TryBase64UrlDecode("a$bc", out _));
    }

    [Fact]
    public void HashesAndRandomTokens()
    {
        // The lowercase hex form is 64 characters, twice the 32 raw bytes checked on the next
        // line.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", SignedTokenHelper.Sha256Hex("abc"));
        Assert.Equal(32, SignedTokenHelper.Sha256("abc").Length);
        Assert.NotEqual(SignedTokenHelper.CreateRandomToken(16), SignedTokenHelper.CreateRandomToken(16));
        // Sixteen random bytes encode to 22 unpadded URL-safe characters: 16 × 4 / 3 is 21.3,
        // rounded up.
        Assert.Equal(22, SignedTokenHelper.CreateRandomToken(16).Length);
    }

    [Fact]
    public void ADescriptorCarriesTheItemVersionAndReadsItsId()
    {
        var id = Guid.NewGuid();
        var item = new ContentItemDescriptor(id, "home", "Home", "/content/home", "master", "en", 3, Guid.NewGuid(), "Page", Guid.NewGuid(), false);

        var descriptor = ItemDescriptors.From(item);

        Assert.Equal(("master", "en", 3, "home", "/content/home"), (descriptor.Database, descriptor.Language, descriptor.Version, descriptor.Name, descriptor.Path));
        // The Guid given to the item is kept as text in Id and parsed back here.
        Assert.True(descriptor.TryGetId(out var read));
        Assert.Equal(id, read);
        Assert.Null(ItemDescriptors.From(null));
        // TryGetId can be called on a null descriptor without throwing, so it is an extension
        // method. It returns false there and for text that is not a Guid.
        Assert.False(new ItemDescriptor { Id = "not-a-guid" }.TryGetId(out _));
        Assert.False(((ItemDescriptor)null).TryGetId(out _));
    }

    [Theory]
    [InlineData(ContentFindingSeverity.FatalError, ValidationLevel.Fatal)]
    [InlineData(ContentFindingSeverity.CriticalError, ValidationLevel.Critical)]
    [InlineData(ContentFindingSeverity.Error, ValidationLevel.Error)]
    [InlineData(ContentFindingSeverity.Warning, ValidationLevel.Warning)]
    [InlineData(ContentFindingSeverity.Suggestion, ValidationLevel.Suggestion)]
    [InlineData(ContentFindingSeverity.Unknown, ValidationLevel.Suggestion)]
    public void FindingSeveritiesMapToValidationLevels(ContentFindingSeverity severity, ValidationLevel level)
    {
        // Unknown has no level of its own and falls to the mildest one, Suggestion.
        Assert.Equal(level, ContractValidation.LevelOf(severity));
    }

    [Fact]
    public void IssuesOfNoAnswerAreNone()
    {
        // A null answer yields an empty collection rather than null, so callers can enumerate the
        // result directly.
        Assert.Empty(ContractValidation.IssuesOf(null));
    }
}
