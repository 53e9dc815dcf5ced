/*
 * Fills the User-Agent header of outgoing requests that have none, from a prepared list of product
 * tokens. The constructors build that list from the entry assembly, a given assembly, or an
 * explicit name and version, or they take a ready list. The name-and-version path yields two
 * entries: the product token and the operating system as a comment.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Jalnovik.Extensions.Http;

[DebuggerDisplay("UserAgentHandler UserAgentValues: {UserAgentValues}")]
public class UserAgentHandler : DelegatingHandler
{
    private List<ProductInfoHeaderValue> UserAgentValues { get; }

    public UserAgentHandler()
        : this(Assembly.GetEntryAssembly())
    {
    }

    /// <summary>
    /// A missing product attribute gives the assembly's name, a missing file version attribute an
    /// empty string.
    /// </summary>
    public UserAgentHandler(Assembly assembly)
        : this(GetProduct(assembly), GetVersion(assembly))
    {
    }

    public UserAgentHandler(string applicationName = "Jalnovik", string applicationVersion = "1.0.0")
    {
        ArgumentNullException.ThrowIfNull(applicationName);
        ArgumentNullException.ThrowIfNull(applicationVersion);

        const int capacity = 2;
        var values = new List<ProductInfoHeaderValue>(capacity);

        // SetCount makes both slots exist so the span below can fill them by index.
        CollectionsMarshal.SetCount(values, capacity);
        var span = CollectionsMarshal
            .AsSpan(values);

        // Spaces are not allowed in a product token, so they become hyphens, e.g. "My App" with
        // version 1.0.0 becomes My-App/1.0.0.
        span[0] = new ProductInfoHeaderValue(
            applicationName.Replace(' ', '-'),
            applicationVersion);

        span[1] = new ProductInfoHeaderValue(
            $"({Environment.OSVersion})");

        UserAgentValues = values;
    }

    public UserAgentHandler(List<ProductInfoHeaderValue> userAgentValues)
    {
        this.UserAgentValues = userAgentValues ?? throw new ArgumentNullException(nameof(userAgentValues));
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Only requests without any User-Agent are filled, so a value set by the caller is kept.
        if (request.Headers.UserAgent.Count == 0)
        {
            foreach (var userAgent in UserAgentValues)
            {
                request.Headers.UserAgent.Add(userAgent);
            }
        }

        return base.SendAsync(request, cancellationToken);
    }

    private static string GetProduct(Assembly assembly)
        => assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly.GetName().Name ?? string.Empty;

    private static string GetVersion(Assembly assembly)
        => assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? string.Empty;
}
