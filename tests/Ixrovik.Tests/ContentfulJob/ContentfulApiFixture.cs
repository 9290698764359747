using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Text;
using Ixrovik.Tests.Host;
using Ixrovik.Tests.HostJobs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Tests.ContentfulJob;

/// <summary>
/// The Contentful stand-in (stubs/ContentfulApi, as built with the solution) running on a free
/// 127.0.0.1 port, and the booted program signed in as its administrator with every Contentful
/// address (sign-in, Management, Delivery, Preview, Upload) pointed at the stand-in through the
/// environment the host reads its settings from. Calls go as the editor page makes them (JSON
/// bodies, the request marker and the anti-forgery header) and answer whole, redirects unfollowed.
/// </summary>
public sealed class ContentfulApiFixture : IAsyncLifetime
{
    private readonly Dictionary<string, string?> _previous = new();
    private const string AdminPassword = "Boot-Admin-Pass-1";
    private Process? _process;
    private CookieContainer _cookies = new();

    /// <summary>Scheme, host and port of the running stand-in, e.g. http://127.0.0.1:40123.</summary>
    public string Origin { get; private set; } = "";

    public HostBootTests.BootedHost Host { get; } = new();

    /// <summary>The administrator's browser: its cookies, no automatic redirects.</summary>
    public HttpClient Browser { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var dll = Path.Combine(RepositoryRoot(), "stubs", "ContentfulApi", "bin", "Debug", "net10.0", "ContentfulApi.dll");
        if (!File.Exists(dll))
            throw new FileNotFoundException("Build the solution first (dotnet build Ixrovik.sln): the Contentful stand-in is not built.", dll);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Origin = "http://127.0.0.1:" + port;

        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(dll);
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(Origin);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(100))
        {
            try
            {
                (await probe.GetAsync(Origin + "/spaces")).Dispose();
                break;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
            }
            catch (TaskCanceledException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
            }
        }

        Point("Ixrovik__Security__Contentful__AuthorizationEndpoint", Origin + "/oauth/authorize");
        Point("Ixrovik__Security__Contentful__TokenEndpoint", Origin + "/oauth/token");
        Point("Ixrovik__Security__Contentful__ManagementApiBaseUrl", Origin);
        foreach (var api in new[] { "Management", "Delivery", "Preview", "Upload", "GraphQL" })
            Point($"Contentful__{api}ApiBaseUrl", Origin);
        await Host.InitializeAsync();
        Browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = _cookies })
        {
            BaseAddress = Host.Client().BaseAddress,
        };
        (await SignedInHost.PostFormAsync(Browser, "/ixrovik/auth/login", new() { ["UserName"] = "Admin", ["Password"] = AdminPassword })).Dispose();
        using var changed = await SignedInHost.PostFormAsync(Browser, "/ixrovik/auth/change-password", new()
        {
            ["CurrentPassword"] = AdminPassword,
            ["NewPassword"] = AdminPassword + "-changed",
            ["ConfirmPassword"] = AdminPassword + "-changed",
        });
        Assert.Equal(HttpStatusCode.Redirect, changed.StatusCode);
        (await Browser.GetAsync("/ixrovik/status")).EnsureSuccessStatusCode();
    }

    public async Task<(HttpStatusCode Status, JToken? Body)> GetAsync(string path)
    {
        using var response = await Browser.GetAsync(path);
        return (response.StatusCode, await BodyAsync(response));
    }

    public async Task<(HttpStatusCode Status, JToken? Body)> PostAsync(string path, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("X-Ixrovik-Request", "fetch");
        request.Headers.Add("X-Ixrovik-CSRF-Token", _cookies.GetAllCookies().First(cookie => cookie.Name.StartsWith("XSRF-TOKEN", StringComparison.Ordinal)).Value);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await Browser.SendAsync(request);
        return (response.StatusCode, await BodyAsync(response));
    }

    /// <summary>Reads the stand-in directly, as Contentful's own web app shows it, with its seeded management token.</summary>
    public async Task<JObject> StandInAsync(string path)
    {
        using var client = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, Origin + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "standin-management-token");
        using var response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    private static async Task<JToken?> BodyAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        return text.Length == 0 || text[0] is not ('{' or '[') ? null : JToken.Parse(text);
    }

    public async Task DisposeAsync()
    {
        Browser?.Dispose();
        await Host.DisposeAsync();
        foreach (var (name, value) in _previous)
            Environment.SetEnvironmentVariable(name, value);
        if (_process is { HasExited: false })
            _process.Kill(entireProcessTree: true);
        _process?.WaitForExit(5000);
        _process?.Dispose();
    }

    private void Point(string variable, string value)
    {
        _previous[variable] = Environment.GetEnvironmentVariable(variable);
        Environment.SetEnvironmentVariable(variable, value);
    }

    private static string RepositoryRoot()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "Ixrovik.sln")))
                return directory.FullName;
        }
        throw new DirectoryNotFoundException("Ixrovik.sln is not above " + AppContext.BaseDirectory);
    }
}
