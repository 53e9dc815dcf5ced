using System.Collections;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalnovik.Extensions.Http;

/// <summary>
/// JSON converter that supports suppressing serialization of properties and array members using <see cref="IgnoreMemberExtensions.IgnoreMember{T,TValue}"/>
/// </summary>
/// <remarks>
/// <see href="https://github.com/dotnet/runtime/issues/110686"/>
/// </remarks>
public class IgnoredPropertiesJsonConverter<T> : JsonConverter<T>
{
    /// <summary>
    /// Holds generalized paths without indices, e.g. "Items.Name"; matched against each written
    /// property's path after its indices are stripped.
    /// </summary>
    private readonly HashSet<string> ignoredPaths = new();

    public IgnoredPropertiesJsonConverter(IEnumerable<Expression<Func<T, object>>> ignoredProperties)
    {
        // Parse and store the property paths from the expression
        foreach (var expression in ignoredProperties)
        {
            var propertyPaths = GetPropertyPaths(expression);
            foreach (var path in propertyPaths)
            {
                ignoredPaths.Add(path);
            }
        }
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        WriteValue(writer, value, options, string.Empty);
    }

    // Converter currently supports only serialization
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        throw new NotImplementedException("This converter currently only supports serialization.");
    }

    /// <summary>
    /// Method-call bodies named IgnoreMember or Select can yield several paths; any other body must
    /// be a single member access.
    /// </summary>
    private IEnumerable<string> GetPropertyPaths(Expression<Func<T, object>> expression)
    {
        if (expression.Body is MethodCallExpression methodCall && MethodCallForPropertyPath(methodCall))
        {
            return PathExtractionUtils.GetPropertyPaths<T>(expression);
        }
        else
        {
            return [GetPropertyPath(expression.Body)];
        }
    }

    static private bool MethodCallForPropertyPath(MethodCallExpression methodCall) => 
        methodCall.Method.Name == nameof(IgnoreMemberExtensions.IgnoreMember) 
        || methodCall.Method.Name == "Select";


    /// <summary>
    /// The UnaryExpression case covers value-type members boxed by the conversion to object. A
    /// chain like x.A.B yields "A.B".
    /// </summary>
    private string GetPropertyPath(Expression expression) => expression switch
    {
        MemberExpression { Expression: MemberExpression parent } memberExpression => $"{GetPropertyPath(parent)}.{memberExpression.Member.Name}",
        MemberExpression memberExpression => memberExpression.Member.Name,
        UnaryExpression { Operand: MemberExpression operandMemberExpression } => GetPropertyPath(operandMemberExpression),
        _ => throw new InvalidOperationException("Unsupported expression type for property path."),
    };

    /// <summary>
    /// Paths use the CLR property names, not the JSON names, so the ignore list stays valid
    /// whatever naming policy is set.
    /// </summary>
    private void WriteValue(Utf8JsonWriter writer, object? value, JsonSerializerOptions options, string currentPath)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Uses the runtime type rather than T, so properties of derived types are written too.
        Type type = value.GetType();

        // Handle simple value types and dictionaries
        if (IsSimpleType(type) || value is IDictionary)
        {
            // Simple types go back through the serializer so the options' converters and number
            // handling still apply to them; dictionaries keep their JSON object form.
            JsonSerializer.Serialize(writer, value, type, options);
            return;
        }

        // Handle collections
        if (typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(string))
        {
            var collection = (IEnumerable)value;
            writer.WriteStartArray();

            int index = 0;
            foreach (var item in collection)
            {
                // Each item gets an indexed path such as "Items[2]", which IsIgnoredProperty later
                // reduces back to "Items".
                string itemPath = $"{currentPath}[{index}]";
                WriteValue(writer, item, options, itemPath);
                index++;
            }

            writer.WriteEndArray();
            return;
        }

        // Handle complex objects
        writer.WriteStartObject();

        // Indexers and write-only properties have no value to write.
        foreach (var property in type.GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
        {
            string propertyName = options.PropertyNamingPolicy?.ConvertName(property.Name) ?? property.Name;
            object? propertyValue = property.GetValue(value);
            // The root object has an empty path, so its properties get no leading dot.
            string propertyPath = string.IsNullOrEmpty(currentPath) ? property.Name : $"{currentPath}.{property.Name}";

            // The ignore check runs before the name is written, so a skipped property leaves no
            // dangling key.
            if (IsIgnoredProperty(propertyPath))
            {
                continue;
            }

            writer.WritePropertyName(propertyName);
            WriteValue(writer, propertyValue, options, propertyPath);
        }

        writer.WriteEndObject();
    }

    private bool IsIgnoredProperty(string propertyPath)
    {
        // Remove indices for matching with paths with indices like a.b[0].c[3]
        string generalizedPath = IgnoreMemberExtensions.RemoveIndicesRegex().Replace(propertyPath, string.Empty);
        return ignoredPaths.Contains(generalizedPath);
    }

    /// <summary>
    /// Any type not listed here and not enumerable is written member by member through reflection,
    /// which includes nullable wrappers and other structs.
    /// </summary>
    private static bool IsSimpleType(Type type) 
        => type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateOnly) || type == typeof(TimeOnly) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(Uri) || type == typeof(byte[]);
}
