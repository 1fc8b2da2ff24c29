/*
 * The test harness: the relay stand-in on a free loopback port behind a small TCP forwarder (the
 * forwarder refuses connections while "offline"), the forms' own UI thread, and helpers that drive
 * LinkForm through its controls and play the phone's side through the relay.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace IxreTra.Tests;

/// <summary>
/// Owns a relay process, a loopback forwarder in front of it and one STA thread running a WinForms
/// message loop; every form is created and touched on that thread through Ui.
/// </summary>
public sealed class Harness : IDisposable
{
    /// <summary>
    /// The process id keeps concurrent test runs apart, and the constructor points XDG_DATA_HOME
    /// here.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ixretra-tests-" + Process.GetCurrentProcess().Id);
    public static readonly string LinkFile = Path.Combine(Root, "IxreTra", "link.dat");
    /// <summary>
    /// Passed to the relay as its code lifetime in seconds, so expiry can be reached within a test.
    /// </summary>
    public const int CodeLifetime = 8;
    /// <summary>
    /// Thirty seconds outlasts the relay's ten-second long poll on GET /messages.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    readonly Process relay;
    readonly int relayPort;
    TcpListener? front;
    /// <summary>
    /// Holds both sockets of every forwarded connection, so going offline can cut connections that
    /// are already open, not just refuse new ones.
    /// </summary>
    readonly List<TcpClient> open = [];
    readonly int frontPort;
    public readonly string Relay;
    SynchronizationContext? ui;

    public Harness()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        // The relay listens on one port and the forwarder on the other; clients get only the
        // forwarder's address through IXRETRA_RELAY.
        relayPort = FreePort(); frontPort = FreePort();
        Relay = $"http://127.0.0.1:{frontPort}/ixretra/v1";
        Environment.SetEnvironmentVariable("IXRETRA_RELAY", Relay);
        var dll = Path.Combine(Path.GetDirectoryName(typeof(Harness).Assembly.Location)!, "../../../../stubs/Relay/bin/Debug/net10.0/Relay.dll");
        relay = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {relayPort} {CodeLifetime}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Blocks until the relay prints its listening line, so no request is sent before its
        // listener has started.
        relay.StandardOutput.ReadLine();
        Online(true);
        var ready = new ManualResetEventSlim();
        // The thread sets ui before signalling ready, so the constructor returns only once Ui can
        // post to the message loop.
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(ui = new WindowsFormsSynchronizationContext());
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port;
    }

    /// <summary>Online forwards each connection to the relay; offline refuses them.</summary>
    public void Online(bool online)
    {
        // Stopping the listener makes the pending AcceptTcpClientAsync throw, which ends that
        // accept loop through its catch.
        front?.Stop(); front = null;
        lock (open) { open.ForEach(c => c.Close()); open.Clear(); }
        if (!online) return;
        var listener = front = new TcpListener(IPAddress.Loopback, frontPort);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                var server = new TcpClient(); await server.ConnectAsync(IPAddress.Loopback, relayPort);
                lock (open) open.AddRange([client, server]);
                // When the client finishes sending, only the send side toward the relay is shut,
                // so the relay's reply can still flow back; when the relay side ends, the client
                // is closed.
                _ = client.GetStream().CopyToAsync(server.GetStream()).ContinueWith(_ => server.Client.Shutdown(SocketShutdown.Send));
                _ = server.GetStream().CopyToAsync(client.GetStream()).ContinueWith(_ => client.Close());
            }
        });
    }

    /// <summary>
    /// Online(false) after the kill closes any forwarded sockets still open before the folder is
    /// deleted.
    /// </summary>
    public void Dispose() { relay.Kill(); Online(false); Directory.Delete(Root, true); }

    /// <summary>Runs f on the forms' thread and returns its result.</summary>
    public T Ui<T>(Func<T> f)
    {
        T result = default!; Exception? error = null;
        // Send runs f synchronously on the UI thread; the exception is caught there and rethrown
        // wrapped on the caller's thread, with the original as the inner exception.
        ui!.Send(_ => { try { result = f(); } catch (Exception e) { error = e; } }, null);
        if (error != null) throw new TargetInvocationException(error);
        return result;
    }
    public void Ui(Action a) => Ui(() => { a(); return 0; });

    public static void Until(Func<bool> condition, string what, int seconds = 25)
    {
        // The condition is tested before the deadline, so one that turns true on the last poll
        // still passes; polls come every 100 ms.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(100))
            if (DateTime.UtcNow > end) throw new TimeoutException("Timed out waiting for " + what);
    }

    /// <summary>
    /// Depth first, with each control listed before its own children.
    /// </summary>
    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    public T Find<T>(Control root, Func<T, bool> match) where T : Control => Ui(() => All(root).OfType<T>().First(match));
    public void Press(Form form, string text) => Ui(() => Find<Button>(form, b => b.Text == text).PerformClick());
    /// <summary>
    /// Label texts are joined by newlines, so WaitStatus can match one whole label text rather than
    /// a substring.
    /// </summary>
    internal string Status(LinkForm form) => Ui(() => string.Join("\n", All(form).OfType<Label>().Select(l => l.Text)));
    /// <summary>The pairing link in the copyable box.</summary>
    internal string Link(LinkForm form) => Ui(() => All(form).OfType<TextBox>().First().Text);
    internal void WaitStatus(LinkForm form, string text, int seconds = 25) => Until(() => Status(form).Split('\n').Contains(text), $"status \"{text}\" (now: {Status(form)})", seconds);

    /// <summary>Clicks a control that has no PerformClick, as a mouse click would.</summary>
    public void Click(Control c) => Ui(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [EventArgs.Empty]));

    /// <summary>Answers the next dialog (a message box or the file picker) and returns its text.</summary>
    public Task<string> Answer(string button, string? fileName = null) => Task.Run(() =>
    {
        Form? dialog = null;
        // This runs on a pool thread, so a test can start Answer before the action that opens the
        // dialog; any visible form that is not a LinkForm counts as the dialog.
        Until(() => (dialog = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not LinkForm && f.Visible))) != null, "a dialog");
        return Ui(() =>
        {
            // When the private msgbox_text field is absent, ?. gives null, which the concatenation
            // treats as empty.
            var text = dialog!.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) + string.Join("\n", All(dialog).Select(c => c.Text));
            // The file name goes into the first enabled editable combo box.
            if (fileName != null) All(dialog!).OfType<ComboBox>().First(c => c.Enabled && c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
            // Ampersands are removed so button text with mnemonic markers still matches.
            All(dialog!).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
            return text;
        });
    });

    internal LinkForm Start(bool fresh = true, bool background = false)
    {
        // Deleting the saved link makes the new form start unpaired.
        if (fresh && File.Exists(LinkFile)) File.Delete(LinkFile);
        return Ui(() => { var f = new LinkForm(background); f.Show(); return f; });
    }
    /// <summary>Ends the form through the tray menu's Exit item.</summary>
    internal void Exit(LinkForm form) => TrayMenu(form, "Exit");
    /// <summary>Clicks an item of the tray icon's menu.</summary>
    internal void TrayMenu(LinkForm form, string item) => Ui(() => ((NotifyIcon)typeof(LinkForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!).ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick());

    /// <summary>
    /// This gives null when the Run key or the IxreTra value is missing or the value is not a
    /// string.
    /// </summary>
    public static string? RunEntry() => Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("IxreTra") as string;

    /// <summary>Starts a form with no saved link, has the phone claim its code, and waits for the link.</summary>
    internal (LinkForm, Phone) Paired(int phoneVersion = 3)
    {
        var form = Start();
        WaitStatus(form, "Scan with Privolix · code expires in 5 minutes");
        // The link is read from the form only after the pairing status appears.
        var phone = Phone.Claim(this, Link(form));
        // The phone reports its version before the form is expected to show as connected.
        phone.Version(phoneVersion);
        WaitStatus(form, "Connected · copy new text to sync");
        return (form, phone);
    }

    /// <summary>Copies text as another program would (xsel offers only text targets).</summary>
    public static void Clipboard(string text)
    {
        var xsel = Process.Start(new ProcessStartInfo("xsel", "-b -i") { UseShellExecute = false, RedirectStandardInput = true })!;
        // Closing standard input ends xsel's input, so WaitForExit returns once the clipboard is
        // set.
        xsel.StandardInput.Write(text); xsel.StandardInput.Close(); xsel.WaitForExit();
    }
    /// <summary>Reads the X clipboard as another program would.</summary>
    public static byte[] Read(string target = "UTF8_STRING")
    {
        var xclip = Process.Start(new ProcessStartInfo("xclip", $"-o -selection clipboard -t {target}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var memory = new MemoryStream(); xclip.StandardOutput.BaseStream.CopyTo(memory); xclip.WaitForExit(); return memory.ToArray();
    }
    public static string Clipboard() => Encoding.UTF8.GetString(Read());

    public static async Task<(int Status, JsonElement Body)> Call(string url, string? token, object? body)
    {
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url);
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();
        // An empty body is parsed as {}; Clone gives an element that does not depend on the parsed
        // document.
        return ((int)response.StatusCode, JsonDocument.Parse(raw.Length == 0 ? "{}" : raw).RootElement.Clone());
    }
}

/// <summary>The phone's side, played through the relay with the project's own Crypto.</summary>
sealed class Phone(Harness harness, string id, string key, string token)
{
    public readonly string Id = id, Key = key, Token = token;
    long cursor;

    /// <summary>
    /// Values are taken as written, without unescaping.
    /// </summary>
    static Dictionary<string, string> Query(string link) => new Uri(link).Query.TrimStart('?').Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
    public static (int Status, string? Token) TryClaim(Harness harness, string link)
    {
        var q = Query(link);
        var (status, body) = Harness.Call(harness.Relay + "/claim", null, new { id = q["id"], code = q["code"] }).Result;
        return (status, status == 200 ? body.GetProperty("token").GetString() : null);
    }
    public static Phone Claim(Harness harness, string link)
    {
        var (status, token) = TryClaim(harness, link);
        Assert.Equal(200, status);
        var q = Query(link);
        return new Phone(harness, q["id"], q["key"], token!);
    }
    public int Call(string path, object? body = null) => Harness.Call(harness.Relay + path, Token, body).Result.Status;
    public void Version(int version) => Assert.Equal(200, Call("/capabilities", new { version }));
    /// <summary>
    /// Sealing uses the project's own Crypto with this phone's key and id, so the default protocol
    /// 3 gives version 3 image packets.
    /// </summary>
    public int Send(ClipboardPayload payload, int version = 3) => Call("/messages", new { packet = Crypto.EncryptPayload(Key, Id, payload, version) });
    public int SendPacket(object packet) => Call("/messages", new { packet });

    /// <summary>Waits for the next packet from the computer, or null when none comes in time.</summary>
    public JsonElement? Next(int seconds = 20)
    {
        // Each request may wait up to the relay's long poll. Moving the cursor to the returned seq
        // makes the next request acknowledge everything up to it.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end;)
        {
            var (status, m) = Harness.Call($"{harness.Relay}/messages?after={cursor}", Token, null).Result;
            Assert.Equal(200, status);
            cursor = m.GetProperty("seq").GetInt64();
            if (m.GetProperty("packet").ValueKind != JsonValueKind.Null) return m.GetProperty("packet");
        }
        return null;
    }
    /// <summary>
    /// A timeout here surfaces as TimeoutException instead of a null packet reaching
    /// DecryptPayload.
    /// </summary>
    public ClipboardPayload Receive() => Crypto.DecryptPayload(Key, Id, Next() ?? throw new TimeoutException("No packet from the computer"));
}
