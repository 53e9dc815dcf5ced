using System.ComponentModel.DataAnnotations;

namespace Jalnovik.Extensions.Configuration;

/// <summary>
/// Loosely typed options keyed by the short name of the options type they stand for, for example
/// "AuthenticationApiKeyOptions"; each item is validated by its own data annotations.
/// </summary>
public class DynamicOptions : IValidatableObject
{
    public IDictionary<string, object> Items { get; set; } = new Dictionary<string, object>();

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        foreach (var item in Items)
        {
            var results = new List<ValidationResult>();
            Validator.TryValidateObject(item.Value, new ValidationContext(item.Value), results, validateAllProperties: true);

            foreach (var result in results)
            {
                yield return result;
            }
        }
    }
}
