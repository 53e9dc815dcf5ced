/*
 * Stores one shared dictionary on every request under the HandlerOptions key, where later handlers
 * such as AuthenticationApiKeyHandler read per-handler settings.
 */
using System.Net.Http;

namespace Jalnovik.Extensions.Http;

public class HttpRequestOptionInjectorHandler : DelegatingHandler
{
    private readonly IDictionary<string, object> keyValueOptions;
    public HttpRequestOptionInjectorHandler(IDictionary<string, object> keyValueOptions)
    {
        this.keyValueOptions = keyValueOptions;
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var keyHandlerOption = new HttpRequestOptionsKey<IDictionary<string, object>>("HandlerOptions");
        // Set replaces any dictionary an earlier handler stored under the same key.
        request.Options.Set(keyHandlerOption, keyValueOptions);
        return base.SendAsync(request, cancellationToken);
    }
}
