using System.Net.Http;

namespace Jalnovik.Extensions.Http;

/// <summary>
/// Member names become HttpMethod names, so renaming a member changes the request method.
/// </summary>
/// <remarks>
/// Request methods; members carry default values from 0 (Get) upward, so reordering changes
/// stored numbers.
/// </remarks>
public enum RequestHttpMethod {
  Get,
  Head,
  Post,
  Put,
  Delete,
  Options,
  Trace,
  Patch,
  Connect
}
