using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One Hive process is started for the class and shared by its tests. Each test gets a new
/// instance, so queueBefore is taken per test.
/// </summary>
public sealed class HeartbeatWorkerTests(Hive hive) : IClassFixture<Hive>, IDisposable
{
    private static readonly string agentRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torrerix", "BeeLab", "Agent");
    private static readonly string chatFile = Path.Combine(agentRoot, "state", "chat.json");
    /// <summary>
    /// Files already queued before the test are left alone. Dispose and the asserts look only at
    /// new ones.
    /// </summary>
    private readonly string[] queueBefore = Queue();
    /// <summary>
    /// A GUID name keeps this test's outbox message apart from any the agent wrote.
    /// </summary>
    private readonly string outboxFile = Path.Combine(agentRoot, "session", "chat-outbox", Guid.NewGuid() + ".json");

    public void Dispose()
    {
        File.Delete(Path.Combine(agentRoot, "state", "machine.json"));
        File.Delete(chatFile);
        if (File.Exists(outboxFile))
        {
            File.Delete(outboxFile);
        }
        // Removes only what this test queued.
        foreach (var path in Queue().Except(queueBefore))
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task BeatWritesMachineStateAndQueuesTheCollection()
    {
        // Port 1 on loopback is expected to refuse, so the exchange fails and the collection stays
        // queued.
        using var worker = Worker(new()
        {
            ["Agent:Endpoint"] = "https://127.0.0.1:1/api/heartbeat",
            ["Connectivity:zabbix"] = "127.0.0.1",
            ["Connectivity:remote"] = "bee-sem-nome.invalid"
        });

        await worker.Beat(CancellationToken.None);

        var machine = JsonNode.Parse(File.ReadAllText(Path.Combine(agentRoot, "state", "machine.json")))!;
        var queued = JsonNode.Parse(File.ReadAllText(Assert.Single(Queue().Except(queueBefore))))!;
        Assert.Equal(machine["id"]!.GetValue<string>(), queued["id"]!.GetValue<string>());
        var data = machine["data"]!;
        Assert.Equal(System.Runtime.InteropServices.RuntimeInformation.OSDescription, data["so"]!.GetValue<string>());
        Assert.Equal("RD-1", data["rustdesk_id"]!.GetValue<string>());
        Assert.NotNull(data["location_status"]);
        var connectivity = data["connectivity"]!.AsObject();
        // glpi, google and microsoft have no target configured, so they are absent. hive comes
        // from the endpoint host.
        Assert.Equal(["zabbix", "hive", "remote"], connectivity.Select(item => item.Key));
        Assert.Equal("online", connectivity["zabbix"]!["status"]!.GetValue<string>());
        Assert.NotNull(connectivity["zabbix"]!["latency_ms"]);
        Assert.Equal("127.0.0.1", connectivity["hive"]!["target"]!.GetValue<string>());
        // A .invalid name never resolves, so the ping fails and the default status stays.
        Assert.Equal("unavailable", connectivity["remote"]!["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task BeatThatCannotReplaceMachineStateStillQueuesTheCollection()
    {
        // A directory in its place makes the replace fail, as the agent holding machine.json open does on Windows.
        var machineFile = Path.Combine(agentRoot, "state", "machine.json");
        _ = Directory.CreateDirectory(machineFile);
        using var worker = Worker(new() { ["Agent:Endpoint"] = "https://127.0.0.1:1/api/heartbeat" });
        try
        {
            await worker.Beat(CancellationToken.None);
        }
        finally
        {
            Directory.Delete(machineFile);
            // Save leaves its .tmp behind when the move fails.
            File.Delete(machineFile + ".tmp");
        }

        // The queue file was written before the failing replace, so it exists.
        Assert.Single(Queue().Except(queueBefore));
    }

    [Fact]
    public async Task BeatDeliversQueueAndOutboxToThePinnedServerAndSavesTheChat()
    {
        WriteOutbox("Minha impressora parou");
        // The worker compares pins without regard to case, so the lower-case pin must still match.
        using var worker = Worker(new()
        {
            ["Agent:Endpoint"] = hive.Url + "/api/heartbeat",
            ["Agent:CertificateSha256"] = hive.Pin.ToLowerInvariant(),
            ["Agent:Token"] = Hive.Token
        });

        await worker.Beat(CancellationToken.None);

        var machine = JsonNode.Parse(File.ReadAllText(Path.Combine(agentRoot, "state", "machine.json")))!;
        // The id appears in the server process output, so the queued collection reached it.
        Assert.Contains(machine["id"]!.GetValue<string>(), hive.Output);
        Assert.Empty(Queue().Except(queueBefore));
        Assert.False(File.Exists(outboxFile));
        var messages = JsonNode.Parse(File.ReadAllText(chatFile))!["messages"]!.AsArray();
        Assert.Contains(messages, message => message!["sender"]!.GetValue<string>() == "device" && message["text"]!.GetValue<string>() == "Minha impressora parou");
    }

    [Fact]
    public async Task BeatWithAWrongPinKeepsQueueAndOutboxAndWritesNoChat()
    {
        WriteOutbox("Ainda sem rede");
        // Removes any chat.json left from earlier, so the last assert proves nothing new was
        // written.
        File.Delete(chatFile);
        // "00" matches no certificate hash, so the handshake fails before any request is sent.
        using var worker = Worker(new() { ["Agent:Endpoint"] = hive.Url + "/api/heartbeat", ["Agent:CertificateSha256"] = "00", ["Agent:Token"] = Hive.Token });

        await worker.Beat(CancellationToken.None);

        Assert.Single(Queue().Except(queueBefore));
        Assert.True(File.Exists(outboxFile));
        Assert.False(File.Exists(chatFile));
    }

    private void WriteOutbox(string text)
    {
        _ = Directory.CreateDirectory(Path.GetDirectoryName(outboxFile)!);
        File.WriteAllText(outboxFile, new JsonObject { ["client_id"] = Path.GetFileNameWithoutExtension(outboxFile), ["text"] = text }.ToJsonString());
    }

    /// <summary>
    /// TryAdd keeps values the test passed. With an empty pin, every certificate fails.
    /// </summary>
    internal static HeartbeatWorker Worker(Dictionary<string, string?> settings)
    {
        settings.TryAdd("Agent:CertificateSha256", "");
        settings.TryAdd("Agent:Token", "");
        settings.TryAdd("Agent:RustDeskId", "RD-1");
        return new HeartbeatWorker(new ConfigurationBuilder().AddInMemoryCollection(settings).Build(), NullLogger<HeartbeatWorker>.Instance);
    }

    internal static string[] Queue()
    {
        var directory = Path.Combine(agentRoot, "queue");
        // There is no "*.json" filter, so a stray .tmp in the queue also counts.
        return Directory.Exists(directory) ? Directory.GetFiles(directory) : [];
    }
}

// Starts the Torrerix server's stand-in (stubs/Hive) on a free port of 127.0.0.1.
public sealed class Hive : IDisposable
{
    public const string Token = "segredo";
    private readonly Process process;
    private readonly List<string> output = [];

    public Hive()
    {
        // Port 0 lets the OS pick a free port. The listener is released so the child process can
        // listen on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var pin = new TaskCompletionSource<string>();
        process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Hive.dll"), "--urls", Url, "--Token", Token]) { RedirectStandardOutput = true })!;
        // Output arrives on another thread, hence the lock. A null line marks the end of the
        // stream.
        process.OutputDataReceived += (_, line) =>
        {
            lock (output)
            {
                output.Add(line.Data ?? "");
            }
            if (line.Data?.StartsWith("Hive stand-in certificate SHA-256: ") == true)
            {
                // The pin is the last space-separated word of that line.
                _ = pin.TrySetResult(line.Data.Split(' ')[^1]);
            }
        };
        process.BeginOutputReadLine();
        // Waits up to 60 seconds. A timeout fails every test in the class.
        Pin = pin.Task.WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();
    }

    public string Url { get; }

    public string Pin { get; }

    public string Output
    {
        get
        {
            lock (output)
            {
                return string.Join("\n", output);
            }
        }
    }

    public void Dispose()
    {
        // Kills the whole process tree.
        process.Kill(true);
        process.Dispose();
    }
}
