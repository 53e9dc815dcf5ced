/*
 * Builds named clients with AddAndConfigureHttpClients and reads back what an echo server
 * received. It covers template default headers, handlers picked by name with their options passed
 * through DynamicOptions, and the error for an unknown handler name. It also covers an incoming
 * header copied onto the named client's outgoing request only when it is in the global list.
 */
using Jalnovik.Extensions.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Jalnovik.Extensions.Http.Tests;

public class NamedClientTests
{
    [Fact]
    public async Task Named_client_sends_its_template_headers_handlers_and_handler_options()
    {
        await using var echo = await Loopback.StartEchoServerAsync();
        // The DynamicOptions item is keyed by the options type's short name, and the API key
        // handler takes its key and header name from it, as the x-api-key line shows.
        using var host = await Loopback.StartClientHostAsync(services =>
            services.AddAndConfigureHttpClients(settings => settings.HttpClientOptions.Add(new HttpClientOptions
            {
                Name = "api",
                HttpClient = new HttpClient { BaseAddress = echo.Address() },
                DefaultRequestHeaders = { ["x-app"] = "demo" },
                PerRequestHandlers = [nameof(ContentAcceptHandler), nameof(AuthenticationApiKeyHandler)],
                HandlerOptions = new DynamicOptions
                {
                    Items = { [nameof(AuthenticationApiKeyOptions)] = new AuthenticationApiKeyOptions { ApiKey = "secret", ApiKeyHeaderName = "x-api-key" } },
                },
            })));

        var headers = await host.CreateClient("api").GetStringAsync("/");

        Assert.Contains("x-app: demo", headers);
        Assert.Contains("Accept: application/json+wrapped", headers);
        Assert.Contains("x-api-key: secret", headers);
    }

    [Fact]
    public async Task Unregistered_handler_name_fails_on_first_use_of_the_client()
    {
        using var host = await Loopback.StartClientHostAsync(services =>
            services.AddAndConfigureHttpClients(settings => settings.HttpClientOptions.Add(new HttpClientOptions
            {
                Name = "api",
                HttpClient = new HttpClient(),
                PerRequestHandlers = ["NoSuchHandler"],
            })));

        // Registration and host start both succeed, so the unknown name only surfaces when the
        // factory builds the client's pipeline inside CreateClient.
        var error = Assert.Throws<InvalidOperationException>(() => host.CreateClient("api"));

        Assert.Equal("Handler not found: NoSuchHandler", error.Message);
    }

    [Fact]
    public async Task Listed_incoming_header_is_propagated_to_the_named_client()
    {
        await using var echo = await Loopback.StartEchoServerAsync();
        await using var front = await Loopback.StartServerAsync(
            app =>
            {
                // UseHeaderPropagation captures the incoming request's headers, so the api client
                // called inside the endpoint can copy them onto its own request.
                app.UseHeaderPropagation();
                app.MapGet("/", (IHttpClientFactory factory) => factory.CreateClient("api").GetStringAsync("/"));
            },
            builder => builder.Services.AddAndConfigureHttpClients(settings =>
            {
                settings.GlobalPropagateHttpHeaders = ["x-correlation-id"];
                settings.HttpClientOptions.Add(new HttpClientOptions
                {
                    Name = "api",
                    HttpClient = new HttpClient { BaseAddress = echo.Address() },
                    PropagateAllHeaders = true,
                });
            }));
        // The caller sends both headers to the front server, which calls the echo server through
        // the api client and returns the echoed text. The listed header arrives there, but the
        // unlisted x-other does not.
        using var caller = new HttpClient { BaseAddress = front.Address() };
        caller.DefaultRequestHeaders.Add("x-correlation-id", "42");
        caller.DefaultRequestHeaders.Add("x-other", "no");

        var headers = await caller.GetStringAsync("/");

        Assert.Contains("x-correlation-id: 42", headers);
        Assert.DoesNotContain("x-other", headers);
    }
}
