/*
 * Checks that CachedResponseHandler over a MemoryCache answers a repeated request from the cache
 * only for a successful GET whose cache key is not empty. Hits are counted on a loopback server.
 * It also checks that the handler's options reject a zero expiration.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace Jalnovik.Extensions.Http.Tests;

public class CachedResponseHandlerTests
{
    /// <summary>
    /// GET / reaches the server once and the second body reads response 1. A POST, a 500 status or
    /// an empty key each reach the server twice, and the second body reads response 2.
    /// </summary>
    [Theory]
    [InlineData("GET", "/", false, 1)]
    [InlineData("POST", "/", false, 2)]
    [InlineData("GET", "/?status=500", false, 2)]
    [InlineData("GET", "/", true, 2)]
    public async Task Only_a_successful_get_with_a_key_is_served_from_the_cache(string method, string path, bool emptyKey, int expectedServed)
    {
        var served = 0;
        // Each hit bumps served and puts its number in the body, so the second body shows whether
        // the server or the cache answered it.
        await using var server = await Loopback.StartServerAsync(app => app.MapMethods("/", ["GET", "POST"],
            (int? status) => Results.Text($"response {Interlocked.Increment(ref served)}", statusCode: status)));
        var options = new CachedResponseHandlerOptions();
        if (emptyKey)
        {
            options.CacheKeyFactory = _ => "";
        }

        using var cache = new MemoryCache(new MemoryCacheOptions());
        using var client = new HttpClient(new CachedResponseHandler(cache, Options.Create(options)) { InnerHandler = new HttpClientHandler() })
        {
            BaseAddress = server.Address(),
        };

        using var first = await client.SendAsync(new HttpRequestMessage(new HttpMethod(method), path));
        using var second = await client.SendAsync(new HttpRequestMessage(new HttpMethod(method), path));

        Assert.Equal(expectedServed, served);
        Assert.Equal($"response {expectedServed}", await second.Content.ReadAsStringAsync());
    }

    [Fact]
    public void Expiration_must_be_positive()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new CachedResponseHandlerOptions { AbsoluteExpirationRelativeToNow = TimeSpan.Zero });
    }
}
