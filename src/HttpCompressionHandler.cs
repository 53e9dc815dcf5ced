/*
 * Gzip-compresses each outgoing request body and, when a response declares gzip Content-Encoding,
 * swaps its body for a decoded in-memory copy. SendAsync buffers and compresses the request body,
 * then adds a gzip Accept-Encoding header. It passes the request down the pipeline and hands gzip
 * responses to DecompressResponseAsync. That method reads the whole body before returning, so
 * callers get plain content with the encoding header cleared.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Jalnovik.Extensions.Http
{
    /// <summary>
    /// Delegating handler that compresses outgoing HTTP requests and automatically decompresses response bodies.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("HttpCompressionHandler (CompressRequests={CompressRequests}, DecompressResponses={DecompressResponses})")]
    public class HttpCompressionHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Compress the request body
            if (request.Content != null)
            {
                // The entire body is buffered in memory. Only Content-Type is copied onto the
                // replacement content, so any other content headers on the original are dropped.
                var originalBytes = await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                var compressedStream = new MemoryStream();
                // leaveOpen keeps compressedStream usable after the gzip writer is disposed.
                // Disposing it writes the gzip trailer, so the block must close before the stream
                // is rewound.
                using (var gzip = new GZipStream(compressedStream, CompressionMode.Compress, leaveOpen: true))
                {
                    await gzip.WriteAsync(originalBytes, cancellationToken).ConfigureAwait(false);
                }
                // Rewinding makes StreamContent send from the first compressed byte rather than
                // from the end.
                compressedStream.Position = 0;
                var newContent = new StreamContent(compressedStream);
                newContent.Headers.ContentEncoding.Add("gzip");
                if (request.Content.Headers.ContentType != null)
                {
                    newContent.Headers.ContentType = request.Content.Headers.ContentType;
                }
                request.Content = newContent;
            }

            // Ask for a compressed response.
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The match ignores case, so "GZIP" also triggers decoding. Responses with any other
            // encoding are returned untouched.
            if (response.Content.Headers.ContentEncoding.Contains("gzip", StringComparer.OrdinalIgnoreCase))
            {
                response = await DecompressResponseAsync(response, "gzip", cancellationToken).ConfigureAwait(false);
            }

            return response;
        }

        private async Task<HttpResponseMessage> DecompressResponseAsync(HttpResponseMessage response, string encoding, CancellationToken cancellationToken)
        {
            Stream compressedStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var decompressedStream = new MemoryStream();
            // Only "gzip" maps to a decoder; any other value throws NotSupportedException.
            Stream decompressionStream = encoding switch
            {
                "gzip" => new GZipStream(compressedStream, CompressionMode.Decompress, leaveOpen: true),
                _ => throw new NotSupportedException($"Content-Encoding '{encoding}' is not supported."),
            };
            using (decompressionStream)
            {
                // The whole decoded body is buffered in memory before the response is returned.
                await decompressionStream.CopyToAsync(decompressedStream, cancellationToken).ConfigureAwait(false);
            }
            decompressedStream.Position = 0;
            var newContent = new StreamContent(decompressedStream);
            if (response.Content.Headers.ContentType != null)
            {
                newContent.Headers.ContentType = response.Content.Headers.ContentType;
            }
            // The original content and its stream are released; the decoded copy replaces them.
            response.Content.Dispose();
            response.Content = newContent;
            // Clearing the header stops later consumers from trying to decode the already-plain
            // body a second time.
            response.Content.Headers.ContentEncoding.Clear();
            return response;
        }
    }
}
