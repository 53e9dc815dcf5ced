using System.Net.Http;

namespace Jalnovik.Extensions.Http;

/// <summary>
/// Member names become HttpMethod names, so renaming a member changes the request method.
/// </summary>
public enum RequestHttpMethod {
  Get,
  Head,
  Post,
  Put,
  Delete
}
