/*
 * Checks the HttpClientUtils content builders. JSON string content drops members picked by
 * expressions, including nested ones reached through IgnoreMember, while every other member keeps
 * its usual camel-case JSON form. The multipart, form-url-encoded and file-upload builders are
 * checked for their parts, bodies and content types.
 */
using System.Linq.Expressions;
using System.Net.Http.Headers;

namespace Jalnovik.Extensions.Http.Tests;

public class ContentTests
{
    public record Line(string Sku, decimal Price);

    public record Order(int Id, string Secret, List<Line> Lines);

    public record Customer(int Id, string Name);

    public record Invoice(int Id, string Name, Customer Customer);

    public record Attachment(string Secret, Dictionary<string, int> Totals, TimeOnly Due, Uri Link, byte[] Data);

    [Fact]
    public async Task Json_content_leaves_out_exactly_the_ignored_members()
    {
        var order = new Order(1, "hidden", [new Line("a", 2.5m), new Line("b", 3m)]);

        // Each expression after the media type names one member to leave out. IgnoreMember on the
        // list reaches into every element, so Secret goes from the order and Price from both
        // lines.
        var content = HttpClientUtils.CreateStringJsonContent(order, null, null, "application/json",
            o => o.Secret, o => o.Lines.IgnoreMember(line => line.Price));

        Assert.Equal("""{"id":1,"lines":[{"sku":"a"},{"sku":"b"}]}""", await content.ReadAsStringAsync());
        Assert.Equal("application/json", content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task Json_content_ignores_nested_members_by_their_whole_path()
    {
        var invoice = new Invoice(1, "top", new Customer(7, "Ada"));
        // The customer expression is held as a typed variable so IgnoreMember can extend it to
        // Customer.Id. Together with Customer.Name, that empties the customer object.
        Expression<Func<Invoice, object>> customer = i => i.Customer;

        var content = HttpClientUtils.CreateStringJsonContent(invoice, null, null, "application/json",
            i => i.Customer.Name, customer.IgnoreMember(i => i.Id));

        // The top-level id stays, which shows the nested Id is matched by its path and not by its
        // bare name.
        Assert.Equal("""{"id":1,"name":"top","customer":{}}""", await content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Json_content_with_ignored_members_keeps_the_json_form_of_other_values()
    {
        var attachment = new Attachment("hidden", new() { ["a"] = 1 }, new TimeOnly(9, 30), new Uri("/files/1", UriKind.Relative), [1, 2]);

        var content = HttpClientUtils.CreateStringJsonContent(attachment, null, null, "application/json", a => a.Secret);

        // Dropping Secret leaves the rest in their usual form: the dictionary stays an object,
        // TimeOnly a time string, the relative Uri its text, and the bytes Base64, AQI= for 1 and
        // 2.
        Assert.Equal("""{"totals":{"a":1},"due":"09:30:00","link":"/files/1","data":"AQI="}""", await content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Form_and_file_builders_carry_their_parts_and_content_type()
    {
        var fields = new Dictionary<string, string> { ["name"] = "Ada L" };
        using var multipart = HttpClientUtils.CreateMultiPartContent(fields,
            new Dictionary<string, StreamContent> { ["file"] = new StreamContent(new MemoryStream("abc"u8.ToArray())) });
        using var form = HttpClientUtils.CreateFormUrlEncodedContent(fields);
        using var fromStream = HttpClientUtils.CreateFileUploadContent(new MemoryStream("abc"u8.ToArray()), "text/plain");
        using var fromBytes = HttpClientUtils.CreateFileUploadContent("abc"u8.ToArray());

        // Parts keep their order, fields first and then files, and the file part gets a GUID as
        // its file name.
        var parts = multipart.Select(part => part.Headers.ContentDisposition!).ToList();

        Assert.Equal("multipart/form-data", multipart.Headers.ContentType!.MediaType);
        Assert.Equal(["name", "file"], parts.Select(part => part.Name));
        Assert.True(Guid.TryParse(parts[1].FileName, out _));
        // Form encoding writes the space in Ada L as a plus.
        Assert.Equal("name=Ada+L", await form.ReadAsStringAsync());
        Assert.Equal(new MediaTypeHeaderValue("text/plain"), fromStream.Headers.ContentType);
        Assert.Equal("abc"u8.ToArray(), await fromStream.ReadAsByteArrayAsync());
        // With no media type given, the byte overload labels its content application/octet-stream.
        Assert.Equal("application/octet-stream", fromBytes.Headers.ContentType!.MediaType);
        Assert.Equal("abc"u8.ToArray(), await fromBytes.ReadAsByteArrayAsync());
    }
}
