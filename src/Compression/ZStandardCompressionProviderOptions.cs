/*
 * Holds the response compression level, which by default maps to zstd level 1.
 */
using System.IO.Compression;

namespace Jalnovik.Extensions.Http.Compression;

public record ZStandardCompressionProviderOptions
{
    public CompressionLevel Level { get; set; } = CompressionLevel.Fastest;
}
