/*
 * Covers stream helpers and endpoint lookups: chunked stream reading, JSON deserialization with
 * the library's preset, and ApiEndpoint attribute lookups on enum members.
 */
using System.Text;

namespace Jalnovik.Extensions.Http.Tests;

public class UtilityTests
{
    public enum Endpoint
    {
        [ApiEndpoint("orders/create", RequestHttpMethod.Put)]
        CreateOrder,
        /// <summary>
        /// Has no attribute, so both lookups return null for it.
        /// </summary>
        Untagged,
    }

    public record Reading(RequestHttpMethod Method, int Count);

    [Fact]
    public void Read_stream_in_chunks_reads_a_stream_longer_than_one_chunk()
    {
        // The byte cast wraps values modulo 256, and 10,000 bytes need three 4096-byte reads
        // (4096, 4096, 1808).
        var data = Enumerable.Range(0, 10_000).Select(i => (byte)i).ToArray();

        Assert.Equal(data, new MemoryStream(data).ReadStreamInChunks(readChunkBufferLength: 4096));
    }

    [Fact]
    public async Task Deserialize_stream_reads_json_with_the_preset()
    {
        // The JSON has a lower-case "count" given as a string and an enum given by name, so the
        // preset must accept all three.
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes("""{"Method":"Delete","count":"5"}"""));

        Assert.Equal(new Reading(RequestHttpMethod.Delete, 5), await stream.DeserializeStreamAsync<Reading>());
    }

    [Fact]
    public void Api_endpoint_gives_the_tagged_uri_and_method_and_null_for_untagged()
    {
        Assert.Equal(new Uri("orders/create", UriKind.Relative), Endpoint.CreateOrder.GetApiEndpointUri());
        Assert.Equal(HttpMethod.Put, Endpoint.CreateOrder.GetApiEndpointHttpMethod());
        Assert.Null(Endpoint.Untagged.GetApiEndpointUri());
        Assert.Null(Endpoint.Untagged.GetApiEndpointHttpMethod());
    }
}
