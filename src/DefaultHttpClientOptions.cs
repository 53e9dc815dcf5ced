/*
 * Holds the timeout, response buffer cap, service discovery switch and resilience features for the
 * client defaults, and checks their ranges. The generated DefaultHttpClientOptionsValidator is
 * registered for these options when the defaults are configured.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Jalnovik.Extensions.Http;

// Source generated from below attribute
// https://learn.microsoft.com/en-us/dotnet/core/extensions/options-source-generator#options-validation-source-generation
[OptionsValidator]
public partial record DefaultHttpClientOptionsValidator : IValidateOptions<DefaultHttpClientOptions>;

public record DefaultHttpClientOptions : IValidatableObject
{
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Stored as a long to match HttpClient, but Validate rejects anything above int.MaxValue, so
    /// the default is already the largest accepted value.
    /// </summary>
    public long MaxResponseContentBufferSize { get; set; } = int.MaxValue;

    public bool AddServiceDiscovery { get; set; } = true;

    public HttpResilienceFeatures Features { get; set; } = HttpResilienceFeatures.StandardResilience;

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // The timeout must lie between zero and 23:59 inclusive, so one full day fails. Both
        // checks always run, so a bad timeout and a bad buffer size give two results.
        var maxTimeout = new TimeSpan(23, 59, 0);

        if (Timeout < TimeSpan.Zero || Timeout > maxTimeout)
        {
            yield return new ValidationResult($"Misconfigured: {nameof(Timeout)} must be between {TimeSpan.Zero} and {maxTimeout}.", [nameof(Timeout)]);
        }

        if (MaxResponseContentBufferSize < 0 || MaxResponseContentBufferSize > int.MaxValue)
        {
            yield return new ValidationResult($"Misconfigured: {nameof(MaxResponseContentBufferSize)} must be between 0 and {int.MaxValue}.", [nameof(MaxResponseContentBufferSize)]);
        }
    }
}
