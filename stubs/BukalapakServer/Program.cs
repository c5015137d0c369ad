// Stand-in for the marketplace's chat service, which can't be reached here: its websocket
// (/palaver/websocket), the REST calls that the plug-in makes (/me, /chat/messages, /images,
// /transactions/{id}, /invoices), and the inbox web's file store (/file/{name}). Users and
// transactions come from data.json; messages and uploaded images are kept while it runs.
// Start: dotnet run --project stubs/BukalapakServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

var data = JsonNode.Parse(File.ReadAllText(app.Configuration["Data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json")))!;
var files = app.Configuration["Files"] ?? Path.Combine(AppContext.BaseDirectory, "files");
Directory.CreateDirectory(files);
var heartbeat = TimeSpan.FromSeconds(double.Parse(app.Configuration["HeartbeatSeconds"] ?? data["heartbeatSeconds"]!.ToString()));
var users = data["users"]!.AsArray().Select(u => u!.AsObject()).ToList();
var transactions = data["transactions"]!.AsArray().Select(t => t!.AsObject()).ToList();
var messages = new List<JsonObject>();
var peers = new ConcurrentDictionary<Peer, string>();
var gate = new object();
long lastTs = 0;

// Server timestamps are whole microseconds, unique and increasing.
long NextTs()
{
    lock (gate)
    {
        lastTs = Math.Max(lastTs + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000);
        return lastTs;
    }
}

string Id(JsonNode? node) => node?.ToString() ?? "";
JsonObject? UserByToken(HttpRequest request) => users.FirstOrDefault(u => Id(u["access_token"]) == request.Query["access_token"].ToString());
JsonObject? UserById(string? id) => users.FirstOrDefault(u => Id(u["id"]) == id);
JsonObject Public(JsonObject user) => new JsonObject { ["id"] = Id(user["id"]), ["name"] = Id(user["name"]), ["username"] = Id(user["username"]), ["avatar"] = new JsonObject { ["url"] = Id(user["avatar"]) } };
bool Party(JsonObject transaction, string userId) => Id(transaction["seller_id"]) == userId || Id(transaction["buyer_id"]) == userId;
JsonObject Invoice(JsonObject transaction)
{
    var invoice = transaction.DeepClone().AsObject();
    invoice["transaction_id"] = Id(transaction["id"]);
    return invoice;
}
IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");
IResult Refuse(int status, string message) => Results.Text(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = message }) }.ToJsonString(), "application/json", statusCode: status);

// Every frame is a one-element JSON array.
async Task Push(string userId, string cmd, JsonObject? frameData)
{
    var text = new JsonArray(new JsonObject { ["cmd"] = cmd, ["sv_ts"] = NextTs(), ["data"] = frameData }).ToJsonString();
    foreach (var peer in peers.Keys.Where(p => p.UserId == userId))
    {
        await peer.Send(text);
    }
}

Task Value(string userId, string partnerId, string key, long value) =>
    Push(userId, "VALUESERVER", new JsonObject { ["partner_id"] = partnerId, ["key"] = key, ["value"] = value, ["last_value_sv_ts"] = NextTs() });

async Task Deliver(JsonObject message)
{
    string sender = Id(message["sndr_id"]), receiver = Id(message["rcvr_id"]);
    long ts = (long)message["msg_sv_ts"]!;
    await Push(sender, "DELIVER", message.DeepClone().AsObject());
    await Push(receiver, "DELIVER", message.DeepClone().AsObject());
    await Push(sender, "ROOMSERVER", new JsonObject { ["partner_id"] = receiver, ["last_rm_sv_ts"] = ts });
    await Push(receiver, "ROOMSERVER", new JsonObject { ["partner_id"] = sender, ["last_rm_sv_ts"] = ts });
    int unseen;
    lock (messages)
    {
        unseen = messages.Count(m => Id(m["sndr_id"]) == sender && Id(m["rcvr_id"]) == receiver);
    }
    await Value(sender, receiver, "num_unseen_by_prtnr", unseen);
    await Value(receiver, sender, "num_unseen_by_user", unseen);
    if (peers.Values.Contains(receiver))
    {
        await Value(receiver, sender, "last_dlvrd_to_user", ts);
        await Value(sender, receiver, "last_dlvrd_to_prtnr", ts);
    }
}

app.Map("/palaver/websocket", async (HttpContext context) =>
{
    var user = UserByToken(context.Request);
    if (user == null || !context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = user == null ? 404 : 400;
        return;
    }
    var userId = Id(user["id"]);
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var peer = new Peer(socket, userId);
    Console.WriteLine($"connect {userId}");
    foreach (var other in peers.Values.Where(id => id != userId).Distinct().ToList())
    {
        await Push(other, "ONLINESERVER", new JsonObject { ["user_id"] = userId, ["last_ol_sv_ts"] = NextTs() });
    }
    peers[peer] = userId;

    using var closed = new CancellationTokenSource();
    _ = Task.Run(async () =>
    {
        try
        {
            while (true)
            {
                await Task.Delay(heartbeat, closed.Token);
                await Push(userId, "HEARTBEATSERVER", null);
            }
        }
        catch (OperationCanceledException)
        {
        }
    });

    var buffer = new byte[16 * 1024];
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            using var frame = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                frame.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                break;
            }
            Console.WriteLine($"recv {userId}: {Encoding.UTF8.GetString(frame.ToArray())}");
        }
    }
    catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException)
    {
    }
    closed.Cancel();
    peers.TryRemove(peer, out _);
    Console.WriteLine($"disconnect {userId}");
});

app.MapGet("/me", (HttpRequest request) =>
    UserByToken(request) is { } user ? Json(new JsonObject { ["data"] = Public(user) }) : Results.Unauthorized());

app.MapGet("/chat/messages", (HttpRequest request) =>
{
    var user = UserByToken(request);
    if (user == null) return Results.Unauthorized();
    var partner = UserById(request.Query["partner_id"]);
    if (partner == null) return Refuse(404, "partner not found");
    string userId = Id(user["id"]), partnerId = Id(partner["id"]);
    long before = DateTimeOffset.TryParse(request.Query["before"], out var time) ? (time.ToUnixTimeMilliseconds() + 1) * 1000 : long.MaxValue;
    int limit = int.TryParse(request.Query["limit"], out var n) ? n : 10;
    JsonArray list;
    lock (messages)
    {
        list = new JsonArray(messages
            .Where(m => (long)m["msg_sv_ts"]! < before && new[] { userId, partnerId }.Contains(Id(m["sndr_id"])) && new[] { userId, partnerId }.Contains(Id(m["rcvr_id"])))
            .OrderByDescending(m => (long)m["msg_sv_ts"]!).Take(limit).Select(m => m.DeepClone()).ToArray());
    }
    return Json(new JsonObject { ["data"] = new JsonObject { ["messages"] = list, ["users"] = new JsonArray(Public(partner)) } });
});

app.MapPost("/chat/messages", async (HttpRequest request) =>
{
    var user = UserByToken(request);
    if (user == null) return Results.Unauthorized();
    var body = (await JsonNode.ParseAsync(request.Body))?.AsObject();
    var partner = UserById(Id(body?["partner_id"]));
    string userId = Id(user["id"]);
    if (partner == null || Id(partner["id"]) == userId) return Refuse(404, "partner not found");
    string partnerId = Id(partner["id"]);
    var types = body!["types"]?.DeepClone().AsArray() ?? new JsonArray();
    foreach (var entry in types.Where(t => Id(t?["type"]) == "transaction").Select(t => t!.AsObject()))
    {
        var wanted = Id(entry["id"] ?? entry["transaction_id"]);
        var transaction = transactions.FirstOrDefault(t => Id(t["id"]) == wanted && Party(t, userId) && Party(t, partnerId));
        if (transaction == null) return Refuse(404, "transaction not found");
        entry["id"] = (long)transaction["id"]!;
        entry["transaction_id"] = Id(transaction["id"]);
    }
    // The service hands message text on HTML-encoded.
    var message = new JsonObject
    {
        ["msg_sv_ts"] = NextTs(),
        ["sndr_id"] = userId,
        ["rcvr_id"] = partnerId,
        ["content"] = WebUtility.HtmlEncode(Id(body["content"])),
        ["types"] = types
    };
    lock (messages)
    {
        messages.Add(message);
    }
    Console.WriteLine($"message {userId} -> {partnerId}: {message.ToJsonString()}");
    await Deliver(message);
    return Json(new JsonObject { ["data"] = message.DeepClone() });
});

app.MapPost("/images", async (HttpRequest request) =>
{
    if (UserByToken(request) == null) return Results.Unauthorized();
    var form = await request.ReadFormAsync();
    var file = form.Files.FirstOrDefault();
    if (file == null) return Refuse(400, "no file");
    var name = $"{NextTs()}-{Path.GetFileName(file.FileName)}";
    using (var stream = File.Create(Path.Combine(files, name)))
    {
        await file.CopyToAsync(stream);
    }
    return Json(new JsonObject { ["data"] = new JsonObject { ["url"] = $"{request.Scheme}://{request.Host}/file/{Uri.EscapeDataString(name)}" } });
});

app.MapGet("/transactions/{id}", (string id, HttpRequest request) =>
{
    var user = UserByToken(request);
    if (user == null) return Results.Unauthorized();
    var transaction = transactions.FirstOrDefault(t => Id(t["id"]) == id && Party(t, Id(user["id"])));
    return transaction == null ? Refuse(404, "transaction not found") : Json(new JsonObject { ["data"] = Invoice(transaction) });
});

app.MapGet("/invoices", (HttpRequest request) =>
{
    var user = UserByToken(request);
    if (user == null) return Results.Unauthorized();
    string partnerId = request.Query["partner_id"].ToString();
    var list = transactions.Where(t => Party(t, Id(user["id"])) && (partnerId == "" || Party(t, partnerId))).Select(Invoice).ToArray();
    return Json(new JsonObject { ["data"] = new JsonArray(list) });
});

app.MapGet("/file/{name}", (string name) =>
{
    var path = Path.GetFullPath(Path.Combine(files, Path.GetFileName(name)));
    if (!File.Exists(path)) return Results.NotFound();
    new FileExtensionContentTypeProvider().TryGetContentType(path, out var type);
    return Results.File(path, type ?? "application/octet-stream");
});

app.Run();

// One websocket connection of a user; sends are serialized, as a websocket allows one at a time.
class Peer(WebSocket socket, string userId)
{
    private readonly SemaphoreSlim sending = new(1, 1);

    public string UserId => userId;

    public async Task Send(string text)
    {
        await sending.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            sending.Release();
        }
    }
}
