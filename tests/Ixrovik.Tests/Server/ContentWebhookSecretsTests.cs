/*
 * Checks that two generated webhook secrets differ and contain no '=' character, and that hashing
 * gives the same value for the same secret, different values for different secrets, and a value of
 * length 32.
 */
using Ixrovik.Server.Content.Webhooks;
using Xunit;

namespace Ixrovik.Tests.Server;

public sealed class ContentWebhookSecretsTests
{
	[Fact]
	public void EachSecretIsFreshAndOnlyItsOwnHashMatchesIt()
	{
		var secret = ContentWebhookSecrets.Generate();
		var other = ContentWebhookSecrets.Generate();

		Assert.NotEqual(secret, other);
		Assert.DoesNotContain('=', secret);
		Assert.Equal(ContentWebhookSecrets.Hash(secret), ContentWebhookSecrets.Hash(secret));
		Assert.NotEqual(ContentWebhookSecrets.Hash(secret), ContentWebhookSecrets.Hash(other));
		Assert.Equal(32, ContentWebhookSecrets.Hash(secret).Length);
	}
}
