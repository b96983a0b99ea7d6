using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Quarario.Core.Auth;
using Quarario.Core.Cloud;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quarario.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance gets a uniquely named folder, so tests never share files.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("quarario-tests-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// Recursive, so whatever the test wrote is removed too.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>
/// Answers what the test scripts; everything else goes on to the stand-in behind it, or
/// fails as a lost connection when there is none.
/// </summary>
public sealed class Scripted : DelegatingHandler
{
    private readonly Func<HttpRequestMessage, HttpResponseMessage?> _answer;

    public Scripted(Func<HttpRequestMessage, HttpResponseMessage?> answer, HttpMessageHandler? server = null)
    {
        _answer = answer;
        // Left null without a server, which SendAsync checks before delegating.
        if (server is not null) InnerHandler = server;
    }

    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Recorded before answering, so scripted requests are listed too.
        Requests.Add(request);
        // A null answer means "not scripted" and passes the request on.
        if (_answer(request) is { } scripted) return Task.FromResult(scripted);
        // HttpRequestException is what a dropped connection raises.
        return InnerHandler is null ? throw new HttpRequestException("No connection.") : base.SendAsync(request, cancellationToken);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
}

/// <summary>The sign-ins the tests start from, done as the person and the program would.</summary>
public static class SignIn
{
    public static async Task<QuararioSession> HubAsync(HttpClient hub, TokenStore store)
    {
        var session = new QuararioSession(store, new PrivedorAccounts(hub));
        var login = await session.BeginLoginAsync();
        // Nobody has approved yet, so the first poll must report pending; opening BestUri then
        // approves it.
        Assert.False(await session.PollAsync());
        (await hub.GetAsync(login.BestUri)).EnsureSuccessStatusCode();
        Assert.True(await session.PollAsync());
        return session;
    }

    public static async Task<CloudSession> OneDriveAsync(HttpClient microsoft, TokenStore store, HttpClient? graph = null)
    {
        var cloud = new CloudSession(store, new MicrosoftAccount(microsoft), new OneDriveClient(graph ?? microsoft));
        var pending = await cloud.BeginAsync();
        // The first poll runs before the code is entered; visiting the verification URI with it
        // approves the sign-in.
        Assert.False(await cloud.PollAsync());
        (await microsoft.GetAsync(pending.VerificationUri + "?user_code=" + pending.UserCode)).EnsureSuccessStatusCode();
        Assert.True(await cloud.PollAsync());
        return cloud;
    }

    /// <summary>Opens a Graph upload session, the caller's part before UploadAsync.</summary>
    public static async Task<string> UploadUrlAsync(HttpClient microsoft, CloudSession cloud, string name)
    {
        using var open = new HttpRequestMessage(HttpMethod.Post, $"https://graph.microsoft.com/v1.0/me/drive/root:/Quarario/{name}:/createUploadSession");
        open.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (await cloud.AccessTokenAsync()).Value);
        var session = await (await microsoft.SendAsync(open)).Content.ReadFromJsonAsync<JsonElement>();
        // GetProperty throws if the reply has no uploadUrl.
        return session.GetProperty("uploadUrl").GetString()!;
    }
}

/// <summary>Reports on the caller's thread, so a test can read them in order.</summary>
public sealed class SyncProgress(Action<long> report) : IProgress<long>
{
    /// <summary>
    /// Called directly, unlike Progress&lt;T&gt;, which posts to a synchronization context and can
    /// reorder.
    /// </summary>
    public void Report(long value) => report(value);
}
