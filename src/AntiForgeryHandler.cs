/*
 * Delegating handler that stamps every outgoing request with a fixed anti-forgery token in the
 * X-CSRF header before passing it down the pipeline.
 */
using System.Net.Http;

namespace Jalnovik.Extensions.Http;

public class AntiForgeryHandler(string antiForgeryToken) : DelegatingHandler
{
    private string AntiForgeryToken { get; } = antiForgeryToken;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        request.Headers.Add("X-CSRF", AntiForgeryToken);
        return base.SendAsync(request, cancellationToken);
    }
}
