/*
 * Keeps a session with a relay service. A password is turned into a login proof and a room key
 * with PBKDF2, and the session JSON is stored on disk protected with Windows DPAPI. A background
 * loop holds a WebSocket open to receive device lists and encrypted messages. Outgoing text is
 * encrypted with AES-GCM, queued in the session outbox and posted over HTTP by Flush when the
 * socket reports ready or when a send happens while online. The sync lock guards the outbox and
 * history arrays, flushLock allows one flush at a time, and cancelling lifetime ends the loop.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace GalraLio;
/// <summary>
/// The constructor reads the DPAPI-protected session file for the current Windows user when it
/// exists; if that read fails, State stays empty and only Status changes. LoggedIn checks only
/// whether State holds a token.
/// </summary>
public sealed class CloudClient:IDisposable{public const string Endpoint="https://push-relay.example/fennotra-notify/cloud/";private readonly HttpClient http;private readonly string file;private readonly SemaphoreSlim sync=new(1,1),flushLock=new(1,1);private readonly List<JsonObject> archive=[];private ClientWebSocket?socket;private Task?loop;private CancellationTokenSource lifetime=new();public JsonObject State{get;private set;}=new();public JsonArray Devices{get;private set;}=new();public bool HasMoreHistory{get;private set;}=true;private long?historyBefore;private bool historyLoading,historyRefreshPending;public string Status{get;private set;}="未登录";public string HistoryStatus{get;private set;}="云端保存完整历史";public event Action?Changed;public event Action<JsonObject>?Received;public event Action<string>?DeviceConnected;public string Username=>State["username"]?.GetValue<string>()??"";public bool LoggedIn=>State["token"]!=null;public bool Online=>Status=="已连接";public CloudClient(string?path=null,string? endpoint=null){file=path??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"galralio","session.bin");http=new(new HttpClientHandler{UseProxy=false,AllowAutoRedirect=false}){BaseAddress=new(endpoint??Endpoint),Timeout=TimeSpan.FromSeconds(15)};if(File.Exists(file))try{State=JsonNode.Parse(ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser))!.AsObject();}catch(Exception){Status="本地登录信息无法读取，请重新登录";}}
/// <summary>
/// The salt joins the purpose and the username, so "auth" and "room" give unrelated 32-byte keys
/// from the same password: the first is sent as the login proof, and the second becomes the AES key
/// kept in State.
/// </summary>
public static byte[]Derive(string password,string user,string purpose)=>Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password),Encoding.UTF8.GetBytes("fennotra-notify/cloud/v2/"+purpose+"/"+user),200000,HashAlgorithmName.SHA256,32);
/// <summary>
/// Writing to a .tmp file and then moving it over the target means an interrupted write leaves the
/// previous session file whole.
/// </summary>
private void Save(){Directory.CreateDirectory(Path.GetDirectoryName(file)!);var data=ProtectedData.Protect(Encoding.UTF8.GetBytes(State.ToJsonString()),null,DataProtectionScope.CurrentUser);File.WriteAllBytes(file+".tmp",data);File.Move(file+".tmp",file,true);}
private void Update(string status){Status=status;Changed?.Invoke();}
/// <summary>
/// The reply body is parsed before the status is checked, so an error body that is not JSON throws
/// from parsing. A 401 on an authenticated call cancels the loop, drops and saves the token, and
/// still throws.
/// </summary>
private async Task<JsonObject> Post(string path,JsonObject data,CancellationToken ct,bool authenticated=true){using var request=new HttpRequestMessage(HttpMethod.Post,path){Content=JsonContent.Create(data)};if(authenticated)request.Headers.Authorization=new("Bearer",State["token"]!.GetValue<string>());using var response=await http.SendAsync(request,ct);var reply=JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject();if(response.StatusCode==HttpStatusCode.Unauthorized&&authenticated){lifetime.Cancel();State.Remove("token");Save();Update("登录已失效，请重新登录");}if(!response.IsSuccessStatusCode)throw new InvalidOperationException(reply["error"]?.GetValue<string>()??"连接失败，请稍后重试");return reply;}
/// <summary>
/// History, outbox and deviceId carry over only when the stored username matches; otherwise the
/// server gets an empty deviceId and the lists start empty. The loop is stopped before State is
/// replaced wholesale by the server reply. Both derivations run on the thread pool because 200000
/// iterations block.
/// </summary>
public async Task LoginAsync(string username,string password,string alias){username = username.Trim();alias = alias.Trim();if(alias.Length == 0) alias = "Windows 桌面端";var proof = await Task.Run(()=>Convert.ToBase64String(Derive(password,username,"auth")));var result = await Post("api/login",new JsonObject{["username"] = username,["proof"] = proof,["role"] = "desktop",["alias"] = alias,["model"] = "Windows",["deviceId"] = Username == username ? State["deviceId"]?.GetValue<string>() : ""},CancellationToken.None,false);var key = await Task.Run(()=>Derive(password,username,"room"));await StopAsync();var oldHistory = Username == username ? State["history"]?.DeepClone() : null;var oldOutbox = Username == username ? State["outbox"]?.DeepClone() : null;archive.Clear();historyBefore = null;HasMoreHistory = true;State = result;State["key"] = Convert.ToBase64String(key);State["alias"] = alias;State["history"] = oldHistory ?? new JsonArray();State["outbox"] = oldOutbox ?? new JsonArray();Save();Start();}
/// <summary>
/// A fresh token source is needed because the previous one may already be cancelled.
/// </summary>
public void Start(){if(LoggedIn&&(loop==null||loop.IsCompleted)){lifetime.Dispose();lifetime=new();loop=Run(lifetime.Token);}}
/// <summary>
/// The authenticated data ties each ciphertext to the username, id, sender, role and target, so a
/// change to any of these makes decryption fail.
/// </summary>
private byte[]Aad(JsonObject data)=>Encoding.UTF8.GetBytes($"fennotra-notify/cloud/v2/{Username}/{data["id"]!.GetValue<string>()}/{data["sender"]!.GetValue<string>()}/{data["role"]!.GetValue<string>()}/{data["target"]!.GetValue<string>()}");
/// <summary>
/// The data field is ciphertext followed by a 16-byte tag; for example, 116 bytes split into 100
/// plaintext bytes and the tag. The created time prefers receivedAt from inside the plaintext over
/// the server's value.
/// </summary>
public JsonObject Decode(JsonObject item){var joined=Convert.FromBase64String(item["envelope"]!["data"]!.GetValue<string>());var plain=new byte[joined.Length-16];using var gcm=new AesGcm(Convert.FromBase64String(State["key"]!.GetValue<string>()),16);gcm.Decrypt(Convert.FromBase64String(item["envelope"]!["iv"]!.GetValue<string>()),joined.AsSpan(0,plain.Length),joined.AsSpan(plain.Length),plain,Aad(item));var message=JsonNode.Parse(plain)!.AsObject();message["alias"]=item["sender"]!.GetValue<string>()==State["deviceId"]!.GetValue<string>()?"我发送的":item["alias"]!.GetValue<string>();message["id"]=item["id"]!.GetValue<string>();message["created"]=message["receivedAt"]?.GetValue<long>()??item["created"]!.GetValue<long>();message["historical"]=item["historical"]?.GetValue<bool>()??false;message["expires"]=item["expires"]?.GetValue<long>()??0;return message;}
/// <summary>
/// Local history comes before the archive, so when both hold an id, the archive copy is kept. Items
/// that fail authentication are dropped, and the rest are sorted by created.
/// </summary>
public IReadOnlyList<JsonObject>History()=>(State["history"]?.AsArray()??[]).Select(item=>item!.AsObject()).Concat(archive).GroupBy(item=>item["id"]!.GetValue<string>()).Select(g=>g.Last()).OrderBy(item=>item["seq"]!.GetValue<long>()).Select(item=>{try{return Decode(item);}catch(CryptographicException){return null!;}}).Where(message=>message!=null).OrderBy(m=>m["created"]!.GetValue<long>()).ToList();
/// <summary>
/// Pages hold 50 items; a reset clears the archive and starts again from the newest. A call that
/// arrives during a load only records whether a reset is wanted, and that reset runs once
/// afterwards. The captured token makes the code discard a reply if the session changed during the
/// request.
/// </summary>
public async Task LoadHistoryAsync(bool reset=false){if(!LoggedIn||(!reset&&!HasMoreHistory))return;if(historyLoading){historyRefreshPending|=reset;return;}historyLoading=true;var token=State["token"]!.GetValue<string>();HistoryStatus="正在读取历史…";Changed?.Invoke();try{using var request=new HttpRequestMessage(HttpMethod.Get,"api/history?limit=50"+(!reset&&historyBefore.HasValue?$"&before={historyBefore}":""));request.Headers.Authorization=new("Bearer",token);using var response=await http.SendAsync(request);var result=JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject();if(State["token"]?.GetValue<string>()!=token)return;if(!response.IsSuccessStatusCode)throw new InvalidOperationException(result["error"]?.GetValue<string>()??"历史读取失败");if(reset)archive.Clear();archive.AddRange(result["messages"]!.AsArray().Select(m=>m!.DeepClone().AsObject()));historyBefore=result["nextBefore"]?.GetValue<long>();HasMoreHistory=result["hasMore"]!.GetValue<bool>();HistoryStatus=HasMoreHistory?"每次读取 50 条":"已加载全部历史";}catch(Exception exception){if(State["token"]?.GetValue<string>()==token)HistoryStatus="读取失败："+exception.Message;}finally{historyLoading=false;Changed?.Invoke();if(historyRefreshPending){historyRefreshPending=false;await LoadHistoryAsync(true);}}}
/// <summary>
/// When offline, this throws at the call itself instead of returning a faulted task.
/// </summary>
public Task<JsonObject> FindPhoneAsync(string target,string action)=>!Online?throw new InvalidOperationException("云端尚未连接，请稍后重试"):Post("api/find-phone",new JsonObject{["target"] = target,["action"] = action},lifetime.Token);
/// <summary>
/// Text must be 1 to 8000 characters after trimming. The ttl of 86400 seconds and queuedAt let
/// Flush send only the time that remains. The tag is appended to the ciphertext, the layout Decode
/// expects. If a flush fails, the socket is aborted so Run reconnects and flushes again on ready.
/// </summary>
public async Task SendAsync(string text,string target=""){if(!LoggedIn)throw new InvalidOperationException("请先登录");text = text.Trim();if(text.Length is 0 or>8000)throw new InvalidOperationException("请输入 1–8000 个字符");var item = new JsonObject{["id"] = Guid.NewGuid().ToString(),["sender"] = State["deviceId"]!.GetValue<string>(),["role"] = "desktop",["target"] = target,["ttl"] = 86400,["queuedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()};var body = Encoding.UTF8.GetBytes(new JsonObject{["text"] = text,["kind"] = "text",["source"] = State["alias"]!.GetValue<string>()}.ToJsonString());var iv = RandomNumberGenerator.GetBytes(12);var cipher = new byte[body.Length];var tag = new byte[16];using(var gcm = new AesGcm(Convert.FromBase64String(State["key"]!.GetValue<string>()),16))gcm.Encrypt(iv,body,cipher,tag,Aad(item));item["envelope"] = new JsonObject{["iv"] = Convert.ToBase64String(iv),["data"] = Convert.ToBase64String(cipher.Concat(tag).ToArray())};await sync.WaitAsync();try{var q = State["outbox"]!.AsArray();if(q.Count >= 100)throw new InvalidOperationException("待发送消息过多，请联网后重试");q.Add(item);Save();}finally{sync.Release();}Changed?.Invoke();if(Online)try{await Flush(lifetime.Token);}catch(Exception){socket?.Abort();}}
public int Pending=>State["outbox"]?.AsArray().Count??0;
/// <summary>
/// WaitAsync(0) returns at once when another flush holds the lock. The head item is copied under
/// sync, posted outside it, and only then removed. For example, with ttl 86400 and a queue time 600
/// s ago, 85800 is sent; expired items are dropped unsent. A failed post leaves the item at the
/// head.
/// </summary>
private async Task Flush(CancellationToken ct){if(!await flushLock.WaitAsync(0,ct))return;try{while(LoggedIn){JsonObject?item;await sync.WaitAsync(ct);try{item=State["outbox"]?.AsArray().FirstOrDefault()?.DeepClone().AsObject();}finally{sync.Release();}if(item==null)break;var left=item["ttl"]!.GetValue<int>()-(int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds()-item["queuedAt"]!.GetValue<long>());if(left>0){item["ttl"]=left;await Post("api/send",item,ct);}await sync.WaitAsync(ct);try{((JsonArray)State["outbox"]!).RemoveAt(0);Save();}finally{sync.Release();}Changed?.Invoke();}}finally{flushLock.Release();}}
/// <summary>
/// Reconnects back off 1, 2, 4 and so on up to 30 seconds, plus up to 300 ms of jitter, and return
/// to 1 on ready. The token is the first frame sent. Frames are joined up to 64 KiB, and close code
/// 4001 ends the session. DeviceConnected fires for mobile devices that newly come online, skipping
/// the first list after each connect. A message is acked even when it is a duplicate, but events
/// fire only for new ids, and history keeps the last 100.
/// </summary>
private async Task Run(CancellationToken ct){var delay=1;while(!ct.IsCancellationRequested&&LoggedIn){try{Update("连接中…");using var ws=new ClientWebSocket();socket=ws;ws.Options.Proxy=null;ws.Options.KeepAliveInterval=TimeSpan.FromSeconds(20);ws.Options.KeepAliveTimeout=TimeSpan.FromSeconds(20);var uri=new UriBuilder(http.BaseAddress!){Scheme=http.BaseAddress!.Scheme=="https"?"wss":"ws",Path=http.BaseAddress.AbsolutePath+"ws"}.Uri;await ws.ConnectAsync(uri,ct);await Write(ws,new(){["token"]=State["token"]!.GetValue<string>()},ct);var buffer=new byte[65536];var previousOnline=new HashSet<string>();var firstDevices=true;while(ws.State==WebSocketState.Open&&!ct.IsCancellationRequested){using var stream=new MemoryStream();while(true){var result=await ws.ReceiveAsync(buffer,ct);if(result.MessageType==WebSocketMessageType.Close){if(result.CloseStatus==(WebSocketCloseStatus)4001){State.Remove("token");Save();Update("登录已失效，请重新登录");return;}throw new IOException("连接关闭");}stream.Write(buffer,0,result.Count);if(stream.Length>65536)throw new IOException("消息过大");if(result.EndOfMessage)break;}var item=JsonNode.Parse(stream.ToArray())!.AsObject();switch(item["type"]?.GetValue<string>()){case"ready":delay=1;Update("已连接");await Flush(ct);break;case"history_changed":_=LoadHistoryAsync(true);break;case"devices":Devices=item["devices"]!.DeepClone().AsArray();var now=Devices.Where(d=>d!["online"]!.GetValue<bool>()).Select(d=>d!["id"]!.GetValue<string>()).ToHashSet();if(!firstDevices)foreach(var d in Devices.Where(d=>d!["role"]!.GetValue<string>()=="mobile"&&now.Contains(d["id"]!.GetValue<string>())&&!previousOnline.Contains(d["id"]!.GetValue<string>())))DeviceConnected?.Invoke(d!["alias"]!.GetValue<string>());firstDevices=false;previousOnline=now;Changed?.Invoke();break;case"message":var decoded=Decode(item);await sync.WaitAsync(ct);bool added;try{var history=State["history"]!.AsArray();added=!history.Any(h=>h!["id"]!.GetValue<string>()==decoded["id"]!.GetValue<string>());if(added){history.Add(item.DeepClone());while(history.Count>100)history.RemoveAt(0);Save();}}finally{sync.Release();}await Write(ws,new(){["type"]="ack",["seq"]=item["seq"]!.GetValue<long>()},ct);if(added){Received?.Invoke(decoded);Changed?.Invoke();}break;}}}catch(OperationCanceledException)when(ct.IsCancellationRequested){break;}catch(Exception){if(LoggedIn)Update("连接中断，正在重连…");}if(ct.IsCancellationRequested||!LoggedIn)break;try{await Task.Delay(TimeSpan.FromSeconds(delay)+TimeSpan.FromMilliseconds(Random.Shared.Next(300)),ct);}catch(OperationCanceledException){break;}delay=Math.Min(30,delay*2);}}
/// <summary>
/// Each object goes out as a single complete text frame.
/// </summary>
private static Task Write(ClientWebSocket ws,JsonObject data,CancellationToken ct)=>ws.SendAsync(Encoding.UTF8.GetBytes(data.ToJsonString()),WebSocketMessageType.Text,true,ct);
/// <summary>
/// Errors from the server logout are ignored, so local state and the session file are always
/// cleared.
/// </summary>
public async Task LogoutAsync(){if(LoggedIn)try{await Post("api/logout",new(),CancellationToken.None);}catch(Exception){}await StopAsync();State=new();Devices=new();archive.Clear();historyBefore=null;HasMoreHistory=true;HistoryStatus="云端保存完整历史";if(File.Exists(file))File.Delete(file);Update("未登录");}
/// <summary>
/// Abort unblocks a pending receive; Run catches its own errors, so awaiting it finishes.
/// </summary>
public async Task StopAsync(){lifetime.Cancel();socket?.Abort();if(loop!=null)try{await loop;}catch(OperationCanceledException){}loop=null;}
/// <summary>
/// This does not wait for the loop to end.
/// </summary>
public void Dispose(){lifetime.Cancel();socket?.Abort();http.Dispose();}}
