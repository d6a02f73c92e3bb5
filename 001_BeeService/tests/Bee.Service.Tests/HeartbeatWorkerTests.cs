using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class HeartbeatWorkerTests : IDisposable
{
    private static readonly string agentRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torrerix", "BeeLab", "Agent");
    private readonly string[] queueBefore = Queue();

    public void Dispose()
    {
        File.Delete(Path.Combine(agentRoot, "state", "machine.json"));
        foreach (var path in Queue().Except(queueBefore))
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task BeatWritesMachineStateAndQueuesTheCollection()
    {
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
        Assert.Equal("unavailable-ip-provider", data["location_status"]!.GetValue<string>());
        var connectivity = data["connectivity"]!.AsObject();
        Assert.Equal(["zabbix", "hive", "remote"], connectivity.Select(item => item.Key));
        Assert.Equal("online", connectivity["zabbix"]!["status"]!.GetValue<string>());
        Assert.NotNull(connectivity["zabbix"]!["latency_ms"]);
        Assert.Equal("127.0.0.1", connectivity["hive"]!["target"]!.GetValue<string>());
        Assert.Equal("unavailable", connectivity["remote"]!["status"]!.GetValue<string>());
    }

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
        return Directory.Exists(directory) ? Directory.GetFiles(directory) : [];
    }
}
