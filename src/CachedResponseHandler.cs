/*
 * Caches HTTP responses in an IMemoryCache as a delegating handler in the outgoing pipeline. A
 * request must pass the options' request filter and produce a cache key. On a hit, a fresh message
 * is rebuilt from the stored snapshot. On a miss, the request goes to the inner handler, and an
 * accepted response is copied into an immutable snapshot, stored with entry options, then
 * disposed. Every response served through the cache is a new HttpResponseMessage built from the
 * snapshot, so the stored entry itself is never handed to a caller.
 */
using System.Collections.Frozen;
using System.Linq;
using System.Net;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace Jalnovik.Extensions.Http;

public sealed class CachedResponseHandlerOptions
{
   private TimeSpan absoluteExpiration = TimeSpan.FromMinutes(5);

   public Func<HttpRequestMessage, bool> ShouldCacheRequest { get; set; } =
      request => request.Method == HttpMethod.Get;

   public Func<HttpResponseMessage, bool> ShouldCacheResponse { get; set; } =
      response => response.IsSuccessStatusCode;

   public Func<HttpRequestMessage, string?> CacheKeyFactory { get; set; } =
      request =>
         $"{request.Method}:{request.RequestUri?.ToString() ?? string.Empty}";

   /// <summary>
   /// Only strictly positive durations are accepted, and zero or negative throws, so a default
   /// entry always expires some time after it is stored.
   /// </summary>
   public TimeSpan AbsoluteExpirationRelativeToNow
   {
      get => absoluteExpiration;
      set
      {
         this.absoluteExpiration =
            value > TimeSpan.Zero
               ? value
               : throw new ArgumentOutOfRangeException(nameof(value));
      }
   }

   /// <summary>
   /// When set, its result replaces the default entry options entirely, so
   /// AbsoluteExpirationRelativeToNow is not applied to that entry.
   /// </summary>
   public Func<HttpRequestMessage, HttpResponseMessage, MemoryCacheEntryOptions>? CreateEntryOptions
   {
      get;
      set;
   }
}

public sealed class CachedResponseHandler : DelegatingHandler
{
   private readonly IMemoryCache memoryCache;
   private readonly CachedResponseHandlerOptions options;

   public CachedResponseHandler(
      IMemoryCache memoryCache,
      IOptions<CachedResponseHandlerOptions>? optionsAccessor = null)
   {
      this.memoryCache = memoryCache
         ?? throw new ArgumentNullException(nameof(memoryCache));
      // Without an options accessor, the defaults apply.
      this.options = optionsAccessor?.Value ?? new();
   }

   protected async override Task<HttpResponseMessage> SendAsync(
      HttpRequestMessage request,
      CancellationToken cancellationToken)
   {
      ArgumentNullException.ThrowIfNull(request);
      // Requests the filter rejects skip both lookup and store.
      if (!this.options.ShouldCacheRequest(request)) { return await base.SendAsync(request, cancellationToken).ConfigureAwait(false); }

      var cacheKey = this.options.CacheKeyFactory(request);
      // A null, empty or whitespace key also bypasses caching, which lets the key factory opt a
      // single request out.
      if (string.IsNullOrWhiteSpace(cacheKey)) { return await base.SendAsync(request, cancellationToken).ConfigureAwait(false); }

      // Nothing serializes concurrent misses, so two requests with the same key may both reach the
      // inner handler, and the later Set overwrites the earlier entry.
      if (this.memoryCache.TryGetValue(cacheKey, out CachedHttpResponse? cachedResponse))
      {
         return cachedResponse!.ToHttpResponseMessage();
      }

      var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
      // A rejected response is returned as received, and the caller owns and disposes it.
      if (!this.options.ShouldCacheResponse(response)) { return response; }

      // The body is read fully into memory before the entry is stored; a cancelled or failed read
      // releases the response and throws before anything is cached.
      CachedHttpResponse snapshot;
      try
      {
         snapshot = await CachedHttpResponse.CreateAsync(response, cancellationToken).ConfigureAwait(false);
      }
      catch
      {
         response.Dispose();
         throw;
      }
      var entryOptions =
         this.options.CreateEntryOptions?.Invoke(request, response)
         ?? new MemoryCacheEntryOptions
         {
            AbsoluteExpirationRelativeToNow = this.options.AbsoluteExpirationRelativeToNow,
         };

      // The cache holds the snapshot rather than the response, which is why the original can be
      // disposed immediately afterwards.
      this.memoryCache.Set(cacheKey, snapshot, entryOptions);
      response.Dispose();
      return snapshot.ToHttpResponseMessage();
   }

   /// <summary>
   /// An immutable copy of a response's status, version, headers and body bytes. Each
   /// ToHttpResponseMessage call builds a separate message, so disposing one served response leaves
   /// the cached data and other callers unaffected.
   /// </summary>
   private sealed class CachedHttpResponse
   {
      private readonly HttpStatusCode statusCode;
      private readonly string? reasonPhrase;
      private readonly Version version;
      private readonly FrozenDictionary<string, string[]> headers;
      private readonly FrozenDictionary<string, string[]> contentHeaders;
      private readonly byte[]? contentBytes;

      private CachedHttpResponse(
         HttpStatusCode statusCode,
         string? reasonPhrase,
         Version version,
         FrozenDictionary<string, string[]> headers,
         FrozenDictionary<string, string[]> contentHeaders,
         byte[]? contentBytes)
      {
         this.statusCode = statusCode;
         this.reasonPhrase = reasonPhrase;
         this.version = version;
         this.headers = headers;
         this.contentHeaders = contentHeaders;
         this.contentBytes = contentBytes;
      }

      public static async Task<CachedHttpResponse> CreateAsync(
         HttpResponseMessage response,
         CancellationToken cancellationToken)
      {
         ArgumentNullException.ThrowIfNull(response);

         // A null Content is kept as null, and the rebuilt message then gets no content object.
         var contentBytes =
            response.Content is null
               ? null
                  : await response.Content
                        .ReadAsByteArrayAsync(cancellationToken)
                        .ConfigureAwait(false);

         // Header values are copied into arrays under case-insensitive names, so the snapshot no
         // longer depends on the source response after it is disposed.
         var headers =
            response.Headers
               .ToDictionary(
                  h => h.Key,
                  h => h.Value.ToArray(),
                  StringComparer.OrdinalIgnoreCase)
               .ToFrozenDictionary();

         var contentHeaders =
            response.Content?.Headers
               .ToDictionary(
                  h => h.Key,
                  h => h.Value.ToArray(),
                  StringComparer.OrdinalIgnoreCase)
               .ToFrozenDictionary()
            ?? FrozenDictionary<string, string[]>.Empty;

         return
            new CachedHttpResponse(
               response.StatusCode,
               response.ReasonPhrase,
               response.Version,
               headers,
               contentHeaders,
               contentBytes);
      }

      public HttpResponseMessage ToHttpResponseMessage()
      {
         var response =
            new HttpResponseMessage(this.statusCode)
            {
               ReasonPhrase = this.reasonPhrase,
               Version = this.version,
            };

         foreach (var header in this.headers)
         {
            // Values are re-added without validation, so each header is restored as stored rather
            // than parsed again.
            response.Headers.TryAddWithoutValidation(header.Key, header.Value);
         }

         if (this.contentBytes is not null)
         {
            var content =
               new ByteArrayContent(
                  this.contentBytes,
                  0,
                  this.contentBytes.Length);

            // Content headers attach to the content object, so they are restored only when a body
            // was captured.
            foreach (var header in this.contentHeaders)
            {
               content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            response.Content = content;
         }

         return response;
      }
   }
}
