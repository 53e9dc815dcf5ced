/*
 * Holds the API key and the header that carries it; both must be non-empty, and Validate adds no
 * further checks.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalnovik.Extensions.Http;

public class AuthenticationApiKeyOptions : IValidatableObject
{
    [Required(AllowEmptyStrings = false)]
    public string? ApiKey { get; set; }

    [Required(AllowEmptyStrings = false)]
    public string? ApiKeyHeaderName { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        => [];
}
