/*
 * Checks that Crypto round-trips text, PNG under both packet versions and JPEG under version 3;
 * that a wrong key, id or kind label is refused; and that the PNG, JPEG and text limits hold at
 * their edges. Packets are sealed with one fixed key and the id "link", then turned into a
 * JsonElement, so DecryptPayload reads the same JSON shape a relay would carry.
 */
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxreTra.Tests;

/// <summary>The rules of src/Crypto.cs: sealing and opening packets and the image checks.</summary>
public class CryptoTests
{
    /// <summary>
    /// Thirty-two bytes give 44 base64 characters ending in one '=', so Url yields 43 characters,
    /// the length Crypto's key decoding expects when it adds the '=' back.
    /// </summary>
    static readonly string Key = Crypto.Url(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
    static JsonElement Seal(ClipboardPayload payload, int protocol = 2) => JsonSerializer.SerializeToElement(Crypto.EncryptPayload(Key, "link", payload, protocol));
    static byte[] Encode(ImageFormat format)
    {
        using var bitmap = new Bitmap(12, 8); using var memory = new MemoryStream(); bitmap.Save(memory, format); return memory.ToArray();
    }
    static byte[] Png(uint width, uint height)
    {
        var png = Encode(ImageFormat.Png);
        // Only the declared IHDR width and height at offsets 16 and 20 are overwritten in a real
        // 12 by 8 PNG. ValidatePng reads nothing past the header, so no pixel data has to match.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(png.AsSpan(16), width);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(png.AsSpan(20), height);
        return png;
    }
    /// <summary>Start of image, one baseline frame header (height before width), end of image.</summary>
    static byte[] Jpeg(int width, int height) => [0xff, 0xd8, 0xff, 0xc0, 0, 11, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0, 0xff, 0xd9];

    [Fact]
    public void TextAndImagesRoundTrip()
    {
        Assert.Equal("héllo", Crypto.Decrypt(Key, "link", Seal(new ClipboardPayload("héllo"))));
        var png = Encode(ImageFormat.Png);
        foreach (var protocol in new[] { 2, 3 })
        {
            var packet = Seal(new ClipboardPayload(null, png), protocol);
            Assert.Equal(protocol, packet.GetProperty("version").GetInt32());
            Assert.Equal(png, Crypto.DecryptPayload(Key, "link", packet).Png);
        }
        var jpeg = Encode(ImageFormat.Jpeg);
        var opened = Crypto.DecryptPayload(Key, "link", Seal(new ClipboardPayload(null, jpeg, "image/jpeg"), 3));
        Assert.Equal("image/jpeg", opened.Mime);
        Assert.Equal(jpeg, opened.Png);
    }

    [Fact]
    public void WrongKeyIdOrKindIsRefused()
    {
        var packet = Seal(new ClipboardPayload("secret"));
        Assert.Throws<CryptographicException>(() => Crypto.Decrypt(Crypto.Url(new byte[32]), "link", packet));
        Assert.Throws<CryptographicException>(() => Crypto.Decrypt(Key, "other", packet));
        // As rebuilds the packet with only nonce, ciphertext and the given kind. With "image",
        // DecryptPayload binds ":image:v2" instead of the empty text label, so the tag fails. With
        // "file", the kind check throws before any decryption.
        JsonElement As(string kind) => JsonSerializer.SerializeToElement(new { nonce = packet.GetProperty("nonce").GetString(), ciphertext = packet.GetProperty("ciphertext").GetString(), kind });
        Assert.Throws<CryptographicException>(() => Crypto.DecryptPayload(Key, "link", As("image")));
        Assert.Throws<InvalidDataException>(() => Crypto.DecryptPayload(Key, "link", As("file")));
    }

    [Fact]
    public void PngHeaderAndLimits()
    {
        ClipboardPayload.ValidatePng(Png(4000, 4000));
        // 4001 by 4000 is 16,004,000 pixels, over the 16,000,000 cap; 8193 passes the side limit
        // of 8192; a zero side is refused outright.
        foreach (var (w, h) in new[] { (4001u, 4000u), (8193u, 1u), (0u, 8u) })
            Assert.Throws<InvalidDataException>(() => ClipboardPayload.ValidatePng(Png(w, h)));
        var badSignature = Png(12, 8); badSignature[1] = 0;
        var noHeader = Png(12, 8); noHeader[12] = (byte)'X';
        // Thirty-two bytes is one short of the 33 that the signature and IHDR need, and the last
        // buffer is longer than MaxImage.
        foreach (var bad in new byte[][] { badSignature, noHeader, new byte[32], [.. Png(12, 8), .. new byte[ClipboardPayload.MaxImage]] })
            Assert.Throws<InvalidDataException>(() => ClipboardPayload.ValidatePng(bad));
    }

    [Fact]
    public void JpegHeaderAndLimits()
    {
        Crypto.ValidateImage(Jpeg(4000, 4000), "image/jpeg");
        Crypto.ValidateImage(Encode(ImageFormat.Jpeg), "image/jpeg");
        // Skip(2) drops the start-of-image marker. The six-byte buffer reaches end of image before
        // any frame header, so the walk breaks out and throws.
        foreach (var bad in new byte[][] { Jpeg(4001, 4000), Jpeg(8193, 1), Jpeg(0, 8), Jpeg(8, 8).Skip(2).ToArray(), [0xff, 0xd8, 0xff, 0xd9, 0, 0], [.. Jpeg(8, 8), .. new byte[ClipboardPayload.MaxImage]] })
            Assert.Throws<InvalidDataException>(() => Crypto.ValidateImage(bad, "image/jpeg"));
        Assert.Throws<InvalidDataException>(() => Crypto.ValidateImage(Jpeg(8, 8), "image/gif"));
    }

    [Fact]
    public void TextLimitAndVersion2JpegAreRefused()
    {
        // Sixty thousand ASCII characters are exactly 60,000 UTF-8 bytes, so the limit is
        // inclusive, while 30,001 'é' characters encode to 60,002 bytes.
        Assert.Equal(60_000, Crypto.Decrypt(Key, "link", Seal(new ClipboardPayload(new string('a', 60_000)))).Length);
        Assert.Throws<InvalidDataException>(() => Seal(new ClipboardPayload(new string('é', 30_001))));
        // A JPEG cannot be wrapped in a version 2 packet, so protocol 2 refuses it before sealing.
        Assert.Throws<InvalidDataException>(() => Seal(new ClipboardPayload(null, Encode(ImageFormat.Jpeg), "image/jpeg"), 2));
    }
}
