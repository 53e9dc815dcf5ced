/*
 * A loopback server returns a fixed body, media type and status, read through a named client whose
 * only per-request handler is the one given by name. Each case checks that the body is rewritten
 * as expected and that the status code stays as the server sent it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Jalnovik.Extensions.Http.Tests;

public class ResponseHandlerTests
{
    /// <summary>
    /// A wrapped success becomes its result and a wrapped failure its errors. An OData collection
    /// becomes its value array, while a plain object stays as it is. A problem becomes the error
    /// envelope, taking status 404 from the response when it has none and leaving errors out when
    /// there are none. Invalid JSON comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData(nameof(JalnovikResponseUnwrapperHandler), "application/json+wrapped", 200,
        """{"title":"t","succeeded":true,"status":200,"result":{"a":1}}""", """{"a":1}""")]
    [InlineData(nameof(JalnovikResponseUnwrapperHandler), "application/json+wrapped", 400,
        """{"title":"t","succeeded":false,"status":400,"errors":["bad"]}""", """["bad"]""")]
    [InlineData(nameof(ODataResponseUnwrapperHandler), "application/json", 200,
        """{"@odata.context":"c","value":[1,2]}""", "[1,2]")]
    [InlineData(nameof(ODataResponseUnwrapperHandler), "application/json", 200,
        """{"id":1}""", """{"id":1}""")]
    [InlineData(nameof(ProblemDetailsHandler), "application/problem+json", 422,
        """{"title":"Invalid","status":422,"errors":{"name":["required"]}}""",
        """{"title":"Invalid","succeeded":false,"status":422,"errors":{"name":["required"]}}""")]
    [InlineData(nameof(ProblemDetailsHandler), "application/problem+json", 404,
        """{"title":"Missing"}""", """{"title":"Missing","succeeded":false,"status":404}""")]
    [InlineData(nameof(JalnovikResponseUnwrapperHandler), "application/json+wrapped", 200,
        "{not json", "{not json")]
    public async Task Named_client_handler_rewrites_the_body_and_keeps_the_status(
        string handler, string mediaType, int status, string body, string expected)
    {
        await using var server = await Loopback.StartServerAsync(app =>
            app.MapGet("/", () => Results.Content(body, mediaType, statusCode: status)));
        using var host = await Loopback.StartClientHostAsync(services =>
            services.AddAndConfigureHttpClients(settings => settings.HttpClientOptions.Add(new HttpClientOptions
            {
                Name = "api",
                HttpClient = new HttpClient { BaseAddress = server.Address() },
                PerRequestHandlers = [handler],
            })));

        using var response = await host.CreateClient("api").GetAsync("/");

        // The handlers replace only the content, so the server's status survives the rewrite.
        Assert.Equal(status, (int)response.StatusCode);
        Assert.Equal(expected, await response.Content.ReadAsStringAsync());
    }
}
