using System.CodeDom.Compiler;
using System.Reflection;
using System.Text.Json.Serialization.Metadata;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace Jalnovik.Extensions.Http;

[JsonSerializable(typeof(ApiJsonResponse), GenerationMode = JsonSourceGenerationMode.Default)]
[JsonSourceGenerationOptions(
    WriteIndented = false,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
)]
[GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
public class JalnovikApiJsonContext
    : JsonSerializerContext,
        IJsonTypeInfoResolver
{
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    [UnconditionalSuppressMessage(
        "AotAnalysis",
        "IL3050:RequiresDynamicCode",
        Justification = "Fast path never uses reflection."
    )]
    public JsonTypeInfo<bool> Boolean =>
        field ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

    private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(
                options,
                JsonMetadataServices.BooleanConverter
            );
        }
        jsonTypeInfo.OriginatingResolver = this;

        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    [UnconditionalSuppressMessage(
        "AotAnalysis",
        "IL3050:RequiresDynamicCode",
        Justification = "Fast path never uses reflection."
    )]
    public JsonTypeInfo<ApiJsonResponse> ApiJsonResponse =>
        field ??= (JsonTypeInfo<ApiJsonResponse>)Options.GetTypeInfo(typeof(ApiJsonResponse));

    private JsonTypeInfo<ApiJsonResponse> Create_ApiJsonResponse(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<ApiJsonResponse>(options, out JsonTypeInfo<ApiJsonResponse> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<ApiJsonResponse>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new ApiJsonResponse
                {
                    Title = ((string)args[0]!),
                    Succeeded = ((bool)args[1]!),
                    Status = ((int)args[2]!),
                    Result = args[3],
                    Errors = args[4]
                },
                PropertyMetadataInitializer = _ => ApiJsonResponsePropInit(options),
                ConstructorParameterMetadataInitializer = ApiJsonResponseCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(ApiJsonResponse).GetConstructor(
                    InstanceMemberBindingFlags,
                    binder: null,
                    Type.EmptyTypes,
                    modifiers: null
                ),
                SerializeHandler = null
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ApiJsonResponse>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;

        return jsonTypeInfo;

        static JsonPropertyInfo[] ApiJsonResponsePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[5];

            var info0Values = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ApiJsonResponse),
                Converter = null,
                Getter = static obj => ((ApiJsonResponse)obj).Title,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Title",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ApiJsonResponse).GetProperty("Title", InstanceMemberBindingFlags, binder: null, typeof(string), Type.EmptyTypes, modifiers: null)
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0Values);
            properties[0]!.IsGetNullable = false;
            properties[0]!.IsSetNullable = false;

            var info1Values = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ApiJsonResponse),
                Converter = null,
                Getter = static obj => ((ApiJsonResponse)obj).Succeeded,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Succeeded",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ApiJsonResponse).GetProperty("Succeeded", InstanceMemberBindingFlags, binder: null, typeof(bool), Type.EmptyTypes, modifiers: null)
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info1Values);

            var info2Values = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ApiJsonResponse),
                Converter = null,
                Getter = static obj => ((ApiJsonResponse)obj).Status,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ApiJsonResponse).GetProperty("Status", InstanceMemberBindingFlags, binder: null, typeof(int), Type.EmptyTypes, modifiers: null)
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, info2Values);

            var info3Values = new JsonPropertyInfoValues<object?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ApiJsonResponse),
                Converter = null,
                Getter = static obj => ((ApiJsonResponse)obj).Result,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Result",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ApiJsonResponse).GetProperty("Result", InstanceMemberBindingFlags, binder: null, typeof(object), Type.EmptyTypes, modifiers: null)
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<object?>(options, info3Values);

            var info4Values = new JsonPropertyInfoValues<object?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ApiJsonResponse),
                Converter = null,
                Getter = static obj => ((ApiJsonResponse)obj).Errors,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Errors",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ApiJsonResponse).GetProperty("Errors", InstanceMemberBindingFlags, binder: null, typeof(object), Type.EmptyTypes, modifiers: null)
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<object?>(options, info4Values);

            return properties;
        }

        static JsonParameterInfoValues[] ApiJsonResponseCtorParamInit() => [
            new()
            {
                Name = "Title",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Succeeded",
                ParameterType = typeof(bool),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Status",
                ParameterType = typeof(int),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Result",
                ParameterType = typeof(object),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Errors",
                ParameterType = typeof(object),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        ];
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    [UnconditionalSuppressMessage(
        "AotAnalysis",
        "IL3050:RequiresDynamicCode",
        Justification = "Fast path never uses reflection."
    )]
    public JsonTypeInfo<int> Int32 =>
        field ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));

    private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(
                options,
                JsonMetadataServices.Int32Converter
            );
        }
        jsonTypeInfo.OriginatingResolver = this;

        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    [UnconditionalSuppressMessage(
        "AotAnalysis",
        "IL3050:RequiresDynamicCode",
        Justification = "Fast path never uses reflection."
    )]
    public JsonTypeInfo<object> Object =>
        field ??= (JsonTypeInfo<object>)Options.GetTypeInfo(typeof(object));

    private JsonTypeInfo<object> Create_Object(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<object>(options, out JsonTypeInfo<object> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<object>(
                options,
                JsonMetadataServices.ObjectConverter
            );
        }
        jsonTypeInfo.OriginatingResolver = this;

        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    [UnconditionalSuppressMessage(
        "AotAnalysis",
        "IL3050:RequiresDynamicCode",
        Justification = "Fast path never uses reflection."
    )]
    public JsonTypeInfo<string> String =>
        field ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

    private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(
                options,
                JsonMetadataServices.StringConverter
            );
        }
        jsonTypeInfo.OriginatingResolver = this;

        return jsonTypeInfo;
    }

    /// <summary>
    /// The source-generated options associated with this context.
    /// </summary>
    protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

    private const BindingFlags InstanceMemberBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private static readonly JsonSerializerOptions s_defaultOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    /// <summary>
    /// The default associated <see cref="JalnovikApiJsonContext" />.
    /// </summary>
    public static JalnovikApiJsonContext Default { get; } = new(new(s_defaultOptions));

    /// <summary>
    /// Initializes a new instance of the <see cref="JalnovikApiJsonContext" /> class.
    /// </summary>
    public JalnovikApiJsonContext()
        : this(null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="JalnovikApiJsonContext" /> class
    /// with the specified options.
    /// </summary>
    /// <param name="options">The runtime options to bind the context to.</param>
    public JalnovikApiJsonContext(JsonSerializerOptions? options)
        : base(options)
    {
    }


    private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
    {
        JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
        if (converter != null)
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
            return true;
        }

        jsonTypeInfo = null!;
        return false;
    }

    private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
    {
        for (int i = 0; i < options.Converters.Count; i++)
        {
            JsonConverter? converter = options.Converters[i];
            if (converter?.CanConvert(type) == true)
            {
                return ExpandConverter(type, converter, options, validateCanConvert: false);
            }
        }

        return null;
    }

    private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
    {
        if (validateCanConvert && !converter.CanConvert(type))
        {
            throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
        }

        if (converter is JsonConverterFactory factory)
        {
            converter = factory.CreateConverter(type, options)!;
            if (converter is null or JsonConverterFactory)
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
            }
        }

        return converter;
    }


    /// <summary>
    /// Gets metadata for the specified type.
    /// </summary>
    /// <param name="type">The type to get metadata for.</param>
    /// <returns>The metadata for the specified type, or <see langword="null" /> if the context has no metadata for that type.</returns>
    public override JsonTypeInfo? GetTypeInfo(Type type)
    {
        Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
        return typeInfo;
    }

    JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        if (type == typeof(bool))
        {
            return Create_Boolean(options);
        }
        if (type == typeof(ApiJsonResponse))
        {
            return Create_ApiJsonResponse(options);
        }
        if (type == typeof(int))
        {
            return Create_Int32(options);
        }
        if (type == typeof(object))
        {
            return Create_Object(options);
        }
        if (type == typeof(string))
        {
            return Create_String(options);
        }
        return null;
    }
}
