using System.IO;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// These tests share state files, draft folders and Application.OpenForms, which is why the
/// assembly runs them one at a time.
/// </summary>
public sealed class SupportWindowTests : IDisposable
{
    private static readonly string agentRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torrerix", "BeeLab", "Agent");
    private static readonly string draftsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torrerix", "Bee", "Drafts");
    private readonly List<string> made = [];
    private readonly List<(string Title, string Text)> notified = [];

    public void Dispose()
    {
        // Disposing a form removes it from OpenForms, so the list is copied before the loop.
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
        {
            form.Dispose();
        }
        // Only files this test wrote or found newly created are removed.
        foreach (var path in made.Where(File.Exists))
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void MachinePageShowsCollectedValuesAndConnectivity()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The glpi check is 200,000 ms (200 s) old, so it should show as not recent, while the
        // zabbix check at now shows online with 12 ms.
        object Check(long checkedAt) => new { checked_at = checkedAt, status = "online", latency_ms = 12, target = "127.0.0.1", method = "icmp" };
        WriteState("machine.json", JsonSerializer.Serialize(new
        {
            id = "1",
            collected_at = now,
            data = new { serialnumber = "SN-42", so = "Debian 12", username = "ana", model = (string?)null, connectivity = new { zabbix = Check(now), glpi = Check(now - 200_000) } }
        }));
        using var window = Open();

        var texts = Texts(window);
        Assert.Contains("SN-42", texts);
        Assert.Contains("ana", texts);
        // Expected for the null model.
        Assert.Contains("Não disponível", texts);
        Assert.Contains("● Online · 12 ms", texts);
        Assert.Contains("○ Sem verificação recente", texts);
    }

    [Fact]
    public void ChatShowsHistorySendsToOutboxAndAlertsOnNewOperatorMessage()
    {
        var now = DateTimeOffset.UtcNow;
        WriteChat(now, (9_000_001, "device", "Minha impressora parou"), (9_000_002, "operator", "Já estamos vendo"));
        using var window = Open();
        window.SelectPage("Chat");

        Assert.Contains("Já estamos vendo", Find<RichTextBox>(window).Text);
        Assert.Contains("Chat (1)", Texts(window));

        // Snapshot first so Except yields only the file this send creates.
        var before = Outbox();
        Find<TextBox>(window).Text = "Obrigado!";
        Find<Button>(window, "Enviar").PerformClick();
        var sent = Assert.Single(Outbox().Except(before));
        made.Add(sent);
        using (var document = JsonDocument.Parse(File.ReadAllText(sent)))
        {
            // Each outbox file is named after its own client_id.
            Assert.Equal(Path.GetFileNameWithoutExtension(sent), document.RootElement.GetProperty("client_id").GetString());
            Assert.Equal("Obrigado!", document.RootElement.GetProperty("text").GetString());
        }

        // Leave the Chat page so the next operator message arrives while the chat is not in view.
        window.SelectPage("Minha máquina");
        WriteChat(now, (9_000_002, "operator", "Já estamos vendo"), (9_000_003, "operator", "Pode reiniciar?"));
        // This call makes the window reread chat.json, where 9_000_003 is the new operator
        // message.
        window.UpdateConnection(true, "Bee 0.5");
        Assert.Single(Application.OpenForms.OfType<ChatAlertWindow>());
        window.SelectPage("Notificações");
        Assert.Contains(Texts(window), text => text.Contains("Nova mensagem da equipe Torrerix no Chat."));
    }

    [Fact]
    public void DraftDialogsSaveDraftsAndSwitchToTickets()
    {
        using var window = Open();
        var before = Drafts();

        // Armed before the click, because the modal dialog blocks PerformClick until it closes.
        SubmitDraftWhenShown("A tela ficou preta");
        Find<Button>(window, "Solicitar ajuda").PerformClick();
        Assert.Contains("Seus chamados", Texts(window));
        SubmitDraftWhenShown("Preciso de um mouse");
        Find<Button>(window, "+ Novo chamado").PerformClick();

        var drafts = Drafts().Except(before).ToArray();
        made.AddRange(drafts);
        var saved = drafts.Select(path => JsonDocument.Parse(File.ReadAllText(path)).RootElement)
            .ToDictionary(draft => draft.GetProperty("description").GetString()!, draft => draft.GetProperty("remote").GetBoolean());
        // "Solicitar ajuda" saves remote as true, "+ Novo chamado" as false.
        Assert.Equal(new Dictionary<string, bool> { ["A tela ficou preta"] = true, ["Preciso de um mouse"] = false }, saved);
    }

    [Fact]
    public void TestPopupNotifiesOnceAndListsTheNotice()
    {
        using var window = Open();
        window.SelectPage("Notificações");

        Find<Button>(window, "Testar pop-up").PerformClick();

        Assert.Equal("Bee · aviso de teste", Assert.Single(notified).Title);
        Assert.Contains(Texts(window), text => text.Contains("Aviso de teste solicitado."));
    }

    [Fact]
    public void ConnectionFollowsTheLastSynchronization()
    {
        using var window = Open();
        var now = DateTimeOffset.UtcNow;
        WriteChat(now.AddSeconds(-30));

        // Last sync 30 s before now shows as connected.
        Program.RefreshConnection(window, now);
        Assert.Contains("●  Conectado", Texts(window));
        Assert.Contains($"Bee 0.5 · Sincronizado às {now.AddSeconds(-30).ToLocalTime():HH:mm}", Texts(window));

        // Now the sync is 211 s old, and the drop should notify exactly once.
        Program.RefreshConnection(window, now.AddSeconds(181));
        Assert.Contains("○  Sem conexão", Texts(window));
        Assert.Equal("Bee · conexão interrompida", Assert.Single(notified).Title);

        // With no chat.json there is no sync time at all.
        File.Delete(Path.Combine(agentRoot, "state", "chat.json"));
        Program.RefreshConnection(window, now);
        Assert.Contains("Bee 0.5 · Sem conexão com a Torrerix", Texts(window));
        window.SelectPage("Notificações");
        Assert.Contains(Texts(window), text => text.Contains("Sem conexão confirmada."));
    }

    [Fact]
    public void PreviewWritesTheFourPages()
    {
        var directory = Path.Combine(Path.GetTempPath(), "bee-preview-" + Guid.NewGuid());
        try
        {
            // Main returns 0 after writing one PNG per page; names are sorted ordinally to
            // compare.
            Assert.Equal(0, Program.Main(["--preview", directory]));
            Assert.Equal(["chat.png", "machine.png", "notifications.png", "tickets.png"], Directory.GetFiles(directory).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        }
        finally
        {
            // Runs even when an assertion fails, so no preview folder is left behind.
            Directory.Delete(directory, true);
        }
    }

    private SupportWindow Open()
    {
        // Notices are recorded here instead of being shown as system pop-ups.
        var window = new SupportWindow((title, text) => notified.Add((title, text)));
        window.Show();
        return window;
    }

    private void WriteState(string name, string json)
    {
        var path = Path.Combine(agentRoot, "state", name);
        _ = Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
        made.Add(path);
    }

    private void WriteChat(DateTimeOffset synchronizedAt, params (long RecordId, string Sender, string Text)[] messages) =>
        WriteState("chat.json", JsonSerializer.Serialize(new
        {
            synchronized_at = synchronizedAt,
            messages = messages.Select(message => new { recid = message.RecordId, sender = message.Sender, actor = "Rita", created_at = synchronizedAt.ToUnixTimeMilliseconds(), text = message.Text })
        }));

    private static string[] Outbox()
    {
        var directory = Path.Combine(agentRoot, "session", "chat-outbox");
        return Directory.Exists(directory) ? Directory.GetFiles(directory) : [];
    }

    private static string[] Drafts() => Directory.Exists(draftsRoot) ? Directory.GetFiles(draftsRoot) : [];

    // Fills the modal draft dialog once it shows (a subject where it has none) and saves it.
    private static void SubmitDraftWhenShown(string description)
    {
        // A WinForms timer ticks on the UI thread, so it keeps firing inside the modal dialog's
        // message loop.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
            if (dialog is null)
            {
                return;
            }
            // Disposed on the first tick that finds the dialog, so it fills the dialog only once.
            timer.Dispose();
            var boxes = All(dialog).OfType<TextBox>().ToArray();
            // A subject already filled in is kept.
            boxes[0].Text = boxes[0].Text.Length == 0 ? "Mouse" : boxes[0].Text;
            boxes[1].Text = description;
            Find<Button>(dialog, "Salvar rascunho").PerformClick();
        };
        timer.Start();
    }

    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    private static List<string> Texts(Control parent) => All(parent).Select(control => control.Text).ToList();

    private static T Find<T>(Control parent, string? text = null) where T : Control =>
        All(parent).OfType<T>().First(control => text is null || control.Text == text);
}
