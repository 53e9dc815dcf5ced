using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Jalnovik.Extensions.Http;

/// <summary>
/// Replaces an OData collection, {"@odata.context": "...", "value": [...]}, with the JSON of its
/// value member; a body without value, such as a single entity, passes through.
/// </summary>
public class ODataResponseUnwrapperHandler(ILogger<ODataResponseUnwrapperHandler> logger) : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
        {
            return response;
        }

        // The body is buffered, so it can still be read as it was when it is not valid JSON.
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            using var document = JsonDocument.Parse(body);

            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("value", out var value))
            {
                response.Content = new StringContent(value.GetRawText(), Encoding.UTF8, "application/json");
            }
        }
        catch (JsonException ex)
        {
            logger.LogJsonUnwrapError(ex.Message, $"{ex.LineNumber}", $"{ex.Path}", $"{ex.StackTrace}", ex);
        }

        return response;
    }
}
