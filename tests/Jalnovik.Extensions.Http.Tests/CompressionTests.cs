/*
 * Posts a plain text body through HttpCompressionHandler to a loopback server that decompresses
 * requests and compresses responses. It checks that the text comes back unchanged and that gzip
 * was used in both directions.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Jalnovik.Extensions.Http.Tests;

public class CompressionTests
{
    [Fact]
    public async Task Compression_handler_sends_gzip_and_reads_a_gzip_response()
    {
        string? encodings = null;
        await using var server = await Loopback.StartServerAsync(
            app =>
            {
                app.Use(async (context, next) =>
                {
                    // The request header is read before next(), ahead of request decompression,
                    // and the response header only afterwards, once compression has set it.
                    var requestEncoding = context.Request.Headers.ContentEncoding.ToString();
                    await next();
                    encodings = $"{requestEncoding}|{context.Response.Headers.ContentEncoding}";
                });
                app.UseRequestDecompression();
                app.UseResponseCompression();
                // The endpoint echoes the decompressed request body, so the response text matches
                // what was posted only if both directions decoded.
                app.MapPost("/", (HttpRequest request) => new StreamReader(request.Body).ReadToEndAsync());
            },
            builder =>
            {
                builder.Services.AddRequestDecompression();
                builder.Services.AddResponseCompression();
            });
        using var client = new HttpClient(new HttpCompressionHandler { InnerHandler = new HttpClientHandler() });

        using var response = await client.PostAsync(server.Address(), new StringContent("plain text body"));

        Assert.Equal("plain text body", await response.Content.ReadAsStringAsync());
        Assert.Equal("gzip|gzip", encodings);
    }
}
