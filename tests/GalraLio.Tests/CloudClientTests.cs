/*
 * Runs CloudClient end to end against an in-process Relay on a loopback port. One relay and one
 * temporary folder are shared by every test in the class. Each test gets a fresh random username
 * because xUnit builds a new instance per test, so accounts never collide even though the relay
 * keeps them in memory across tests. Sessions live in files under the shared folder, and several
 * tests copy one file to get independent clients of the same device session. Socket-driven effects
 * arrive asynchronously, so assertions on them poll through Until rather than checking once.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace GalraLio;

public sealed class RelayFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, and the Warning log level keeps test output quiet.
    /// </summary>
    private readonly WebApplication relay = Relay.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
    /// <summary>
    /// The real port is known only after StartAsync. The trailing slash lets callers append route
    /// names directly, as Phone does to build the ws address.
    /// </summary>
    public string Endpoint => relay.Urls.First() + "/";
    public string Folder { get; } = Directory.CreateTempSubdirectory("galralio").FullName;
    public Task InitializeAsync() => relay.StartAsync();
    public async Task DisposeAsync()
    {
        await relay.DisposeAsync();
        // Runs after the relay is disposed and deletes recursively, removing every session file
        // the tests wrote.
        Directory.Delete(Folder, true);
    }
}

public sealed class CloudClientTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    private const string Password = "correct horse";
    private readonly string user = "user-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// A random name in the shared folder, so no two clients share a session file unless a test
    /// copies one on purpose.
    /// </summary>
    private string NewFile() => Path.Combine(relay.Folder, Guid.NewGuid() + ".bin");
    private CloudClient Client(string? file = null) => new(file ?? NewFile(), relay.Endpoint);

    /// <summary>
    /// Tests wait for Online after this without calling Start, so they rely on login itself opening
    /// the socket; the caller disposes the client.
    /// </summary>
    private async Task<CloudClient> LoggedIn(string? file = null, string alias = "desk")
    {
        var client = Client(file);
        await client.LoginAsync(user, Password, alias);
        return client;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms for up to 200 tries, about 10 s, then asserts once more, so a timeout
        // fails instead of passing silently.
        for (var i = 0; i < 200 && !condition(); i++) { await Task.Delay(50); }
        Assert.True(condition());
    }

    /// <summary>
    /// A phone of the same account, logged in (and, when online, connected) over the relay's own routes.
    /// </summary>
    private async Task<(string Id, ClientWebSocket Socket)> Phone(bool online)
    {
        using var http = new HttpClient { BaseAddress = new(relay.Endpoint) };
        // Derives the proof the way CloudClient does, so it matches the account's stored proof.
        // The empty deviceId matches no existing device, so each call creates a new one.
        var reply = await (await http.PostAsJsonAsync("api/login", new JsonObject { ["username"] = user, ["proof"] = Convert.ToBase64String(CloudClient.Derive(Password, user, "auth")), ["role"] = "mobile", ["alias"] = "phone", ["model"] = "Android", ["deviceId"] = "" })).Content.ReadFromJsonAsync<JsonObject>();
        // When offline the socket is returned unconnected, and callers may ignore it.
        var socket = new ClientWebSocket();
        if (online)
        {
            // Replacing http with ws turns the endpoint into the WebSocket address.
            await socket.ConnectAsync(new(relay.Endpoint.Replace("http", "ws") + "ws"), default);
            // The token must be the first text frame, because the relay's Connect reads it before
            // anything else.
            await socket.SendAsync(Encoding.UTF8.GetBytes(new JsonObject { ["token"] = reply!["token"]!.GetValue<string>() }.ToJsonString()), WebSocketMessageType.Text, true, default);
        }
        return (reply!["deviceId"]!.GetValue<string>(), socket);
    }

    [Fact]
    public async Task LoginIsKeptInTheSessionFileAndNeedsThePassword()
    {
        var file = NewFile();
        // Disposing at once leaves only the session file, and a new client on it must count as
        // logged in without calling LoginAsync.
        using (await LoggedIn(file)) { }
        using var again = Client(file);
        Assert.True(again.LoggedIn);
        Assert.Equal(user, again.Username);
        using var other = Client();
        // Uses a fresh client with the same user, so the relay compares a proof derived from the
        // wrong password against the stored one.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => other.LoginAsync(user, "wrong", "desk"));
        Assert.Equal("账号或密码错误", error.Message);
        // Three bytes cannot be read as a session, so the client is expected to fall back to
        // logged out with a status message rather than throw.
        File.WriteAllBytes(file, [1, 2, 3]);
        using var broken = Client(file);
        Assert.False(broken.LoggedIn);
        Assert.Equal("本地登录信息无法读取，请重新登录", broken.Status);
    }

    [Fact]
    public async Task ConnectsAndReportsAPhoneThatComesOnline()
    {
        using var client = await LoggedIn();
        string? connected = null;
        // Subscribed before the phone connects, so the devices push that follows cannot be missed.
        client.DeviceConnected += alias => connected = alias;
        await Until(() => client.Status == "已连接");
        var (phone, socket) = await Phone(online: true);
        using (socket)
        {
            // The relay pushes the device list when the phone connects, with alias phone and
            // online true, and DeviceConnected is expected to fire with that alias.
            await Until(() => connected != null);
            Assert.Equal("phone", connected);
            Assert.Contains(client.Devices, d => d!["id"]!.GetValue<string>() == phone && d["online"]!.GetValue<bool>());
        }
    }

    [Fact]
    public async Task SendsToTheOtherDevicesAndKeepsItInHistory()
    {
        using var sender = await LoggedIn(alias: "A");
        using var receiver = await LoggedIn(alias: "B");
        JsonObject? received = null;
        receiver.Received += item => received = item;
        await Until(() => sender.Online && receiver.Online);
        // The padding is deliberate: the receiver is expected to see the text trimmed.
        await sender.SendAsync(" hello ");
        await Until(() => received != null);
        Assert.Equal("hello", received!["text"]!.GetValue<string>());
        await sender.LoadHistoryAsync(true);
        await Until(() => sender.History().Count == 1);
        // The sender's own entry is expected to carry a fixed local label in alias, not its device
        // alias A.
        Assert.Equal("我发送的", sender.History()[0]["alias"]!.GetValue<string>());
        // A text of only spaces is rejected, and Pending staying 0 shows that nothing was queued.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => sender.SendAsync("   "));
        Assert.Equal("请输入 1–8000 个字符", error.Message);
        Assert.Equal(0, sender.Pending);
    }

    [Fact]
    public async Task KeepsATextInTheOutboxUntilTheSocketIsReady()
    {
        var file = NewFile();
        using (await LoggedIn(file)) { }
        using var client = Client(file);
        // Sending before Start only queues the text; Start opens the socket that drains the
        // outbox.
        await client.SendAsync("later");
        Assert.Equal(1, client.Pending);
        client.Start();
        await Until(() => client.Pending == 0);
        await client.LoadHistoryAsync(true);
        await Until(() => client.History().Count == 1);
        Assert.Equal("later", client.History()[0]["text"]!.GetValue<string>());
    }

    [Fact]
    public async Task ReadsHistoryFiftyAtATime()
    {
        var file = NewFile();
        using var sender = await LoggedIn(file);
        await Until(() => sender.Online);
        // 51 messages are one more than a page, so the first load must report more, and the second
        // must reach message 0.
        for (var i = 0; i < 51; i++) { await sender.SendAsync("message " + i); }
        await Until(() => sender.Pending == 0);
        using var reader = Client(file);
        await reader.LoadHistoryAsync(true);
        // With a page of 50, the relay returns seqs 2 to 51 with nextBefore 2. The next load asks
        // before 2, gets only seq 1, and hasMore turns false.
        Assert.Equal(50, reader.History().Count);
        Assert.True(reader.HasMoreHistory);
        await reader.LoadHistoryAsync();
        Assert.Equal(51, reader.History().Count);
        Assert.Equal("message 0", reader.History()[0]["text"]!.GetValue<string>());
        Assert.Equal("已加载全部历史", reader.HistoryStatus);
    }

    [Fact]
    public async Task RingsAnOnlinePhoneOnly()
    {
        var file = NewFile();
        using var client = await LoggedIn(file);
        var (phone, socket) = await Phone(online: true);
        // This phone logs in but never connects, so the relay sees it with no sockets and refuses
        // to ring it.
        var (sleeping, _) = await Phone(online: false);
        using (socket)
        {
            await Until(() => client.Online);
            // Start sets a 30 s window on the relay, so ringing reads true; stop clears the
            // window, so it reads false.
            Assert.True((await client.FindPhoneAsync(phone, "start"))["ringing"]!.GetValue<bool>());
            Assert.False((await client.FindPhoneAsync(phone, "stop"))["ringing"]!.GetValue<bool>());
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.FindPhoneAsync(sleeping, "start"));
            Assert.Equal("手机不在线", error.Message);
            // A client on the same session that was never started is expected to refuse before
            // reaching the relay.
            using var idle = Client(file);
            error = await Assert.ThrowsAsync<InvalidOperationException>(() => idle.FindPhoneAsync(phone, "start"));
            Assert.Equal("云端尚未连接，请稍后重试", error.Message);
        }
    }

    [Fact]
    public async Task LogoutEndsTheSessionAndADeadTokenLogsOut()
    {
        var file = NewFile();
        var copy = NewFile();
        var stale = NewFile();
        var dead = NewFile();
        using var client = await LoggedIn(file);
        // The copies hold the same token, giving three more clients of one device session.
        File.Copy(file, copy);
        File.Copy(file, stale);
        File.Copy(file, dead);
        using var online = Client(copy);
        online.Start();
        await Until(() => online.Online);
        // Logout drops the token on the relay, so every copy now holds a dead token.
        await client.LogoutAsync();
        Assert.False(client.LoggedIn);
        Assert.False(File.Exists(file));
        Assert.Equal("未登录", client.Status);
        // The copy that is still connected learns on its next request, which gets 401, and is
        // expected to drop to logged out.
        await Assert.ThrowsAsync<InvalidOperationException>(() => online.FindPhoneAsync("", "status"));
        Assert.False(online.LoggedIn);
        Assert.Equal("登录已失效，请重新登录", online.Status);
        using var later = Client(stale);
        // This copy learns only when it connects, because the relay closes its socket with 4001
        // for the unknown token.
        later.Start();
        await Until(() => !later.LoggedIn);
        Assert.Equal("登录已失效，请重新登录", later.Status);
        using var refused = Client(dead);
        // Logging out with a token the relay no longer knows is still expected to clear local
        // state and delete the file.
        await refused.LogoutAsync();
        Assert.False(refused.LoggedIn);
        Assert.False(File.Exists(dead));
        Assert.Equal("未登录", refused.Status);
    }

    [Fact]
    public async Task LeavesOutAnEnvelopeMovedToAnotherTargetOrId()
    {
        var file = NewFile();
        using var client = await LoggedIn(file);
        await Until(() => client.Online);
        await client.SendAsync("original");
        await Until(() => client.Pending == 0);
        using var http = new HttpClient { BaseAddress = new(relay.Endpoint) };
        // Calls the relay directly with the client's own token, so the stored envelope can be read
        // and reposted without CloudClient.
        http.DefaultRequestHeaders.Authorization = new("Bearer", client.State["token"]!.GetValue<string>());
        var stored = (await http.GetFromJsonAsync<JsonObject>("api/history?limit=50"))!["messages"]![0]!.AsObject();
        var moved = stored.DeepClone().AsObject();
        moved["target"] = "another device";
        // Changing only target must make Decode throw a CryptographicException, so target is
        // expected to be covered by the envelope's authentication.
        Assert.ThrowsAny<CryptographicException>(() => client.Decode(moved));
        var renamed = stored.DeepClone().AsObject();
        renamed["id"] = Guid.NewGuid().ToString();
        (await http.PostAsJsonAsync("api/send", renamed)).EnsureSuccessStatusCode();
        using var reader = Client(file);
        await reader.LoadHistoryAsync(true);
        Assert.Equal("original", Assert.Single(reader.History())["text"]!.GetValue<string>());
    }
}
