using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Reflection;

namespace Jalnovik.Extensions.Http;

/// <summary>
/// Convenience utility methods for retrieving API endpoint values.
/// </summary>
public static class EnumApiEndpointUtils {

  /// <summary>
  /// Returns the API endpoint relative or absolute URI associated with an enum value.
  /// </summary>
  /// <param name="enumValue">An enum value</param>
  [return: MaybeNull]
  public static Uri GetApiEndpointUri(this Enum enumValue) {
    // Values without the attribute give null rather than an exception.
    var attr = enumValue.GetAttributeOfType<ApiEndpointAttribute>();
    return attr?.ApiEndpointUri;
  }

  /// <summary>
  /// Returns the API endpoint HTTP method associated with an enum value.
  /// </summary>
  /// <param name="enumValue">An enum value</param>
  [return: MaybeNull]
  public static HttpMethod GetApiEndpointHttpMethod(this Enum enumValue) {
    var attr = enumValue.GetAttributeOfType<ApiEndpointAttribute>();
    return attr?.HttpMethod;
  }

  [return: MaybeNull]
  private static T GetAttributeOfType<T>(this Enum enumValue) where T : Attribute {
    var type = enumValue.GetType();
    // ToString gives one member name only for a defined value; an undefined or combined flags
    // value finds no member and indexing element zero throws.
    var memInfo = type.GetMember(enumValue.ToString())[0];
    // With no ApiEndpoint attribute on the member, FirstOrDefault returns null, which both public
    // getters pass on.
    var attrs = memInfo.GetCustomAttributes<T>(false);
    return attrs.FirstOrDefault();
  }

}
