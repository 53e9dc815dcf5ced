/*
 * Rejects plain http requests with a locally built 400 response and forwards every other scheme
 * unchanged.
 */
using System.Net;
using System.Net.Http;

namespace Jalnovik.Extensions.Http;

public class EnforceHttpsHandler : DelegatingHandler
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Ignores case, so an HTTP scheme in capitals is rejected too.
        if (string.Equals(request.RequestUri!.Scheme, "http", StringComparison.OrdinalIgnoreCase))
        {
            // Returns without calling the inner handler, so the request is never sent.
            return Task<HttpResponseMessage>.Factory.StartNew(
                () => new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    Content = new StringContent("HTTPS scheme request is required")
                },
                cancellationToken,
                TaskCreationOptions.None,
                TaskScheduler.Current);
        }

        return base.SendAsync(request, cancellationToken);
    }
}
