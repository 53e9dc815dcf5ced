/*
 * Plugs Zstandard into ASP.NET Core response compression. The options value is read once at
 * construction, and each CreateStream call wraps the response body in a compressing stream at the
 * configured level.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.Options;
using ZstdSharp;

namespace Jalnovik.Extensions.Http.Compression
{
    public class ZStandardCompressionProvider : ICompressionProvider
    {
        private readonly ZStandardCompressionProviderOptions options;

        public ZStandardCompressionProvider(IOptions<ZStandardCompressionProviderOptions> options)
        {
            ArgumentNullException.ThrowIfNull(options, nameof(options));

            // The value is read only here, so this instance never sees later option changes.
            this.options = options.Value;
        }

        public string EncodingName => "zstd";

        public bool SupportsFlush => true;

        public Stream CreateStream(Stream outputStream)
        {
            // Maps the framework enum onto zstd levels. For example, SmallestSize gives 22, and
            // NoCompression or any other value falls to 3, so output is always compressed.
            var compressionLevel = this.options.Level switch
            {
                System.IO.Compression.CompressionLevel.Fastest => 1,
                System.IO.Compression.CompressionLevel.Optimal => 3,
                System.IO.Compression.CompressionLevel.SmallestSize => 22,
                _ => 3
            };
                        
            // The leaveOpen parameter should be set to true if you want to keep outputStream open after disposing the ZstdSharp stream.
            return new CompressionStream(outputStream, compressionLevel, 0, true);
        }
    }
}
