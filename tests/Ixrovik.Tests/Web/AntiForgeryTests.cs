/*
 * Checks that AntiForgery.Validate accepts two equal tokens and throws HttpAntiForgeryException
 * when they differ, when the first is null, or when the second is empty.
 */
using System.Web.Helpers;
using Xunit;

namespace Ixrovik.Tests.Web;

public class AntiForgeryTests
{
    [Fact]
    public void ValidateAcceptsOnlyAMatchingTokenPair()
    {
        AntiForgery.Validate("token-1", "token-1");

        Assert.Throws<HttpAntiForgeryException>(() => AntiForgery.Validate("token-1", "token-2"));
        Assert.Throws<HttpAntiForgeryException>(() => AntiForgery.Validate(null, "token-1"));
        Assert.Throws<HttpAntiForgeryException>(() => AntiForgery.Validate("token-1", ""));
    }
}
