/*
 * A client-side message handler that advertises zstd in Accept-Encoding and sends the request down
 * the pipeline. When the response is zstd-encoded, it swaps the content for a decompressing stream
 * and carries over the other content headers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ZstdSharp;
using System.Text;

namespace Jalnovik.Extensions.Http.Compression;

public class ZStandardDecompressionHandler : DelegatingHandler
{
    private const string ZstdEncoding = "zstd";
    private const string ContentEncodingHeader = "Content-Encoding";

    public ZStandardDecompressionHandler()
    {
            
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Add Accept-Encoding header if not already present
        if (!request.Headers.AcceptEncoding.Any(e => e.Value.Equals(ZstdEncoding, StringComparison.OrdinalIgnoreCase)))
        {
            // Adding only when missing avoids a duplicate zstd entry, and encodings the caller
            // already listed stay in place.
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue(ZstdEncoding));
        }

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // Matching ignores case, so a header value of "ZSTD" also triggers decompression.
        if (response.Content is not null && response.Content.Headers.ContentEncoding.Contains(ZstdEncoding, StringComparer.OrdinalIgnoreCase))
        {
            // Headers are snapshotted before the content is replaced, because the new
            // StreamContent starts with none of them.
            var originalHeaders = response.Content.Headers.ToList();

            var originalStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            DecompressionStream decompressionStream;
            try
            {
                // With leaveOpen false, the decompressor owns the network stream, so disposing the
                // new content closes it.
                decompressionStream = new DecompressionStream(originalStream, leaveOpen: false, checkEndOfStream: true);
            }
            catch
            {
                // If the decompressor cannot be built, nothing else owns the raw stream, so it is
                // released here before rethrowing.
                await originalStream.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            // Recreate content while preserving headers
            var newContent = new StreamContent(decompressionStream);

            // Copy original content headers except Content-Encoding
            foreach (var header in originalHeaders)
            {
                // Both headers describe the compressed bytes, not the decompressed stream the
                // caller now reads.
                if (!header.Key.Equals(ContentEncodingHeader, StringComparison.OrdinalIgnoreCase)
                 && !header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    newContent.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            response.Content = newContent;
        }

        // Responses without content or without zstd encoding come back untouched.
        return response;
    }
}
