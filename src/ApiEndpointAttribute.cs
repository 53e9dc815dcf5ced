using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;

namespace Jalnovik.Extensions.Http;

/// <summary>
/// Specifies the URI of an API endpoint associated with a particular enum value.
/// </summary>
[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
public sealed class ApiEndpointAttribute : Attribute {

  /// <summary>
  /// Specifies the URI of an API endpoint associated with a particular enum value
  /// </summary>
  /// <param name="apiEndpointUri">The URI of the API endpoint associated with the enum value</param>
  public ApiEndpointAttribute(string apiEndpointUri, RequestHttpMethod httpMethod = RequestHttpMethod.Post) {
    // Attribute arguments must be compile-time constants, so the empty check can only run here,
    // when reflection builds the attribute.
    ArgumentException.ThrowIfNullOrEmpty(apiEndpointUri, nameof(apiEndpointUri));

    // RelativeOrAbsolute lets a path such as "orders/create" be tagged and later resolved against
    // the client's base address.
    ApiEndpointUri = new Uri(apiEndpointUri, UriKind.RelativeOrAbsolute);
    // The method name is the enum member name as written, so Post becomes "Post" rather than
    // "POST".
    HttpMethod = new HttpMethod(httpMethod.ToString());
  }

  /// <summary>
  /// The HTTP method associated with the enum value's API endpoint
  /// </summary>
  public HttpMethod HttpMethod { get; }

  /// <summary>
  /// The Uri for the enum value's associated API endpoint
  /// </summary>
  public Uri ApiEndpointUri { get; }

  /// <inheritdoc/>
  public override bool Equals(
    [NotNullWhen(true)] object? obj
  ) => obj is ApiEndpointAttribute other && other.ApiEndpointUri == ApiEndpointUri;

  /// <inheritdoc/>
  public override int GetHashCode() => ApiEndpointUri.ToString()?.GetHashCode(StringComparison.Ordinal) ?? 0;

  /// <inheritdoc/>
  public override bool IsDefaultAttribute() => Equals(Default);

  /// <summary>
  /// The default API endpoint attribute value.
  /// </summary>
  public static readonly ApiEndpointAttribute Default = new("https://localhost", RequestHttpMethod.Post);

}
