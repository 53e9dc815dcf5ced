/*
 * Supplies JSON converters for enums, CultureInfo and System.Type. The factory accepts only those
 * three kinds, and TypeJsonConverter writes a type as its full name and reads it back by looking
 * up that name.
 */
using System.Text.Json.Serialization;
using System.Globalization;
using System.Text.Json;

namespace Jalnovik.Extensions.Http;

public class TypeJsonConverter : JsonConverter<Type>
{
    public override Type? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var typeName = reader.GetString();
        // Type.GetType returns null rather than throwing when the name does not resolve, so an
        // unknown name is read as null.
        return typeName == null ? null : Type.GetType(typeName);
    }

    public override void Write(Utf8JsonWriter writer, Type value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value?.FullName);
    }
}

public class JalnovikJsonConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
    {
        if (typeToConvert.IsEnum)
        {
            return true;
        }
        if (typeToConvert == typeof(CultureInfo))
        {
            return true;
        }
        if (typeToConvert == typeof(Type))
        {
            return true;
        }

        return false;
    }

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
         // These checks mirror CanConvert, so the throw below is reached only for a type that
         // CanConvert rejects.
         if (typeToConvert.IsEnum)
        {
            // Enums are written and read by name instead of by number.
            return new JsonStringEnumConverter().CreateConverter(typeToConvert, options);
        }
        if (typeToConvert == typeof(CultureInfo))
        {
            return new CultureInfoJsonConverter();
        }
        if (typeToConvert == typeof(Type))
        {
            return new TypeJsonConverter();
        }

        throw new NotSupportedException($"Cannot create converter for {typeToConvert}");
    }
}
