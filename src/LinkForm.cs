/*
 * A tray window pairs this computer with a phone and relays clipboard changes both ways through an
 * HTTP relay. NewPair registers with the relay, makes a random 32-byte key and shows both in a QR
 * code. ReceiveLoop polls for the peer's packets, decrypts them and writes them to the clipboard.
 * Local clipboard notifications are debounced into CaptureClipboard, which feeds a one-slot
 * channel that SendLoop drains. The shared fields session, paired, paused, busy and generation
 * keep the two loops, the buttons and the timers consistent. The session is saved to disk under
 * per-user DPAPI protection.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading.Channels;
using QRCoder;

namespace IxreTra;

/// <summary>
/// The form lives for the whole process. Closing it only hides it, unless the tray's Exit item is
/// used.
/// </summary>
internal sealed class LinkForm : Form
{
    /// <summary>
    /// Windows raises this counter on every clipboard change, including changes this app makes
    /// itself.
    /// </summary>
    [DllImport("user32.dll")] static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] static extern bool AddClipboardFormatListener(nint h);
    [DllImport("user32.dll")] static extern bool RemoveClipboardFormatListener(nint h);
    static readonly string Base = Environment.GetEnvironmentVariable("IXRETRA_RELAY") ?? "https://relay.clipsync.example/ixretra/v1";
    /// <summary>
    /// Holds the DPAPI-protected session JSON. A sibling ".paused" file marks the pause setting.
    /// </summary>
    static readonly string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxreTra", "link.dat");
    readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(90) };
    readonly Panel pairingPanel = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top };
    readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Has room for one payload and drops the oldest when full, so a burst of copies collapses to
    /// the newest one.
    /// </summary>
    readonly Channel<ClipboardPayload> outgoing = Channel.CreateBounded<ClipboardPayload>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest });
    readonly Label status = new() { AutoSize = false, Height = 46, Text = "Ready to link", ForeColor = Color.LightSkyBlue };
    readonly PictureBox qr = new() { Width = 280, Height = 280, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
    readonly TextBox code = new() { ReadOnly = true, Multiline = true, Height = 58, ScrollBars = ScrollBars.Vertical, Visible = false };
    readonly Button pair = new() { Text = "Create pairing QR code", Height = 42, AutoSize = true };
    readonly Button pause = new() { Text = "Pause sync", Height = 42, AutoSize = true };
    readonly Button unlink = new() { Text = "Unlink phone", Height = 42, AutoSize = true };
    readonly CheckBox startup = new() { Text = "Start with Windows", AutoSize = true };
    readonly NotifyIcon tray = new() { Icon = AppIcon(), Text = "IxreTra", Visible = true };
    readonly System.Windows.Forms.Timer expiry = new() { Interval = 1000 };
    /// <summary>
    /// The current link. A loop takes a copy of it and drops its own result if the field no longer
    /// matches that copy after an await.
    /// </summary>
    Session? session;
    /// <summary>
    /// The clipboard sequence number taken right after a remote payload is written, so that write
    /// is not sent back to the phone.
    /// </summary>
    uint remoteSequence;
    bool applyingRemote;
    readonly System.Windows.Forms.Timer captureTimer = new() { Interval = 80 };
    string? pairingCode;
    DateTimeOffset pairingExpiry;
    /// <summary>
    /// Goes up on every local clipboard change. Received or encoded payloads whose snapshot no
    /// longer matches are dropped, so the newest local copy wins.
    /// </summary>
    long generation;
    /// <summary>
    /// The seq of the last message fetched. Each poll asks only for messages after it, and it
    /// resets to 0 when a link is created or lost.
    /// </summary>
    long cursor;
    bool paired, paused, exiting, busy;
    /// <summary>
    /// The version the peer reports. At 3 or above, large images may be re-encoded or sent as JPEG.
    /// </summary>
    int peerVersion = 2;
    /// <summary>
    /// The session whose /capabilities and /device calls already succeeded, so they run once per
    /// link.
    /// </summary>
    Session? negotiated;

    /// <summary>
    /// With background set and a saved session, the window hides as soon as it is first shown.
    /// </summary>
    public LinkForm(bool background = false)
    {
        Icon = AppIcon();
        BuildUi();
        pair.Click += async (_, _) => await NewPair();
        pause.Click += (_, _) =>
        {
            // Turning pause on writes the marker file and turning it off deletes it. Any queued
            // payload is thrown away either way.
            paused = !paused; pause.Text = paused ? "Resume sync" : "Pause sync";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
                if (paused) File.WriteAllText(StateFile + ".paused", "1");
                else File.Delete(StateFile + ".paused");
            }
            catch { MessageBox.Show("Could not save the pause setting."); }
            outgoing.Reader.TryRead(out _);
            SetStatus(paused ? "Paused" : "Connecting");
        };
        unlink.Click += async (_, _) => await Unlink();
        code.Click += (_, _) => code.SelectAll();
        qr.Click += (_, _) => { if (pairingCode != null) { Clipboard.SetText(pairingCode); MessageBox.Show("Pairing code copied. Paste it into Privolix if you cannot scan the QR code."); } };
        // If a Run entry already exists, it is rewritten to point at the current executable path.
        // EnsureStartup can overwrite it later with the --background flag.
        startup.Checked = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("IxreTra") is not null;
        if (startup.Checked)
            try
            {
                using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
                run.SetValue("IxreTra", $"\"{Environment.ProcessPath}\"");
            }
            catch { SetStatus("Could not update the Windows startup path"); }
        startup.CheckedChanged += (_, _) =>
        {
            try
            {
                using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
                if (startup.Checked) run.SetValue("IxreTra", $"\"{Environment.ProcessPath}\"");
                else run.DeleteValue("IxreTra", false);
            }
            catch { MessageBox.Show("Could not change Windows startup settings."); }
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
        menu.Items.Add("Exit", null, (_, _) => { exiting = true; Close(); });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => { Show(); Activate(); };
        FormClosing += (_, e) =>
        {
            // A user close only hides the window so syncing goes on. The Exit item sets exiting
            // first so the close goes through.
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };
        FormClosed += (_, _) =>
        {
            // Cancelling the token ends both loops. The listener added in Shown is removed here as
            // well.
            shutdown.Cancel();
            tray.Dispose();
            http.Dispose();
            expiry.Stop();
            captureTimer.Stop();
            RemoveClipboardFormatListener(Handle);
        };
        Shown += async (_, _) =>
        {
            // The listener is added only here, once the window handle exists. The loops start
            // without being awaited, and they wait while there is no session.
            AddClipboardFormatListener(Handle);
            LoadSession();
            EnsureStartup();
            RefreshControls();
            if (background && session is not null) Hide();
            _ = ReceiveLoop();
            _ = SendLoop();
            if (session is null) await NewPair();
        };
        expiry.Tick += (_, _) =>
        {
            // Ticks every second. An unscanned code is cleared once the expiry time from the
            // server has passed.
            if (pairingCode != null && !paired && DateTimeOffset.UtcNow >= pairingExpiry)
            {
                ClearQr();
                SetStatus("QR code expired — create a new one");
            }
        };
        expiry.Start();
        // Each clipboard notification restarts this 80 ms timer, so a run of quick changes leads
        // to a single capture.
        captureTimer.Tick += async (_, _) => { captureTimer.Stop(); await CaptureClipboard(); };
    }

    void BuildUi()
    {
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "IxreTra";
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(590, 730);
        MinimumSize = new Size(450, 380);
        BackColor = Color.FromArgb(24, 29, 39);
        ForeColor = Color.FromArgb(235, 240, 248);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true, Padding = new Padding(24), GrowStyle = TableLayoutPanelGrowStyle.AddRows };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(root);
        var labels = new List<Label>();
        int row = 0;
        FlowLayoutPanel actions;
        void Add(Control c)
        {
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(c, 0, row++);
        }
        void Lbl(string text, float size, bool bold = false)
        {
            var l = new Label { Text = text, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 12), ForeColor = ForeColor, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) };
            labels.Add(l);
            Add(l);
        }
        // Checks the link first. The file's image is copied into a new Bitmap so the file handle
        // can be released when the loaded image is disposed.
        async void SendImage(object? _, EventArgs __)
        {
            if (!paired || paused) { SetStatus("Link your phone first."); return; }
            using var picker = new OpenFileDialog { Title = "Send image to phone", Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*" };
            if (picker.ShowDialog() != DialogResult.OK) return;
            try { using var image = Image.FromFile(picker.FileName); await QueueImage(new Bitmap(image), generation); }
            catch { SetStatus("Could not read image. Use a supported image under 4 MB after conversion."); }
        }
        void UpdateWrapping()
        {
            // Labels, buttons and the QR panel wrap to the usable width: client width minus
            // padding and a scrollbar, never below 200 pixels.
            int width = Math.Max(200, root.ClientSize.Width - root.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
            foreach (var l in labels) l.MaximumSize = new Size(width, 0);
            actions.MaximumSize = new Size(width, 0);
            pairingPanel.MaximumSize = new Size(width, 0);
        }
        var icon = new PictureBox { Image = (Icon ?? AppIcon()).ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Width = 48, Height = 48, Margin = new Padding(0, 0, 0, 14) };
        Add(icon);
        Lbl("IxreTra", 23, true);
        Lbl("Your phone and computer, connected anywhere.", 10);
        status.AutoSize = true; status.Dock = DockStyle.Top; status.Margin = new Padding(0, 2, 0, 18);
        labels.Add(status);
        Add(status);
        qr.Size = new Size(260, 260); qr.Dock = DockStyle.Top; qr.Margin = new Padding(0); qr.BackColor = Color.White;
        var qrFrame = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, Padding = new Padding(12), BackColor = Color.White };
        qrFrame.Controls.Add(qr, 0, 0);
        pairingPanel.Controls.Add(qrFrame);
        pairingPanel.Margin = new Padding(0, 0, 0, 16);
        Add(pairingPanel);
        code.Dock = DockStyle.Top; code.Height = 64; code.Width = 420; code.WordWrap = true;
        code.Margin = new Padding(0, 0, 0, 12);
        Add(code);
        actions = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0, 0, 0, 8) };
        var choose = new Button { Text = "Send image…" };
        foreach (var b in new[] { pair, pause, unlink, choose })
        {
            b.AutoSize = true; b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.Padding = new Padding(12, 8, 12, 8); b.Margin = new Padding(0, 0, 8, 8);
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(88, 109, 139);
            b.BackColor = Color.FromArgb(43, 57, 78); b.ForeColor = Color.White; b.UseVisualStyleBackColor = false;
            actions.Controls.Add(b);
        }
        Add(actions);
        choose.Click += SendImage;
        Lbl("Starts automatically when you sign in. Sync reconnects on its own.", 10);
        Add(startup);
        Lbl("Phone setup", 12, true);
        Lbl("Privolix Settings → Clipboard & Screenshots → Computer clipboard sync → Scan computer QR code.", 10);
        Lbl("Text and images · LTE and Wi-Fi · encrypted on your devices", 10);
        Lbl("Close this window to keep syncing. Reopen it from the system tray. Photos are optimized for faster delivery.", 9);
        // A last row at 100% height soaks up spare space, so the auto-sized rows stay packed at
        // the top.
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, row);
        root.SizeChanged += (_, _) => UpdateWrapping();
        Shown += (_, _) => UpdateWrapping();
    }

    static Icon AppIcon()
    {
        using var stream = typeof(LinkForm).Assembly.GetManifestResourceStream("IxreTra.privolix.ico");
        // Falls back to the stock application icon when the embedded resource is missing.
        return stream == null ? SystemIcons.Application : new Icon(stream);
    }
    /// <summary>
    /// Registers an autostart entry with --background only while a session exists. SaveSession
    /// removes the entry when the session is cleared.
    /// </summary>
    void EnsureStartup()
    {
        if (session is null) return;
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
            run.SetValue("IxreTra", "\"" + Environment.ProcessPath + "\" --background");
        }
        catch { SetStatus("Windows could not save automatic startup"); }
    }
    void SetStatus(string text) { if (!IsDisposed) status.Text = text; }
    void RefreshControls()
    {
        // busy turns off pair and unlink while a pairing or revoke call is running. The pairing
        // controls are shown only until the phone reports it is paired.
        pair.Enabled = !busy && !paired; unlink.Enabled = session != null && !busy; pause.Enabled = paired;
        pairingPanel.Visible = !paired; qr.Visible = !paired; code.Visible = pairingCode != null; pair.Visible = !paired;
    }
    void ClearQr()
    {
        pairingCode = null; code.Text = ""; code.Visible = false;
        // The old bitmap is detached before it is disposed, so the PictureBox never paints an
        // image that has been freed.
        var old = qr.Image; qr.Image = null; old?.Dispose();
    }
    /// <summary>
    /// Sends a GET when there is no body and a POST of JSON otherwise, with the session token as
    /// the Bearer value. A 401 becomes UnauthorizedAccessException, which the loops treat as a lost
    /// link. Other failure codes throw HttpRequestException. Replies over 8 MiB throw
    /// InvalidDataException, and the root element is cloned before it is returned.
    /// </summary>
    async Task<JsonElement> Api(string path, Session? auth = null, object? body = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, Base + path);
        if (auth != null) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.Token);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(req, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException();
        response.EnsureSuccessStatusCode();
        var raw = await response.Content.ReadAsByteArrayAsync(ct);
        if (raw.Length > ClipboardPayload.MaxResponse) throw new InvalidDataException();
        return JsonDocument.Parse(raw).RootElement.Clone();
    }
    void LoadSession()
    {
        // Pause is always reset at startup: the marker file is deleted, so sync resumes on every
        // launch.
        paused = false; if (File.Exists(StateFile + ".paused")) File.Delete(StateFile + ".paused");
        // If decryption or parsing fails, session stays null, which starts a new pairing in Shown.
        try { if (File.Exists(StateFile)) session = JsonSerializer.Deserialize<Session>(ProtectedData.Unprotect(File.ReadAllBytes(StateFile), null, DataProtectionScope.CurrentUser)); }
        catch { SetStatus("Saved link could not be opened. Create a new link."); }
    }
    void SaveSession()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        // A null session deletes the state file and the autostart entry. Errors from the registry
        // are ignored.
        if (session is null) { if (File.Exists(StateFile)) File.Delete(StateFile); try { using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true); run?.DeleteValue("IxreTra", false); } catch { } return; }
        var data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(session), null, DataProtectionScope.CurrentUser);
        // The data goes to a temporary file that then replaces the target, so a crash does not
        // leave a half-written link.dat.
        File.WriteAllBytes(StateFile + ".tmp", data); File.Move(StateFile + ".tmp", StateFile, true);
    }
    async Task NewPair()
    {
        // The guard keeps a second click or the startup call from running while a pairing is in
        // progress or already done.
        if (busy || paired) return;
        busy = true; RefreshControls(); SetStatus("Creating QR code…");
        try
        {
            // Any older link is revoked on the relay before it is forgotten. If revoke fails, the
            // catch below leaves that session in place.
            if (session is not null) await Api("/revoke", session, new { });
            session = null; SaveSession(); ClearQr(); cursor = 0;
            outgoing.Reader.TryRead(out _);
            var b = await Api("/pair", null, new { name = Environment.MachineName, platform = "windows" });
            // The 32 random bytes are the shared key. It is passed to the phone only inside the QR
            // code or the copyable text, never in an API body here.
            var seed = RandomNumberGenerator.GetBytes(32);
            session = new Session(b.GetProperty("id").GetString()!, b.GetProperty("token").GetString()!, Crypto.Url(seed));
            SaveSession(); EnsureStartup();
            pairingCode = $"swydeclip://pair?v=1&id={session.Id}&code={b.GetProperty("code").GetString()}&key={session.Key}";
            // The server gives expires in Unix milliseconds. The expiry timer compares it against
            // the current time.
            pairingExpiry = DateTimeOffset.FromUnixTimeMilliseconds(b.GetProperty("expires").GetInt64());
            using var gen = new QRCodeGenerator(); using var qrData = gen.CreateQrCode(pairingCode, QRCodeGenerator.ECCLevel.M);
            // GetGraphic(6) draws each module 6 pixels wide. The decoded image is copied into a
            // new Bitmap because a GDI+ image needs its source stream to stay open.
            using var png = new PngByteQRCode(qrData); using var qrImageStream = new MemoryStream(png.GetGraphic(6));
            using var qrImage = Image.FromStream(qrImageStream); qr.Image = new Bitmap(qrImage);
            code.Text = pairingCode; SetStatus("Scan with Privolix · code expires in 5 minutes");
        }
        catch { SetStatus("Unable to connect. Check your internet connection and retry."); }
        finally { busy = false; RefreshControls(); }
    }
    async Task Unlink()
    {
        // Asks for confirmation. The local link is cleared only after the relay accepts the
        // revoke, and only if no new pairing replaced it in the meantime.
        if (session is null || busy || MessageBox.Show("Remove this link from both devices?", "Unlink", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        busy = true; RefreshControls(); var s = session;
        try { await Api("/revoke", s, new { }); if (session == s) { session = null; paired = false; outgoing.Reader.TryRead(out _); SaveSession(); ClearQr(); SetStatus("Unlinked"); } }
        catch { SetStatus("Could not unlink. Reconnect and try again."); }
        finally { busy = false; RefreshControls(); }
    }
    /// <summary>
    /// Called when the relay answers 401. It acts only if s is still the current session, so a late
    /// reply from an old link cannot wipe a new one.
    /// </summary>
    void LostLink(Session s)
    {
        if (session != s) return;
        session = null; paired = false; cursor = 0; outgoing.Reader.TryRead(out _);
        ClearQr(); SaveSession(); SetStatus("Phone unlinked — create a new QR code"); RefreshControls();
    }
    async Task ReceiveLoop()
    {
        var ct = shutdown.Token;
        // Backoff doubles after each failure and resets after each successful poll: 500, 1000,
        // 2000 ms and so on, capped at 60000 ms.
        int backoff = 500;
        while (!ct.IsCancellationRequested)
        {
            var s = session;
            try
            {
                if (s is null || paused || busy) { await Task.Delay(1000, ct); continue; }
                if (negotiated != s)
                {
                    var cap = await Api("/capabilities", s, new { version = 3 }, ct);
                    peerVersion = cap.GetProperty("peerVersion").GetInt32();
                    await Api("/device", s, new { name = Environment.MachineName, platform = "windows" }, ct);
                    negotiated = s;
                }
                // Before pairing completes, /status is checked every 2 seconds. Once it reports
                // paired, the QR code is removed and message polling starts.
                if (!paired)
                {
                    var st = await Api("/status", s, null, ct);
                    if (session != s) continue;
                    paired = st.GetProperty("paired").GetBoolean();
                    if (paired) { ClearQr(); SetStatus("Connected · copy new text to sync"); RefreshControls(); }
                    else { await Task.Delay(2000, ct); continue; }
                }
                // A snapshot of generation is taken before the fetch. If a local copy happens
                // while the request is pending, the received payload is not applied.
                var gen = generation;
                var m = await Api($"/messages?after={cursor}", s, null, ct);
                if (session != s) continue;
                backoff = 500;
                // Set before the packet is opened, so a failure's status stays until the next answer.
                if (!paused) SetStatus("Connected · LTE and Wi-Fi");
                peerVersion = m.TryGetProperty("peerVersion", out var pv) ? pv.GetInt32() : peerVersion;
                if (m.GetProperty("packet").ValueKind != JsonValueKind.Null)
                    try
                    {
                        var decoded = Crypto.DecryptPayload(s.Key, s.Id, m.GetProperty("packet"));
                        if (!paused && generation == gen)
                        {
                            // applyingRemote stops WndProc from counting this write as a local
                            // change. The sequence number recorded after the write stops it from
                            // being echoed later.
                            applyingRemote = true;
                            try
                            {
                                if (decoded.Png is not null)
                                {
                                    using var memory = new MemoryStream(decoded.Png);
                                    using var image = Image.FromStream(memory); using var bitmap = new Bitmap(image);
                                    var data = new DataObject();
                                    data.SetData(DataFormats.Bitmap, true, bitmap);
                                    // For PNG payloads, the raw bytes are also offered under the
                                    // "PNG" format alongside the bitmap.
                                    if (decoded.Mime == "image/png") data.SetData("PNG", false, new MemoryStream(decoded.Png));
                                    Clipboard.SetDataObject(data, true);
                                }
                                else if (!string.IsNullOrEmpty(decoded.Text)) Clipboard.SetText(decoded.Text);
                                remoteSequence = GetClipboardSequenceNumber();
                            }
                            finally { applyingRemote = false; }
                        }
                    }
                    catch (ExternalException) { SetStatus("Clipboard busy — copy again to retry"); }
                    catch (Exception ex) when (ex is InvalidDataException or ArgumentException or JsonException) { SetStatus("Unsupported or oversized clipboard image"); }
                    catch (CryptographicException) { SetStatus("Could not authenticate clipboard data"); }
                // The cursor moves past this message even when decryption or the clipboard write
                // failed, so a bad packet is not fetched again.
                cursor = m.GetProperty("seq").GetInt64();
            }
            catch (UnauthorizedAccessException) { if (s != null) LostLink(s); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch
            {
                SetStatus(paused ? "Paused" : "Offline — reconnecting");
                try { await Task.Delay(backoff, ct); } catch { break; }
                backoff = Math.Min(backoff * 2, 60000);
            }
        }
    }
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // For message 0x031D, a change is counted only when this app is not writing a remote
        // payload and the sequence number differs from the one it last wrote.
        if (m.Msg == 0x031D && !applyingRemote && GetClipboardSequenceNumber() != remoteSequence)
        {
            generation++; captureTimer.Stop(); captureTimer.Start();
        }
    }
    async Task CaptureClipboard()
    {
        // The sequence is checked again after the debounce, so a change caused by a remote write
        // is still skipped.
        if (!paired || paused || busy || GetClipboardSequenceNumber() == remoteSequence) return;
        try
        {
            // Raw PNG data on the clipboard is preferred. Above 393216 bytes (384 KiB), and only
            // when the peer is version 3 or newer, it is re-encoded through QueueImage. Otherwise
            // the bytes are sent as they are.
            if (Clipboard.TryGetData("PNG", out MemoryStream? ps) && ps is not null)
            {
                var bytes = ps.ToArray(); ClipboardPayload.ValidatePng(bytes);
                if (peerVersion >= 3 && bytes.Length > 393216)
                {
                    using var ms = new MemoryStream(bytes); using var img = Image.FromStream(ms);
                    await QueueImage(new Bitmap(img), generation);
                }
                else outgoing.Writer.TryWrite(new(null, bytes, "image/png"));
            }
            else if (Clipboard.ContainsImage())
            {
                using var image = Clipboard.GetImage();
                if (image is not null) await QueueImage(new Bitmap(image), generation);
            }
            else if (Clipboard.ContainsText())
            {
                var text = Clipboard.GetText();
                // Empty text is skipped, as is text over 60,000 UTF-8 bytes.
                if (text.Length > 0 && Encoding.UTF8.GetByteCount(text) <= 60_000) outgoing.Writer.TryWrite(new ClipboardPayload(text, null, "image/png"));
            }
        }
        catch (ExternalException) { SetStatus("Clipboard busy — copy again to retry"); }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException) { SetStatus("Clipboard image is unsupported or too large"); }
    }
    /// <summary>
    /// Encodes on a worker thread, then queues the result only if no newer local change arrived in
    /// the meantime and the link is still active and not paused.
    /// </summary>
    async Task QueueImage(Bitmap bitmap, long gen)
    {
        try
        {
            var payload = await Task.Run(() =>
            {
                using (bitmap)
                {
                    // Images over 64 million pixels are refused. For example, 8000×8000 is
                    // accepted but 8001×8000 throws.
                    if ((long)bitmap.Width * bitmap.Height > 64_000_000L) throw new InvalidDataException();
                    // The longest side starts at 2560 pixels or less, and each retry shrinks the
                    // scale by a quarter. For example, 5120×2880 starts at 0.5 (2560×1440), then
                    // 0.375 (1920×1080).
                    double scale = Math.Min(1.0, 2560.0 / Math.Max(bitmap.Width, bitmap.Height));
                    while (true)
                    {
                        using var scaled = new Bitmap(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale)));
                        using (var graphics = Graphics.FromImage(scaled)) graphics.DrawImage(bitmap, 0, 0, scaled.Width, scaled.Height);
                        using var memory = new MemoryStream(); scaled.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                        var bytes = memory.ToArray();
                        // For peers at version 3 or newer, an opaque image whose PNG is over 384
                        // KiB is tried as a quality-90 JPEG. The JPEG is kept only if it is under
                        // 55% of the PNG size and at most 4 MiB, so a 1,000,000-byte PNG needs a
                        // JPEG under 550,000 bytes.
                        if (peerVersion >= 3 && bytes.Length > 393216 && Opaque(scaled))
                        {
                            using var jpeg = new MemoryStream();
                            using var quality = new System.Drawing.Imaging.EncoderParameters(1);
                            quality.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                            var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                            scaled.Save(jpeg, codec, quality);
                            if (jpeg.Length < bytes.Length * 0.55 && jpeg.Length <= ClipboardPayload.MaxImage) return new ClipboardPayload(null, jpeg.ToArray(), "image/jpeg");
                        }
                        if (bytes.Length <= ClipboardPayload.MaxImage) { ClipboardPayload.ValidatePng(bytes); return new ClipboardPayload(null, bytes, "image/png"); }
                        // The image keeps shrinking until the PNG fits in 4 MiB, and it fails once
                        // the longest side is 512 pixels or less.
                        if (Math.Max(scaled.Width, scaled.Height) <= 512) throw new InvalidDataException();
                        scale *= .75;
                    }
                }
            });
            if (gen == generation && paired && !paused) outgoing.Writer.TryWrite(payload);
        }
        catch { SetStatus("Image is unavailable or larger than 4 MB after PNG conversion"); }
    }
    /// <summary>
    /// Locks the pixels as 32-bit ARGB, where every fourth byte is alpha. It returns false at the
    /// first pixel whose alpha is not 255.
    /// </summary>
    static bool Opaque(Bitmap bitmap)
    {
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[bitmap.Width * 4];
            for (int y = 0; y < bitmap.Height; y++)
            {
                // Rows are copied one at a time by Stride, because Stride can be wider than Width
                // × 4.
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 3; x < row.Length; x += 4) if (row[x] != 255) return false;
            }
            return true;
        }
        finally { bitmap.UnlockBits(data); }
    }
    async Task SendLoop()
    {
        var ct = shutdown.Token;
        try
        {
            while (await outgoing.Reader.WaitToReadAsync(ct))
            {
                if (!outgoing.Reader.TryRead(out var payload)) continue;
                var s = session;
                // A payload taken while unlinked or paused is dropped and not kept for later.
                if (s is null || !paired || paused) continue;
                // Retries every 2 seconds for up to one minute. A newer payload that arrives
                // during retries replaces the pending one, and the loop stops if the session
                // changes or sync is paused.
                var until = DateTime.UtcNow.AddMinutes(1);
                while (DateTime.UtcNow < until && !ct.IsCancellationRequested && session == s && !paused)
                {
                    if (outgoing.Reader.TryRead(out var newer)) payload = newer;
                    try
                    {
                        await Api("/messages", s, new { packet = Crypto.EncryptPayload(s.Key, s.Id, payload, peerVersion) }, ct);
                        break;
                    }
                    catch (UnauthorizedAccessException) { LostLink(s); break; }
                    catch (HttpRequestException e) when (e.StatusCode == System.Net.HttpStatusCode.Conflict) { SetStatus("Update Privolix on the phone to sync images"); break; }
                    catch { SetStatus("Offline — reconnecting"); await Task.Delay(2000, ct); }
                }
            }
        }
        catch (OperationCanceledException) { }
    }
}
