using System.IO;
using System.Text.Json;

internal static class Program
{
    private static readonly string chatFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torrerix", "BeeLab", "Agent", "state", "chat.json");

    [STAThread]
    internal static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        // "--preview <dir>" writes the four pages as PNG files into dir and exits, with no tray
        // icon and no notifications.
        if (args.Length == 2 && args[0] == "--preview")
        {
            using var preview = new SupportWindow((_, _) => { });
            preview.RenderPreview(args[1]);
            return 0;
        }
        using var icon = new Icon(Path.Combine(AppContext.BaseDirectory, "Icons", "bee-app.ico"));
        using var menu = new ContextMenuStrip();
        using var tray = new NotifyIcon { Icon = icon, Text = "Bee", ContextMenuStrip = menu, Visible = true };
        using var window = new SupportWindow((title, text) => tray.ShowBalloonTip(5000, title, text, ToolTipIcon.Info));
        void Open()
        {
            window.Show();
            window.WindowState = FormWindowState.Normal;
            window.Activate();
        }
        _ = menu.Items.Add("Abrir central", null, (_, _) => Open());
        _ = menu.Items.Add("Sair", null, (_, _) => Application.Exit());
        tray.DoubleClick += (_, _) => Open();
        using var timer = new System.Windows.Forms.Timer { Interval = 5000 };
        // This ticks every 5 seconds, and each tick also refreshes the window's machine and chat
        // views through UpdateConnection.
        timer.Tick += (_, _) => RefreshConnection(window, DateTimeOffset.UtcNow);
        timer.Start();
        // Runs once before the loop, so the status is right before the first tick.
        RefreshConnection(window, DateTimeOffset.UtcNow);
        Application.Run(window);
        // Closing the window only hides it, so the loop ends through "Sair" and the tray icon is
        // removed then.
        tray.Visible = false;
        return 0;
    }

    // The service writes chat.json after each successful sync with the Torrerix server.
    internal static void RefreshConnection(SupportWindow window, DateTimeOffset now)
    {
        // Any failure to read or parse chat.json leaves this null, which counts as offline.
        DateTimeOffset? synchronizedAt = null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(chatFile));
            synchronizedAt = document.RootElement.GetProperty("synchronized_at").GetDateTimeOffset();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
        }
        var online = synchronizedAt is { } at && ConnectionHealth.IsRecent(now, at);
        window.UpdateConnection(online, online
            ? $"Bee 0.5 · Sincronizado às {synchronizedAt!.Value.ToLocalTime():HH:mm}"
            : "Bee 0.5 · Sem conexão com a Torrerix");
    }
}
