/*
 * Checks the JsonOptionsPresets. JalnovikOptions writes enums, cultures and types by name with
 * camel-case properties, and reads quoted numbers. It falls back to the current culture for an
 * unknown culture name. HealthCheckOptions leaves null values out.
 */
using System.Globalization;
using System.Text.Json;

namespace Jalnovik.Extensions.Http.Tests;

public class JsonTests
{
    public record Sample(RequestHttpMethod Method, CultureInfo Culture, Type Type, int Count);

    [Fact]
    public void Jalnovik_options_write_and_read_enums_cultures_and_types_by_name()
    {
        var json = JsonSerializer.Serialize(new Sample(RequestHttpMethod.Patch, new CultureInfo("fr-FR"), typeof(string), 3), JsonOptionsPresets.JalnovikOptions);
        // The count arrives as the string "7" and is read as the number 7.
        var read = JsonSerializer.Deserialize<Sample>("""{"method":"Put","culture":"de-DE","type":"System.Int32","count":"7"}""", JsonOptionsPresets.JalnovikOptions);

        Assert.Equal("""{"method":"Patch","culture":"fr-FR","type":"System.String","count":3}""", json);
        Assert.Equal(new Sample(RequestHttpMethod.Put, new CultureInfo("de-DE"), typeof(int), 7), read);
    }

    [Fact]
    public void Unknown_culture_name_reads_as_the_current_culture()
    {
        // The other members are missing and take their defaults, and only Culture is checked.
        var read = JsonSerializer.Deserialize<Sample>("""{"culture":"not a culture!"}""", JsonOptionsPresets.JalnovikOptions);

        Assert.Equal(CultureInfo.CurrentCulture, read!.Culture);
    }

    [Fact]
    public void Health_check_options_leave_nulls_out()
    {
        var json = JsonSerializer.Serialize(new { Status = HttpResilienceFeatures.StandardHedging, Description = (string?)null }, JsonOptionsPresets.HealthCheckOptions);

        Assert.Equal("""{"status":"StandardHedging"}""", json);
    }
}
