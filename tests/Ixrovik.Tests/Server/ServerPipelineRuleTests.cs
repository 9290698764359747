/*
 * Tests two server pipeline steps on their own. The named-refusal step turns a
 * KernelNotComposedException from further down the pipeline into a 501 whose JSON body names the
 * feature and carries the standalone host notice. For HEAD the body is empty, and other exceptions
 * pass through. The prefetch coverage scope reads the item named in a JSON request body and
 * promises it at full coverage, or at item coverage for an action marked PrefetchForItself, and
 * the action can still read the body afterwards.
 */
using System.Reflection;
using System.Text;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Hosting;
using Ixrovik.Server;
using Ixrovik.Server.Content;
using Ixrovik.Server.Web.Mvc.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Ixrovik.Tests.Server;

/// <summary>The rules of the server pipeline's own steps: named refusals and the editor actions' prefetch coverage.</summary>
public sealed class ServerPipelineRuleTests
{
	private static async Task<HttpContext> RunNamedRefusalAsync(string method, RequestDelegate downstream)
	{
		// Only logging is registered, which is all the refusal step needs here.
		var services = new ServiceCollection().AddLogging().BuildServiceProvider();
		var app = new ApplicationBuilder(services);
		app.UseNamedRefusal();
		app.Run(downstream);
		var context = new DefaultHttpContext { RequestServices = services };
		context.Request.Method = method;
		context.Request.Path = "/ixrovik/api/search";
		// A MemoryStream body lets the test read back what the refusal step wrote.
		context.Response.Body = new MemoryStream();
		await app.Build()(context);
		return context;
	}

	[Fact]
	public async Task AFeatureTheHostDoesNotRunIsRefusedByNameAndOtherFailuresPassThrough()
	{
		var refused = await RunNamedRefusalAsync("GET", _ => throw new KernelNotComposedException("Search"));
		Assert.Equal(StatusCodes.Status501NotImplemented, refused.Response.StatusCode);
		var body = Encoding.UTF8.GetString(((MemoryStream)refused.Response.Body).ToArray());
		Assert.Contains("\"feature\":\"Search\"", body);
		Assert.Contains(KernelAvailability.StandaloneHostNotice, body);

		var head = await RunNamedRefusalAsync("HEAD", _ => throw new KernelNotComposedException("Search"));
		Assert.Equal(StatusCodes.Status501NotImplemented, head.Response.StatusCode);
		// For HEAD the status is still 501, but nothing is written to the body.
		Assert.Equal(0, head.Response.Body.Length);

		// An exception of another type is rethrown unchanged.
		await Assert.ThrowsAsync<InvalidOperationException>(() => RunNamedRefusalAsync("GET", _ => throw new InvalidOperationException("other")));
	}

	/// <summary>
	/// Two no-op actions that differ only in the prefetch attribute, so the coverage each one
	/// declares can be compared.
	/// </summary>
	private sealed class Actions
	{
		[PrefetchForItself]
		public void ForItself() { }

		public void Whole() { }
	}

	private static async Task<(IReadOnlyList<ContentPrefetchName> Named, string BodyAfter)> RunCoverageAsync(string action, Guid item)
	{
		var context = new DefaultHttpContext();
		context.Request.Path = "/ixrovik/api/lookup";
		context.Request.ContentType = "application/json";
		// The body names an item id with database "master" and language "en".
		context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes("{\"item\":{\"id\":\"" + item + "\",\"database\":\"master\",\"language\":\"en\"}}"));
		// The scope learns which action runs from this dispatched-action feature, so it is set to
		// the chosen method of Actions.
		context.Features.Set(new MvcDispatchedAction(typeof(Actions), typeof(Actions).GetMethod(action)!));
		IReadOnlyList<ContentPrefetchName> named = Array.Empty<ContentPrefetchName>();
		var scope = new ContentPrefetchCoverageActionScope(new ContentPrefetchReport(NullLogger<ContentPrefetchReport>.Instance));
		await scope.InvokeAsync(context, () =>
		{
			// The names are captured while the scope is current, inside the downstream call.
			named = ContentPrefetchScope.Current.Named;
			return Task.CompletedTask;
		});
		// The body is read from its current position after the scope ran; finding the item id
		// there shows the body is still readable.
		return (named, await new StreamReader(context.Request.Body).ReadToEndAsync());
	}

	[Fact]
	public async Task AnActionsBodyNamesArePromisedAtTheCoverageTheActionDeclaresAndTheBodyStaysReadable()
	{
		var item = Guid.NewGuid();

		var whole = await RunCoverageAsync(nameof(Actions.Whole), item);
		var wholeName = Assert.Single(whole.Named);
		// Without the attribute the item is named at full coverage, and its database becomes the
		// store hint.
		Assert.Equal((item, "master", ContentPrefetchCoverage.Full), (wholeName.ItemId, wholeName.StoreHint, wholeName.Coverage));
		Assert.Contains(item.ToString(), whole.BodyAfter);

		var itself = await RunCoverageAsync(nameof(Actions.ForItself), item);
		Assert.Equal(ContentPrefetchCoverage.Item, Assert.Single(itself.Named).Coverage);
	}
}
