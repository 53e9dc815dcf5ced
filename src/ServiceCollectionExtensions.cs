/*
 * Registers HTTP client configuration with dependency injection in two ways.
 * ConfigureHttpClientDefaults applies one set of defaults to every client through the factory's
 * defaults hook. AddAndConfigureHttpClients registers the validated settings, header propagation,
 * service discovery, light defaults and one named client per entry. Both register the built-in
 * handlers, which named handler lookup and the ZStandard handler resolve from the container. The
 * ToAction helpers turn a configured instance into an options callback that copies its properties.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.HeaderPropagation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Options;
using Jalnovik.Extensions.Http.Compression;

namespace Jalnovik.Extensions.Http;

public static class ServiceCollectionExtensions
{
    public static IHttpClientBuilder ConfigureHttpClientDefaults(
        this IServiceCollection services,
        Action<DefaultHttpClientOptions>? configureOptions = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The callback runs here, once and at once, and the same instance both feeds the
        // registered options and builds the pipeline.
        var serviceOptions = new DefaultHttpClientOptions();

        configureOptions?.Invoke(serviceOptions);

        // Only Timeout, MaxResponseContentBufferSize and Features are copied into the registered
        // options. Validation runs when the host starts.
        services.AddOptionsWithValidateOnStart<DefaultHttpClientOptions>().Configure(serviceOptions.ToAction());
        services.AddSingleton<IValidateOptions<DefaultHttpClientOptions>, DefaultHttpClientOptionsValidator>();

        // The defaults add the ZStandard handler by type and, when asked, service discovery, so
        // both must be registered here too.
        services.AddJalnovikHandlers();

        if (serviceOptions.AddServiceDiscovery)
        {
            services.AddServiceDiscovery();
        }

        IHttpClientBuilder? httpClientBuilder = null;

        HttpClientFactoryServiceCollectionExtensions.ConfigureHttpClientDefaults(
            services,
            builder =>
            {
                httpClientBuilder = builder.ConfigureHttpClientBuilder(serviceOptions);
            });

        // The callback runs at once, so this is the builder of the defaults.
        return httpClientBuilder!;
    }

    public static IList<IHttpClientBuilder> AddAndConfigureHttpClients(
        this IServiceCollection services,
        Action<HttpClientSettings>? configureOptions = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        var serviceOptions = new HttpClientSettings();
        configureOptions?.Invoke(serviceOptions);

        // The settings are snapshotted at registration, so the clients below are built from this
        // instance, not from values resolved later.
        services.AddOptionsWithValidateOnStart<HttpClientSettings>().Configure(serviceOptions.ToAction());
        services.AddSingleton<IValidateOptions<HttpClientSettings>, HttpClientSettingsValidator>();

        services.AddJalnovikHandlers();

        // Every global header is registered for propagation here. Clients then opt in through
        // ConfigureHeaderPropagation.
        services.AddHeaderPropagation(options =>
        {
            foreach (string header in serviceOptions.GlobalPropagateHttpHeaders)
            {
                options.Headers.Add(header);
            }
        });

        // Service discovery is always registered here, while
        // DefaultHttpClientOptions.AddServiceDiscovery decides only whether each client uses it.
        services.AddServiceDiscovery();

        // These defaults reach every client, but they set only the timeout, the buffer cap and
        // service discovery; the per-client pipeline is built below.
        HttpClientFactoryServiceCollectionExtensions.ConfigureHttpClientDefaults(services, builder =>
        {
            builder.ConfigureHttpClient(options =>
            {
                options.Timeout = serviceOptions.DefaultHttpClientOptions.Timeout;
                options.MaxResponseContentBufferSize = serviceOptions.DefaultHttpClientOptions.MaxResponseContentBufferSize;
            });

            if (serviceOptions.DefaultHttpClientOptions.AddServiceDiscovery)
            {
                builder.AddServiceDiscovery();
            }
        });

        var configuredClientBuilders = new List<IHttpClientBuilder>();

        foreach (HttpClientOptions httpClientOption in serviceOptions.HttpClientOptions)
        {
            // A missing name or template still registers, so the settings check reports it.
            var httpClientBuilder = services.AddHttpClient(
                httpClientOption.Name ?? string.Empty,
                httpClientOption.HttpClient.ToAction(httpClientOption.DefaultRequestHeaders) ?? (_ => { }));

            httpClientBuilder.ConfigureHttpClientBuilder(httpClientOption, serviceOptions.GlobalPropagateHttpHeaders);
            // The returned builders follow the order of HttpClientOptions.
            configuredClientBuilders.Add(httpClientBuilder);
        }

        return configuredClientBuilders;
    }

    /// <summary>
    /// Each handler is registered as transient, because a delegating handler instance can belong to
    /// only one pipeline. These are also the types that name lookup can resolve.
    /// </summary>
    public static void AddJalnovikHandlers(this IServiceCollection services)
    {
        services.AddTransient<AuthenticationApiKeyHandler>();
        services.AddTransient<JalnovikResponseUnwrapperHandler>();
        services.AddTransient<ODataResponseUnwrapperHandler>();
        services.AddTransient<ContentAcceptHandler>();
        services.AddTransient<UserAgentHandler>();
        services.AddTransient<ProblemDetailsHandler>();
        services.AddTransient<EnforceHttpsHandler>();
        services.AddTransient<ZStandardDecompressionHandler>();
    }

    [return: MaybeNull]
    public static Action<HttpClientSettings>? ToAction([MaybeNull] this HttpClientSettings? wrappedOptions)
    {
        // Each ToAction returns null for a null source. Otherwise the callback assigns the listed
        // properties by reference, so the options share the source's lists and objects.
        return wrappedOptions is null
            ? null
            : options =>
            {
                options.HttpClientOptions = wrappedOptions.HttpClientOptions;
                options.DefaultHttpClientOptions = wrappedOptions.DefaultHttpClientOptions;
                options.GlobalPropagateHttpHeaders = wrappedOptions.GlobalPropagateHttpHeaders;
            };
    }

    [return: MaybeNull]
    public static Action<DefaultHttpClientOptions>? ToAction([MaybeNull] this DefaultHttpClientOptions? wrappedOptions)
    {
        return wrappedOptions is null
            ? null
            : options =>
            {
                options.Timeout = wrappedOptions.Timeout;
                options.MaxResponseContentBufferSize = wrappedOptions.MaxResponseContentBufferSize;
                options.Features = wrappedOptions.Features;
            };
    }

    [return: MaybeNull]
    public static Action<HttpClient>? ToAction([MaybeNull] this HttpClient? wrappedOptions, IDictionary<string, string> defaultRequestHeaders)
    {
        // Each run of the callback copies the template's settings and adds every default request
        // header to the new client.
        return wrappedOptions is null
            ? null
            : options =>
            {
                options.BaseAddress = wrappedOptions.BaseAddress;
                options.Timeout = wrappedOptions.Timeout;
                options.DefaultRequestVersion = wrappedOptions.DefaultRequestVersion;
                options.DefaultVersionPolicy = wrappedOptions.DefaultVersionPolicy;
                options.MaxResponseContentBufferSize = wrappedOptions.MaxResponseContentBufferSize;

                foreach (var item in defaultRequestHeaders)
                {
                    options.DefaultRequestHeaders.Add(item.Key, item.Value);
                }
            };
    }

    [return: MaybeNull]
    public static Action<HttpStandardResilienceOptions>? ToAction([MaybeNull] this HttpStandardResilienceOptions? wrappedOptions)
    {
        // Only these five strategy options are copied, and any other properties keep their
        // defaults.
        return wrappedOptions is null
            ? null
            : options =>
            {
                options.CircuitBreaker = wrappedOptions.CircuitBreaker;
                options.Retry = wrappedOptions.Retry;
                options.TotalRequestTimeout = wrappedOptions.TotalRequestTimeout;
                options.AttemptTimeout = wrappedOptions.AttemptTimeout;
                options.RateLimiter = wrappedOptions.RateLimiter;
            };
    }

    [return: MaybeNull]
    public static Action<HttpStandardHedgingResilienceOptions>? ToAction([MaybeNull] this HttpStandardHedgingResilienceOptions? wrappedOptions)
    {
        // Total timeout, endpoint and hedging settings are carried over, and nothing else.
        return wrappedOptions is null
            ? null
            : options =>
            {
                options.TotalRequestTimeout = wrappedOptions.TotalRequestTimeout;
                options.Endpoint = wrappedOptions.Endpoint;
                options.Hedging = wrappedOptions.Hedging;
            };
    }

    [return: MaybeNull]
    public static Action<AuthenticationApiKeyOptions>? ToAction([MaybeNull] this AuthenticationApiKeyOptions? wrappedOptions)
    {
        return wrappedOptions is null
            ? null
            : options =>
            {
                options.ApiKey = wrappedOptions.ApiKey;
                options.ApiKeyHeaderName = wrappedOptions.ApiKeyHeaderName;
            };
    }
}
