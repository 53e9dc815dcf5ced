/*
 * Adds a "Prefer: return=representation" header to every outgoing request, then passes it to the
 * inner handler unchanged.
 */
namespace Jalnovik.Extensions.Http;

public class OptionalHeadersHandler : DelegatingHandler
{
   protected override Task<HttpResponseMessage> SendAsync(
      HttpRequestMessage request,
      CancellationToken cancellationToken)
   {
      request.Headers.Add(
         "Prefer",
         "return=representation"
      );

      return base.SendAsync(request, cancellationToken);
   }
}
