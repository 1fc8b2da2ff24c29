/*
 * Runs each LinkForm job end to end through its controls: a test starts or pairs a form, waits for
 * a status text, presses buttons, clicks or tray items, then checks the clipboard, the saved link
 * file, the run entry or what a Phone receives. All tests share the Harness fixture, and every
 * test that opens a form ends with h.Exit(form). The helpers encode bitmaps, read back image
 * sizes, put PNG data on the clipboard, and send a file through the open dialog. A dialog's answer
 * is always registered before the press that opens it, and the returned task is awaited
 * afterwards.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text;

namespace IxreTra.Tests;

/// <summary>One test a job of LinkForm, driven through its controls, then the rules they rest on.</summary>
public class JobTests(Harness h) : IClassFixture<Harness>
{
    const string Scan = "Scan with Privolix · code expires in 5 minutes", Connected = "Connected · copy new text to sync";

    /// <summary>
    /// Takes ownership of the bitmap and disposes it after saving, which lets callers pass a new
    /// Bitmap inline.
    /// </summary>
    static byte[] Encode(Bitmap bitmap, ImageFormat format)
    {
        using var memory = new MemoryStream(); using (bitmap) bitmap.Save(memory, format); return memory.ToArray();
    }
    /// <summary>
    /// Decodes the bytes to read the pixel size, whatever the format. For example, a 5120×2880 file
    /// arrives as 2560×1440.
    /// </summary>
    static Size SizeOf(byte[] image) { using var m = new MemoryStream(image); using var i = Image.FromStream(m); return i.Size; }
    /// <summary>Puts PNG data on the clipboard from within the program's process, as Mono reads no
    /// image that another program offers and no bitmap back from its own clipboard.</summary>
    void CopyPng(byte[] png) => h.Ui(() => { var data = new DataObject(); data.SetData("PNG", false, new MemoryStream(png)); Clipboard.SetDataObject(data, true); });
    /// <summary>
    /// Registers the answer to the Open dialog before pressing the button, then returns that task
    /// for the caller to await.
    /// </summary>
    Task SendFile(LinkForm form, string file)
    {
        var answer = h.Answer("Open", file);
        h.Press(form, "Send image…");
        return answer;
    }
    /// <summary>The phone sends a text and it lands on the X clipboard.</summary>
    static void Deliver(Phone phone, string text)
    {
        phone.Send(new ClipboardPayload(text));
        // Waiting for an exact match also shows that the link still works, which later tests rely
        // on after bad packets or a restart.
        Harness.Until(() => Harness.Clipboard() == text, $"\"{text}\" from the phone on the X clipboard");
    }
    /// <summary>
    /// Picks the picture box only by its width over 100 pixels, so a second picture box that wide
    /// would make this match ambiguous.
    /// </summary>
    PictureBox Qr(LinkForm form) => h.Find<PictureBox>(form, p => p.Width > 100);

    [Fact]
    public void StartShowsQrCodeAndPairsWithThePhone()
    {
        var form = h.Start();
        h.WaitStatus(form, Scan);
        var link = h.Link(form);
        Assert.StartsWith("swydeclip://pair?v=1&id=", link);
        var file = Path.Combine(Harness.Root, "qr.png");
        h.Ui(() => Qr(form).Image!.Save(file, ImageFormat.Png));
        // The raw text decoded from the saved image must equal the link, which proves that the
        // picture encodes it.
        var zbar = Process.Start(new ProcessStartInfo("zbarimg", $"--raw -q {file}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        Assert.Equal(link, zbar.StandardOutput.ReadToEnd().Trim());
        // Pressing again before the phone claims revokes the old link first.
        h.Press(form, "Create pairing QR code");
        // Waits for both a different link and the scan status. The old link must then be refused
        // with 403.
        Harness.Until(() => h.Link(form) != link && h.Status(form).Contains(Scan), "a new code");
        Assert.Equal(403, Phone.TryClaim(h, link).Status);
        Phone.Claim(h, h.Link(form));
        h.WaitStatus(form, Connected);
        // Once paired, the QR image is cleared and the link text box is hidden.
        Assert.True(h.Ui(() => Qr(form).Image == null && !h.Find<TextBox>(form, _ => true).Visible));
        h.Exit(form);
    }

    [Fact]
    public void UnclaimedCodeExpires()
    {
        var form = h.Start();
        h.WaitStatus(form, Scan);
        var link = h.Link(form);
        // Allows five more than the code lifetime before giving up on the expired status.
        h.WaitStatus(form, "QR code expired — create a new one", Harness.CodeLifetime + 5);
        Assert.True(h.Ui(() => Qr(form).Image == null && !h.Find<TextBox>(form, _ => true).Visible));
        Assert.Equal(403, Phone.TryClaim(h, link).Status);
        h.Exit(form);
    }

    [Fact]
    public async Task ClickingTheCodeCopiesOrSelectsTheLink()
    {
        var form = h.Start();
        h.WaitStatus(form, Scan);
        var answer = h.Answer("OK");
        h.Click(Qr(form));
        Assert.Contains("Pairing code copied.", await answer);
        // The copied text must be exactly the current link.
        Assert.Equal(h.Link(form), Harness.Clipboard());
        var box = h.Find<TextBox>(form, _ => true);
        h.Click(box);
        Assert.Equal(h.Link(form), h.Ui(() => box.SelectedText));
        h.Exit(form);
    }

    [Fact]
    public void ReceivesTextAndImagesAndSkipsBadPackets()
    {
        var (form, phone) = h.Paired();
        Deliver(phone, "from the phone");
        // A text received from the phone is not sent back to it.
        Assert.Null(phone.Next(5));
        // Mono offers a received bitmap to other programs as BITMAP, and the "PNG" format as a
        // serialized MemoryStream.
        phone.Send(new ClipboardPayload(null, Encode(new Bitmap(50, 20), ImageFormat.Jpeg), "image/jpeg"), 3);
        // The v3 JPEG must show up as a BITMAP target.
        Harness.Until(() => Encoding.UTF8.GetString(Harness.Read("TARGETS")).Contains("BITMAP"), "the v3 JPEG as a bitmap");
        var png = Encode(new Bitmap(40, 30), ImageFormat.Png);
        phone.Send(new ClipboardPayload(null, png), 2);
        // Compared as hex strings because the PNG format holds a serialized stream, so the image
        // bytes appear inside it rather than alone.
        Harness.Until(() => BitConverter.ToString(Harness.Read("PNG")).Contains(BitConverter.ToString(png)), "the v2 PNG");

        // A packet sealed with a key other than the link's must fail authentication.
        phone.SendPacket(Crypto.Encrypt(Crypto.Url(new byte[32]), phone.Id, "wrong key"));
        h.WaitStatus(form, "Could not authenticate clipboard data");
        // An authenticated v2 image packet whose JSON names a JPEG.
        var json = System.Text.Json.JsonSerializer.Serialize(new { mime = "image/jpeg", data = "AAAA" });
        var packet = System.Text.Json.JsonSerializer.SerializeToElement(Crypto.Encrypt(phone.Key, phone.Id + ":image:v2", json));
        // Adds kind and version to the sealed packet so it is read as a v2 image. Its JSON names a
        // JPEG, which the test expects to be refused.
        phone.SendPacket(new { nonce = packet.GetProperty("nonce").GetString(), ciphertext = packet.GetProperty("ciphertext").GetString(), kind = "image", version = 2 });
        h.WaitStatus(form, "Unsupported or oversized clipboard image");
        // After both bad packets, a normal text still arrives.
        Deliver(phone, "after the bad ones");
        h.Exit(form);
    }

    [Fact]
    public void SendsLocalCopiesAndReportsAnOldPhone()
    {
        // A phone that takes no images: the relay answers 409.
        var (form, phone) = h.Paired(1);
        // Paired(1) gives a phone that takes no images, yet the connected status still shows.
        h.WaitStatus(form, "Connected · LTE and Wi-Fi");
        var png = Encode(new Bitmap(30, 30), ImageFormat.Png);
        CopyPng(png);
        h.WaitStatus(form, "Update Privolix on the phone to sync images");
        // After the phone reports version 2, the same PNG copy must arrive byte for byte.
        phone.Version(2);
        h.WaitStatus(form, "Connected · LTE and Wi-Fi");
        CopyPng(png);
        Assert.Equal(png, phone.Receive().Png);
        Harness.Clipboard("copied on the computer");
        Assert.Equal("copied on the computer", phone.Receive().Text);
        h.Exit(form);
    }

    [Fact]
    public async Task SendImagePicksAFile()
    {
        var form = h.Start();
        h.WaitStatus(form, Scan);
        h.Press(form, "Send image…");
        // Without a link, the button shows this status instead of a dialog.
        h.WaitStatus(form, "Link your phone first.");
        var phone = Phone.Claim(h, h.Link(form));
        h.WaitStatus(form, Connected);
        var file = Path.Combine(Harness.Root, "pick.png");
        File.WriteAllBytes(file, Encode(new Bitmap(25, 15), ImageFormat.Png));
        await SendFile(form, file);
        Assert.Equal(new Size(25, 15), SizeOf(phone.Receive().Png!));
        // A file that holds text fails to decode and must give the read error.
        File.WriteAllText(file, "not an image");
        await SendFile(form, file);
        h.WaitStatus(form, "Could not read image. Use a supported image under 4 MB after conversion.");
        h.Exit(form);
    }

    [Fact]
    public void PauseStopsSyncUntilResumed()
    {
        var (form, phone) = h.Paired();
        h.Press(form, "Pause sync");
        h.WaitStatus(form, "Paused");
        // Pausing is stored as a file named after the link file, and resuming removes it.
        Assert.True(File.Exists(Harness.LinkFile + ".paused"));
        Harness.Clipboard("copied while paused");
        phone.Send(new ClipboardPayload("sent while paused"));
        // While paused, nothing goes to the phone, and the phone's text does not replace the local
        // clipboard.
        Assert.Null(phone.Next(12));
        Assert.Equal("copied while paused", Harness.Clipboard());
        h.Press(form, "Resume sync");
        h.WaitStatus(form, "Connecting");
        Assert.False(File.Exists(Harness.LinkFile + ".paused"));
        Harness.Clipboard("copied after resuming");
        Assert.Equal("copied after resuming", phone.Receive().Text);
        h.Exit(form);
    }

    [Fact]
    public async Task UnlinkRevokesAfterYes()
    {
        var (form, phone) = h.Paired();
        // A paired form has a run entry. Unlinking after Yes removes it, along with the link file.
        Assert.NotNull(Harness.RunEntry());
        var answer = h.Answer("Yes");
        h.Press(form, "Unlink phone");
        Assert.Contains("Remove this link from both devices?", await answer);
        h.WaitStatus(form, "Unlinked");
        Assert.False(File.Exists(Harness.LinkFile));
        Assert.Null(Harness.RunEntry());
        // The relay refuses the revoked link with 401.
        Assert.Equal(401, phone.Call("/status"));
        h.Exit(form);
    }

    [Fact]
    public void PhoneRevokingLosesTheLink()
    {
        var (form, phone) = h.Paired();
        // When the phone revokes, the form reports it and deletes the saved link file.
        phone.Call("/revoke", new { });
        h.WaitStatus(form, "Phone unlinked — create a new QR code");
        Assert.False(File.Exists(Harness.LinkFile));
        h.Exit(form);
    }

    [Fact]
    public void StartWithWindowsBoxWritesTheRunEntry()
    {
        var form = h.Start();
        h.WaitStatus(form, Scan);
        var box = h.Find<CheckBox>(form, c => c.Text == "Start with Windows");
        h.Ui(() => box.Checked = false);
        Assert.Null(Harness.RunEntry());
        h.Ui(() => box.Checked = true);
        Assert.NotNull(Harness.RunEntry());
        h.Exit(form);
    }

    [Fact]
    public void SavedLinkIsProtectedAndRestored()
    {
        var (form, phone) = h.Paired();
        h.Exit(form);
        // The saved file must not contain the key as plain text.
        Assert.DoesNotContain(phone.Key, Encoding.UTF8.GetString(File.ReadAllBytes(Harness.LinkFile)));
        form = h.Start(fresh: false);
        h.WaitStatus(form, Connected);
        Deliver(phone, "after the restart");
        h.Exit(form);

        // A corrupted link file makes the form fall back to a new pairing code.
        File.WriteAllText(Harness.LinkFile, "unreadable");
        var seen = new List<string>();
        form = h.Ui(() =>
        {
            var f = new LinkForm();
            // The handler is attached before Show so it records the short-lived error status
            // before the scan status replaces it. The label is found by its first text.
            h.Find<Label>(f, l => l.Text == "Ready to link").TextChanged += (s, _) => seen.Add(((Label)s!).Text);
            f.Show(); return f;
        });
        h.WaitStatus(form, Scan);
        Assert.Contains("Saved link could not be opened. Create a new link.", seen);
        h.Exit(form);
    }

    [Fact]
    public void BackgroundStartHidesTheWindowAndKeepsSyncing()
    {
        var (form, phone) = h.Paired();
        h.Exit(form);
        form = h.Start(fresh: false, background: true);
        h.WaitStatus(form, Connected);
        Assert.False(h.Ui(() => form.Visible));
        // A background start writes a run entry that ends with the quoted path followed by
        // --background.
        Assert.EndsWith("\" --background", Harness.RunEntry());
        Deliver(phone, "to the hidden window");
        h.Exit(form);
    }

    [Fact]
    public void ClosingHidesAndTheTrayOpensAndExits()
    {
        var form = h.Start();
        h.WaitStatus(form, Scan);
        // Close only hides the form. Only Exit disposes it.
        h.Ui(() => form.Close());
        Assert.False(h.Ui(() => form.Visible || form.IsDisposed));
        h.TrayMenu(form, "Open");
        Assert.True(h.Ui(() => form.Visible));
        h.Exit(form);
        Assert.True(h.Ui(() => form.IsDisposed));
    }

    [Fact]
    public void OfflineStatusesAndRetry()
    {
        h.Online(false);
        var form = h.Start();
        h.WaitStatus(form, "Unable to connect. Check your internet connection and retry.");
        h.Online(true);
        // After an offline start, the button retries and a code appears.
        h.Press(form, "Create pairing QR code");
        h.WaitStatus(form, Scan);
        var phone = Phone.Claim(h, h.Link(form));
        h.WaitStatus(form, Connected);
        h.Online(false);
        h.WaitStatus(form, "Offline — reconnecting");
        Harness.Clipboard("copied while offline");
        // A copy made while offline waits here and is sent to the phone after reconnecting.
        Thread.Sleep(3000);
        h.Online(true);
        Assert.Equal("copied while offline", phone.Receive().Text);
        h.Exit(form);
    }

    [Fact]
    public async Task SecondCopyIsRefused()
    {
        // Holds the program's named mutex so its entry point sees a running copy. isNew must be
        // true, or something else already holds the name.
        using var first = new Mutex(true, @"Local\IxreTra", out var isNew);
        Assert.True(isNew);
        var answer = h.Answer("OK");
        // Calls the entry point with no arguments on the UI thread. It must show the message and
        // open no LinkForm.
        h.Ui(() => typeof(LinkForm).Assembly.EntryPoint!.Invoke(null, [new string[0]]));
        Assert.Contains("IxreTra is already running. Open it from the system tray.", await answer);
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is LinkForm);
    }

    [Fact]
    public async Task LargeImagesAreScaledSentAsJpegToVersion3PhonesAndHugeOnesRefused()
    {
        var (form, phone) = h.Paired(2);
        var file = Path.Combine(Harness.Root, "large.png");
        File.WriteAllBytes(file, Encode(new Bitmap(5120, 2880), ImageFormat.Png));
        await SendFile(form, file);
        // 5120×2880 arrives as 2560×1440, half of each side with the aspect kept.
        Assert.Equal(new Size(2560, 1440), SizeOf(phone.Receive().Png!));

        phone.Version(3);
        // The delivered text carries the phone's new version to the computer before the next send.
        Deliver(phone, "tells the computer the version");
        var photo = new Bitmap(900, 900);
        var random = new Random(1);
        // Noisy gradients from a fixed seed give a repeatable, photo-like image, which goes out as
        // JPEG at its full 900×900.
        for (int y = 0; y < 900; y++) for (int x = 0; x < 900; x++) photo.SetPixel(x, y, Color.FromArgb(x / 4 + random.Next(24), y / 4 + random.Next(24), 90 + random.Next(24)));
        File.WriteAllBytes(file, Encode(photo, ImageFormat.Png));
        await SendFile(form, file);
        var sent = phone.Receive();
        Assert.Equal("image/jpeg", sent.Mime);
        Assert.Equal(new Size(900, 900), SizeOf(sent.Png!));

        // A bitmap of 8001×8000 must be refused, and the wait is 60 because converting it is slow.
        File.WriteAllBytes(file, Encode(new Bitmap(8001, 8000), ImageFormat.Png));
        await SendFile(form, file);
        h.WaitStatus(form, "Image is unavailable or larger than 4 MB after PNG conversion", 60);
        h.Exit(form);
    }

    [Fact]
    public void ReceivedPayloadIsDroppedWhenALocalCopyCameMeanwhile()
    {
        var (form, phone) = h.Paired();
        // Delivering first leaves the computer waiting on its next fetch. The local copy then
        // comes in before the answer.
        Deliver(phone, "first");
        // The computer is now waiting on its next fetch; a local copy comes in before the answer.
        Harness.Clipboard("local copy");
        Assert.Equal("local copy", phone.Receive().Text);
        phone.Send(new ClipboardPayload("late"));
        Thread.Sleep(3000);
        // The late payload must not overwrite the newer local copy.
        Assert.Equal("local copy", Harness.Clipboard());
        h.Exit(form);
    }
}
