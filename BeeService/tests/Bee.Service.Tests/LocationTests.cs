using System.Globalization;
using System.Text.Json.Nodes;

public sealed class LocationTests
{
    [Fact]
    public void ParseMapsTheProviderAnswerWithInvariantCoordinates()
    {
        var culture = CultureInfo.CurrentCulture;
        // pt-BR writes decimals with a comma, so a culture-bound format would give "-23,5,-46,25".
        CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
        try
        {
            var location = Location.Parse(JsonNode.Parse("""
                {"success":true,"latitude":-23.5,"longitude":-46.25,"city":"São Paulo","region":"SP","country_code":"BR","postal":"01000","connection":{"org":"Rede"}}
                """)!.AsObject());

            Assert.Equal("-23.5,-46.25", location["loc"]!.GetValue<string>());
            Assert.Equal("BR", location["country"]!.GetValue<string>());
            Assert.Equal("Rede", location["org"]!.GetValue<string>());
            Assert.Equal("approximate-ip-ipwhois", location["location_status"]!.GetValue<string>());
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// A failed lookup and a latitude past 90 both throw FormatException.
    /// </summary>
    [Theory]
    [InlineData("""{"success":false,"latitude":1,"longitude":1}""")]
    [InlineData("""{"success":true,"latitude":91,"longitude":1}""")]
    public void ParseRejectsFailedLookupsAndCoordinatesOutOfRange(string answer) =>
        Assert.Throws<FormatException>(() => Location.Parse(JsonNode.Parse(answer)!.AsObject()));

    [Fact]
    public void BoundedDropsOverLongAndControlCharacterText()
    {
        Assert.Equal("Curitiba", Location.Bounded(JsonValue.Create("Curitiba")));
        // 201 characters are over the limit, and text with a control character such as a newline
        // is refused too.
        Assert.Null(Location.Bounded(JsonValue.Create(new string('a', 201))));
        Assert.Null(Location.Bounded(JsonValue.Create("São\nPaulo")));
    }
}
