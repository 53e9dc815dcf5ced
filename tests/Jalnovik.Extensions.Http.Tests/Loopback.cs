using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jalnovik.Extensions.Http.Tests;

/// <summary>
/// Starts Kestrel on 127.0.0.1 at a free port, and client hosts as a caller of the library builds them.
/// </summary>
internal static class Loopback
{
    public static async Task<WebApplication> StartServerAsync(Action<WebApplication> map, Action<WebApplicationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        configure?.Invoke(builder);

        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// Answers each request with its headers, one "name: value" a line.
    /// </summary>
    public static Task<WebApplication> StartEchoServerAsync() => StartServerAsync(app =>
        app.MapGet("/", (HttpRequest request) => string.Join('\n', request.Headers.Select(header => $"{header.Key}: {header.Value}"))));

    public static Uri Address(this WebApplication app) => new(app.Urls.First());

    public static async Task<IHost> StartClientHostAsync(Action<IServiceCollection> configure)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        configure(builder.Services);

        var host = builder.Build();
        await host.StartAsync();
        return host;
    }

    public static HttpClient CreateClient(this IHost host, string name)
        => host.Services.GetRequiredService<IHttpClientFactory>().CreateClient(name);
}
