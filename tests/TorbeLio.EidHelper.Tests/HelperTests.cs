/*
 * Runs the helper's web app in-process through one shared WebApplicationFactory and checks its
 * JSON endpoints, its CORS answers and its single-instance start. Card tests build a fake reader
 * folder of tag-length-value files in a per-test temp folder. They then point the process-wide
 * EID_READERS variable at it, which the stubbed Readers reads when constructed. The factory, the
 * client and that variable are shared by the whole process, so the tests rely on the xUnit
 * collection running them one after another.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using System.Net;
using System.Text;
using System.Text.Json;

namespace TorbeLio.EidHelper.Tests;

// The helper holds a named mutex while it runs: every test shares one started Program.
public sealed class HelperFixture : IDisposable
{
    private readonly WebApplicationFactory<Program> _factory = new();

    public HelperFixture()
    {
        // This is set before CreateClient starts the host, so the app's configuration sees it. The
        // double underscore makes it the first item of the AllowedOrigins section.
        Environment.SetEnvironmentVariable("AllowedOrigins__0", "https://app.example");
        Client = _factory.CreateClient();
    }

    public HttpClient Client { get; }

    public void Dispose()
    {
        _factory.Dispose();
    }
}

/// <summary>
/// Every class marked with the "helper" collection gets this one started app, not one per class.
/// </summary>
[CollectionDefinition("helper")]
public class HelperCollection : ICollectionFixture<HelperFixture>
{
}

[Collection("helper")]
public class HelperTests(HelperFixture fixture) : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own empty readers folder, which
    /// Dispose deletes with everything inside.
    /// </summary>
    private readonly string _readers = Directory.CreateTempSubdirectory("eid-readers").FullName;

    public void Dispose()
    {
        Directory.Delete(_readers, true);
    }

    [Fact]
    public async Task Root_SaysTheServiceIsRunning()
    {
        var json = await GetJson("/");

        Assert.Equal("TorbeLio Belgian eID Helper", json.GetProperty("service").GetString());
        Assert.Equal("running", json.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Health_IsOk()
    {
        var json = await GetJson("/health");

        Assert.True(json.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task ReadEid_ReturnsTheCardInTheReader()
    {
        InsertCard("14 MEI 1980", "M", "Belg", "Kerkstraat 12 bus 3", [0xFF, 0xD8, 0xFF, 0xD9]);

        var response = await fixture.Client.GetStringAsync("/read-eid");

        // The raw literal loses its line breaks, so property order and formatting must match
        // exactly. The stub turns "14 MEI 1980" into 1980-05-14, "Kerkstraat 12 bus 3" is expected
        // split into street and number, and the photo bytes FF D8 FF D9 encode to "/9j/2Q==".
        Assert.Equal(
            """
            {"firstName":"Jan Karel","lastName":"Peeters","fullName":"Jan Karel Peeters","gender":"Male",
            "salutation":"Dhr.","nationalNumber":"80051412345","dateOfBirth":"1980-05-14","nationality":"Belg",
            "country":"België","addressStreet":"Kerkstraat","houseNumber":"12 bus 3","zipCode":"2000",
            "municipality":"Antwerpen","cardNumber":"592123456789","pictureBase64":"/9j/2Q=="}
            """.ReplaceLineEndings(string.Empty),
            response);
    }

    [Fact]
    public async Task ReadEid_WithoutCard_IsAProblem()
    {
        // InsertCard is not called here, so the variable is set directly. The reader holds no
        // identity file, so the stub lists no card.
        Environment.SetEnvironmentVariable("EID_READERS", _readers);
        Directory.CreateDirectory(Path.Combine(_readers, "empty-reader"));

        var response = await fixture.Client.GetAsync("/read-eid");
        var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("Failed to read Belgian eID", json.GetProperty("title").GetString());
        Assert.Contains("No Belgian eID card was found", json.GetProperty("detail").GetString());
    }

    [Fact]
    public async Task Preflight_EchoesOriginAndHeaders()
    {
        var request = new HttpRequestMessage(HttpMethod.Options, "/read-eid");
        request.Headers.Add("Origin", "https://app.example");
        request.Headers.Add("Access-Control-Request-Method", "GET");
        request.Headers.Add("Access-Control-Request-Headers", "x-requested-with");

        var response = await fixture.Client.SendAsync(request);

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal("https://app.example", Header(response, "Access-Control-Allow-Origin"));
        Assert.Equal("x-requested-with", Header(response, "Access-Control-Allow-Headers"));
        // Header joins repeated values with ", ", so this passes whether the methods come as one
        // header or two values.
        Assert.Equal("GET, OPTIONS", Header(response, "Access-Control-Allow-Methods"));
        Assert.Equal("true", Header(response, "Access-Control-Allow-Private-Network"));
    }

    [Fact]
    public async Task ReadEid_FromAnotherOrigin_IsNotShared()
    {
        InsertCard("14 MEI 1980", "M", "Belg", "Kerkstraat 12", null);

        // Only the missing Allow-Origin header is checked, for both a plain GET and a preflight,
        // not the status code.
        foreach (var method in new[] { HttpMethod.Get, HttpMethod.Options })
        {
            var request = new HttpRequestMessage(method, "/read-eid");
            request.Headers.Add("Origin", "https://other.example");
            request.Headers.Add("Access-Control-Request-Method", "GET");

            var response = await fixture.Client.SendAsync(request);

            Assert.False(response.Headers.Contains("Access-Control-Allow-Origin"));
        }
    }

    [Fact]
    public async Task SecondStart_EndsAtOnce()
    {
        // This calls Program's entry point a second time on a pool thread while the fixture's
        // instance still runs.
        var second = Task.Run(() => typeof(Program).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]));

        // WhenAny returns whichever task ends first, so the test fails if the 30-second delay
        // wins.
        Assert.Same(second, await Task.WhenAny(second, Task.Delay(TimeSpan.FromSeconds(30))));
    }

    [Fact]
    public async Task ReadEid_FemaleCardWithGermanDateAndStreetAlone()
    {
        // The stub splits "03.MÄR.1975" on dots and finds MÄR in the third month entry, giving
        // 1975-03-03. "V" maps to Female.
        InsertCard("03.MÄR.1975", "V", "Nederlandse", "Markt", null);

        var json = await GetJson("/read-eid");

        Assert.Equal("Female", json.GetProperty("gender").GetString());
        Assert.Equal("Mevr.", json.GetProperty("salutation").GetString());
        Assert.Equal("1975-03-03", json.GetProperty("dateOfBirth").GetString());
        Assert.Equal("Nederlandse", json.GetProperty("nationality").GetString());
        Assert.Equal("Markt", json.GetProperty("addressStreet").GetString());
        Assert.Equal(string.Empty, json.GetProperty("houseNumber").GetString());
    }

    private async Task<JsonElement> GetJson(string path)
    {
        var response = await fixture.Client.GetAsync(path);
        // A non-2xx status throws here, before the body is parsed.
        response.EnsureSuccessStatusCode();

        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private static string Header(HttpResponseMessage response, string name)
    {
        return string.Join(", ", response.Headers.GetValues(name));
    }

    private void InsertCard(string birthDate, string sex, string nationality, string streetAndNumber, byte[]? photo)
    {
        var reader = Directory.CreateDirectory(Path.Combine(_readers, "reader1")).FullName;
        // The tags are the ones the stub's EidCard reads, for example 0x0C for the birth date and
        // 0x0D for the sex.
        File.WriteAllBytes(Path.Combine(reader, "identity"), Records(
            (0x01, "592123456789"), (0x06, "80051412345"), (0x07, "Peeters"), (0x08, "Jan Karel"),
            (0x0A, nationality), (0x0C, birthDate), (0x0D, sex)));
        File.WriteAllBytes(Path.Combine(reader, "address"), Records(
            (0x01, streetAndNumber), (0x02, "2000"), (0x03, "Antwerpen")));

        if (photo is not null)
        {
            File.WriteAllBytes(Path.Combine(reader, "photo"), photo);
        }

        Environment.SetEnvironmentVariable("EID_READERS", _readers);
    }

    // One tag byte, one length byte, then the value's UTF-8 bytes.
    private static byte[] Records(params (byte Tag, string Value)[] records)
    {
        // For example, (0x07, "Peeters") gives 07 07 and then the seven letters. "MÄR" gets length
        // 04 because Ä takes two UTF-8 bytes, and each value must fit in 255 bytes.
        return records
            .SelectMany(record => new[] { record.Tag, (byte)Encoding.UTF8.GetByteCount(record.Value) }
                .Concat(Encoding.UTF8.GetBytes(record.Value)))
            .ToArray();
    }
}
