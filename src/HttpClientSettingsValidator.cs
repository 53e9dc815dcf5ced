using Microsoft.Extensions.Options;

namespace Jalnovik.Extensions.Http;

[OptionsValidator]
public partial record class HttpClientSettingsValidator : IValidateOptions<HttpClientSettings> { }
