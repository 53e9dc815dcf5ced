/*
 * Starts a loopback server and a client host set up through the library's registration methods,
 * then checks the resulting clients. Defaults chained from ConfigureHttpClientDefaults read a
 * zstd-compressed body. The resilience pipeline retries a 503 unless Features is None. A
 * SocketsHttpHandler given in the client options decodes gzip and keeps working while the
 * factory's handler lifetime runs out many times over.
 */
using System.IO.Compression;
using Jalnovik.Extensions.Http.Compression;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Http.Resilience;

namespace Jalnovik.Extensions.Http.Tests;

public class ClientSetupTests
{
    [Fact]
    public async Task Defaults_return_their_builder_and_read_a_zstd_response()
    {
        string? sentEncoding = null;
        await using var server = await Loopback.StartServerAsync(
            app =>
            {
                // This middleware is registered ahead of UseResponseCompression, so once next()
                // returns it sees the Content-Encoding that compression set.
                app.Use(async (context, next) =>
                {
                    await next();
                    sentEncoding = context.Response.Headers.ContentEncoding;
                });
                app.UseResponseCompression();
                app.MapGet("/", () => "hello zstd");
            },
            builder => builder.Services.AddResponseCompression(options => options.Providers.Add<ZStandardCompressionProvider>()));
        using var host = await Loopback.StartClientHostAsync(services =>
            services.ConfigureHttpClientDefaults().ConfigureHttpClient(client => client.BaseAddress = server.Address()));

        var body = await host.CreateClient("any").GetStringAsync("/");

        Assert.Equal("hello zstd", body);
        Assert.Equal("zstd", sentEncoding);
    }

    /// <summary>
    /// The server answers 503 to its first request only. Standard resilience retries and gets the
    /// 200 on a second request, while None hands back the 503 after one request.
    /// </summary>
    [Theory]
    [InlineData(HttpResilienceFeatures.StandardResilience, 200, 2)]
    [InlineData(HttpResilienceFeatures.None, 503, 1)]
    public async Task Resilience_retries_a_503_unless_features_are_none(HttpResilienceFeatures features, int expected, int requests)
    {
        var served = 0;
        await using var server = await Loopback.StartServerAsync(app =>
            app.MapGet("/", () => Interlocked.Increment(ref served) == 1 ? Results.StatusCode(503) : Results.Ok()));
        using var host = await Loopback.StartClientHostAsync(services =>
            services.AddAndConfigureHttpClients(settings => settings.HttpClientOptions.Add(new HttpClientOptions
            {
                Name = "api",
                HttpClient = new HttpClient { BaseAddress = server.Address() },
                Features = features,
                ResilienceOptions = new HttpStandardResilienceOptions { Retry = { Delay = TimeSpan.FromMilliseconds(10) } },
            })));

        using var response = await host.CreateClient("api").GetAsync("/");

        Assert.Equal(expected, (int)response.StatusCode);
        Assert.Equal(requests, served);
    }

    [Fact]
    public async Task Sockets_handler_of_the_settings_decodes_a_gzip_response()
    {
        await using var server = await Loopback.StartServerAsync(app => app.MapGet("/", async (HttpContext context) =>
        {
            // The body is gzipped by hand with no response compression middleware, so decoding it
            // rests on the client's handler alone.
            context.Response.Headers.ContentEncoding = "gzip";
            // await using disposes the GZipStream as the lambda ends, which writes the compressed
            // tail before the response completes.
            await using var gzip = new GZipStream(context.Response.Body, CompressionLevel.Fastest);
            await gzip.WriteAsync("hello gzip"u8.ToArray());
        }));
        using var host = await Loopback.StartClientHostAsync(services =>
            services.AddAndConfigureHttpClients(settings => settings.HttpClientOptions.Add(new HttpClientOptions
            {
                Name = "api",
                HttpClient = new HttpClient { BaseAddress = server.Address() },
                SocketsHttpHandler = new SocketsHttpHandler(),
            })));

        Assert.Equal("hello gzip", await host.CreateClient("api").GetStringAsync("/"));
    }

    [Fact]
    public async Task Sockets_handler_of_the_settings_outlives_the_factory_handler_lifetime()
    {
        await using var server = await Loopback.StartServerAsync(app => app.MapGet("/", () => "ok"));
        using var host = await Loopback.StartClientHostAsync(services =>
        {
            // A short lifetime in place of the default two minutes; the factory disposes an expired
            // pipeline once its clients are collected, checking every ten seconds.
            services.ConfigureAll<HttpClientFactoryOptions>(options => options.HandlerLifetime = TimeSpan.FromSeconds(1));
            services.AddAndConfigureHttpClients(settings => settings.HttpClientOptions.Add(new HttpClientOptions
            {
                Name = "api",
                HttpClient = new HttpClient { BaseAddress = server.Address() },
                SocketsHttpHandler = new SocketsHttpHandler(),
            }));
        });

        // Fourteen one-second rounds outlast the one-second lifetime plus the ten-second check,
        // and the forced collections let expired pipelines be disposed. Every request must still
        // succeed, so disposing a pipeline must leave the SocketsHttpHandler from the settings
        // usable for the pipelines built after it.
        for (var second = 0; second < 14; second++)
        {
            Assert.Equal("ok", await host.CreateClient("api").GetStringAsync("/"));
            GC.Collect();
            GC.WaitForPendingFinalizers();
            await Task.Delay(TimeSpan.FromSeconds(1));
        }
    }
}
