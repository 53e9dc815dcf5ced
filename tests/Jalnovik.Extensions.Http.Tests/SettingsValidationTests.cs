/*
 * Starting a host with invalid HTTP client settings must throw OptionsValidationException, and its
 * message must contain the expected text. Each theory row pairs a service-registration action with
 * a message fragment. The test hands that action to Loopback.StartClientHostAsync, so the failure
 * is expected while the host starts, not on first use of a client.
 */
using Jalnovik.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Jalnovik.Extensions.Http.Tests;

public class SettingsValidationTests
{
    /// <summary>
    /// Each row breaks exactly one rule so the message fragment identifies which check fired:
    /// missing ApiKey, duplicate name, missing Name, missing HttpClient, an out-of-range Timeout,
    /// or a negative buffer size.
    /// </summary>
    public static TheoryData<Action<IServiceCollection>, string> InvalidSettings => new()
    {
        {
            services => services.AddAndConfigureHttpClients(settings => settings.HttpClientOptions.Add(new HttpClientOptions
            {
                Name = "api",
                HttpClient = new HttpClient(),
                HandlerOptions = new DynamicOptions
                {
                    Items = { [nameof(AuthenticationApiKeyOptions)] = new AuthenticationApiKeyOptions { ApiKeyHeaderName = "x-api-key" } },
                },
            })),
            "The ApiKey field is required."
        },
        {
            services => services.AddAndConfigureHttpClients(settings =>
            {
                // Names differing only by case count as duplicates, and the message reports the
                // first one added, "Api".
                settings.HttpClientOptions.Add(new HttpClientOptions { Name = "Api", HttpClient = new HttpClient() });
                settings.HttpClientOptions.Add(new HttpClientOptions { Name = "api", HttpClient = new HttpClient() });
            }),
            "Duplicate HttpClientOptions detected for: Api"
        },
        {
            services => services.AddAndConfigureHttpClients(settings =>
                settings.HttpClientOptions.Add(new HttpClientOptions { HttpClient = new HttpClient() })),
            "Misconfigured: Name missing."
        },
        {
            services => services.AddAndConfigureHttpClients(settings =>
                settings.HttpClientOptions.Add(new HttpClientOptions { Name = "x" })),
            "Misconfigured: HttpClient missing."
        },
        {
            services => services.ConfigureHttpClientDefaults(options => options.Timeout = TimeSpan.FromDays(1)),
            "Misconfigured: Timeout must be between"
        },
        {
            services => services.ConfigureHttpClientDefaults(options => options.MaxResponseContentBufferSize = -1),
            "Misconfigured: MaxResponseContentBufferSize must be between"
        },
    };

    [Theory]
    [MemberData(nameof(InvalidSettings))]
    public async Task Start_of_the_host_fails_with_the_settings_check_message(Action<IServiceCollection> configure, string message)
    {
        // Assert.ThrowsAsync needs this exact exception type, so a derived or wrapped exception
        // would fail the test.
        var error = await Assert.ThrowsAsync<OptionsValidationException>(() => Loopback.StartClientHostAsync(configure));

        // The check is a substring match, so the range rows check only the "must be between"
        // prefix and not the bounds.
        Assert.Contains(message, error.Message);
    }
}
