/*
 * Gives ILogger typed, high-performance logging calls whose bodies the LoggerMessage source
 * generator writes from the attribute templates. There are three groups: an operation scope
 * delegate built once, one generic message method per log level, and HTTP client and JSON parse
 * events with named placeholders. Each call passes a template so providers can keep the values as
 * structured fields. The class is split over two partial declarations that compile into one type.
 */
using System.Diagnostics.CodeAnalysis;

using Microsoft.Extensions.Logging;

namespace Jalnovik.Extensions.Http;

[ExcludeFromCodeCoverage]
static partial class LoggerExtensions {
    /// <summary>
    /// Built once and cached, so each call only fills in the name and id. Nothing is parsed or
    /// allocated for the template per call.
    /// </summary>
    static readonly Func<ILogger, string, Guid, IDisposable?> OperationLogScope =
        LoggerMessage.DefineScope<string, Guid>("OperationName: {OperationName}, OperationId: {OperationId}");
    /// <summary>
    /// Callers should wrap work in a using block. Every entry logged through this logger until
    /// disposal carries OperationName and OperationId, and the result may be null.
    /// </summary>
    public static IDisposable? BeginOperationScope(this ILogger logger, string operationName, Guid operationId) {
        return OperationLogScope(logger, operationName, operationId);
    }

    /// <summary>
    /// Event ids step by 10000 per level, from 10000 for Trace to 60000 for Critical, so the id
    /// alone shows the level. With SkipEnabledCheck false, the generated body returns early when
    /// Trace is disabled, before any formatting work.
    /// </summary>
    [LoggerMessage(
            EventId = 10000,
            Level = LogLevel.Trace,
            EventName = "GenericTraceLog", // https://learn.microsoft.com/en-us/dotnet/core/extensions/high-performance-logging#how-to-skip-or-include-logging-methods-arguments
            SkipEnabledCheck = false,
            Message = "{message}")]
    public static partial void LogTrace(this ILogger logger, string message, Exception? exception = null);

    /// <summary>
    /// Same as the Trace method but at Debug, with event id 20000. The optional exception is passed
    /// as the entry's exception, not as a template value.
    /// </summary>
    [LoggerMessage(
            EventId = 20000,
            Level = LogLevel.Debug,
            EventName = "GenericDebugLog",
            SkipEnabledCheck = false,
            Message = "{message}")]
    public static partial void LogDebug(this ILogger logger, string message, Exception? exception = null);

    /// <summary>
    /// Named LogInfo and not LogInformation, so it sits beside the library's own LogInformation
    /// extension.
    /// </summary>
    [LoggerMessage(
            EventId = 30000,
            Level = LogLevel.Information,
            EventName = "GenericInformationLog",
            SkipEnabledCheck = false,
            Message = "{message}")]
    public static partial void LogInfo(this ILogger logger, string message, Exception? exception = null);

    [LoggerMessage(
            EventId = 40000,
            Level = LogLevel.Warning,
            EventName = "GenericWarningLog",
            SkipEnabledCheck = false,
            Message = "{message}")]
    public static partial void LogWarning(this ILogger logger, string message, Exception? exception = null);

    /// <summary>
    /// The exception is required here and the message defaults to empty, so a bare call logs an
    /// entry whose text is empty and whose exception holds the detail.
    /// </summary>
    [LoggerMessage(
            EventId = 50000,
            Level = LogLevel.Error,
            EventName = "GenericErrorLog",
            SkipEnabledCheck = false,
            Message = "{message}")]
    public static partial void LogError(this ILogger logger, Exception exception, string message = "");

    /// <summary>
    /// SkipEnabledCheck is true only here, so the generated body logs without first asking whether
    /// Critical is enabled.
    /// </summary>
    [LoggerMessage(
            EventId = 60000,
            Level = LogLevel.Critical,
            EventName = "GenericCriticalLog",
            SkipEnabledCheck = true,
            Message = "{message}")]
    public static partial void LogCritical(this ILogger logger, Exception exception, string message = "");
}

static partial class LoggerExtensions {
    /// <summary>
    /// The success and error events use adjacent ids, 38002 and 38003. queryString follows path
    /// with no separator, and the two body values follow each other with no space, so any
    /// separators must already be in the strings passed in.
    /// </summary>
    [LoggerMessage(
            EventId = 38002,
            Level = LogLevel.Information,
            EventName = "HTTP Client Request with Success Response",
            SkipEnabledCheck = false,
            Message = "Client receive success HTTP response from {protocol} {method} {path}{queryString} responded {statusCode} in {elapsedMilliseconds} ms {requestBodyContent}{responseBodyContent}")]
    // Client/Upstram : receive Response
    // Http request sent by client and receive success HTTP response from the service/HTTP Microservice/HTTP API
    // Note : outcoming response can return 200 (OK with no body), 200 (OK with content), 201 (Created), 202 (Accepted), 204 (No content), ...
    public static partial void LogHttpClientResponseSuccess(this ILogger logger, string protocol, string method, string path, string? queryString, int statusCode, long elapsedMilliseconds, string? requestBodyContent, string? responseBodyContent);

    /// <summary>
    /// Success is logged at Information, but an error response is logged at Warning and not Error.
    /// Here queryString is non-nullable and an exception must be supplied.
    /// </summary>
    [LoggerMessage(
            EventId = 38003,
            Level = LogLevel.Warning,
            EventName = "HTTP Client Request with Error Response",
            SkipEnabledCheck = false,
            Message = "Client receive error HTTP response from {protocol} {method} {path}{queryString} with {statusCode} in {elapsedMilliseconds} ms {requestBodyContent}{responseBodyContent}")]
    // Client/Upstram : receive Response
    // Http request sent by client and receive error HTTP response from the service/HTTP Microservice/HTTP API
    // Note: outcoming response can return 400 (Bad Request), 401 (Unauthorized), 403 (Forbidden), 404 (Not Found), 408 (Request Timeout), 415 (Unsupported Media Type), 429 (Too Many Requests), 500 (Internal Server Error), 502 (Bad Gateway), 503 (Service Unavailable), 504 (Gateway Timeout)
    public static partial void LogHttpClientResponseError(
            this ILogger logger,
            string protocol,
            string method,
            string path,
            string queryString,
            int statusCode,
            long elapsedMilliseconds,
            string? requestBodyContent,
            string? responseBodyContent,
            Exception exception);

    /// <summary>
    /// lineNumber is a string, so the caller converts any numeric position before the call. Event
    /// id 50003 falls in the Error range that begins at 50000.
    /// </summary>
    [LoggerMessage(
            EventId = 50003,
            Level = LogLevel.Error,
            EventName = "JsonUnwrapError",
            SkipEnabledCheck = false,
            Message = "JSON Parsing Error: {message}, Line: {lineNumber}, Path: {path}, StackTrace: {stackTrace}")]
    public static partial void LogJsonUnwrapError(this ILogger logger, string message, string lineNumber, string path, string stackTrace, Exception? exception = null);
}
