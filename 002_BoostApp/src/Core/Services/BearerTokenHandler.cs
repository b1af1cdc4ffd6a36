using System.Net.Http;
using System.Net.Http.Headers;

namespace Boost.App.Core.Services;

/// <summary>
/// Attaches <c>Authorization: Bearer &lt;token&gt;</c> to an <see cref="HttpRequestMessage"/>
/// when the token provider returns a non-null value. Applied once per <see cref="HttpClient"/>
/// at DI registration time so API services never manage auth headers themselves.
/// </summary>
public class BearerTokenHandler : DelegatingHandler
{
  private readonly Func<string?> _getToken;

  public BearerTokenHandler(Func<string?> getToken)
  {
    _getToken = getToken;
  }

  protected override Task<HttpResponseMessage> SendAsync(
      HttpRequestMessage request, CancellationToken cancellationToken)
  {
    // A header set by the caller is left untouched, so a request can carry its own credentials
    // instead of the provider's token.
    if (request.Headers.Authorization is null)
    {
      var token = _getToken();

      // The provider is asked on every request, so a refreshed token applies without rebuilding
      // the client; null or empty sends no header.
      if (!string.IsNullOrEmpty(token))
      {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
      }
    }

    return base.SendAsync(request, cancellationToken);
  }
}
