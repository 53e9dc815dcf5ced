using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Jalnovik.Extensions.Http;

/// <summary>
/// Replaces an "application/problem+json" body with the library's error envelope; the status is
/// the problem's own, else the response's status code.
/// </summary>
public class ProblemDetailsHandler(ILogger<ProblemDetailsHandler> logger) : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "application/problem+json", StringComparison.OrdinalIgnoreCase))
        {
            return response;
        }

        // The body is buffered, so it can still be read as it was when it is not valid JSON.
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var problem = JsonSerializer.Deserialize<HttpValidationProblemDetails>(body, JsonOptionsPresets.JalnovikOptions);

            var error = new ApiErrorJsonResponse<IDictionary<string, string[]>>
            {
                Title = problem?.Title,
                Status = problem?.Status ?? (int)response.StatusCode,
                // Left out of the JSON when there are no errors.
                Errors = problem?.Errors.Count > 0 ? problem.Errors : null,
            };

            var json = JsonSerializer.Serialize(error, JsonOptionsPresets.JalnovikOptions);
            response.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        catch (JsonException ex)
        {
            logger.LogJsonUnwrapError(ex.Message, $"{ex.LineNumber}", $"{ex.Path}", $"{ex.StackTrace}", ex);
        }

        return response;
    }
}
