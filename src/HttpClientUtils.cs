using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.IO;

namespace Jalnovik.Extensions.Http;

/// <summary>
/// Utility class for HTTP content creation and handling
/// </summary>
public static class HttpClientUtils
{
    /// <summary>
    /// Creates HTTP content from a serializable object with JSON formatting
    /// </summary>
    /// <typeparam name="T">The type of object to serialize</typeparam>
    /// <param name="data">The object to serialize</param>
    /// <param name="options">JSON serialization options</param>
    /// <param name="encoding">Text encoding to use</param>
    /// <param name="mediaType">Content media type</param>
    /// <returns>A StringContent instance with the serialized object</returns>
    public static StringContent CreateStringJsonContent<T>(
        T data,
        JsonSerializerOptions? options = null,
        Encoding? encoding = null,
        string mediaType = "application/json")
    {
        // A null options argument falls back to the shared preset, so callers never serialize with
        // the library defaults by accident.
        options ??= JsonOptionsPresets.JalnovikOptions;
        var json = JsonSerializer.Serialize(data, options);
        return new StringContent(json, encoding ?? Encoding.UTF8, mediaType);
    }

    /// <summary>
    /// Creates HTTP content from a serializable object with JSON formatting,
    /// ignoring specific properties during serialization
    /// </summary>
    /// <typeparam name="T">The type of object to serialize</typeparam>
    /// <param name="data">The object to serialize</param>
    /// <param name="options">JSON serialization options</param>
    /// <param name="encoding">Text encoding to use</param>
    /// <param name="mediaType">Content media type</param>
    /// <param name="ignoredProperties">Properties to ignore during serialization</param>
    /// <returns>A StringContent instance with the serialized object</returns>
    public static StringContent CreateStringJsonContent<T>(
        T data,
        JsonSerializerOptions? options = null,
        Encoding? encoding = null,
        string mediaType = "application/json",
        params Expression<Func<T, object>>[] ignoredProperties)
    {
        // The preset is copied before the converter is added, so the shared options instance is
        // never changed by one call's ignore list.
        options ??= JsonOptionsPresets.JalnovikOptions;
        // Clone options to avoid modifying the original
        options = options.CloneWithIgnoredProperties(ignoredProperties);

        var json = JsonSerializer.Serialize(data, options);
        return new StringContent(json, encoding ?? Encoding.UTF8, mediaType);
    }

    // Private method to clone options and apply ignored properties
    private static JsonSerializerOptions CloneWithIgnoredProperties<T>(
        this JsonSerializerOptions options,
        Expression<Func<T, object>>[] ignoredProperties)
    {
        // The copy constructor gives a fresh, unlocked instance; adding a converter to options
        // already used for serialization would throw.
        var newOptions = new JsonSerializerOptions(options);
        newOptions.Converters.Add(new IgnoredPropertiesJsonConverter<T>(ignoredProperties));
        return newOptions;
    }

    /// <summary>
    /// Creates multipart form content from a dictionary of form fields and optional file streams
    /// </summary>
    /// <param name="formData">Dictionary of form field names and values</param>
    /// <param name="fileData">Optional dictionary of file field names and stream content to upload</param>
    /// <returns>A MultipartFormDataContent instance with the form fields and files</returns>
    public static MultipartFormDataContent CreateMultiPartContent(
        IDictionary<string, string> formData,
        IDictionary<string, StreamContent>? fileData = null)
    {
        var formContent = new MultipartFormDataContent();

        // Add form fields
        foreach (var field in formData)
        {
            // Each value becomes its own text part named by the dictionary key; an empty formData
            // still yields a valid empty multipart body.
            var stringContent = new StringContent(field.Value);
            formContent.Add(stringContent, field.Key);
        }

        // Add files if provided
        if (fileData != null)
        {
            foreach (var file in fileData)
            {
                // Every file part gets a new time-ordered GUID as its file name, so the caller's
                // stream names are not sent and two parts never share a name.
                formContent.Add(file.Value, file.Key, Guid.CreateVersion7().ToString("D"));
            }
        }

        // The returned content owns the added parts, so disposing it also disposes the caller's
        // StreamContent values.
        return formContent;
    }

    /// <summary>
    /// Creates URL-encoded form content from a dictionary of form fields
    /// </summary>
    /// <param name="formData">Dictionary of form field names and values</param>
    /// <returns>A FormUrlEncodedContent instance with the form fields</returns>
    public static FormUrlEncodedContent CreateFormUrlEncodedContent(
        IDictionary<string, string> formData)
    {
        return new FormUrlEncodedContent(formData);
    }

    /// <summary>
    /// Creates content for uploading a file
    /// </summary>
    /// <param name="fileStream">The file stream to upload</param>
    /// <param name="mediaType">Content media type (default: application/octet-stream)</param>
    /// <returns>A ByteArrayContent instance with the file</returns>
    public static ByteArrayContent CreateFileUploadContent(
        Stream fileStream,
        string mediaType = "application/octet-stream")
    {
        // The whole stream is read into memory from its current position up to the end; nothing is
        // rewound first.
        var content = new ByteArrayContent(fileStream.ReadStreamInChunks());
        content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        return content;
    }

    /// <summary>
    /// Creates content for uploading a byte array
    /// </summary>
    /// <param name="data">The byte array to upload</param>
    /// <param name="mediaType">Content media type (default: application/octet-stream)</param>
    /// <returns>A ByteArrayContent instance with the data</returns>
    public static ByteArrayContent CreateFileUploadContent(
        byte[] data,
        string mediaType = "application/octet-stream")
    {
        var content = new ByteArrayContent(data);
        content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        return content;
    }
}
