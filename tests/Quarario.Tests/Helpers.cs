using System.Net;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quarario.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("quarario-tests-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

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
        if (server is not null) InnerHandler = server;
    }

    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        if (_answer(request) is { } scripted) return Task.FromResult(scripted);
        return InnerHandler is null ? throw new HttpRequestException("No connection.") : base.SendAsync(request, cancellationToken);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
}
