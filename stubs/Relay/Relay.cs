// Stand-in for the cloud relay server at CloudClient.Endpoint, which cannot be reached here. It keeps
// accounts, devices, messages and the ringing of phones in memory, and serves CloudClient's routes
// over HTTP and its WebSocket at "ws". A phone (role "mobile") uses the same routes.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GalraLio;

public sealed class Relay
{
    private sealed class Account(string proof)
    {
        public string Proof { get; } = proof;
        public List<Device> Devices { get; } = [];
        public List<JsonObject> Messages { get; } = [];
        public long Seq { get; set; }
    }

    private sealed class Device(Account account, string id)
    {
        public Account Account { get; } = account;
        public string Id { get; } = id;
        public string Alias { get; set; } = "";
        public string Model { get; set; } = "";
        public string Role { get; set; } = "";
        public List<WebSocket> Sockets { get; } = [];
        public List<JsonObject> Pending { get; } = [];
        public DateTimeOffset RingingUntil { get; set; }
        public bool Online => Sockets.Count > 0;
    }

    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<string, Account> accounts = [];
    private readonly Dictionary<string, Device> tokens = [];

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var relay = new Relay();
        var app = WebApplication.Create(args);
        app.UseWebSockets();
        app.MapPost("/api/login", (JsonObject body) => relay.Locked(() => Task.FromResult(relay.Login(body))));
        app.MapPost("/api/send", (HttpContext context, JsonObject body) => relay.Authorized(context, (device, _) => relay.Send(device, body)));
        app.MapGet("/api/history", (HttpContext context, int limit, long? before) => relay.Authorized(context, (device, _) => Task.FromResult(History(device.Account, limit, before))));
        app.MapPost("/api/find-phone", (HttpContext context, JsonObject body) => relay.Authorized(context, (device, _) => Task.FromResult(FindPhone(device.Account, body))));
        app.MapPost("/api/logout", Task<IResult> (HttpContext context) => relay.Authorized(context, (_, token) =>
        {
            relay.tokens.Remove(token);
            return Task.FromResult(Reply(new JsonObject()));
        }));
        app.Map("/ws", relay.Connect);
        return app;
    }

    private static IResult Reply(JsonObject body) => Results.Json(body);
    private static IResult Error(int status, string message) => Results.Json(new JsonObject { ["error"] = message }, statusCode: status);

    private async Task<T> Locked<T>(Func<Task<T>> action)
    {
        await gate.WaitAsync();
        try { return await action(); }
        finally { gate.Release(); }
    }

    private Task<IResult> Authorized(HttpContext context, Func<Device, string, Task<IResult>> action)
    {
        var token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
        return Locked(() => tokens.TryGetValue(token, out var device) ? action(device, token) : Task.FromResult(Error(401, "登录已失效，请重新登录")));
    }

    /// <summary>
    /// The first login of a username creates the account with its proof; the client has no sign-up.
    /// </summary>
    private IResult Login(JsonObject body)
    {
        var username = body["username"]?.GetValue<string>().Trim() ?? "";
        if (username.Length == 0) { return Error(400, "请输入账号"); }
        var proof = body["proof"]?.GetValue<string>() ?? "";
        if (!accounts.TryGetValue(username, out var account)) { accounts[username] = account = new(proof); }
        if (account.Proof != proof) { return Error(401, "账号或密码错误"); }
        var id = body["deviceId"]?.GetValue<string>();
        var device = account.Devices.FirstOrDefault(d => d.Id == id);
        if (device == null)
        {
            device = new(account, Guid.NewGuid().ToString("N"));
            account.Devices.Add(device);
        }
        device.Alias = body["alias"]?.GetValue<string>() ?? "";
        device.Model = body["model"]?.GetValue<string>() ?? "";
        device.Role = body["role"]?.GetValue<string>() ?? "";
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        tokens[token] = device;
        return Reply(new JsonObject { ["token"] = token, ["username"] = username, ["deviceId"] = device.Id });
    }

    private async Task<IResult> Send(Device sender, JsonObject item)
    {
        var account = sender.Account;
        var created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        item["seq"] = ++account.Seq;
        item["created"] = created;
        item["expires"] = created + item["ttl"]!.GetValue<long>() * 1000;
        item["alias"] = sender.Alias;
        account.Messages.Add(item);
        var target = item["target"]?.GetValue<string>() ?? "";
        foreach (var device in account.Devices.Where(d => d != sender && (target == "" || d.Id == target)))
        {
            device.Pending.Add(item);
            await Push(device.Sockets, Message(item));
        }
        await Push(account.Devices.SelectMany(d => d.Sockets), new JsonObject { ["type"] = "history_changed" });
        return Reply(new JsonObject { ["seq"] = account.Seq });
    }

    private static JsonObject Message(JsonObject item)
    {
        var message = new JsonObject { ["type"] = "message" };
        foreach (var (key, value) in item) { message[key] = value?.DeepClone(); }
        return message;
    }

    private static IResult History(Account account, int limit, long? before)
    {
        var older = account.Messages.Where(m => before == null || m["seq"]!.GetValue<long>() < before).ToList();
        var page = older.TakeLast(limit).ToList();
        return Reply(new JsonObject
        {
            ["messages"] = new JsonArray(page.Select(m => m.DeepClone()).ToArray()),
            ["nextBefore"] = page.Count > 0 ? page[0]["seq"]!.GetValue<long>() : null,
            ["hasMore"] = older.Count > page.Count
        });
    }

    /// <summary>
    /// The relay stands in for the phone, which rings for 30 s once started.
    /// </summary>
    private static IResult FindPhone(Account account, JsonObject body)
    {
        var id = body["target"]?.GetValue<string>();
        var phone = account.Devices.FirstOrDefault(d => d.Id == id && d.Role == "mobile" && d.Online);
        if (phone == null) { return Error(409, "手机不在线"); }
        var action = body["action"]?.GetValue<string>();
        if (action == "start") { phone.RingingUntil = DateTimeOffset.UtcNow.AddSeconds(30); }
        if (action == "stop") { phone.RingingUntil = default; }
        return Reply(new JsonObject { ["ringing"] = phone.RingingUntil > DateTimeOffset.UtcNow });
    }

    /// <summary>
    /// The first text frame carries the token; an unknown one is closed with 4001. Then the device is
    /// online, gets "ready", the devices list and its pending messages, and sends acks.
    /// </summary>
    private async Task Connect(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var token = (await Read(socket))?["token"]?.GetValue<string>() ?? "";
        var device = await Locked(async () =>
        {
            if (!tokens.TryGetValue(token, out var known)) { return null; }
            known.Sockets.Add(socket);
            await Push([socket], new JsonObject { ["type"] = "ready" });
            await PushDevices(known.Account);
            known.Pending.RemoveAll(m => m["expires"]!.GetValue<long>() < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            foreach (var item in known.Pending) { await Push([socket], Message(item)); }
            return known;
        });
        if (device == null)
        {
            await socket.CloseAsync((WebSocketCloseStatus)4001, "登录已失效", CancellationToken.None);
            return;
        }
        try
        {
            while (await Read(socket) is { } frame)
            {
                if (frame["type"]?.GetValue<string>() != "ack") { continue; }
                var seq = frame["seq"]!.GetValue<long>();
                await Locked(() => Task.FromResult(device.Pending.RemoveAll(m => m["seq"]!.GetValue<long>() == seq)));
            }
        }
        catch (WebSocketException) { }
        finally
        {
            await Locked(async () =>
            {
                device.Sockets.Remove(socket);
                if (!device.Online) { await PushDevices(device.Account); }
                return device.Online;
            });
        }
    }

    private static Task PushDevices(Account account) => Push(account.Devices.SelectMany(d => d.Sockets), new JsonObject
    {
        ["type"] = "devices",
        ["devices"] = new JsonArray(account.Devices.Select(d => (JsonNode)new JsonObject { ["id"] = d.Id, ["alias"] = d.Alias, ["model"] = d.Model, ["role"] = d.Role, ["online"] = d.Online }).ToArray())
    });

    private static async Task Push(IEnumerable<WebSocket> sockets, JsonObject data)
    {
        var bytes = Encoding.UTF8.GetBytes(data.ToJsonString());
        foreach (var socket in sockets.ToArray())
        {
            try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (WebSocketException) { }
        }
    }

    private static async Task<JsonObject?> Read(WebSocket socket)
    {
        var buffer = new byte[65536];
        using var stream = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) { return null; }
            stream.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) { return JsonNode.Parse(stream.ToArray())?.AsObject(); }
        }
    }
}
