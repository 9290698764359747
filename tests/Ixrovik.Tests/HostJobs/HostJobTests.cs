/*
 * Exercises administrator routes of one shared signed-in host and runs the program's commands
 * against that host's arguments. Each fact goes through SignedInHost.GetAsync or PostAsync, which
 * return the status and the parsed body, and then checks named JSON fields. All facts share one
 * host and database, so whatever one fact saves stays visible to the rest. RunCommandAsync
 * discards each command's console output and puts back the process-wide container and settings the
 * command installs.
 */
using System.Net;
using Ixrovik.Server.Host;
using Ixrovik.Tests.Host;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Tests.HostJobs;

/// <summary>
/// The administrator's jobs as the editor page reaches them on the booted program: settings
/// export and import, root settings, integration setup, tasks, reviews and comments, suggested
/// edits and the instant-updates webhooks.
/// </summary>
[Collection("Sql")]
public sealed class HostJobTests : IClassFixture<SignedInHost>
{
	/// <summary>
	/// Sent with every cutover verb in this file except dry-run.
	/// </summary>
	private const string BreakGlass = "settings-cutover-break-glass";
	private readonly SignedInHost _jobs;

	public HostJobTests(SignedInHost jobs) => _jobs = jobs;

	[Fact]
	public async Task ExportedSettingsAreStagedBackThroughTheCutoverImport()
	{
		var folder = Path.Combine(Path.GetTempPath(), "ixrovik-export-" + Guid.NewGuid().ToString("N")[..10]);
		Assert.Equal(0, await RunCommandAsync("--settings-export", "export", "--out", folder));

		// Only files whose values field is an object become candidates; each keeps its area, an
		// empty id and its values re-serialized as compact JSON.
		var candidates = Directory.GetFiles(folder, "*.json")
			.Select(file => JObject.Parse(File.ReadAllText(file)))
			.Where(document => document["values"] is JObject)
			.Select(document => new { area = (string)document["area"]!, id = Guid.Empty, json = document["values"]!.ToString(Formatting.None) })
			.ToList();
		Directory.Delete(folder, recursive: true);
		Assert.Contains(candidates, candidate => candidate.area == "root-settings");

		// The dry-run must count exactly as many documents as candidates were sent and mark the
		// set importable before the real import is posted.
		var (_, preview) = await _jobs.PostAsync("/ixrovik/settings-cutover", new { verb = "dry-run", candidates });
		Assert.Equal(candidates.Count, (int)preview!["documents"]!);
		Assert.True((bool)preview["isImportable"]!);
		var (imported, batch) = await _jobs.PostAsync("/ixrovik/settings-cutover", new { verb = "import", breakGlass = BreakGlass, candidates });
		Assert.Equal(HttpStatusCode.OK, imported);
		// The exported values are the live ones, so the batch verifies without a collision.
		var (_, verified) = await _jobs.PostAsync("/ixrovik/settings-cutover", new { verb = "verify", breakGlass = BreakGlass });
		// Verify must name the batch the import returned, so it checks the batch just staged.
		Assert.Equal((string)batch!["batchId"]!, (string)verified!["batchId"]!);
		Assert.True((bool)verified["isValid"]!);
		Assert.Empty(verified["collisions"]!);

		// The staged batch is rolled back and the lifecycle reset, as an operator abandons an import.
		Assert.Equal(HttpStatusCode.OK, (await _jobs.PostAsync("/ixrovik/settings-cutover", new { verb = "rollback", breakGlass = BreakGlass })).Status);
		var (_, reset) = await _jobs.PostAsync("/ixrovik/settings-cutover", new { verb = "reset", breakGlass = BreakGlass });
		Assert.Equal(0, (int)reset!["phase"]!);
	}

	[Fact]
	public async Task ARetiredDefaultIsWrittenIntoTheCoreProjectsDefaultsFolderOfTheCheckout()
	{
		// A checkout of the numbered parts, found from the working directory as the command finds it.
		var checkout = Path.Combine(Path.GetTempPath(), "ixrovik-checkout-" + Guid.NewGuid().ToString("N")[..10]);
		// The folder name, the Core project file and an existing project-templates.json build the
		// layout the command searches for; the project file only has to exist, so a bare Project
		// element is enough.
		var defaults = Directory.CreateDirectory(Path.Combine(checkout, "016_Ixrovik", "Settings", "Defaults")).FullName;
		File.WriteAllText(Path.Combine(checkout, "016_Ixrovik", "Ixrovik.Core.csproj"), "<Project />");
		File.WriteAllText(Path.Combine(defaults, "project-templates.json"), "{}");
		var id = Guid.NewGuid();
		var directory = Environment.CurrentDirectory;
		// The working directory is process-wide, so it is changed only around the command and
		// restored in finally even if the command throws.
		Environment.CurrentDirectory = checkout;
		try
		{
			// The argument takes the form area/id; a fresh GUID lets the check below find exactly
			// this entry in retired.json.
			Assert.Equal(0, await RunCommandAsync("--settings-export", "retire", "project-templates/" + id));
		}
		finally
		{
			Environment.CurrentDirectory = directory;
		}

		Assert.Contains(id.ToString("D"), File.ReadAllText(Path.Combine(defaults, "retired.json")));
		// Checks that the command created no backend folder under the checkout and wrote only into
		// the defaults folder it found.
		Assert.False(Directory.Exists(Path.Combine(checkout, "backend")));
		Directory.Delete(checkout, recursive: true);
	}

	[Fact]
	public async Task RootSettingsSavedOnTheirPageAreWhatTheEditorReads()
	{
		// Fields to change go under set, and the answer echoes the saved settings under settings.
		var (saved, page) = await _jobs.PostAsync("/ixrovik/root-settings/Save", new
		{
			set = new { environmentLabel = "Staging", enableSseFallbackTransport = false },
		});

		Assert.Equal(HttpStatusCode.OK, saved);
		Assert.Equal("Staging", (string)page!["settings"]!["environmentLabel"]!);
		// The editor reads the same values under other names: enableSseFallbackTransport saved
		// above comes back as enableSseFallback.
		var (_, editor) = await _jobs.GetAsync("/ixrovik/settings");
		Assert.Equal("Staging", (string)editor!["environmentLabel"]!);
		Assert.False((bool)editor["enableSseFallback"]!);
	}

	[Fact]
	public async Task EachIntegrationOffersItsMountSetupAndTheContentfulSignInAppIsKept()
	{
		// "~bWFpbg" is the route token of the mount key "main".
		foreach (var integration in new[] { "contentful", "umbraco", "typo3", "magnolia" })
		{
			// On this fresh database, each integration answers the setup read for that mount with
			// activationStatus notConfigured.
			var (status, setup) = await _jobs.GetAsync($"/ixrovik/integrations/{integration}/mounts/~bWFpbg/setup");
			Assert.Equal(HttpStatusCode.OK, status);
			Assert.Equal("notConfigured", (string)setup!["mount"]!["activationStatus"]!);
		}

		// These TYPO3 connection settings are refused with 400 and the code invalid-settings; the
		// base URL is loopback port 1, where nothing is expected to answer.
		var (refused, answer) = await _jobs.PostAsync("/ixrovik/integrations/typo3/mounts/~bWFpbg/connection", new
		{
			baseUrl = "http://127.0.0.1:1", keyId = "k", key = "short", installation = "i", workspace = 0,
			name = "TYPO3", expectedMountRevision = 0, mutationId = Guid.NewGuid(),
		});
		Assert.Equal(HttpStatusCode.BadRequest, refused);
		Assert.Equal("invalid-settings", (string)answer!["code"]!);

		// Saving the Contentful sign-in app and reading the Contentful mounts shows its client id
		// kept; the secret is not read back.
		var (savedApp, _) = await _jobs.PostAsync("/ixrovik/integrations/contentful/oauth-app", new { clientId = "cf-client", clientSecret = "cf-secret", mutationId = Guid.NewGuid() });
		Assert.Equal(HttpStatusCode.OK, savedApp);
		var (_, contentful) = await _jobs.GetAsync("/ixrovik/integrations/contentful/mounts");
		Assert.Equal("cf-client", (string)contentful!["oauthApp"]!["clientId"]!);

		var (_, summary) = await _jobs.GetAsync("/ixrovik/setup/GetStatusSummary");
		Assert.False((bool)summary!["hasProviders"]!);
		Assert.Equal(HttpStatusCode.OK, (await _jobs.PostAsync("/ixrovik/setup/ApplyBaseSettings", new { })).Status);
	}

	[Fact]
	public async Task ATaskIsCreatedCommentedFinishedAndListed()
	{
		// The project id from this answer feeds CreateTask, and the task id feeds the comment, the
		// update and both lists; the task type sent as task comes back as Task, and the status
		// done comes back as Done.
		var (_, created) = await _jobs.PostAsync("/ixrovik/tasks/CreateProject", new { title = "Spring launch", description = "Pages for the launch" });
		var projectId = (string)created!["project"]!["projectId"]!;
		var (_, task) = await _jobs.PostAsync("/ixrovik/tasks/CreateTask", new { projectId, title = "Write the landing copy", taskType = "task" });
		var taskId = (string)task!["taskId"]!;
		Assert.Equal("Task", (string)task["taskType"]!);

		Assert.Equal(HttpStatusCode.OK, (await _jobs.PostAsync("/ixrovik/tasks/AddComment", new { taskId, text = "Draft is ready" })).Status);
		var (_, updated) = await _jobs.PostAsync("/ixrovik/tasks/UpdateTask", new { taskId, status = "done" });
		Assert.True((bool)updated!["success"]!);

		var (_, tasks) = await _jobs.GetAsync("/ixrovik/tasks/Tasks?projectId=" + projectId);
		// Assert.Single also proves the new project holds one task and the task one comment.
		Assert.Equal("Done", (string)Assert.Single(tasks!)["status"]!);
		var (_, comments) = await _jobs.GetAsync("/ixrovik/tasks/Comments?taskId=" + taskId);
		Assert.Equal("Draft is ready", (string)Assert.Single(comments!)["text"]!);
	}

	[Fact]
	public async Task ReviewSettingsAndCommentTagsAreSavedWhileCreatingAReviewNeedsTheLicence()
	{
		// The sender reads unconfigured until the general review settings name a subject and a
		// from address, then reads configured.
		var (_, before) = await _jobs.GetAsync("/ixrovik/reviews/InvitationSenderStatus");
		Assert.False((bool)before!["configured"]!);
		var (saved, _) = await _jobs.PostAsync("/ixrovik/review-settings/SaveGeneral", new
		{
			invitationEmailSubject = "Please review {reviewTitle}",
			invitationFromEmailAddress = "reviews@example.com",
		});
		Assert.Equal(HttpStatusCode.OK, saved);
		var (_, after) = await _jobs.GetAsync("/ixrovik/reviews/InvitationSenderStatus");
		Assert.True((bool)after!["configured"]!);

		// This fact is the only one that saves a tag, so exactly one tag is read back, by its
		// label.
		await _jobs.PostAsync("/ixrovik/review-settings/SaveCommentTag", new { key = "typo", label = "Typo", color = "#2563eb" });
		var (_, tags) = await _jobs.GetAsync("/ixrovik/review-settings/CommentTags");
		Assert.Equal("Typo", (string)Assert.Single(tags!["tags"]!)["label"]!);

		// The licence server this host names always refuses, so a review is not created.
		var (refused, _) = await _jobs.PostAsync("/ixrovik/reviews/Create", new
		{
			title = "Launch pages", languages = new[] { "en" }, reviewers = new[] { new { name = "Rita", email = "rita@example.com" } },
		});
		// Mine, asked not to exclude finished reviews, comes back empty, so the refused create
		// left no review behind.
		Assert.Equal(HttpStatusCode.Forbidden, refused);
		Assert.Empty((await _jobs.GetAsync("/ixrovik/reviews/Mine?excludeFinished=false")).Body!);
	}

	[Fact]
	public async Task CommentsAndSuggestedEditsListNoneAndAnItemNoStoreHoldsIsNotFound()
	{
		Assert.Empty((await _jobs.GetAsync("/ixrovik/comments/Latest")).Body!);
		Assert.Empty((await _jobs.GetAsync("/ixrovik/suggested-edits/Latest")).Body!);

		var item = Guid.NewGuid();
		// A fresh item id that no store holds gets 404 from both subtree reads, while the latest
		// lists above are empty.
		Assert.Equal(HttpStatusCode.NotFound, (await _jobs.GetAsync($"/ixrovik/comments/Subtree?rootStore=typo3-mount:main&rootItemId={item}&language=en")).Status);
		Assert.Equal(HttpStatusCode.NotFound, (await _jobs.GetAsync($"/ixrovik/suggested-edits/Subtree?rootStore=typo3-mount:main&rootItemId={item}&language=en")).Status);
	}

	[Fact]
	public async Task TheWebhookDialogProbesAndRefusesAStepWithoutAStore()
	{
		var (status, probe) = await _jobs.GetAsync("/ixrovik/integrations/webhooks");
		Assert.Equal(HttpStatusCode.OK, status);
		Assert.Empty(probe!["extensions"]!);

		// An empty body is refused with 400 and an error that names storeId; a storeId with no
		// store behind it gets 404 from instructions.
		var (missing, answer) = await _jobs.PostAsync("/ixrovik/integrations/webhooks/turn-on", new { });
		Assert.Equal(HttpStatusCode.BadRequest, missing);
		Assert.Equal("storeId is required.", (string)answer!["error"]!);
		Assert.Equal(HttpStatusCode.NotFound, (await _jobs.PostAsync("/ixrovik/integrations/webhooks/instructions", new { storeId = "typo3-mount:main" })).Status);
	}

	/// <summary>Runs one of the program's commands against the booted host's settings, its report unread.</summary>
	private async Task<int> RunCommandAsync(params string[] command)
	{
		// The console writer and the process state are captured before the command runs and
		// restored in finally, so a failing command still leaves both as they were found.
		var console = Console.Out;
		var restore = HostBootTests.BootedHost.KeepProcessState();
		Console.SetOut(new StringWriter());
		try
		{
			// Host.Args places the command after the host's settings arguments, so the command
			// sees the same content root, connection string and state directory as the booted
			// host.
			return await IxrovikHostBootstrap.RunAsync(_jobs.Host.Args(command), null, HostBootTests.BootedHost.Modules, null);
		}
		finally
		{
			Console.SetOut(console);
			restore();
		}
	}
}
