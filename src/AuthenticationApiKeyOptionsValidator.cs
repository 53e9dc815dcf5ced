using Microsoft.Extensions.Options;

namespace Jalnovik.Extensions.Http;

[OptionsValidator]
public partial class AuthenticationApiKeyOptionsValidator : IValidateOptions<AuthenticationApiKeyOptions> { }
