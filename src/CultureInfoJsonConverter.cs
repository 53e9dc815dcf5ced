/*
 * Converts a CultureInfo to and from its JSON string name; reading falls back to the current
 * culture when the name is empty or not recognized, and writing emits the culture's Name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;

namespace Jalnovik.Extensions.Http;

public class CultureInfoJsonConverter: JsonConverter<CultureInfo>
{
    public override CultureInfo? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var cultureName = reader.GetString();
        if (string.IsNullOrEmpty(cultureName))
        {
            return CultureInfo.CurrentCulture;
        }

        try
        {
            // A name such as "en-US" yields that culture; an unrecognized name throws
            // CultureNotFoundException, which is caught below.
            return new CultureInfo(cultureName);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.CurrentCulture;
        }
    }

    public override void Write(Utf8JsonWriter writer, CultureInfo value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value?.Name);
    }
}
