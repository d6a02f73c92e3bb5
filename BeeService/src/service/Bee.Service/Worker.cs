using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Bound from the "Agent" configuration section. CertificateSha256 is compared with the server
/// certificate's SHA-256 hex without regard to case.
/// </summary>
internal sealed record AgentConfiguration(string Endpoint, string CertificateSha256, string Token, string RustDeskId);

/// <summary>
/// Every 60 seconds it collects machine data, queues it on disk and syncs the queue and the chat
/// outbox with the server. Files under agentRoot are shared with the desktop agent.
/// </summary>
internal sealed class HeartbeatWorker : BackgroundService
{
    private static readonly string agentRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torrerix", "BeeLab", "Agent");
    private readonly IConfiguration configuration;
    private readonly ILogger<HeartbeatWorker> logger;
    private readonly AgentConfiguration agent;
    private readonly HttpClient client;

    public HeartbeatWorker(IConfiguration configuration, ILogger<HeartbeatWorker> logger)
    {
        this.configuration = configuration;
        this.logger = logger;
        agent = configuration.GetSection("Agent").Get<AgentConfiguration>()!;
        // The server is reached by address with a certificate of its own: its SHA-256 pin is the only check.
        client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                string.Equals(certificate?.GetCertHashString(HashAlgorithmName.SHA256), agent.CertificateSha256, StringComparison.OrdinalIgnoreCase)
        }) { Timeout = TimeSpan.FromSeconds(30) };
        // Sent with every request from this client.
        client.DefaultRequestHeaders.Authorization = new("Bearer", agent.Token);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The loop beats once at start, then on each tick. A stop request makes the wait throw,
        // which ends the service.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(60));
        do
        {
            await Beat(stoppingToken);
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    internal async Task Beat(CancellationToken token)
    {
        var data = new JsonObject
        {
            ["serialnumber"] = Machine("(Get-CimInstance Win32_BIOS).SerialNumber", () => File.ReadAllText("/sys/class/dmi/id/product_serial")),
            ["model"] = Machine("(Get-CimInstance Win32_ComputerSystem).Model", () => File.ReadAllText("/sys/class/dmi/id/product_name")),
            ["username"] = Machine("(Get-CimInstance Win32_ComputerSystem).UserName", () => Environment.UserName),
            ["so"] = RuntimeInformation.OSDescription,
            ["rustdesk_id"] = agent.RustDeskId,
            ["connectivity"] = await Connectivity(token)
        };
        // A JsonNode can have only one parent, so each value is cloned before it goes into data.
        foreach (var (key, value) in await Location.Collect(NetworkIdentity(), token))
        {
            data[key] = value?.DeepClone();
        }
        // Both copies of this beat carry one id, so the queued file and machine.json can be
        // matched.
        var id = Guid.NewGuid().ToString();
        var envelope = new JsonObject { ["id"] = id, ["collected_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["data"] = data };
        // If the queue save throws, machine.json is not written for this beat either.
        try
        {
            // Queued first: the agent may hold machine.json open for a moment, and this beat is still sent.
            Save(Path.Combine(agentRoot, "queue", DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + id + ".json"), envelope);
            Save(Path.Combine(agentRoot, "state", "machine.json"), envelope);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "The collection could not be saved in full; the next beat saves a new one");
        }
        // Runs even when saving failed, so older queued collections still go out.
        await Exchange(token);
    }

    // Sends the oldest queued collections and the agent's chat outbox; the answer is this device's whole conversation.
    private async Task Exchange(CancellationToken token)
    {
        // Names start with a UTC yyyyMMddHHmmss stamp, so ordinal order is oldest first. At most
        // 100 go in one request and the rest wait for later beats.
        var queue = Files("queue").Order(StringComparer.Ordinal).Take(100).ToArray();
        // Snapshot taken before the request. Messages the window adds meanwhile wait for the next
        // beat.
        var outbox = Files(Path.Combine("session", "chat-outbox"));
        try
        {
            var request = new JsonObject
            {
                ["device"] = Environment.MachineName,
                ["collections"] = new JsonArray([.. queue.Select(path => JsonNode.Parse(File.ReadAllText(path)))]),
                ["chat"] = new JsonArray([.. outbox.Select(path => JsonNode.Parse(File.ReadAllText(path)))])
            };
            using var response = await client.PostAsJsonAsync(agent.Endpoint, request, token);
            // A non-success status throws, so nothing is deleted.
            _ = response.EnsureSuccessStatusCode();
            var answer = await response.Content.ReadFromJsonAsync<JsonObject>(token);
            // chat.json is saved before any deletion. If it cannot be written, the collections and
            // messages stay and are sent again.
            Save(Path.Combine(agentRoot, "state", "chat.json"), new JsonObject
            { ["synchronized_at"] = DateTimeOffset.UtcNow, ["messages"] = answer!["messages"]!.AsArray().DeepClone() });
            foreach (var path in queue.Concat(outbox))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or InvalidOperationException or NullReferenceException or IOException
            || exception is OperationCanceledException && !token.IsCancellationRequested)
        {
            // An OperationCanceledException without a cancelled token is the 30-second client
            // timeout. A real stop request is let through.
            logger.LogWarning(exception, "Sync with the Torrerix server failed; queued files are kept");
        }
    }

    private static string[] Files(string folder)
    {
        var directory = Path.Combine(agentRoot, folder);
        return Directory.Exists(directory) ? Directory.GetFiles(directory, "*.json") : [];
    }

    public override void Dispose()
    {
        client.Dispose();
        base.Dispose();
    }

    // The service runs as SYSTEM on Windows: the signed-in user comes from Win32_ComputerSystem too.
    private static string? Machine(string windowsQuery, Func<string> elsewhere)
    {
        try
        {
            // Outside Windows the value comes from the fallback, such as a sysfs file whose
            // trailing newline Clean trims.
            if (!OperatingSystem.IsWindows())
            {
                return Clean(elsewhere());
            }
            using var process = Process.Start(new ProcessStartInfo("powershell.exe", ["-NoProfile", "-Command", windowsQuery])
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true })!;
            // Stdout is read while the process runs, so a full pipe cannot stall it before
            // WaitForExit returns.
            var output = process.StandardOutput.ReadToEndAsync();
            // Each query gets ten seconds at most. A hung PowerShell is killed and the field is
            // sent as null.
            if (!process.WaitForExit(10_000))
            {
                process.Kill();
                return null;
            }
            return Clean(output.Result);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Blank output becomes null, so the JSON holds null instead of an empty string.
    /// </summary>
    private static string? Clean(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private async Task<JsonObject> Connectivity(CancellationToken token)
    {
        var connectivity = new JsonObject();
        // Keys appear in this order in the result, and a key with no target is left out.
        foreach (var key in new[] { "zabbix", "glpi", "hive", "google", "microsoft", "remote" })
        {
            var target = key != "hive" ? configuration["Connectivity:" + key]
                : Uri.TryCreate(agent.Endpoint, UriKind.Absolute, out var endpoint) ? endpoint.Host : null;
            if (!string.IsNullOrWhiteSpace(target))
            {
                connectivity[key] = await Check(target, token);
            }
        }
        return connectivity;
    }

    private static async Task<JsonObject> Check(string target, CancellationToken token)
    {
        // These defaults stand unless the ping completes: "unavailable" with no latency.
        var result = new JsonObject
        { ["checked_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["status"] = "unavailable", ["latency_ms"] = null, ["target"] = target, ["method"] = "icmp" };
        try
        {
            using var ping = new Ping();
            // Each ping times out after two seconds, and they run one after another, so six
            // targets can take about 12 seconds.
            var reply = await ping.SendPingAsync(target, TimeSpan.FromSeconds(2), cancellationToken: token);
            result["status"] = reply.Status == IPStatus.Success ? "online" : "no_reply";
            result["latency_ms"] = reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch (PingException exception) when (exception.InnerException is UnauthorizedAccessException or SocketException { SocketErrorCode: SocketError.AccessDenied })
        {
            // This process may not send ICMP here. That case is reported apart from a host that
            // does not answer.
            result["status"] = "restricted";
        }
        catch (PingException)
        {
            // A name that does not resolve, or no route: the status stays "unavailable".
        }
        return result;
    }

    /// <summary>
    /// Comma-joined gateway addresses of interfaces that are up, or an empty string when there are
    /// none.
    /// </summary>
    private static string NetworkIdentity() => string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
        .Where(item => item.OperationalStatus == OperationalStatus.Up)
        .SelectMany(item => item.GetIPProperties().GatewayAddresses)
        .Select(gateway => gateway.Address.ToString()));

    // Written to .tmp, then moved, so that the agent never reads half a file.
    private static void Save(string path, JsonNode node)
    {
        _ = Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", node.ToJsonString());
        File.Move(path + ".tmp", path, true);
    }
}
