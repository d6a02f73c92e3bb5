/*
 * Builds a Windows Forms support window with a header, a sidebar of four page buttons and a help
 * button, a footer, and a scrolling body that is rebuilt on every page change. SelectPage disposes
 * the body's controls and calls Home, Tickets, Chat or Notifications to fill it again, then Reflow
 * resizes the new controls and RefreshMachine fills in the machine page. The window reads
 * machine.json and chat.json from a machine-wide state folder. It writes outgoing chat messages as
 * JSON files into an outbox folder, help drafts into a per-user drafts folder, and the highest
 * read operator message id into a per-user text file. Callers report connection changes through
 * UpdateConnection, which updates the sidebar status and refreshes the machine and chat views;
 * notices build up in an in-memory list shown on the notifications page.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Text.Json;
using QRCoder;

internal sealed class SupportWindow : Form
{
    private readonly Panel body;
    /// <summary>
    /// Sidebar connection status; its text and colour are replaced on every UpdateConnection call.
    /// </summary>
    private readonly Label connection = MakeLabel("Aguardando Bee", 9F, Muted);
    /// <summary>
    /// Maps each page title to its sidebar button. SelectPage uses the keys to highlight the active
    /// page, and RefreshChat rewrites the "Chat" entry's text with the unread count, so that key
    /// must be present.
    /// </summary>
    private readonly Dictionary<string, Button> navigation = [];
    /// <summary>
    /// Keyed by property names under "data" in machine.json. Only Home fills this map, and
    /// SelectPage clears it because its labels are disposed with the page.
    /// </summary>
    private readonly Dictionary<string, Label> machineLabels = [];
    /// <summary>
    /// Keyed by entry names under data.connectivity in machine.json; filled by Home and cleared on
    /// every page switch, the same as machineLabels.
    /// </summary>
    private readonly Dictionary<string, Label> connectivityLabels = [];
    private readonly ToolTip connectivityTips = new();
    /// <summary>
    /// Holds every image the window creates, including a new QR bitmap each time the machine page
    /// is built. Dispose releases them all.
    /// </summary>
    private readonly List<Image> images = [];
    /// <summary>
    /// Shared by all users of the machine; RefreshMachine reads machine.json from here and
    /// RefreshChat reads chat.json.
    /// </summary>
    private readonly string stateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torrerix", "BeeLab", "Agent", "state");
    /// <summary>
    /// Per-user folder where ShowDraft writes one JSON file per saved draft.
    /// </summary>
    private readonly string draftsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torrerix", "Bee", "Drafts");
    /// <summary>
    /// The machine name is escaped so that spaces or symbols are safe in the query. For example,
    /// "PC 01" becomes "PC%2001". The QR code and the portal button both use this URL.
    /// </summary>
    private readonly string portalUrl = "https://203.0.113.10/?device=" + Uri.EscapeDataString(Environment.MachineName);
    /// <summary>
    /// Title of the page on display. RefreshMachine and RefreshChat check it before they touch
    /// page-specific controls.
    /// </summary>
    private string selected = "Minha máquina";
    private readonly Action<string, string> notify;
    private readonly Label footer = MakeLabel("Bee 0.5 · Seu suporte, mais perto.", 9F, Muted);
    private readonly List<string> notices = [];
    /// <summary>
    /// Stays null until the first UpdateConnection call, so that first call only records a baseline
    /// and raises no notice.
    /// </summary>
    private bool? previousOnline;
    private RichTextBox? chatHistory;
    private Label? chatStatus;
    /// <summary>
    /// Highest operator message recid seen on the last RefreshChat; a larger one on the next
    /// refresh counts as new.
    /// </summary>
    private long lastOperatorMessage;
    /// <summary>
    /// Highest operator recid the user has seen with the chat in focus. It is loaded from
    /// chatReadFile at startup and saved back there.
    /// </summary>
    private long readOperatorMessage;
    /// <summary>
    /// False until the first RefreshChat finishes, so messages that already exist at startup raise
    /// no alert.
    /// </summary>
    private bool chatInitialized;
    private readonly string chatReadFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torrerix", "Bee", "chat-read.txt");
    /// <summary>
    /// The one alert window that is open, if any; ShowChatAlert uses it to avoid opening a second
    /// alert.
    /// </summary>
    private Form? chatAlert;
    /// <summary>
    /// Last text written into the chat box. RefreshChat compares against it so an unchanged
    /// transcript does not reset the box and its scroll position.
    /// </summary>
    private string lastChatText = "";
    /// <summary>
    /// Machine-wide queue of outgoing chat messages, one JSON file per message.
    /// </summary>
    private readonly string chatOutbox = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torrerix", "BeeLab", "Agent", "session", "chat-outbox");

    public SupportWindow(Action<string, string> notify)
    {
        this.notify = notify;
        try
        {
            if (File.Exists(chatReadFile))
            {
                // If the file cannot be parsed, TryParse sets the value to 0, so every operator
                // message then counts as unread.
                _ = long.TryParse(File.ReadAllText(chatReadFile), out readOperatorMessage);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // Refreshing on activation matters because chatFocused in RefreshChat requires ActiveForm
        // to be this window; focusing the window is what marks messages read.
        Activated += (_, _) => RefreshChat();
        Name = "BeeSupportWindow";
        // The size is clamped only once the window is shown, because that is when the screen
        // holding it is known. For a 1366x728 working area the minimum stays 780x480, the size is
        // capped at 1342x704, and the window is centred.
        Shown += (_, _) =>
        {
            var screen = Screen.FromControl(this).WorkingArea;
            MinimumSize = new Size(Math.Min(780, screen.Width - 24), Math.Min(480, screen.Height - 24));
            Size = new Size(Math.Min(Width, screen.Width - 24), Math.Min(Height, screen.Height - 24));
            Location = new Point(screen.Left + (screen.Width - Width) / 2, screen.Top + (screen.Height - Height) / 2);
            Reflow();
        };
        Text = "Bee · Central de suporte";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new Size(780, 480);
        // Capped at 1000x680 or the primary working area minus 50 by 70. For example, a 1280x680
        // working area gives 1000x610.
        ClientSize = new Size(Math.Min(1000, Screen.PrimaryScreen!.WorkingArea.Width - 50), Math.Min(680, Screen.PrimaryScreen.WorkingArea.Height - 70));
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "Icons", "bee-app.ico"));

        body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(247, 248, 250) };
        var header = new Panel { Dock = DockStyle.Top, Width = ClientSize.Width, Height = 100, BackColor = Color.White };
        var brand = Picture("Brand/torrerix.png", new Rectangle(20, 9, 168, 76));
        brand.AccessibleName = "Torrerix Tecnologia";
        header.Controls.Add(brand);
        header.Controls.Add(TextAt("CENTRAL DE SUPORTE", 10F, Muted, 227, 29, 310, 24));
        header.Controls.Add(TextAt("Tecnologia que cuida de você.", 12F, Ink, 227, 51, 390, 28));
        // The customer card is placed against the right edge and anchored right; the header's
        // Resize handler keeps it 18 pixels from the edge.
        var customer = new Surface { Width = 240, Height = 66, Top = 16, Anchor = AnchorStyles.Top | AnchorStyles.Right, Left = ClientSize.Width - 260, Fill = Color.FromArgb(250, 251, 252) };
        customer.Controls.Add(TextAt("SUA EMPRESA", 8F, Muted, 16, 11, 205, 18));
        customer.Controls.Add(TextAt("Ambiente de laboratório", 11F, Ink, 16, 30, 205, 25, true));
        // When a client logo file exists, it replaces the two text labels in the card.
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, "Brand", "client.png")))
        {
            customer.Controls.Clear();
            customer.Controls.Add(Picture("Brand/client.png", new Rectangle(12, 8, 216, 50)));
        }
        header.Controls.Add(customer);
        // Keeps the customer card right-aligned and narrows each header label so it ends 12 pixels
        // before the card, with at least 60 pixels of width, so long titles get an ellipsis
        // instead of running under it.
        header.Resize += (_, _) =>
        {
            customer.Left = header.ClientSize.Width - customer.Width - 18;
            foreach (var label in header.Controls.OfType<Label>())
            {
                label.Width = Math.Max(60, customer.Left - label.Left - 12);
            }
        };
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 36, BackColor = Color.White };
        footer.SetBounds(24, 8, 650, 23);
        bottom.Controls.Add(footer);
        var sidebar = new Panel { Dock = DockStyle.Left, Width = 176, Height = ClientSize.Height - 136, AutoScroll = true, BackColor = Color.FromArgb(249, 250, 252) };
        connection.SetBounds(18, 25, 148, 24);
        sidebar.Controls.Add(connection);
        // Page buttons start at y 68 and step by 44. After four buttons the next slot is 244, and
        // the help button sits just below it at 259.
        var top = 68;
        foreach (var page in new[] { "Minha máquina", "Chamados", "Chat", "Notificações" })
        {
            // Each handler captures its own page, because the foreach variable is a new variable
            // on every pass.
            var button = Button(page, false, (_, _) => SelectPage(page));
            button.SetBounds(10, top, 156, 38);
            button.Font = new Font("Segoe UI", 8F, FontStyle.Regular);
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.Padding = new Padding(14, 0, 0, 0);
            navigation[page] = button;
            sidebar.Controls.Add(button);
            top += 44;
        }
        // Opens the draft dialog in remote-help mode, which fills in the subject.
        var action = Button("Solicitar ajuda", true, (_, _) => ShowDraft(true));
        action.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        action.SetBounds(10, 259, 156, 38);
        action.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        sidebar.Controls.Add(action);
        // Docking is laid out from the last-added control backwards, so the header and footer span
        // the full width, the sidebar sits between them, and the body fills what is left. Changing
        // the order of these Add calls changes that layout.
        Controls.Add(body);
        Controls.Add(sidebar);
        Controls.Add(bottom);
        Controls.Add(header);
        // Only a user close is cancelled and turned into Hide, keeping the window and its state
        // alive. Shutdown or application exit still closes it.
        FormClosing += (_, e) =>
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };
        body.Resize += (_, _) => Reflow();
        // Builds the starting page, which is the machine page.
        SelectPage(selected);
    }

    /// <summary>
    /// Every requested font size is scaled by 0.85 with a floor of 8 points: 25 becomes 21.25, and
    /// 9 becomes 7.65, which is raised to 8. UseMnemonic is off so an ampersand shows as typed, and
    /// AutoEllipsis truncates text that does not fit.
    /// </summary>
    private static Label MakeLabel(string text, float size, Color color, bool bold = false) => new() { Text = text, Font = new Font("Segoe UI", Math.Max(8f, size * 0.85f), bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color, BackColor = Color.Transparent, AutoSize = false, AutoEllipsis = true, UseMnemonic = false };
    private static Label TextAt(string text, float size, Color color, int x, int y, int width, int height, bool bold = false)
    {
        var label = MakeLabel(text, size, color, bold);
        label.SetBounds(x, y, width, height);
        return label;
    }

    /// <summary>
    /// A primary button is filled red with white text; any other button is white with dark text and
    /// a light grey border.
    /// </summary>
    private static Button Button(string text, bool primary, EventHandler click)
    {
        var button = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Red : Color.White,
            ForeColor = primary ? Color.White : Ink,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
            FlatAppearance = { BorderColor = primary ? Red : Color.FromArgb(225, 227, 233), BorderSize = 1 }
        };
        button.Click += click;
        return button;
    }


    /// <summary>
    /// The path is relative to the application folder, with forward slashes converted for the
    /// platform. The loaded image is kept in images so Dispose can release it.
    /// </summary>
    private PictureBox Picture(string file, Rectangle rect)
    {
        var image = Image.FromFile(Path.Combine(AppContext.BaseDirectory, file.Replace('/', Path.DirectorySeparatorChar)));
        images.Add(image);
        return new PictureBox { Image = image, Bounds = rect, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
    }

    /// <summary>
    /// UseShellExecute hands the URL to the system's default handler, normally the browser. If the
    /// launch fails, the user sees a message instead of an exception.
    /// </summary>
    private void OpenPortal()
    {
        try
        {
            _ = Process.Start(new ProcessStartInfo(portalUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            _ = MessageBox.Show(this, "Não foi possível abrir o navegador. Tente novamente.", "Bee");
        }
    }

    /// <summary>
    /// Cards start 20 pixels from the left and are as wide as the body minus 48, but never narrower
    /// than 400. Adding them to body means SelectPage disposes them on the next page change.
    /// </summary>
    private Surface Card(int y, int height)
    {
        var card = new Surface { Left = 20, Top = y, Width = Math.Max(400, body.ClientSize.Width - 48), Height = height, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        body.Controls.Add(card);
        return card;
    }

    /// <summary>
    /// Title and subtitle go directly into body, so Reflow stretches them to the body's right edge.
    /// </summary>
    private void Heading(string title, string subtitle)
    {
        body.Controls.Add(TextAt(title, 25F, Ink, 28, 22, 680, 45, true));
        body.Controls.Add(TextAt(subtitle, 10F, Muted, 30, 73, 720, 34));
    }

    /// <summary>
    /// Rebuilds the body for the given page. Any title other than the four known ones leaves the
    /// body empty.
    /// </summary>
    public void SelectPage(string page)
    {
        selected = page;
        body.SuspendLayout();
        // The controls are copied to an array first, because removing items from a collection
        // while looping over it is not allowed.
        foreach (Control control in body.Controls.Cast<Control>().ToArray())
        {
            body.Controls.Remove(control);
            control.Dispose();
        }
        // These labels were just disposed, so they are forgotten here; only Home adds them again.
        machineLabels.Clear();
        connectivityLabels.Clear();
        // Resets scrolling so the new page opens at the top.
        body.AutoScrollPosition = Point.Empty;
        foreach (var item in navigation)
        {
            var active = item.Key == page;
            item.Value.BackColor = active ? Color.FromArgb(255, 234, 237) : Color.FromArgb(249, 250, 252);
            item.Value.ForeColor = active ? Red : Muted;
            item.Value.FlatAppearance.BorderSize = 0;
        }
        switch (page)
        {
            case "Minha máquina":
                Home();
                break;
            case "Chamados":
                Tickets();
                break;
            case "Chat":
                Chat();
                break;
            case "Notificações":
                Notifications();
                break;
        }
        body.ResumeLayout();
        Reflow();
        // RefreshMachine returns at once unless the machine page was selected.
        RefreshMachine();
    }

    /// <summary>
    /// Recomputes widths after a resize or page build. A label inside a card is only shrunk, never
    /// widened, to fit before the card's right edge minus 18, with at least 40 pixels. A label
    /// placed directly in the body is stretched to the body's width minus 22.
    /// </summary>
    private void Reflow()
    {
        foreach (var surface in body.Controls.OfType<Surface>())
        {
            surface.Width = Math.Max(400, body.ClientSize.Width - 48);
            foreach (var label in surface.Controls.OfType<Label>())
            {
                label.Width = Math.Max(40, Math.Min(label.Width, surface.Width - label.Left - 18));
            }
        }
        foreach (var label in body.Controls.OfType<Label>())
        {
            label.Width = Math.Max(100, body.ClientSize.Width - label.Left - 22);
        }
        foreach (var label in machineLabels.Values)
        {
            // Machine value labels take the body width minus 365, with at least 160: a 900-pixel
            // body gives 535.
            label.Width = Math.Max(160, body.ClientSize.Width - 365);
        }
    }

    /// <summary>
    /// Builds the machine page: a card with a three-column connectivity grid, and a machine card
    /// with collected fields, a portal QR code and a portal button.
    /// </summary>
    private void Home()
    {
        Heading("Tudo certo por aqui?", "Sua máquina, seus chamados e o suporte em um só lugar.");
        var connectivityCard = Card(112, 158);
        connectivityCard.Controls.Add(TextAt("CONECTIVIDADE DESTA MÁQUINA", 8F, Muted, 22, 12, 660, 22, true));
        var grid = new Panel { Left = 14, Top = 40, Width = connectivityCard.Width - 28, Height = 110, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.Transparent };
        // Places the grid cells in three equal columns of 55-pixel rows. With a 600-pixel grid,
        // index 4 lands in column 1, row 1, at x 200 and y 55.
        void Layout()
        {
            for (var index = 0; index < grid.Controls.Count; index++)
            {
                grid.Controls[index].SetBounds(index % 3 * grid.Width / 3, index / 3 * 55, grid.Width / 3, 55);
            }
        }
        grid.Resize += (_, _) => Layout();
        // The first value of each pair must match an entry name under data.connectivity in
        // machine.json; the second is only the label shown to the user.
        foreach (var (key, name) in new[] { ("zabbix", "Servidor Z"), ("glpi", "Servidor G"), ("hive", "Servidor H"), ("google", "Google"), ("microsoft", "Microsoft"), ("remote", "RemoteDesk") })
        {
            var cell = new Panel { Width = grid.Width / 3, Height = 67, BackColor = Color.Transparent };
            cell.Controls.Add(TextAt(name, 9F, Muted, 8, 4, 230, 22));
            var state = TextAt("○ Ainda não verificado", 10F, Muted, 8, 28, 230, 27, true);
            state.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            cell.Controls.Add(state);
            grid.Controls.Add(cell);
            // Stores the status label under that key so RefreshMachine can find it.
            connectivityLabels[key] = state;
        }
        connectivityCard.Controls.Add(grid);
        Layout();
        var card = Card(282, 252);
        card.Controls.Add(TextAt("ESTA É A SUA MÁQUINA", 8F, Muted, 22, 18, 450, 22, true));
        card.Controls.Add(TextAt(Environment.MachineName, 17F, Ink, 22, 44, 485, 35, true));
        (string key, string label)[] fields = [("serialnumber", "Série"), ("so", "Sistema"), ("username", "Usuário"), ("model", "Modelo")];
        var top = 94;
        foreach (var field in fields)
        {
            card.Controls.Add(TextAt(field.label, 9F, Muted, 23, top, 74, 25));
            var value = TextAt("Aguardando coleta", 10F, Ink, 104, top, 350, 27);
            value.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            machineLabels[field.key] = value;
            card.Controls.Add(value);
            top += 33;
        }
        // The QR code for the portal URL is generated as PNG bytes with error-correction level Q
        // and 5 pixels per module, then loaded into a bitmap.
        using var stream = new MemoryStream(PngByteQRCodeHelper.GetQRCode(portalUrl, QRCodeGenerator.ECCLevel.Q, 5, true));
        var bitmap = new Bitmap(stream);
        images.Add(bitmap);
        // Positioned from the card's width at build time and anchored right, so it follows the
        // card's right edge as the card resizes.
        var qr = new PictureBox { Image = bitmap, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(card.Width - 186, 39, 154, 154), Anchor = AnchorStyles.Top | AnchorStyles.Right, AccessibleName = "QR Code para acessar a máquina no portal, com login" };
        card.Controls.Add(qr);
        var open = Button("Abrir no portal ↗", false, (_, _) => OpenPortal());
        open.SetBounds(card.Width - 185, 201, 154, 32);
        open.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        card.Controls.Add(open);
    }

    private void Tickets()
    {
        Heading("Seus chamados", "Acompanhe o atendimento vinculado a esta máquina.");
        // Opens the draft dialog in plain ticket mode with an empty subject.
        var button = Button("+ Novo chamado", true, (_, _) => ShowDraft(false));
        button.SetBounds(28, 112, 184, 40);
        body.Controls.Add(button);
        var card = Card(172, 166);
        card.Controls.Add(TextAt("Seu histórico vai aparecer aqui", 18F, Ink, 24, 24, 650, 38, true));
        card.Controls.Add(TextAt("O portal ainda não está conectado à sua conta.\nNenhuma lista de chamados foi consultada.", 11F, Muted, 24, 74, 640, 58));
    }

    /// <summary>
    /// Builds the chat page and stores its transcript box and status label in fields, so
    /// RefreshChat can update them later.
    /// </summary>
    private void Chat()
    {
        var card = Card(18, 410);
        card.Controls.Add(TextAt("CONVERSA DESTA MÁQUINA", 8F, Muted, 22, 15, 600, 23, true));
        chatHistory = new RichTextBox
        {
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(248, 249, 252),
            Font = new Font("Segoe UI", 9F),
            DetectUrls = false,
            WordWrap = true,
            ScrollBars = RichTextBoxScrollBars.Vertical
        };
        chatHistory.SetBounds(23, 48, card.Width - 46, 232);
        chatHistory.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        card.Controls.Add(chatHistory);
        var compose = new TextBox { Multiline = true, MaxLength = 2000, WordWrap = true, ScrollBars = ScrollBars.Vertical, PlaceholderText = "Escreva sua mensagem…" };
        compose.SetBounds(23, 291, card.Width - 150, 65);
        compose.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        card.Controls.Add(compose);
        // Text that is empty or only whitespace is ignored.
        var send = Button("Enviar", true, (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(compose.Text))
            {
                return;
            }
            try
            {
                _ = Directory.CreateDirectory(chatOutbox);
                // Counts at most 1000 queued files. When 1000 are already waiting, the send fails
                // through the IOException path below, and the typed text stays in the box.
                if (Directory.EnumerateFiles(chatOutbox, "*.json").Take(1000).Count() >= 1000)
                {
                    throw new IOException("Chat queue full");
                }
                var clientId = Guid.NewGuid().ToString();
                var target = Path.Combine(chatOutbox, clientId + ".json");
                // Each message is named by a new GUID, and the client_id inside the JSON carries
                // the same value.
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { client_id = clientId, text = compose.Text }));
                // The message is written to a .tmp file first and only then renamed to .json, so
                // anything listing *.json never sees a half-written message. CreateNew fails
                // instead of overwriting if the file already exists, and Flush(true) pushes the
                // bytes to disk before the rename.
                using (var stream = new FileStream(target + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes);
                    stream.Flush(true);
                }
                File.Move(target + ".tmp", target);
                // The compose box is cleared only after the file is in place; the refresh then
                // shows the message as waiting to be sent.
                compose.Clear();
                RefreshChat();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _ = MessageBox.Show(this, "Não foi possível salvar a mensagem. Seu texto foi preservado.", "Bee");
            }
        });
        // Enter sends the message and is suppressed so no newline is added; Shift+Enter still
        // inserts a line break.
        compose.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && !e.Shift)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                send.PerformClick();
            }
        };
        send.SetBounds(card.Width - 113, 303, 90, 40);
        send.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        card.Controls.Add(send);
        chatStatus = TextAt("Aguardando sincronização…", 9F, Muted, 23, 369, card.Width - 46, 26);
        chatStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        card.Controls.Add(chatStatus);
        // The chat box is new, so the cache is cleared to force RefreshChat to fill it.
        lastChatText = "";
        RefreshChat();
    }

    /// <summary>
    /// Builds the transcript from chat.json, then appends queued outbox messages. Along the way it
    /// updates the read marker, the unread count on the sidebar button, alerts and the status line.
    /// </summary>
    private void RefreshChat()
    {
        try
        {
            var text = new StringBuilder();
            var operatorIds = new List<long>();
            var newestOperator = lastOperatorMessage;
            // Counts as focused only when the Chat page is selected and this window is visible,
            // not minimized and active. Only then are messages marked read.
            var chatFocused = selected == "Chat"
                && Visible
                && WindowState != FormWindowState.Minimized
                && ActiveForm == this;
            var conversationStatus = "Aguardando conexão.";
            var file = Path.Combine(stateRoot, "chat.json");
            if (File.Exists(file))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                var synchronized = document.RootElement.GetProperty("synchronized_at").GetDateTimeOffset();
                // The status reads as connected when ConnectionHealth.IsRecent accepts the
                // synchronized_at time, and as offline with queued messages otherwise.
                conversationStatus = ConnectionHealth.IsRecent(DateTimeOffset.UtcNow, synchronized) ? "Conectado" : "Sem conexão · mensagens ficam na fila";
                foreach (var item in document.RootElement.GetProperty("messages").EnumerateArray())
                {
                    var sender = item.GetProperty("sender").GetString();
                    var recordId = item.GetProperty("recid").GetInt64();
                    // Messages sent from this device show as the user's own; all others are
                    // labelled with their actor's name.
                    var speaker = sender == "device" ? "Você" : "Torrerix · " + item.GetProperty("actor").GetString();
                    // created_at is in Unix milliseconds and is shown in local time as day/month
                    // hour:minute.
                    var receivedAt = DateTimeOffset.FromUnixTimeMilliseconds(item.GetProperty("created_at").GetInt64()).ToLocalTime();
                    text.AppendLine($"{speaker} · {receivedAt:dd/MM HH:mm}");
                    text.AppendLine(item.GetProperty("text").GetString());
                    text.AppendLine();
                    // Only operator messages count toward unread totals and new-message alerts.
                    if (sender == "operator")
                    {
                        operatorIds.Add(recordId);
                        newestOperator = Math.Max(newestOperator, recordId);
                    }
                }
            }
            // Advances and saves the read marker only while the chat is focused. The value goes to
            // a temporary file and is then moved over the real one, written with invariant culture
            // so any locale can parse it back.
            if (chatFocused && newestOperator > readOperatorMessage)
            {
                readOperatorMessage = newestOperator;
                try
                {
                    _ = Directory.CreateDirectory(Path.GetDirectoryName(chatReadFile)!);
                    File.WriteAllText(chatReadFile + ".tmp", readOperatorMessage.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    File.Move(chatReadFile + ".tmp", chatReadFile, true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
            // For operator ids 5, 8 and 9 with 8 marked read, one is unread and the button reads
            // "Chat (1)".
            var unread = operatorIds.Count(id => id > readOperatorMessage);
            navigation["Chat"].Text = unread > 0 ? $"Chat ({unread})" : "Chat";
            // Alerts only when the chat is not focused, this is not the first refresh, and a
            // higher operator id has arrived. For example, 9 seen before and 12 now raises a
            // notice and an alert.
            if (!chatFocused && chatInitialized && newestOperator > lastOperatorMessage)
            {
                AddNotice("Nova mensagem da equipe Torrerix no Chat.");
                ShowChatAlert();
            }
            // Focusing the chat dismisses any open alert.
            if (chatFocused)
            {
                chatAlert?.Close();
                chatAlert = null;
            }
            lastOperatorMessage = newestOperator;
            chatInitialized = true;
            var pending = 0;
            if (Directory.Exists(chatOutbox))
            {
                // Queued messages come after the delivered ones and are labelled as waiting to be
                // sent; pending counts them for the status line.
                foreach (var path in Directory.EnumerateFiles(chatOutbox, "*.json").Take(1000))
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(path));
                    pending++;
                    text.AppendLine("Você · aguardando envio");
                    text.AppendLine(document.RootElement.GetProperty("text").GetString());
                    text.AppendLine();
                }
            }
            // chatHistory still refers to a disposed box after the user leaves the Chat page, so
            // the box is written only while Chat is shown and the box is alive.
            if (selected == "Chat" && chatHistory is { IsDisposed: false })
            {
                var value = text.Length == 0 ? "Nenhuma mensagem nesta conversa." : text.ToString();
                // The text is replaced and scrolled to the end only when it changed, so a user
                // scrolling back is not moved on every refresh.
                if (value != lastChatText)
                {
                    chatHistory.Text = value;
                    chatHistory.SelectionStart = chatHistory.TextLength;
                    chatHistory.ScrollToCaret();
                    lastChatText = value;
                }
                if (chatStatus is not null)
                {
                    chatStatus.Text = conversationStatus + (pending > 0 ? $" · {pending} na fila" : "");
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Shows one topmost alert for new operator messages. While an alert is open and not disposed,
    /// further calls do nothing.
    /// </summary>
    private void ShowChatAlert()
    {
        if (chatAlert is not null && !chatAlert.IsDisposed)
        {
            return;
        }
        var alert = new ChatAlertWindow
        {
            Text = "Torrerix · nova mensagem",
            ClientSize = new Size(420, 156),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            TopMost = true,
            StartPosition = FormStartPosition.CenterScreen,
            BackColor = Color.White
        };
        alert.Controls.Add(TextAt("Nova mensagem da equipe Torrerix", 16F, Ink, 22, 20, 374, 35, true));
        alert.Controls.Add(TextAt("Abra a conversa para ler e responder.", 11F, Muted, 22, 60, 374, 28));
        // Brings the main window back from hidden or minimized, activates it and opens the chat,
        // which marks the messages read.
        var open = Button("Abrir chat", true, (_, _) =>
        {
            alert.Close();
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            SelectPage("Chat");
        });
        open.SetBounds(22, 108, 175, 34);
        alert.Controls.Add(open);
        var close = Button("Fechar", false, (_, _) => alert.Close());
        close.SetBounds(213, 108, 175, 34);
        alert.Controls.Add(close);
        // However the alert closes, the field is cleared so the next new message can open a fresh
        // alert.
        alert.FormClosed += (_, _) =>
        {
            chatAlert = null;
            alert.Dispose();
        };
        chatAlert = alert;
        alert.Show();
    }

    private void Notifications()
    {
        Heading("Nada passa despercebido.", "Avisos importantes reunidos em um lugar.");
        var feed = Card(118, 280);
        feed.Controls.Add(TextAt("AVISOS DESTA SESSÃO", 8F, Muted, 22, 18, 600, 23, true));
        // Shows up to the four latest notices, newest first, separated by blank lines.
        var content = notices.Count == 0 ? "Nenhum aviso nesta sessão." : string.Join("\n\n", notices.TakeLast(4).Reverse());
        feed.Controls.Add(TextAt(content, 11F, Ink, 22, 57, 640, 185));
        var test = Card(417, 155);
        test.Controls.Add(TextAt("Notificações do Windows", 14F, Ink, 22, 20, 610, 29, true));
        test.Controls.Add(TextAt("Teste um aviso. O Windows pode silenciá-lo no modo Não perturbe.", 10F, Muted, 22, 57, 640, 30));
        // Records a notice, asks the host's notify callback for a system pop-up, and rebuilds this
        // page so the new notice appears.
        var button = Button("Testar pop-up", false, (_, _) =>
        {
            AddNotice("Aviso de teste solicitado.");
            notify("Bee · aviso de teste", "As notificações da central de suporte aparecerão aqui.");
            SelectPage("Notificações");
        });
        button.SetBounds(22, 99, 166, 36);
        test.Controls.Add(button);
    }

    /// <summary>
    /// Prefixes each notice with the local hour and minute and keeps only the latest 30, dropping
    /// the oldest first.
    /// </summary>
    public void AddNotice(string text)
    {
        notices.Add($"{DateTime.Now:HH:mm}  {text}");
        if (notices.Count > 30)
        {
            notices.RemoveAt(0);
        }
    }

    /// <summary>
    /// Called by the host with the latest connection state and footer message. A notice is added
    /// only when the state flips, and a pop-up is requested only when going offline.
    /// </summary>
    public void UpdateConnection(bool online, string message)
    {
        connection.Text = online ? "●  Conectado" : "○  Sem conexão";
        connection.ForeColor = online ? Color.FromArgb(22, 128, 74) : Muted;
        footer.Text = message;
        if (previousOnline is { } wasOnline && wasOnline != online)
        {
            AddNotice(online ? "Conexão restabelecida." : "Sem conexão confirmada.");
            if (!online)
            {
                notify("Bee · conexão interrompida", "As coletas já salvas permanecem na fila local.");
            }
        }
        previousOnline = online;
        // Both refreshes run on every report; each one returns early or leaves its controls alone
        // when its page is not shown.
        RefreshMachine();
        RefreshChat();
    }

    /// <summary>
    /// Fills the machine page from machine.json. Connectivity labels are reset first so a failed
    /// read leaves them unverified, while machine fields keep their last text.
    /// </summary>
    private void RefreshMachine()
    {
        if (selected != "Minha máquina")
        {
            return;
        }
        foreach (var label in connectivityLabels.Values)
        {
            label.Text = "○ Ainda não verificado";
            label.ForeColor = Muted;
        }
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(stateRoot, "machine.json")));
            var root = document.RootElement.GetProperty("data");
            foreach (var item in machineLabels)
            {
                // A missing or null property shows as unavailable. Otherwise the element's own
                // text is used, such as a string's value or a number's digits.
                item.Value.Text = root.TryGetProperty(item.Key, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : "Não disponível";
            }
            foreach (var item in connectivityLabels)
            {
                item.Value.Text = "○ Ainda não verificado";
                item.Value.ForeColor = Muted;
                if (root.TryGetProperty("connectivity", out var connectivity) && connectivity.TryGetProperty(item.Key, out var result))
                {
                    var checkedAt = DateTimeOffset.FromUnixTimeMilliseconds(result.GetProperty("checked_at").GetInt64());
                    var age = DateTimeOffset.UtcNow - checkedAt;
                    var status = result.GetProperty("status").GetString();
                    // Latency is appended only when it is a number, for example " · 23 ms".
                    var latency = result.GetProperty("latency_ms").ValueKind == JsonValueKind.Number ? " · " + result.GetProperty("latency_ms").GetInt64() + " ms" : "";
                    // A check counts as stale when it is more than 180 seconds old or more than 5
                    // seconds in the future. For example, one from 200 seconds ago shows as having
                    // no recent check, whatever its status.
                    item.Value.Text = age.TotalSeconds is > 180 or < -5
                        ? "○ Sem verificação recente"
                        : status switch
                        {
                            "online" => "● Online" + latency,
                            "no_reply" => "○ Sem resposta ICMP",
                            "restricted" => "○ Acesso restrito",
                            _ => "○ Indisponível"
                        };
                    // Green only for a fresh online result; every other case uses the muted
                    // colour.
                    item.Value.ForeColor = status == "online" && age.TotalSeconds is >= -5 and <= 180 ? Color.FromArgb(22, 128, 74) : Muted;
                    // The tooltip shows the checked target, the method and the local check time.
                    connectivityTips.SetToolTip(item.Value, $"{result.GetProperty("target").GetString()} | {result.GetProperty("method").GetString()} | {checkedAt.ToLocalTime():HH:mm:ss}");
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Opens a modal dialog that saves a help request only as a local JSON draft. In remote mode
    /// the subject is filled in for the user.
    /// </summary>
    private void ShowDraft(bool remote)
    {
        using var form = new Form
        {
            Text = remote ? "Bee · ajuda remota" : "Bee · novo chamado",
            ClientSize = new Size(580, 465),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White,
            Font = Font
        };
        form.Controls.Add(TextAt("Conte com a gente.", 22F, Ink, 25, 19, 525, 44, true));
        form.Controls.Add(TextAt("Rascunho local · o portal ainda não recebe esta solicitação.", 10F, Muted, 27, 71, 520, 39));
        form.Controls.Add(TextAt("Assunto", 10F, Ink, 27, 122, 510, 23, true));
        var subject = new TextBox { MaxLength = 140, PlaceholderText = "Ex.: preciso de ajuda com meu computador", Text = remote ? "Solicitação de ajuda remota" : "" };
        subject.SetBounds(27, 150, 525, 31);
        form.Controls.Add(subject);
        form.Controls.Add(TextAt("O que aconteceu?", 10F, Ink, 27, 201, 510, 23, true));
        var description = new TextBox { Multiline = true, MaxLength = 5000, ScrollBars = ScrollBars.Vertical };
        description.SetBounds(27, 230, 525, 126);
        form.Controls.Add(description);
        form.Controls.Add(TextAt("Máquina: " + Environment.MachineName, 9F, Muted, 27, 375, 520, 24));
        var submit = Button("Salvar rascunho", true, (_, _) =>
        {
            // Both fields must contain non-whitespace text before anything is saved.
            if (string.IsNullOrWhiteSpace(subject.Text) || string.IsNullOrWhiteSpace(description.Text))
            {
                _ = MessageBox.Show(form, "Preencha o assunto e a descrição.", "Bee");
                return;
            }
            try
            {
                _ = Directory.CreateDirectory(draftsRoot);
                var id = Guid.NewGuid().ToString();
                // The file name starts with a UTC timestamp so drafts sort by creation time,
                // followed by a GUID that keeps names unique within the same second.
                File.WriteAllText(Path.Combine(draftsRoot, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + id + ".json"), JsonSerializer.Serialize(new { id, subject = subject.Text.Trim(), description = description.Text.Trim(), machine = Environment.MachineName, remote, created_at = DateTimeOffset.UtcNow, status = "local-draft-not-submitted" }));
                AddNotice("Rascunho salvo neste computador. Não enviado ao suporte.");
                form.DialogResult = DialogResult.OK;
                form.Close();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _ = MessageBox.Show(form, "Não foi possível salvar. Seu texto continua nesta janela.", "Bee");
            }
        });
        submit.SetBounds(349, 414, 203, 35);
        form.Controls.Add(submit);
        form.AcceptButton = submit;
        // After a successful save, the window switches to the tickets page; the using block
        // disposes the dialog either way.
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            SelectPage("Chamados");
        }
    }

    /// <summary>
    /// Saves one PNG per page into the given folder. CreateControl creates the window handles, so
    /// the pages can be laid out and drawn without showing the window.
    /// </summary>
    public void RenderPreview(string directory)
    {
        _ = Directory.CreateDirectory(directory);
        CreateControl();
        foreach (var page in new[] { "Minha máquina", "Chamados", "Chat", "Notificações" })
        {
            SelectPage(page);
            PerformLayout();
            using var image = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.Clear(BackColor);
                RenderChildren(this, graphics, Point.Empty);
            }
            image.Save(Path.Combine(directory, page == "Minha máquina" ? "machine.png" : page == "Chamados" ? "tickets.png" : page == "Chat" ? "chat.png" : "notifications.png"));
        }
    }

    /// <summary>
    /// Draws each child at its offset added to its parent's, clipped to its bounds, and then
    /// recurses into its own children. Children are walked in reverse because index 0 is the front
    /// of the z-order, so back controls are drawn first and front ones on top.
    /// </summary>
    private static void RenderChildren(Control parent, Graphics graphics, Point origin)
    {
        parent.PerformLayout();
        foreach (var child in parent.Controls.Cast<Control>().Reverse())
        {
            // Zero-size controls are skipped because a bitmap needs a positive width and height.
            if (child.Width <= 0 || child.Height <= 0)
            {
                continue;
            }
            var location = new Point(origin.X + child.Left, origin.Y + child.Top);
            // Saving and restoring the graphics state undoes each child's clip before its next
            // sibling is drawn.
            var state = graphics.Save();
            graphics.SetClip(new Rectangle(location, child.Size), CombineMode.Intersect);
            using var bitmap = new Bitmap(child.Width, child.Height);
            child.DrawToBitmap(bitmap, new Rectangle(Point.Empty, child.Size));
            graphics.DrawImageUnscaled(bitmap, location);
            RenderChildren(child, graphics, location);
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// Releases the tooltip, every image kept in images and the window icon, then lets the base
    /// form dispose its controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            connectivityTips.Dispose();
            foreach (var image in images)
            {
                image.Dispose();
            }
            Icon?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Shared palette: Ink for main text, Muted for secondary text and inactive states, and Red for
    /// primary actions and the active page.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(24, 27, 34);
    private static readonly Color Muted = Color.FromArgb(111, 117, 128);
    private static readonly Color Red = Color.FromArgb(230, 0, 26);
}
