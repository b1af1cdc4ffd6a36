using System.Net;

namespace Boost.Tests;

/// <summary>An HttpMessageHandler held by a test: records each request and answers with the test's reply.</summary>
public sealed class FakeHttpHandler : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, string?, HttpResponseMessage> _reply;

    public FakeHttpHandler(Func<HttpRequestMessage, string?, HttpResponseMessage> reply) => _reply = reply;

    public FakeHttpHandler(HttpStatusCode status, string body)
        : this((_, _) => new HttpResponseMessage(status) { Content = new StringContent(body) }) { }

    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, body));
        return _reply(request, body);
    }
}
