/*
 * Builds the message handler pipeline of an HttpClient builder. The public overload applies
 * DefaultHttpClientOptions to the defaults builder: timeout and buffer size, optional service
 * discovery, a SocketsHttpHandler that decodes gzip and Brotli, the ZStandard handler, and the
 * resilience and hedging handlers picked by Features. The internal overload builds a named client
 * from HttpClientOptions in a fixed order, because handlers added earlier wrap those added later.
 * Delegating handlers listed by name are looked up by reflection over the loaded assemblies when
 * the pipeline is built.
 */
using System.Net;
using Microsoft.AspNetCore.HeaderPropagation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Options;
using Jalnovik.Extensions.Configuration;
using Jalnovik.Extensions.Http.Compression;

namespace Jalnovik.Extensions.Http;

public static class HttpClientBuilderUtils
{
    public static IHttpClientBuilder ConfigureHttpClientBuilder(this IHttpClientBuilder httpClientBuilder, DefaultHttpClientOptions defaultHttpClientOptions)
    {
        httpClientBuilder.ConfigureHttpClient(options =>
        {
            options.Timeout = defaultHttpClientOptions.Timeout;
            options.MaxResponseContentBufferSize = defaultHttpClientOptions.MaxResponseContentBufferSize;
        });

        if (defaultHttpClientOptions.AddServiceDiscovery)
        {
            httpClientBuilder.AddServiceDiscovery();
        }

        // A new handler is created each time the factory builds a pipeline, so the usual handler
        // lifetime and rotation still apply.
        httpClientBuilder.ConfigurePrimaryHttpMessageHandler(() =>
        {
            return new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Brotli
            };
        });

        httpClientBuilder.AddHttpMessageHandler<ZStandardDecompressionHandler>();

        // Features is tested flag by flag, so a value holding both flags adds both the resilience
        // handler and the hedging handler.
        if (defaultHttpClientOptions.Features.HasFlag(HttpResilienceFeatures.StandardResilience))
        {
            httpClientBuilder.AddStandardResilienceHandler(options =>
            {
                // This replaces only the retry strategy and keeps the other standard strategies.
                // With exponential backoff, the three retries wait about 3, 6 and 12 seconds
                // before any jitter, each capped at 15.
                options.Retry = new HttpRetryStrategyOptions
                {
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(3),
                    MaxDelay = TimeSpan.FromSeconds(15),
                    BackoffType = Polly.DelayBackoffType.Exponential,
                };
            });
        }

        if (defaultHttpClientOptions.Features.HasFlag(HttpResilienceFeatures.StandardHedging))
        {
            httpClientBuilder.AddStandardHedgingHandler();
        }

        return httpClientBuilder;
    }

    internal static IHttpClientBuilder ConfigureHttpClientBuilder(this IHttpClientBuilder builder, HttpClientOptions httpClientOption, IReadOnlyList<string>? globalPropagateHttpHeaders)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(httpClientOption);

        // A null global list becomes empty, which makes ConfigureHeaderPropagation return at once,
        // so no client propagates headers.
        IReadOnlyList<string> propagateHeaders = globalPropagateHttpHeaders ?? [];

        ConfigureHeaderPropagation(builder, httpClientOption, propagateHeaders);
        ConfigureRequestOptionHandler(builder, httpClientOption.HandlerOptions);
        // Per-request handlers are added before the resilience handler, so they run once per
        // logical request. Per-retry handlers come after it and run on every attempt.
        AddDelegatingHandlers(builder, httpClientOption.PerRequestHandlers);
        ConfigureResilience(builder, httpClientOption);
        AddDelegatingHandlers(builder, httpClientOption.PerRetryHandlers);
        // Last, so the ZStandard handler sits next to the primary handler and the handlers above
        // read decoded bodies.
        ConfigurePrimaryHandler(builder, httpClientOption);

        return builder;
    }

    private static void ConfigureHeaderPropagation(IHttpClientBuilder builder, HttpClientOptions httpClientOption, IReadOnlyList<string> globalPropagateHttpHeaders)
    {
        // Propagation on a client is added only when headers are registered globally. With
        // PropagateAllHeaders every global header is forwarded, otherwise only the client's own
        // list, and an empty list adds nothing.
        if (globalPropagateHttpHeaders.Count == 0)
        {
            return;
        }

        if (httpClientOption.PropagateAllHeaders)
        {
            builder.AddHeaderPropagation();
        }
        else if (httpClientOption.HttpClientPropagateHttpHeaders.Count > 0)
        {
            builder.AddHeaderPropagation(opt =>
            {
                foreach (string header in httpClientOption.HttpClientPropagateHttpHeaders)
                    opt.Headers.Add(header);
            });
        }
    }

    private static void ConfigureRequestOptionHandler(IHttpClientBuilder httpClientBuilder, DynamicOptions? handlerOptions)
    {
        // A null HandlerOptions makes the lifted comparison false, so no handler is added. Each
        // pipeline gets a new injector over the same Items collection.
        if (handlerOptions?.Items.Count > 0)
        {
            httpClientBuilder.AddHttpMessageHandler(() =>
                new HttpRequestOptionInjectorHandler(handlerOptions.Items));
        }
    }

    private static void ConfigurePrimaryHandler(IHttpClientBuilder builder, HttpClientOptions httpClientOption)
    {
        // An explicit HttpClientPrimaryHandler wins over SocketsHttpHandler, and the default
        // SocketsHttpHandler is used only when both are null.
        if (httpClientOption.HttpClientPrimaryHandler is not null)
        {
            // The OR keeps any decompression methods already set on the supplied handler and adds
            // gzip and Brotli.
            httpClientOption.HttpClientPrimaryHandler.AutomaticDecompression |= DecompressionMethods.GZip | DecompressionMethods.Brotli;

            // The same handler instance is returned on every call, so the pipeline never expires:
            // an expired pipeline would dispose the instance that the next one is built with.
            builder.ConfigurePrimaryHttpMessageHandler(() => httpClientOption.HttpClientPrimaryHandler)
                .SetHandlerLifetime(Timeout.InfiniteTimeSpan);
        }
        else if (httpClientOption.SocketsHttpHandler is not null)
        {
            httpClientOption.SocketsHttpHandler.AutomaticDecompression |= DecompressionMethods.GZip | DecompressionMethods.Brotli;

            // As above, the configured handler instance is the primary handler of the one pipeline
            // built for this client.
            builder.ConfigurePrimaryHttpMessageHandler(() => httpClientOption.SocketsHttpHandler)
                .SetHandlerLifetime(Timeout.InfiniteTimeSpan);
        }
        else
        {
            builder.ConfigurePrimaryHttpMessageHandler(() =>
            {
                return new SocketsHttpHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Brotli
                };
            });

            // The ZStandard handler is added only in this branch, so clients with a supplied
            // primary handler decode gzip and Brotli only.
            builder.AddHttpMessageHandler<ZStandardDecompressionHandler>();
        }
    }

    /// <summary>
    /// Names are resolved lazily, so an unknown name passes registration and throws only when the
    /// client's pipeline is first built. Handlers nest in list order, with the first name
    /// outermost.
    /// </summary>
    private static void AddDelegatingHandlers(IHttpClientBuilder builder, IReadOnlyList<string> handlerNames)
    {
        if (handlerNames.Count == 0)
        {
            return;
        }

        foreach (string name in handlerNames)
        {
            builder.AddHttpMessageHandler(GetDelegatingHandler(name));
        }
    }

    private static void ConfigureResilience(IHttpClientBuilder builder, HttpClientOptions httpClientOption)
    {
        // None is zero, so it is compared rather than tested with HasFlag, which is true for any
        // value.
        if (httpClientOption.DisabledResilience || httpClientOption.Features == HttpResilienceFeatures.None)
        {
            return;
        }

        // An explicit ResilienceOptions takes precedence and adds the handler even when the
        // StandardResilience flag is absent, provided Features is not None.
        if (httpClientOption.ResilienceOptions is not null)
        {
            builder.AddStandardResilienceHandler(httpClientOption.ResilienceOptions.ToAction());
        }
        else if (httpClientOption.Features.HasFlag(HttpResilienceFeatures.StandardResilience))
        {
            // Three retries with exponential backoff wait about 2, 4 and 8 seconds before any
            // jitter, capped at 10.
            builder.AddStandardResilienceHandler(options =>
            {
                options.Retry = new HttpRetryStrategyOptions
                {
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(2),
                    MaxDelay = TimeSpan.FromSeconds(10),
                    BackoffType = Polly.DelayBackoffType.Exponential,
                };
            });
        }

        // Hedging is decided apart from resilience, so a client can get both handlers.
        if (httpClientOption.HedgingOptions is not null)
        {
            builder.AddStandardHedgingHandler().Configure(httpClientOption.HedgingOptions.ToAction());
        }
        else if (httpClientOption.Features.HasFlag(HttpResilienceFeatures.StandardHedging))
        {
            builder.AddStandardHedgingHandler();
        }
    }

    private static Func<IServiceProvider, DelegatingHandler> GetDelegatingHandler(string handlerName)
    {
        // The returned factory runs when the pipeline is built and throws
        // InvalidOperationException when no registered handler matches the name.
        return provider => provider.GetServiceByName<DelegatingHandler>(handlerName) ??
            throw new InvalidOperationException($"Handler not found: {handlerName}");
    }

    /// <summary>
    /// Scans every type of every loaded assembly on each call and takes the first type assignable
    /// to T whose simple name matches, ignoring case, so "useragenthandler" finds UserAgentHandler.
    /// The type must also be registered in the container, or GetService yields null.
    /// </summary>
    private static T? GetServiceByName<T>(this IServiceProvider provider, string name) where T : class
    {
        Type? serviceType = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(assembly => assembly.GetTypes())
            .FirstOrDefault(p => typeof(T).IsAssignableFrom(p) && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        if (serviceType is not null)
        {
            return provider.GetService(serviceType) as T;
        }

        return null;
    }
}
