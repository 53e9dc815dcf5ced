using System.Text.Json.Serialization;

namespace Jalnovik.Extensions.Http;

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
