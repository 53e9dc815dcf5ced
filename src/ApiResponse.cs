using System.Text.Json.Serialization;

namespace Jalnovik.Extensions.Http;

/// <summary>
/// Common base of the JSON envelopes; it adds no members of its own.
/// </summary>
public abstract record ApiJsonResponseMetadata;

/// <summary>
/// Envelope as read back from a wrapped response, where Result and Errors hold any JSON value;
/// JalnovikApiJsonContext carries its metadata.
/// </summary>
public record ApiJsonResponse : ApiJsonResponseMetadata
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Title { get; init; } = string.Empty;

    public bool Succeeded { get; init; }

    public int Status { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Result { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Errors { get; init; }
}

/// <summary>
/// Success envelope with no payload; Succeeded defaults to true and Status to 200 unless the caller
/// sets them.
/// </summary>
public record ApiSuccessJsonResponse: ApiJsonResponseMetadata
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Title { get; init; }

    public bool Succeeded { get; init; } = true;

    public int Status { get; init; } = 200;
}

public record ApiSuccessJsonResponse<TResult>: ApiJsonResponseMetadata
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Title { get; init; }

    public bool Succeeded { get; init; } = true;

    public int Status { get; init; } = 200;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public TResult? Result { get; init; }
}

/// <summary>
/// Error envelope; Succeeded keeps its default false, Status defaults to 500, and Errors is omitted
/// from JSON when it holds its default.
/// </summary>
public record ApiErrorJsonResponse<TError>: ApiJsonResponseMetadata
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Title { get; init; }

    public bool Succeeded { get; init; }

    public int Status { get; init; } = 500;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public TError? Errors { get; init; }
}
