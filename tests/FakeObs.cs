using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NORVIVO.Tests;

/// <summary>
/// 시험용 OBS: obs-websocket v5 의 인사(Hello → Identify → Identified)와 요청·응답만 하는 작은 서버.
/// 받은 요청을 차례로 남기고(Sent), Answer 가 responseData 를 준다 (null 이면 실패로 답한다).
/// 설정의 obs_config_dir 로 쓸 Dir 에 obs-websocket 설정(포트)을 써 둔다.
/// </summary>
sealed class FakeObs : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port. The constructor writes that port into the config the
    /// program reads.
    /// </summary>
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly List<(string Type, JsonObject Data)> got = [];
    public Func<string, JsonObject, JsonObject?> Answer = (_, _) => [];
    public readonly string Dir = Directory.CreateTempSubdirectory("norvivo-obs-").FullName;

    public FakeObs()
    {
        listener.Start();
        var ws = Directory.CreateDirectory(Path.Combine(Dir, "plugin_config", "obs-websocket")).FullName;
        // Pointing obs_config_dir at Dir leads the program to this port.
        File.WriteAllText(Path.Combine(ws, "config.json"), new JsonObject { ["server_port"] = ((IPEndPoint)listener.LocalEndpoint).Port }.ToJsonString());
        _ = Task.Run(async () =>
        {
            // Stop in Dispose ends the accept loop with one of these exceptions, so they are
            // swallowed.
            try { while (true) { var c = await listener.AcceptTcpClientAsync(); _ = Task.Run(() => Serve(c)); } }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        });
    }

    public List<(string Type, JsonObject Data)> Sent() { lock (got) return [.. got]; }

    async Task Serve(TcpClient client)
    {
        using var c = client;
        var st = c.GetStream();
        var head = new StringBuilder();
        // The header is read one byte at a time so no bytes of the first WebSocket frame get
        // pulled into it.
        for (int b; !head.ToString().EndsWith("\r\n\r\n") && (b = st.ReadByte()) >= 0;) head.Append((char)b);
        var key = Regex.Match(head.ToString(), @"Sec-WebSocket-Key: *(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
        // The handshake requires the client key plus this fixed GUID, SHA-1 hashed and
        // base64-encoded. A client refuses any other accept value.
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await st.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
        using var ws = WebSocket.CreateFromStream(st, new WebSocketCreationOptions { IsServer = true });
        // op 0 is Hello and op 2 is Identified. The Identify content itself is not checked.
        await Send(ws, 0, new JsonObject { ["rpcVersion"] = 1 });
        await Recv(ws);                                                   // Identify
        await Send(ws, 2, new JsonObject { ["negotiatedRpcVersion"] = 1 });
        while (await Recv(ws) is { } m)
        {
            var d = m["d"]!;
            string type = (string)d["requestType"]!;
            var data = d["requestData"] as JsonObject ?? [];
            JsonObject? r;
            // Logging and answering under one lock keeps Sent in answer order, and it protects
            // Answer functions that keep state.
            lock (got) { got.Add((type, data)); r = Answer(type, data); }
            await Send(ws, 7, new JsonObject
            {
                ["requestType"] = type, ["requestId"] = d["requestId"]!.DeepClone(),
                ["requestStatus"] = new JsonObject { ["result"] = r != null, ["code"] = r != null ? 100 : 600 }, ["responseData"] = r,
            });
        }
    }

    /// <summary>
    /// Every reply is a single text frame of {op, d}; op 7 is a request response.
    /// </summary>
    static Task Send(WebSocket ws, int op, JsonObject d) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(new JsonObject { ["op"] = op, ["d"] = d }.ToJsonString()), WebSocketMessageType.Text, true, default);

    static async Task<JsonNode?> Recv(WebSocket ws)
    {
        var ms = new MemoryStream();
        // Messages longer than 64 KiB are built up across receives until EndOfMessage.
        var buf = new byte[1 << 16];
        WebSocketReceiveResult r;
        do
        {
            try { r = await ws.ReceiveAsync(buf, default); }
            catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException) { return null; }
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(ms.ToArray());
    }

    public void Dispose() => listener.Stop();
}
