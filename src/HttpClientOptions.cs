using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Options;
using Jalnovik.Extensions.Configuration;

namespace Jalnovik.Extensions.Http;

/// <summary>
/// Settings for one named client; validated through data annotations plus Validate, which reports
/// each missing part separately rather than stopping at the first.
/// </summary>
public class HttpClientOptions : IValidatableObject
{
    [Required]
    public string Name { get; set; }

    public HttpClient? HttpClient { get; set; }

    /// <summary>
    /// Header names compare case-insensitively, so two keys differing only in case collide on
    /// insert.
    /// </summary>
    public IDictionary<string, string> DefaultRequestHeaders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Propagate incoming HTTP headers to the named HttpClient
    /// note: this will allow code executing under this HttpClient
    /// context to access all incoming headers
    /// </summary>
    public bool PropagateAllHeaders { get; set; }

    /// <summary>
    /// Propagate incoming HTTP headers to the named HttpClient
    /// </summary>
    public IReadOnlyList<string> HttpClientPropagateHttpHeaders { get; set; } = [];

    public HttpClientHandler? HttpClientPrimaryHandler { get; set; }

    public SocketsHttpHandler? SocketsHttpHandler { get; set; }

    /// <summary>
    /// Handlers to be added to the given HttpClient
    /// they will be executed before ResilienceOptions
    /// </summary>
    public IReadOnlyList<string> PerRequestHandlers { get; set; } = [];

    /// <summary>
    /// Handlers to be added to the given HttpClient
    /// they will be executed after ResilienceOptions
    /// </summary>
    public IReadOnlyList<string> PerRetryHandlers { get; set; } = [];

    /// <summary>
    /// Nested resilience and hedging settings are validated member by member, and only when they
    /// are set.
    /// </summary>
    [ValidateObjectMembers]
    public HttpStandardResilienceOptions? ResilienceOptions { get; set; }

    [ValidateObjectMembers]
    public HttpStandardHedgingResilienceOptions? HedgingOptions { get; set; }

    /// <summary>
    /// Defaults to the standard resilience pipeline.
    /// </summary>
    public HttpResilienceFeatures Features { get; set; }
        = HttpResilienceFeatures.StandardResilience;

    public bool DisabledResilience { get; set; }

    public DynamicOptions? HandlerOptions { get; set; }

    public IEnumerable<ValidationResult> Validate(
        ValidationContext validationContext)
    {
        if (Name is null)
        {
            yield return new ValidationResult("Misconfigured: Name missing.");
        }

        if (HttpClient is null)
        {
            yield return new ValidationResult("Misconfigured: HttpClient missing.");
        }

        // Nested handler options add their own errors to this object's list.
        if (HandlerOptions is not null)
        {
            foreach (var nested in HandlerOptions.Validate(validationContext))
            {
                yield return nested;
            }
        }
    }
}
