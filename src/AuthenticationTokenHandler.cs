/*
 * Attaches an access token to every outgoing request, either as the standard Authorization header
 * or, when a custom header name is given, as that header holding scheme and token.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Jalnovik.Extensions.Http;

public class AuthenticationTokenHandler(string accessToken, string scheme = "Bearer",
    string customAuthorizationHeaderName = "") : DelegatingHandler
{
    private string AccessToken { get; } = accessToken;
    private string Scheme { get; } = scheme;
    private string CustomAuthorizationHeaderName { get; } = customAuthorizationHeaderName;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // A blank or whitespace-only custom name, including the default empty string, selects the
        // standard Authorization header.
        if (string.IsNullOrWhiteSpace(CustomAuthorizationHeaderName))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(Scheme, AccessToken);
        }
        else
        {
            request.Headers.Add(CustomAuthorizationHeaderName, $"{Scheme} {AccessToken}");
        }

        return base.SendAsync(request, cancellationToken);
    }
}
