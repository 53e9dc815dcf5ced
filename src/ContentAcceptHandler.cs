/*
 * Appends an Accept media type to every outgoing request, application/json+wrapped unless another
 * type is passed to the constructor.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Jalnovik.Extensions.Http;

[DebuggerDisplay("ContentAcceptHandler AcceptContentType: {AcceptContentType}")]
public class ContentAcceptHandler : DelegatingHandler
{
    private string AcceptContentType { get; } = "application/json+wrapped";

    public ContentAcceptHandler()
    {
    }

    public ContentAcceptHandler(string acceptContentType)
    {
        this.AcceptContentType = acceptContentType;
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Adds to any Accept values already present rather than replacing them; an invalid media
        // type string throws here.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(AcceptContentType));
        return base.SendAsync(request, cancellationToken);
    }
}
