using System.Text.Json.Nodes;

internal static class Location
{
    private static readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false },
        disposeHandler:true) { Timeout = TimeSpan.FromSeconds(5), MaxResponseContentBufferSize = 16384 };
    private static JsonObject? cached;
    private static string? network;
    private static DateTimeOffset nextAttempt;
    public static JsonObject Parse(JsonObject response)
    {
        if (response["success"]?.GetValue<bool>() != true)
            throw new FormatException("Location provider rejected the lookup");
        double latitude = response["latitude"]!.GetValue<double>();
        double longitude = response["longitude"]!.GetValue<double>();
        if (!double.IsFinite(latitude) || !double.IsFinite(longitude) ||
            latitude is < -90 or > 90 || longitude is < -180 or > 180)
            throw new FormatException("Invalid location coordinates");
        return new JsonObject
        {
            ["latitude"] = latitude, ["longitude"] = longitude,
            ["loc"] = latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + longitude.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["city"] = Bounded(response["city"]), ["region"] = Bounded(response["region"]),
            ["country"] = Bounded(response["country_code"]), ["postal"] = Bounded(response["postal"]),
            ["org"] = Bounded(response["connection"]?["org"]), ["location_status"] = "approximate-ip-ipwhois"
        };
    }
    public static async Task<JsonObject> Collect(string networkIdentity, CancellationToken token)
    {
        var now = DateTimeOffset.UtcNow;
        if (network != networkIdentity) { cached = null; nextAttempt = default; network = networkIdentity; }
        if (now >= nextAttempt)
        {
            // Success backs off for 15 minutes; failures back off for 5 minutes.
            cached = null;
            nextAttempt = now.AddMinutes(5);
            try
            {
                cached = Parse(JsonNode.Parse(await client.GetStringAsync("https://ipwho.is/", token))!.AsObject());
                nextAttempt = now.AddMinutes(15);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            catch (Exception exception) when (exception is HttpRequestException or System.Text.Json.JsonException or InvalidOperationException or FormatException or NullReferenceException) { }
        }
        return cached?.DeepClone().AsObject() ?? new JsonObject
        { ["location_status"] = "unavailable-ip-provider", ["city"] = null, ["region"] = null, ["country"] = null, ["loc"] = null, ["org"] = null, ["postal"] = null, ["latitude"] = null, ["longitude"] = null };
    }
    internal static string? Bounded(JsonNode? value)
    {
        var text = value?.GetValue<string>();
        return text is null || text.Length > 200 || text.Any(char.IsControl) ? null : text;
    }
}
