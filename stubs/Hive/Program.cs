// Hive: a plain stand-in for the Torrerix server, which is not part of this project. It lets Bee.Service's
// heartbeat run here: pinned HTTPS with a self-signed certificate, a bearer token, and one chat per device kept in memory.
// Start: dotnet run --project stubs/Hive -- --urls https://127.0.0.1:5443 --Token TOKEN
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var certificateFile = Path.Combine(AppContext.BaseDirectory, "hive.pfx");
if (!File.Exists(certificateFile))
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=Torrerix Hive stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    File.WriteAllBytes(certificateFile, created.Export(X509ContentType.Pfx));
}
var certificate = X509CertificateLoader.LoadPkcs12FromFile(certificateFile, null);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
var app = builder.Build();
var token = app.Configuration["Token"];
var conversations = new Dictionary<string, (List<JsonObject> Messages, HashSet<string> ClientIds)>();
long recid = 0;

(List<JsonObject> Messages, HashSet<string> ClientIds) Conversation(string device)
{
    if (!conversations.TryGetValue(device, out var conversation))
    {
        conversations[device] = conversation = ([], []);
    }
    return conversation;
}

JsonObject Add(List<JsonObject> messages, string sender, string actor, string text)
{
    var message = new JsonObject
    { ["recid"] = ++recid, ["sender"] = sender, ["actor"] = actor, ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["text"] = text };
    messages.Add(message);
    return message;
}

app.MapPost("/api/heartbeat", (HttpRequest request, JsonObject body) =>
{
    if (string.IsNullOrEmpty(token) || request.Headers.Authorization != "Bearer " + token)
    {
        return Results.Unauthorized();
    }
    var device = body["device"]!.GetValue<string>();
    lock (conversations)
    {
        Console.WriteLine($"heartbeat from {device}");
        foreach (var collection in body["collections"]!.AsArray())
        {
            Console.WriteLine($"  collection {collection!["id"]}: {collection["data"]!.ToJsonString()}");
        }
        var conversation = Conversation(device);
        foreach (var item in body["chat"]!.AsArray())
        {
            if (conversation.ClientIds.Add(item!["client_id"]!.GetValue<string>()))
            {
                Console.WriteLine($"  chat: {item["text"]}");
                _ = Add(conversation.Messages, "device", device, item["text"]!.GetValue<string>());
            }
        }
        return Results.Json(new JsonObject { ["messages"] = new JsonArray([.. conversation.Messages.Select(message => message.DeepClone())]) });
    }
});

// A person answers the user by hand: curl -k -X POST "https://127.0.0.1:5443/operator?device=NAME" -H 'Content-Type: application/json' -d '{"actor":"Rita","text":"Olá!"}'
app.MapPost("/operator", (string device, JsonObject body) =>
{
    lock (conversations)
    {
        return Results.Json(Add(Conversation(device).Messages, "operator", body["actor"]!.GetValue<string>(), body["text"]!.GetValue<string>()));
    }
});

_ = app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Hive stand-in certificate SHA-256: {certificate.GetCertHashString(HashAlgorithmName.SHA256)}"));
app.Run();
