using System.Text.Json;
using Microsoft.IO;

namespace Jalnovik.Extensions.Http;

public static class StreamExtensions
{
    /// <summary>
    /// Reads the entire content of a stream into a byte array.
    /// </summary>
    /// <param name="stream">The stream to read from. Cannot be null.</param>
    /// <param name="readChunkBufferLength">The size of the stream read chunk buffer array.</param>
    /// <param name="streamTag"> An optional tag used by the memory stream manager for debugging or logging purposes.</param>
    /// <returns>A byte array containing the full content of the stream. Returns an empty array if the stream has no data.
    /// </returns>
    public static byte[] ReadStreamInChunks(this Stream stream, int readChunkBufferLength = 4096, string? streamTag = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfLessThan(readChunkBufferLength, 1);

        var tag = !String.IsNullOrWhiteSpace(streamTag) ? streamTag : nameof(ReadStreamInChunks);

        using var recyclableStream = MemoryStreamManager.GetStream(tag);

        var buffer = new byte[readChunkBufferLength];
        try
        {
            int bytesRead;

            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                recyclableStream.Write(buffer, 0, bytesRead);
            }

            // Create a right-sized buffer for the result
            var resultBuffer = recyclableStream.GetBuffer();
            // GetBuffer returns the pooled block, which may be longer than the data, so only
            // Length bytes are copied out.
            var actualLength = (int)recyclableStream.Length;
            var result = new byte[actualLength];
            Array.Copy(resultBuffer, result, actualLength);

            return result;
        }
        catch (IOException ioEx)
        {
            // Any read failure, including I/O errors, is rethrown as InvalidOperationException
            // with the original as the inner exception.
            throw new InvalidOperationException("An error occurred while reading the stream.", ioEx);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("An unexpected error occurred.", ex);
        }
    }

    public static async ValueTask<T?> DeserializeStreamAsync<T>(
        this Stream stream,
        int readChunkBufferLength = 4096,
        string? streamTag = null,
        JsonSerializerOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= JsonOptionsPresets.JalnovikOptions;
        var bytes = ReadStreamInChunks(stream, readChunkBufferLength, streamTag);
        // The whole body is buffered first, so the async deserialization only reads memory and
        // cancellation cannot interrupt the source read.
        var ms = new MemoryStream(bytes) { Position = 0 };

        return await JsonSerializer
            .DeserializeAsync<T>(ms, options, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// One manager shared by all calls so pooled blocks are reused; buffers above 16 MB are not
    /// returned to the pool.
    /// </summary>
    private static readonly RecyclableMemoryStreamManager MemoryStreamManager = new(new RecyclableMemoryStreamManager.Options
    {
        BlockSize = 128 * 1024,           // 128KB blocks 
        LargeBufferMultiple = 1024 * 1024, // 1MB multiples
        MaximumBufferSize = 16 * 1024 * 1024 // 16MB max buffer
    });
}
