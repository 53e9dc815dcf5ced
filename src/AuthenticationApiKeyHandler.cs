/*
 * Adds an API key header to outgoing requests, taking the key and header name from the first
 * source present: constructor arguments, AuthenticationApiKeyOptions stored in the request
 * options, or an entry in the request's HandlerOptions dictionary, which
 * HttpRequestOptionInjectorHandler sets when placed earlier in the pipeline. With no source the
 * request passes through unchanged.
 */
using System.Net.Http;
using System.Text.Json;

namespace Jalnovik.Extensions.Http;

public class AuthenticationApiKeyHandler : DelegatingHandler
{
    /// <summary>
    /// Null after the parameterless constructor, which makes SendAsync read options from the
    /// request instead.
    /// </summary>
    private readonly AuthenticationApiKeyOptions options = null!;

    public AuthenticationApiKeyHandler()
    {
    }

    public AuthenticationApiKeyHandler(string apiKey, string apiKeyHeaderName = "x-api-key")
    {
        this.options = new AuthenticationApiKeyOptions
        {
            ApiKey = apiKey,
            ApiKeyHeaderName = apiKeyHeaderName,
        };
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        if (this.options is not null)
        {
            request.Headers.Add(this.options.ApiKeyHeaderName!, this.options.ApiKey!);
        }
        else if (request.Options
            .TryGetValue(new HttpRequestOptionsKey<AuthenticationApiKeyOptions>("AuthenticationApiKeyOptions"),
                out AuthenticationApiKeyOptions? apiKeyOptions))
        {
            request.Headers.Add(apiKeyOptions.ApiKeyHeaderName!, apiKeyOptions.ApiKey!);
        }
        else if (request.Options
            .TryGetValue(new HttpRequestOptionsKey<IDictionary<string, object>>("HandlerOptions"), out var option))
        {
            var authenticationApiKeyOption = ToObject<AuthenticationApiKeyOptions>(option);
            if (authenticationApiKeyOption is not null)
            {
                request.Headers.Add(authenticationApiKeyOption.ApiKeyHeaderName!, authenticationApiKeyOption.ApiKey!);
            }
        }

        return base.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Finds the entry under the type's simple name, here AuthenticationApiKeyOptions, and converts
    /// it with a JSON round trip; a missing entry or failed conversion gives null.
    /// </summary>
    private T? ToObject<T>(IDictionary<string, object> items)
    {
        if (items.TryGetValue(typeof(T).Name, out var value))
        {
            try
            {
                var json = JsonSerializer.Serialize(value);
                return JsonSerializer.Deserialize<T>(json);
            }
            catch
            {
                return default;
            }
        }

        return default;
    }
}   
