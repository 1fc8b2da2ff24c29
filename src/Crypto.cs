/*
 * Validates clipboard images and seals or opens clipboard payloads with AES-GCM for transfer.
 * EncryptPayload checks any image first. It then builds either a version 2 packet, where a PNG is
 * wrapped as base64 inside JSON text, or a version 3 packet carrying the raw image bytes. It
 * returns an anonymous object with the base64 nonce, ciphertext plus tag, kind, version and mime.
 * DecryptPayload reads those fields back from a JsonElement, rebuilds the same associated data and
 * checks any opened image again, so both sides must share the key and id.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxreTra;
record ClipboardPayload(string? Text = null, byte[]? Png = null, string Mime = "image/png")
{
    /// <summary>
    /// MaxImage caps raw image bytes and MaxWire caps a decoded image ciphertext before its tag.
    /// </summary>
    public const int MaxImage = 4 * 1024 * 1024, MaxWire = 6 * 1024 * 1024, MaxResponse = 8 * 1024 * 1024;
    public string Kind => Png is not null ? "image" : "text";
    public static void ValidatePng(byte[] b)
    {
        byte[] sig = [137, 80, 78, 71, 13, 10, 26, 10];
        // 33 bytes is the signature plus one whole IHDR chunk; the chunk type sits at offset 12,
        // after the signature and the four-byte chunk length.
        if (b.Length is < 33 or > MaxImage || !b.AsSpan(0, 8).SequenceEqual(sig) || !b.AsSpan(12, 4).SequenceEqual("IHDR"u8)) throw new InvalidDataException("Invalid PNG");
        uint w = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(16, 4)), h = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(20, 4));
        // The product is taken in ulong so 8192 by 8192 cannot overflow; 4000 by 4000 gives
        // exactly 16,000,000 and passes, while 4001 by 4000 fails.
        if (w == 0 || h == 0 || w > 8192 || h > 8192 || (ulong)w * h > 16_000_000) throw new InvalidDataException("Image dimensions too large");
    }
}

static class Crypto
{
    public static void ValidateImage(byte[] b,string mime)
    {
        if (mime=="image/png") { ClipboardPayload.ValidatePng(b); return; }
        // Anything not PNG must be JPEG, begin with the start-of-image marker and stay within 4
        // MiB.
        if (mime!="image/jpeg"||b.Length<4||b.Length>ClipboardPayload.MaxImage||b[0]!=0xff||b[1]!=0xd8) throw new InvalidDataException();
        int i=2;
        // Walks marker segments until a frame header supplies the dimensions; reaching scan data,
        // end of image or the buffer end first is rejected.
        while(i+3<b.Length)
        {
            if(b[i++]!=0xff) throw new InvalidDataException();
            while(i<b.Length && b[i]==0xff) i++;
            int m=b[i++];
            if(m==0xd9||m==0xda)break;
            // Standalone markers carry no length field, so the walk moves straight to the next
            // marker.
            if(m==0x01||m>=0xd0&&m<=0xd8)continue;
            // The big-endian length counts its own two bytes, so adding it to i lands on the next
            // marker.
            int len=b[i]*256+b[i+1]; if(len<2||i+len>b.Length) throw new InvalidDataException();
            // Start-of-frame codes; 0xc4, 0xc8 and 0xcc are left out because they are not frame
            // headers.
            if(new[]{0xc0,0xc1,0xc2,0xc3,0xc5,0xc6,0xc7,0xc9,0xca,0xcb,0xcd,0xce,0xcf}.Contains(m))
            {
                if(len<8) throw new InvalidDataException();
                // Height precedes width in the frame header, after the two length bytes and one
                // precision byte.
                int h=b[i+3]*256+b[i+4],w=b[i+5]*256+b[i+6];
                if(w<1||h<1||w>8192||h>8192||(long)w*h>16_000_000) throw new InvalidDataException();
                return;
            }
            i+=len;
        }
        throw new InvalidDataException();
    }
    /// <summary>
    /// Base64url with padding removed.
    /// </summary>
    public static string Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+','-').Replace('/','_');
    /// <summary>
    /// Maps back from Url's alphabet and adds one '=', so a 32-byte key sent as 43 characters
    /// decodes to 32 bytes.
    /// </summary>
    static byte[] Key(string key) => Convert.FromBase64String(key.Replace('-','+').Replace('_','/') + "=");
    public static object Encrypt(string key,string id,string text)=>EncryptPayload(key,id,new ClipboardPayload(text));
    public static object EncryptPayload(string key,string id,ClipboardPayload payload,int protocol=2)
    {
        if(payload.Png!=null) ValidateImage(payload.Png,payload.Mime);
        // Version 3 is chosen only for images when the caller asks for protocol 3 or later; text
        // always stays version 2.
        bool v3=payload.Png!=null&&protocol>=3;
        // Without version 3, only PNG can be wrapped, so JPEG needs protocol 3.
        if(payload.Mime!="image/png"&&!v3) throw new InvalidDataException(); if(Encoding.UTF8.GetByteCount(payload.Text??"")>60_000) throw new InvalidDataException("Text too large");
        string plainText=payload.Png==null ? (payload.Text??"") : JsonSerializer.Serialize(new {mime="image/png",data=Convert.ToBase64String(payload.Png)});
        byte[] nonce=RandomNumberGenerator.GetBytes(12), plain=v3?payload.Png!:Encoding.UTF8.GetBytes(plainText), cipher=new byte[plain.Length], tag=new byte[16];
        // The id plus a format suffix is bound as associated data, so a packet opens only with the
        // same id and format label.
        using var gcm=new AesGcm(Key(key),16); gcm.Encrypt(nonce,plain,cipher,tag,Encoding.UTF8.GetBytes(id + (v3?":image:v3:"+payload.Mime:payload.Png==null?"":":image:v2")));
        // The 16-byte tag is appended after the ciphertext.
        return new{nonce=Convert.ToBase64String(nonce),ciphertext=Convert.ToBase64String(cipher.Concat(tag).ToArray()),kind=payload.Kind,version=v3?3:2,mime=payload.Mime};
    }
    public static string Decrypt(string key,string id,JsonElement packet)=>DecryptPayload(key,id,packet).Text ?? throw new InvalidDataException("Image is not text");
    public static ClipboardPayload DecryptPayload(string key,string id,JsonElement packet)
    {
        // A missing kind means text, a missing mime means PNG, and version 3 is honoured only for
        // images.
        string k=packet.TryGetProperty("kind",out var kind)?(kind.GetString()??"text"):"text"; bool v3=k=="image"&&packet.TryGetProperty("version",out var ver)&&ver.GetInt32()==3; string mime=packet.TryGetProperty("mime",out var mimeEl)?(mimeEl.GetString()??"image/png"):"image/png";
        if(k is not("text"or"image"))throw new InvalidDataException("Unknown clipboard type");
        // The base64 string length is checked before decoding to bound the allocation, and the
        // decoded size must at least hold the tag.
        var payload=packet.GetProperty("ciphertext").GetString()!; if(payload.Length>7_500_000)throw new InvalidDataException("Packet too large"); var bytes=Convert.FromBase64String(payload); if(bytes.Length<16||bytes.Length>(k=="image"?ClipboardPayload.MaxWire:60_000)+16)throw new InvalidDataException();
        var plain=new byte[bytes.Length-16];
        // The last 16 bytes are the tag; AesGcm throws on a wrong key, id, label or altered bytes
        // before any plaintext is used.
        using var gcm=new AesGcm(Key(key),16); gcm.Decrypt(Convert.FromBase64String(packet.GetProperty("nonce").GetString()!),bytes[..plain.Length],bytes[plain.Length..],plain,Encoding.UTF8.GetBytes(id + (v3?":image:v3:"+mime:(k=="image"?":image:v2":"")))); if(k=="text")return new ClipboardPayload(Encoding.UTF8.GetString(plain));
        if(v3){ValidateImage(plain,mime);return new ClipboardPayload(null,plain,mime);}
        var image=JsonDocument.Parse(plain).RootElement;if(image.GetProperty("mime").GetString()!="image/png")throw new InvalidDataException("Unsupported image");
        // A MaxImage PNG encodes to at most (MaxImage+2)/3*4 base64 characters, so anything longer
        // is refused before decoding.
        var pngPayload=image.GetProperty("data").GetString()!; if(pngPayload.Length>(ClipboardPayload.MaxImage+2)/3*4)throw new InvalidDataException();
        var png=Convert.FromBase64String(pngPayload); ClipboardPayload.ValidatePng(png);
        return new ClipboardPayload(null,png,"image/png");
    }
}
