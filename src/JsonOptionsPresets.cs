/*
 * Builds two JsonSerializerOptions presets. The general one starts from web defaults, reads
 * numbers from strings, matches property names case-insensitively and adds the enum, CultureInfo
 * and Type converter factory. The health check one leaves out nulls, allows trailing commas and
 * writes enums as strings.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace Jalnovik.Extensions.Http;

public static class JsonOptionsPresets
{
    static private readonly JsonSerializerOptions s_defaultOptions;
    static private readonly JsonSerializerOptions s_healthCheckOptions;

    public static JsonSerializerOptions JalnovikOptions => s_defaultOptions ?? GetOrCreateJalnovikDefaultOptionsInstance();
    public static JsonSerializerOptions HealthCheckOptions => s_healthCheckOptions ?? GetOrCreateHealthCheckOptionsInstance();

    static JsonSerializerOptions GetOrCreateJalnovikDefaultOptionsInstance()
    {
        var options = new JsonSerializerOptions(defaults: JsonSerializerDefaults.Web)
        {
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
            MaxDepth = 0,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        options.Converters.Add(new JalnovikJsonConverterFactory());

        return options;
    }

    static JsonSerializerOptions GetOrCreateHealthCheckOptionsInstance()
    {
        JsonSerializerOptions healthCheckOptions = new()
        {
            AllowTrailingCommas = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        healthCheckOptions.Converters.Add(new JsonStringEnumConverter());

        return healthCheckOptions;
    }
}
