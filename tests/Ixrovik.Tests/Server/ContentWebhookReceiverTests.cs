/*
 * Checks how a content webhook delivery is matched against its subscription's signing keys, and
 * how the receiver answers refused, unknown and unaccepted deliveries. Subscriptions store only
 * hashes of the current secret and an optional previous one, and the previous one is honored until
 * a cutoff. Delivery builds a POST request whose services hold the SQL webhook store, so the
 * receiver reads subscriptions and records refusals there.
 */
using Ixrovik.Extensions.Changes;
using Ixrovik.Server.Content.Webhooks;
using Ixrovik.Tests.Sql;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixrovik.Tests.Server;

[Collection("Sql")]
public sealed class ContentWebhookReceiverTests
{
	private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

	private readonly SqlContentWebhookStore _webhooks;

	public ContentWebhookReceiverTests(SqlDatabaseFixture db)
	{
		Assert.True(db.Migration.Success, db.Migration.ErrorMessage);
		_webhooks = new SqlContentWebhookStore(db.ConnectionString);
	}

	/// <summary>
	/// Only the current secret and the optional previous one with its cutoff vary; every other
	/// field is fixed.
	/// </summary>
	private static ContentWebhookSubscription Subscription(string secret, string? previous = null, DateTime? previousUntil = null) => new(
		Guid.NewGuid(), "s" + Guid.NewGuid().ToString("N")[..8], "test", ContentWebhookState.Active, ContentWebhookSecrets.Hash(secret),
		previous is null ? null : ContentWebhookSecrets.Hash(previous), previousUntil, null, null, false, "admin", Now, null, null, null, Now, null, 1);

	[Fact]
	public void OnlyTheCurrentKeyOrThePreviousOneWithinItsGraceSignsADelivery()
	{
		var subscription = Subscription("current", "previous", Now.AddMinutes(5));

		// KeyOf answers true for the current key, false for the previous key within its grace
		// period, and null for no match.
		Assert.True(ContentWebhookReceiver.KeyOf(subscription, "current", Now));
		Assert.False(ContentWebhookReceiver.KeyOf(subscription, "previous", Now));
		// At exactly the cutoff the previous key no longer matches, so the grace period excludes
		// its end.
		Assert.Null(ContentWebhookReceiver.KeyOf(subscription, "previous", Now.AddMinutes(5)));
		Assert.Null(ContentWebhookReceiver.KeyOf(subscription, "guess", Now));
		Assert.Null(ContentWebhookReceiver.KeyOf(subscription, null, Now));
	}

	[Fact]
	public async Task AnUnsignedDeliveryIsRefusedAndRecordedAndAnUnknownSubscriptionIsGone()
	{
		var subscription = Subscription("current");
		await _webhooks.InsertAsync(subscription);

		var unsigned = Delivery(null);
		await ContentWebhookReceiver.ReceiveAsync(unsigned, subscription.SubscriptionId.ToString("D"));
		// A missing key gets 401, and the refusal reason is written to the stored subscription.
		Assert.Equal(StatusCodes.Status401Unauthorized, unsigned.Response.StatusCode);
		Assert.NotNull((await _webhooks.GetAsync(subscription.SubscriptionId))!.LastRefusalReason);

		var unknown = Delivery("current");
		await ContentWebhookReceiver.ReceiveAsync(unknown, Guid.NewGuid().ToString("D"));
		// An id with no subscription gets 410 Gone.
		Assert.Equal(StatusCodes.Status410Gone, unknown.Response.StatusCode);

		// A signed delivery for a store that takes no deliveries on this node is not kept.
		var signed = Delivery("current");
		await ContentWebhookReceiver.ReceiveAsync(signed, subscription.SubscriptionId.ToString("D"));
		Assert.Equal(StatusCodes.Status404NotFound, signed.Response.StatusCode);
	}

	private HttpContext Delivery(string? key)
	{
		var context = new DefaultHttpContext
		{
			RequestServices = new ServiceCollection().AddSingleton<IContentWebhookStore>(_webhooks).BuildServiceProvider(),
		};
		context.Request.Method = HttpMethods.Post;
		// The key header is set only when a key is given, so Delivery(null) sends no key at all.
		if (key is not null)
			context.Request.Headers[ChangeSubscriptionTarget.KeyHeaderName] = key;
		return context;
	}
}
