// Serves a greeting as an "application/json+wrapped" envelope, compressed with zstd, on
// 127.0.0.1, then calls it through a named client that unwraps it, and prints the result.
// Usage: dotnet run --project examples/Jalnovik.Extensions.Http.Example -- <name>
using Jalnovik.Extensions.Http;
using Jalnovik.Extensions.Http.Compression;
using Microsoft.AspNetCore.ResponseCompression;

// Joins every command-line argument with spaces into one name, or uses World when there is none,
// then runs server and client in one process. The server has to start first, because the client's
// base address is read from the port the server bound. Both hosts are stopped once the single
// response has been printed.
var name = args.Length > 0 ? string.Join(' ', args) : "World";

var builder = WebApplication.CreateSlimBuilder();
// Port 0 lets the system pick a free port, and app.Urls holds the real port only after StartAsync.
builder.WebHost.UseUrls("http://127.0.0.1:0");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddResponseCompression(options =>
{
    options.Providers.Add<ZStandardCompressionProvider>();
    // Response compression only touches listed MIME types, so the envelope type is appended to the
    // defaults to be compressed as well.
    options.MimeTypes = [.. ResponseCompressionDefaults.MimeTypes, "application/json+wrapped"];
});

var app = builder.Build();
app.UseResponseCompression();
app.MapGet("/greetings/{name}", (string name) => Results.Json(
    new ApiSuccessJsonResponse<Greeting> { Result = new Greeting($"Hello, {name}!") },
    JsonOptionsPresets.JalnovikOptions,
    "application/json+wrapped"));
await app.StartAsync();

var clientBuilder = Host.CreateApplicationBuilder();
clientBuilder.Logging.SetMinimumLevel(LogLevel.Warning);
clientBuilder.Services.AddAndConfigureHttpClients(settings => settings.HttpClientOptions.Add(new HttpClientOptions
{
    Name = "greetings",
    HttpClient = new HttpClient { BaseAddress = new Uri(app.Urls.First()) },
    PerRequestHandlers = [nameof(ContentAcceptHandler), nameof(UserAgentHandler), nameof(JalnovikResponseUnwrapperHandler)],
}));

using var client = clientBuilder.Build();
await client.StartAsync();

var greetings = client.Services.GetRequiredService<IHttpClientFactory>().CreateClient("greetings");
// EscapeDataString keeps a name with spaces or slashes in one path segment, so "Ada L" is sent as
// Ada%20L.
Console.WriteLine(await greetings.GetStringAsync($"greetings/{Uri.EscapeDataString(name)}"));

await client.StopAsync();
await app.StopAsync();

record Greeting(string Message);
