/*
 * Stand-in for the phone app: claims a pairing link through the relay stand-in and then syncs with
 * the computer, sealing and opening packets itself with AES-256-GCM. Its link is kept in
 * phone.json in the current folder; the relay address comes from IXRETRA_RELAY.
 * Usage: Phone claim <pairing link | screenshot of the QR code>
 *        Phone version <2|3> | text <text> | image <file> <2|3> | receive [image file] | revoke
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Runs the command named by the first argument against the relay, keeping id, key, token and
// receive cursor in phone.json, which is rewritten only when the command completes without
// throwing. Call sends a GET or, given a body, a JSON POST, with the stored token once one exists.
// Seal and receive use Crypto's layout: a 12-byte nonce, a 16-byte tag after the ciphertext, and
// id plus format label as associated data; receive polls until a packet arrives, then moves the
// cursor to its seq.
var relay = Environment.GetEnvironmentVariable("IXRETRA_RELAY") ?? "http://127.0.0.1:8787/ixretra/v1";
var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
var state = File.Exists("phone.json") ? JsonNode.Parse(File.ReadAllText("phone.json"))!.AsObject() : new JsonObject();
string Get(string name) => (string)state[name]!;

async Task<JsonNode?> Call(string path, object? body = null)
{
    using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, relay + path) { Content = body is null ? null : JsonContent.Create(body) };
    if (state["token"] is not null) request.Headers.Authorization = new("Bearer", Get("token"));
    using var response = await http.SendAsync(request);
    if (!response.IsSuccessStatusCode) throw new Exception($"{(int)response.StatusCode} {response.StatusCode}");
    return JsonNode.Parse(await response.Content.ReadAsStringAsync());
}

byte[] Key() => Convert.FromBase64String(Get("key").Replace('-', '+').Replace('_', '/') + "=");

object Seal(byte[] plain, string kind, int version, string mime, string label)
{
    byte[] nonce = RandomNumberGenerator.GetBytes(12), cipher = new byte[plain.Length], tag = new byte[16];
    using var gcm = new AesGcm(Key(), 16);
    gcm.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(Get("id") + label));
    return new { packet = new { nonce = Convert.ToBase64String(nonce), ciphertext = Convert.ToBase64String([.. cipher, .. tag]), kind, version, mime } };
}

switch (args[0])
{
    case "claim":
        var link = File.Exists(args[1]) ? Process.Start(new ProcessStartInfo("zbarimg", ["--raw", "-q", args[1]]) { RedirectStandardOutput = true })!.StandardOutput.ReadToEnd().Trim() : args[1];
        var query = new Uri(link).Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        state = new JsonObject { ["id"] = query["id"], ["key"] = query["key"], ["cursor"] = 0 };
        state["token"] = (string)(await Call("/claim", new { id = query["id"], code = query["code"] }))!["token"]!;
        Console.WriteLine($"Claimed link {query["id"]}");
        break;
    case "version":
        Console.WriteLine($"Computer's version: {(await Call("/capabilities", new { version = int.Parse(args[1]) }))!["peerVersion"]}");
        break;
    case "text":
        await Call("/messages", Seal(Encoding.UTF8.GetBytes(args[1]), "text", 2, "image/png", ""));
        Console.WriteLine("Text sent");
        break;
    case "image":
        var bytes = File.ReadAllBytes(args[1]);
        var mime = args[1].EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
        await Call("/messages", args[2] == "3"
            ? Seal(bytes, "image", 3, mime, ":image:v3:" + mime)
            : Seal(JsonSerializer.SerializeToUtf8Bytes(new { mime = "image/png", data = Convert.ToBase64String(bytes) }), "image", 2, "image/png", ":image:v2"));
        Console.WriteLine($"Image sent as version {args[2]}");
        break;
    case "receive":
        JsonNode answer;
        do answer = (await Call($"/messages?after={(long)state["cursor"]!}"))!; while (answer["packet"] is null);
        state["cursor"] = (long)answer["seq"]!;
        var packet = answer["packet"]!;
        bool v3 = (string?)packet["kind"] == "image" && (int?)packet["version"] == 3;
        string kind = (string?)packet["kind"] ?? "text", type = (string?)packet["mime"] ?? "image/png";
        var sealedBytes = Convert.FromBase64String((string)packet["ciphertext"]!);
        var plain = new byte[sealedBytes.Length - 16];
        using (var gcm = new AesGcm(Key(), 16))
            gcm.Decrypt(Convert.FromBase64String((string)packet["nonce"]!), sealedBytes[..plain.Length], sealedBytes[plain.Length..], plain,
                Encoding.UTF8.GetBytes(Get("id") + (v3 ? ":image:v3:" + type : kind == "image" ? ":image:v2" : "")));
        if (kind == "text") { Console.WriteLine($"Text: {Encoding.UTF8.GetString(plain)}"); break; }
        var image = v3 ? plain : Convert.FromBase64String((string)JsonNode.Parse(plain)!["data"]!);
        File.WriteAllBytes(args[1], image);
        Console.WriteLine($"Image ({(v3 ? type : "image/png")}, version {(v3 ? 3 : 2)}, {image.Length} bytes) written to {args[1]}");
        break;
    case "revoke":
        await Call("/revoke", new { });
        Console.WriteLine("Link revoked");
        break;
}
File.WriteAllText("phone.json", state.ToJsonString());
