/*
 * Stand-in for the relay server: an HTTP server on 127.0.0.1 under /ixretra/v1 that links one
 * computer with one phone and stores their encrypted packets until the other device fetches them.
 * Bearer tokens tell the devices apart; an unknown or revoked token gets 401. It never sees a key.
 * Usage: Relay [port, default 8787] [code lifetime in seconds, default 300]
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 8787, lifetime = args.Length > 1 ? int.Parse(args[1]) : 300;
var links = new List<Link>();
var gate = new object();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/ixretra/v1/");
listener.Start();
Console.WriteLine($"Relay listening on http://127.0.0.1:{port}/ixretra/v1");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(async () =>
    {
        int code = 200; JsonNode? reply;
        try { (code, reply) = await Handle(context.Request); }
        catch (Exception e) { (code, reply) = (400, new JsonObject { ["error"] = e.Message }); }
        context.Response.StatusCode = code;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(reply ?? new JsonObject()));
        context.Response.Close();
    });
}

async Task<(int, JsonNode?)> Handle(HttpListenerRequest request)
{
    var path = request.Url!.AbsolutePath["/ixretra/v1".Length..];
    var body = request.HasEntityBody ? JsonNode.Parse(await new StreamReader(request.InputStream).ReadToEndAsync()) : null;
    if (path == "/pair")
        lock (gate)
        {
            var link = new Link(Token(), Token(), Token(), DateTimeOffset.UtcNow.AddSeconds(lifetime));
            links.Add(link);
            return (200, new JsonObject { ["id"] = link.Id, ["token"] = link.Tokens[0], ["code"] = link.Code, ["expires"] = link.Expires.ToUnixTimeMilliseconds() });
        }
    if (path == "/claim")
        lock (gate)
        {
            var link = links.Find(l => l.Id == (string?)body?["id"] && !l.Revoked);
            if (link is null || link.Tokens[1] is not null || link.Code != (string?)body?["code"] || DateTimeOffset.UtcNow >= link.Expires) return (403, null);
            link.Tokens[1] = Token();
            return (200, new JsonObject { ["token"] = link.Tokens[1] });
        }
    var bearer = request.Headers["Authorization"]?.Replace("Bearer ", "");
    Link? caller; int side;
    lock (gate)
    {
        caller = links.Find(l => !l.Revoked && bearer is not null && l.Tokens.Contains(bearer));
        if (caller is null) return (401, null);
        side = Array.IndexOf(caller.Tokens, bearer);
    }
    int other = 1 - side;
    switch (request.HttpMethod + " " + path)
    {
        case "GET /status": return (200, new JsonObject { ["paired"] = caller.Tokens[1] is not null });
        case "POST /capabilities":
            caller.Versions[side] = (int)body!["version"]!;
            return (200, new JsonObject { ["peerVersion"] = caller.Versions[other] });
        case "POST /device": return (200, null);
        case "POST /revoke": caller.Revoked = true; return (200, null);
        case "POST /messages":
            var packet = body!["packet"]!;
            if ((string?)packet["kind"] == "image" && ((int?)packet["version"] ?? 2) > caller.Versions[other]) return (409, null);
            lock (gate) caller.Messages.Add((++caller.Seq, other, packet.DeepClone()));
            return (200, null);
        case "GET /messages":
            long after = long.Parse(request.QueryString["after"] ?? "0");
            // Asking for what comes after N acknowledges the caller's packets up to N.
            lock (gate) caller.Messages.RemoveAll(m => m.To == side && m.Seq <= after);
            // A bounded long poll: the answer comes as soon as a packet for the caller is stored.
            for (var until = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < until; await Task.Delay(100))
                lock (gate)
                {
                    if (caller.Revoked) return (401, null);
                    var (seq, _, stored) = caller.Messages.Find(m => m.To == side && m.Seq > after);
                    if (stored is not null) return (200, new JsonObject { ["seq"] = seq, ["packet"] = stored.DeepClone(), ["peerVersion"] = caller.Versions[other] });
                }
            return (200, new JsonObject { ["seq"] = after, ["packet"] = null, ["peerVersion"] = caller.Versions[other] });
    }
    return (404, null);
}

static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

/// <summary>A computer's link: Tokens[0] and Versions[0] are the computer's, [1] the phone's.</summary>
record Link(string Id, string Code, string ComputerToken, DateTimeOffset Expires)
{
    public string?[] Tokens { get; } = [ComputerToken, null];
    public int[] Versions { get; } = [2, 2];
    public List<(long Seq, int To, JsonNode Packet)> Messages { get; } = [];
    public long Seq { get; set; }
    public bool Revoked { get; set; }
}
