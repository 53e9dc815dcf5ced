/*
 * Sends requests through request handlers to an echo server and checks the header each one adds,
 * with every chain ended by a real HttpClientHandler. Further cases check that the API key handler
 * reads typed request options and that the user agent handler keeps a user agent already set. They
 * also check that the HTTPS handler answers plain HTTP with 400 itself, without calling further
 * down.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Reflection.Emit;

namespace Jalnovik.Extensions.Http.Tests;

public class RequestHandlerTests
{
    /// <summary>
    /// Each entry pairs a handler with text expected in the echoed headers. The user agent entries
    /// stop at the open parenthesis, since only the start of that header is fixed. A product name
    /// with a space, My App, is sent as My-App. An assembly built at run time gives just its name,
    /// NoProduct.
    /// </summary>
    public static TheoryData<DelegatingHandler, string> HandlersAndHeaders => new()
    {
        { new AntiForgeryHandler("token"), "X-CSRF: token" },
        { new AuthenticationApiKeyHandler("key"), "x-api-key: key" },
        {
            new HttpRequestOptionInjectorHandler(new Dictionary<string, object>
            {
                [nameof(AuthenticationApiKeyOptions)] = new AuthenticationApiKeyOptions { ApiKey = "key", ApiKeyHeaderName = "x-key" },
            }) { InnerHandler = new AuthenticationApiKeyHandler() },
            "x-key: key"
        },
        { new AuthenticationTokenHandler("abc"), "Authorization: Bearer abc" },
        { new AuthenticationTokenHandler("abc", "Token", "x-auth"), "x-auth: Token abc" },
        { new ContentAcceptHandler(), "Accept: application/json+wrapped" },
        { new MultiTenantHandler("tenant"), "x-tenant-id: tenant" },
        { new OptionalHeadersHandler(), "Prefer: return=representation" },
        { new UserAgentHandler("My App", "2.0"), "User-Agent: My-App/2.0 (" },
        { new UserAgentHandler(AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("NoProduct"), AssemblyBuilderAccess.Run)), "User-Agent: NoProduct (" },
    };

    [Theory]
    [MemberData(nameof(HandlersAndHeaders))]
    public async Task Handler_sets_its_header(DelegatingHandler handler, string header)
    {
        await using var echo = await Loopback.StartEchoServerAsync();
        // The injector entry already has the API key handler inside it, so the loop walks down to
        // the innermost delegating handler before attaching the network handler.
        var innermost = handler;
        while (innermost.InnerHandler is DelegatingHandler inner)
        {
            innermost = inner;
        }

        innermost.InnerHandler = new HttpClientHandler();
        using var client = new HttpClient(handler) { BaseAddress = echo.Address() };

        Assert.Contains(header, await client.GetStringAsync("/"));
    }

    [Fact]
    public async Task Api_key_handler_reads_typed_request_options()
    {
        await using var echo = await Loopback.StartEchoServerAsync();
        using var client = new HttpClient(new AuthenticationApiKeyHandler { InnerHandler = new HttpClientHandler() });
        using var request = new HttpRequestMessage(HttpMethod.Get, echo.Address());
        // The options are set on this request alone, under a key named after the options type, the
        // same name DynamicOptions items use.
        request.Options.Set(
            new HttpRequestOptionsKey<AuthenticationApiKeyOptions>(nameof(AuthenticationApiKeyOptions)),
            new AuthenticationApiKeyOptions { ApiKey = "typed", ApiKeyHeaderName = "x-typed-key" });

        using var response = await client.SendAsync(request);

        Assert.Contains("x-typed-key: typed", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task User_agent_handler_keeps_a_user_agent_already_set()
    {
        await using var echo = await Loopback.StartEchoServerAsync();
        using var client = new HttpClient(new UserAgentHandler("Other", "1.0") { InnerHandler = new HttpClientHandler() });
        // The default header is on the request before the handler runs, so the handler leaves the
        // caller's user agent in place and adds nothing of its own.
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Caller", "3.0"));

        var headers = await client.GetStringAsync(echo.Address());

        Assert.Contains("User-Agent: Caller/3.0", headers);
        Assert.DoesNotContain("Other", headers);
    }

    /// <summary>
    /// No server listens at these addresses. The HTTP request never leaves the handler, and the
    /// HTTPS request stops at the counting handler, which answers 200 itself.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1/", HttpStatusCode.BadRequest, 0)]
    [InlineData("https://127.0.0.1/", HttpStatusCode.OK, 1)]
    public async Task Enforce_https_answers_400_to_http_and_passes_https_on(string address, HttpStatusCode expected, int innerCalls)
    {
        var inner = new CountingHandler();
        using var client = new HttpClient(new EnforceHttpsHandler { InnerHandler = inner });

        using var response = await client.GetAsync(address);

        Assert.Equal(expected, response.StatusCode);
        Assert.Equal(innerCalls, inner.Calls);
    }

    /// <summary>
    /// Counts the requests that get past the handler being tested and answers each with an empty
    /// 200, with no network involved.
    /// </summary>
    private sealed class CountingHandler : HttpMessageHandler
    {
        public int Calls { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
        }
    }
}
