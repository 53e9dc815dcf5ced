using Jalnovik.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Jalnovik.Extensions.Http.Tests;

public class SettingsValidationTests
{
    [Fact]
    public async Task Start_fails_for_a_handler_options_item_without_its_api_key()
    {
        var error = await Assert.ThrowsAsync<OptionsValidationException>(() => Loopback.StartClientHostAsync(services =>
            services.AddAndConfigureHttpClients(settings => settings.HttpClientOptions.Add(new HttpClientOptions
            {
                Name = "api",
                HttpClient = new HttpClient(),
                HandlerOptions = new DynamicOptions
                {
                    Items = { [nameof(AuthenticationApiKeyOptions)] = new AuthenticationApiKeyOptions { ApiKeyHeaderName = "x-api-key" } },
                },
            }))));

        Assert.Contains("The ApiKey field is required.", error.Message);
    }
}
