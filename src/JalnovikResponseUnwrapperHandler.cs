using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Jalnovik.Extensions.Http;

/// <summary>
/// Replaces an "application/json+wrapped" envelope with the JSON of its Result when it succeeded,
/// else of its Errors; any other media type passes through untouched.
/// </summary>
public class JalnovikResponseUnwrapperHandler(ILogger<JalnovikResponseUnwrapperHandler> logger) : DelegatingHandler
{
    private const string WrappedMediaType = "application/json+wrapped";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (!string.Equals(response.Content.Headers.ContentType?.MediaType, WrappedMediaType, StringComparison.OrdinalIgnoreCase))
        {
            return response;
        }

        // The body is buffered, so it can still be read as it was when it is not valid JSON.
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var wrapped = JsonSerializer.Deserialize(body, JalnovikApiJsonContext.Default.ApiJsonResponse);
            var payload = wrapped is { Succeeded: true } ? wrapped.Result : wrapped?.Errors;

            // Result and Errors are read as JSON elements, so their text is written back unchanged.
            var json = payload is JsonElement element ? element.GetRawText() : "null";
            response.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        catch (JsonException ex)
        {
            logger.LogJsonUnwrapError(ex.Message, $"{ex.LineNumber}", $"{ex.Path}", $"{ex.StackTrace}", ex);
        }

        return response;
    }
}
