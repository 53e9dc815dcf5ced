/*
 * The root settings for the named clients: the shared defaults, one HttpClientOptions per client,
 * and the headers propagated globally. The validation attributes make the validator descend into
 * the defaults and into each client entry. Validate adds a check across entries that no two
 * clients share a name.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.Extensions.Options;
using Jalnovik.Extensions.Configuration;

namespace Jalnovik.Extensions.Http;
// https://docs.microsoft.com/en-us/dotnet/core/extensions/http-factory

public record class HttpClientSettings : IValidatableObject
{
    [ValidateObjectMembers]
    public DefaultHttpClientOptions DefaultHttpClientOptions { get; set; }
        = new DefaultHttpClientOptions();

    [ValidateEnumeratedItems]
    public IList<HttpClientOptions> HttpClientOptions { get; set; }
        = new List<HttpClientOptions>();

    /// <summary>
    /// Propagate specific incoming HTTP headers globally
    /// </summary>
    public IReadOnlyList<string> GlobalPropagateHttpHeaders { get; set; }
        = Array.Empty<string>();

    public IEnumerable<ValidationResult> Validate(
        ValidationContext validationContext)
    {
        // An absent or empty client list has nothing to compare, so it yields no results.
        if (HttpClientOptions is null || HttpClientOptions.Count == 0)
        {
            yield break;
        }

        // Null entries and blank names are skipped. Names are grouped case-insensitively, so
        // "Billing" and "billing" are reported once, under the spelling seen first.
        var duplicateNames = HttpClientOptions
            .Where(option => !string.IsNullOrWhiteSpace(option?.Name))
            .Select(option => option.Name!)
            .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToArray();

        if (duplicateNames.Length > 0)
        {
            yield return new ValidationResult(
                $"Duplicate HttpClientOptions detected for: {string.Join(", ", duplicateNames)}",
                new[] { nameof(HttpClientOptions) });
        }
    }
}
