/*
 * Adds a tenant identifier header to every outgoing request, named x-tenant-id unless the
 * constructor is given another name.
 */
using System.Net.Http;

namespace Jalnovik.Extensions.Http;

public class MultiTenantHandler : DelegatingHandler
{
    private string TenantId { get; }
    private string TenantHeaderName { get; }

    public MultiTenantHandler(string tenantId, string tenantHeaderName = "x-tenant-id")
    {
        TenantId = tenantId;
        TenantHeaderName = tenantHeaderName;
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Add appends, so an existing tenant header gains a second value.
        request.Headers.Add(TenantHeaderName, TenantId);
        return base.SendAsync(request, cancellationToken);
    }
}
