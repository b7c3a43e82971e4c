using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NORVIVO;

/// <summary>OBS 가 응답하지 않을 때(창을 닫음 / 프로세스가 멈춤 / 소켓 죽음) 던진다.</summary>
public sealed class ObsGoneException(string msg, Exception? inner = null) : Exception(msg, inner);

/// <summary>OBS 가 요청을 받았지만 실패로 답했을 때 던진다 (<c>requestStatus</c>의 code·comment를 담는다).</summary>
public sealed class ObsRequestFailedException(string type, JsonObject? status)
    : Exception($"OBS 요청 실패: {type} ({(int?)status?["code"]} {(string?)status?["comment"]})");

/// <summary>
/// obs-websocket v5 연결. 핸드셰이크(<c>Hello→Identify(+authentication)→Identified</c>)와 요청/응답,
/// <c>GetSourceScreenshot</c>을 <see cref="System.Net.WebSockets.ClientWebSocket"/>으로 직접 구현한다.
/// <para>
/// 소켓과 수신 버퍼는 연결당 하나로 <b>재사용한다</b>. 스크린샷은 PNG를 복조해 RGBA 픽셀을 돌려준다;
/// PNG 바이너리·픽셀 버퍼도 재사용하고(200×150이면 고정 픽셀 버퍼) 더 큰 그림이 오면 그때만 새로 만든다.
/// </para>
/// </summary>
public sealed class ObsConnection : IDisposable
{
    private const int NotReady = 207; // OBS WebSocket v5 NOT_READY
    public const int Events = 133119;

    // 동시성: `Recv()`는 단일 스레드 전제(한 번에 하나의 요청만 진행) — `recvMs` 재사용이 이 가정에 기댄다.
    // 키 가림: 위젯 URL(접속 키 포함)은 기록 단계에서 마스킹한다.
    private const double FlushEvery = 1.0; // 초 — 기록을 실시간에 가깝게 유지(중단 시 잘림 최소화)

    // ws_config.json: { "server_port": N, "server_password": "..." } — OBS WebSocket 서버 설정.
    private readonly StreamWriter? rec;
    private double flushed = 0;
    private int reqNo = 0;

    /// <summary>ws_config.json을 읽는다.</summary>
    public static JsonObject LoadObsConfig() =>
        (JsonObject)JsonNode.Parse(File.ReadAllText(ObsSetup.WsConfigPath()))!;

    private readonly ClientWebSocket ws = new();
    private readonly byte[] recvBuf = new byte[1 << 16];
    private readonly MemoryStream recvMs = new();
    private readonly byte[] frameBuf = new byte[200 * 150 * 4];
    private byte[] pngBuf = new byte[1 << 16];

    /// <summary>OBS 이벤트(op 5) 수신 시 <c>Recv()</c> 안에서 호출된다.</summary>
    public readonly System.Collections.Generic.List<System.Action<string, JsonObject>> EventHandlers = new();

    /// <summary>
    /// WebSocket을 열고 Identify까지 마친다(실패하면 예외).
    /// <para><paramref name="recordPath"/>를 주면 양방향 전체를 그 파일에 <c>{"t":..., "dir":"&gt;&gt;"|"&lt;&lt;", "raw":"..."}</c>로
    /// 남긴다(null이면 기록하지 않음). <paramref name="events"/>는 Identify의 <c>eventSubscriptions</c>.</para>
    /// </summary>
    public ObsConnection(string? recordPath, int events = Events)
    {
        var cfg = LoadObsConfig();
        // OBS가 없으면 연결 시도를 5초로 제한한다.
        try
        {
            // Only the connect is limited to 5 seconds; later sends and receives have no timeout.
            using var connectCts = new CancellationTokenSource(5000);
            ws.ConnectAsync(new Uri($"ws://localhost:{(int)cfg["server_port"]!}"), connectCts.Token).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException)
        {
            throw new ObsGoneException("OBS WebSocket 연결 실패: " + e.Message, e);
        }
        // Recording opens after the connect succeeds, so a failed connect leaves no empty record
        // file, and the Hello is recorded too.
        if (recordPath != null) rec = OpenRecord(recordPath);
        try
        {
            // The first message from the server is Hello; its d.authentication is present only when
            // the server requires a password.
            var hello = (JsonNode.Parse(Recv())!["d"])!.AsObject();
            var identify = new JsonObject { ["rpcVersion"] = 1, ["eventSubscriptions"] = events };
            if (hello["authentication"] is JsonObject auth)
            {
                // Secret is base64(sha256(password + salt)); the sent value is base64(sha256(secret +
                // challenge)). A missing password concatenates as empty.
                var b64 = B64Sha((string?)cfg["server_password"] + (string)auth["salt"]!);
                identify["authentication"] = B64Sha(b64 + (string)auth["challenge"]!);
            }
            Send(new JsonObject { ["op"] = 1, ["d"] = identify }.ToJsonString());
            // Identify must be confirmed before any request is sent; the reply body is not inspected.
            Recv(); // Identified
        }
        // A refused password or a socket closed during the handshake throws; the socket and the
        // record file opened above are released before the error goes on.
        catch { Dispose(); throw; }
    }

    // obs-websocket v5 인증: base64(sha256(s)).
    private static string B64Sha(string s) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>기록 파일을 연다 — `.gz`면 gzip으로 감싼다.</summary>
    private static StreamWriter OpenRecord(string path)
    {
        Stream s = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        if (path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)) s = new GZipStream(s, CompressionLevel.Fastest);
        return new StreamWriter(s, new UTF8Encoding(false)); // BOM 없이
    }

    /// <summary>기록 파일(평문 또는 <c>.gz</c>)을 줄 단위로 읽어 돌려준다.
    /// <para>청크 단위로 읽어 줄마다 반복자(<c>yield</c>)로 내보낸다. 읽기 중 gzip/입출력 오류가 나면 이미 내보낸 줄까지만
    /// 돌려주고 멈춘다. 줄 끝(<c>\n</c>) 없이 파일이 끝나면 마지막 조각은 내보내지 않는다.</para>
    /// </summary>
    public static IEnumerable<string> RecordLines(string path)
    {
        using var fs = File.OpenRead(path);
        using Stream s = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
            ? new GZipStream(fs, CompressionMode.Decompress)
            : fs; // `using` 선언이라 열거가 끝나면(또는 도중에 멈추면) 닫힌다
        using var rd = new StreamReader(s, new UTF8Encoding(false));
        var sb = new StringBuilder();
        var buf = new char[1 << 16];
        while (true)
        {
            int n;
            try { n = rd.Read(buf, 0, buf.Length); }
            catch (Exception e) when (e is InvalidDataException or IOException) { yield break; }
            if (n == 0) break;
            int start = 0;
            for (int k = 0; k < n; k++)
            {
                if (buf[k] != '\n') continue;
                sb.Append(buf, start, k - start);
                // A '\r' that ends one chunk stays in sb and is still trimmed when the '\n'
                // arrives in the next chunk.
                if (sb.Length > 0 && sb[^1] == '\r') sb.Length--; // CRLF 파일도 같은 줄로 읽히게 맞춘다
                yield return sb.ToString();       // 내보낸 줄은 별도 문자열 — sb는 곧 재사용됨
                sb.Clear();
                start = k + 1;
            }
            // The tail after the last newline is carried into the next chunk so a line split
            // across reads is joined.
            sb.Append(buf, start, n - start);
        }
    }

    /// <summary>한 메시지를 기록에 남긴다(기록이 꺼져 있으면 아무것도 하지 않는다).</summary>
    private void Record(string dir, string raw)
    {
        if (rec == null) return;
        // 기록 단계에서 위젯 URL의 접속 키를 가린다.
        raw = WidgetKey.Replace(raw, "$1<접속 키 가림>");
        double t = Util.Now();

        rec.WriteLine(new JsonObject { ["t"] = Math.Round(t, 3), ["time"] = Util.Ts(t), ["dir"] = dir, ["raw"] = raw }
            .ToJsonString(Relaxed)); // Relaxed: 비ASCII 문자 등을 이스케이프하지 않는다
        // Flushing at most once per second bounds what a crash can lose without flushing every
        // message; with gzip, data still buffered in the compressor may not reach disk until
        // disposal.
        if (t - flushed >= FlushEvery) { rec.Flush(); flushed = t; }
    }

    /// <summary>메시지를 보낸다. 소켓 오류·해제된 연결이면 <c>ObsGoneException</c>.</summary>
    private void Send(string raw)
    {
        Record(">>", raw);
        try
        {
            ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(raw)), WebSocketMessageType.Text, true, CancellationToken.None)
                .GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException)
        {
            throw new ObsGoneException("OBS 연결 끊김: " + e.Message, e);
        }
    }

    private string Recv()
    {
        // 프레임 단위 `ReceiveAsync`를 `EndOfMessage`까지 재사용 버퍼(`recvBuf`/`recvMs`)에 모은다.
        var ms = recvMs;
        ms.SetLength(0);
        WebSocketReceiveResult r;
        do
        {
            try
            {
                r = ws.ReceiveAsync(new ArraySegment<byte>(recvBuf), CancellationToken.None).GetAwaiter().GetResult();
                if (r.MessageType == WebSocketMessageType.Close) throw new ObsGoneException("OBS 연결 끊김 (OBS가 연결을 닫음)");
                ms.Write(recvBuf, 0, r.Count);
            }
            catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException)
            {
                throw new ObsGoneException("OBS 연결 끊김: " + e.Message, e);
            }
        } while (!r.EndOfMessage);

        // 돌려준 문자열은 다음 수신 뒤에도 살아 있어야 하므로 재사용 버퍼에서 새로 만든다.
        string resp = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
        Record("<<", resp);
        // 이벤트(op 5)는 구독자가 있을 때만 파싱한다.
        if (EventHandlers.Count > 0 && resp.Contains("\"op\":5"))
        {
            var d = JsonNode.Parse(resp)!["d"]!;
            var eventData = d["eventData"] as JsonObject ?? new JsonObject();
            foreach (var handler in EventHandlers) handler((string)d["eventType"]!, eventData);
        }
        return resp;
    }

    /// <summary>요청을 보내고 같은 <c>requestId</c>의 응답을 돌려준다(보낸 원문, 받은 원문, 응답의 <c>d</c>).
    /// NOT_READY(코드 207)면 <c>ObsGoneException</c>.</summary>
    public (string, string, JsonObject) Request(string type, JsonObject? data = null, string prefix = "req")
    {
        // Ids are prefix plus a per-connection counter, e.g. "shot-3"; after a reconnect the
        // counter restarts at 1, which is fine because only this connection's replies are matched.
        string reqId = $"{prefix}-{++reqNo}";
        var env = new JsonObject { ["requestType"] = type, ["requestId"] = reqId };
        if (data != null) env["requestData"] = data;
        string raw = new JsonObject { ["op"] = 6, ["d"] = env }.ToJsonString(Relaxed);
        Send(raw);
        while (true)
        {
            string rs = Recv();
            var resp = JsonNode.Parse(rs)!.AsObject();
            if ((int)resp["op"]! != 7) continue;
            // Replies to other requests and interleaved events are skipped until this request's id
            // comes back; events are still dispatched inside Recv while waiting, so a handler must
            // not send a request on this connection.
            if ((string?)resp["d"]!["requestId"] != reqId) continue;
            var status = resp["d"]!["requestStatus"] as JsonObject;
            // Only NOT_READY becomes ObsGoneException so LazyObs reconnects; any other failed
            // status is returned to the caller unchanged.
            if (status?["result"]?.GetValue<bool>() != true && (int?)status?["code"] == NotReady)
                throw new ObsGoneException("OBS가 요청을 처리할 수 없는 상태 (" + (string?)status?["comment"] + ")");
            return (raw, rs, resp["d"]!.AsObject());
        }
    }

    /// <summary>요청을 보내고 같은 <c>requestId</c>의 응답을 돌려주되, 성공(<c>requestStatus.result</c>==<c>true</c>)이
    /// 아니면 <see cref="ObsRequestFailedException"/>.</summary>
    public (string, string, JsonObject) RequestOk(string type, JsonObject? data = null, string prefix = "req")
    {
        var r = Request(type, data, prefix);
        var status = r.Item3["requestStatus"] as JsonObject;
        if (status?["result"]?.GetValue<bool>() != true) throw new ObsRequestFailedException(type, status);
        return r;
    }

    /// <summary>OBS 소스의 스크린샷. PNG로 받아 RGBA 픽셀로 복조한다(`RgbaImage.FromPng`).</summary>
    public (string, string, RgbaImage) Screenshot(string source, int? width = null, int? height = null)
    {
        var data = new JsonObject { ["sourceName"] = source, ["imageFormat"] = "png" };
        if (width.HasValue) { data["imageWidth"] = width; data["imageHeight"] = height; }
        var (raw, resp, obj) = RequestOk("GetSourceScreenshot", data, "shot");
        string durl = (string)obj["responseData"]!["imageData"]!;
        // imageData is a data URL; everything after the first comma is base64. If there is no
        // comma IndexOf gives -1 and the whole string is decoded.
        var b64 = durl.AsSpan(durl.IndexOf(',') + 1);
        // Base64 decodes to fewer bytes than it has chars, so a buffer of b64.Length bytes always
        // has room; it only grows.
        if (pngBuf.Length < b64.Length) pngBuf = new byte[b64.Length];
        if (!Convert.TryFromBase64Chars(b64, pngBuf, out int n)) throw new FormatException("스크린샷 그림을 읽을 수 없음");
        // The fixed frame buffer is reused only for an exact 200×150 request, whose RGBA size is
        // 200*150*4 = 120000 bytes; other sizes get a new buffer.
        return (raw, resp, RgbaImage.FromPng(pngBuf, n, width == 200 && height == 150 ? frameBuf : null));
    }

    /// <summary>OBS의 현재 장면 이름.</summary>
    public string CurrentScene() => (string)RequestOk("GetCurrentProgramScene")
        .Item3["responseData"]!["currentProgramSceneName"]!;

    public JsonObject SetScene(string name) => Request("SetCurrentProgramScene",
        new JsonObject { ["sceneName"] = name }).Item3["requestStatus"]!.AsObject();

    /// <summary>응답 문자열을 짧게 만든다(표시용) — <c>imageData</c>를 앞 80자로 줄인다.</summary>
    public static string Short(string resp)
    {
        // Responses without responseData or imageData give null and are returned unchanged.
        string? img = (string?)JsonNode.Parse(resp)!["d"]!["responseData"]?["imageData"];
        return img == null
            ? resp
            : resp.Replace(img, img.Substring(0, Math.Min(80, img.Length)) + $"...(imageData {img.Length}자)");
    }

    public void Dispose()
    {
        // Abort rather than a close handshake so disposal never blocks on an unresponsive OBS; its
        // errors are ignored.
        try { ws.Abort(); } catch { }
        ws.Dispose();
        // Disposing the writer also disposes the gzip and file streams, writing the gzip trailer.
        rec?.Dispose();
        recvMs.Dispose();
    }

    private static readonly System.Text.Json.JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // 위젯 URL의 접속 키 — 기록에 남아서는 안 됨.
    private static readonly Regex WidgetKey = new("(pandahp\\.kr/(?:alert|chat)/)[^\"\\\\\\s<]+");
}

/// <summary>
/// 연결을 이어 쓰는 OBS 세션. 요청마다 소켓을 새로 만들지 않고, 연결이 끊겼을 때만 소켓을 버리고 다시 연다.
/// </summary>
public sealed class LazyObs(string prefix)
{
    private ObsConnection? obs;

    /// <summary>요청을 보내고 응답의 <c>d</c>를 돌려준다. <see cref="ObsGoneException"/>(창 닫힘/끊김)이면 소켓을 버리고
    /// 한 번만 다시 연결한다 — 다시 실패하면 예외가 그대로 나간다.</summary>
    public JsonObject Req(string type, JsonObject? data = null)
    {
        // At most two tries: a second ObsGoneException is not caught because attempt is then 1, so
        // it reaches the caller.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // A reconnected session passes null (no record) and 0 event subscriptions, so OBS
                // sends no op 5 events on it.
                obs ??= new ObsConnection(null, 0);
                return obs.Request(type, data, prefix).Item3;
            }
            catch (ObsGoneException) when (attempt == 0)
            {
                // The old connection is disposed before retrying so the next pass opens a new
                // socket and handshake.
                Drop();
            }
        }
    }

    /// <summary>응답의 <c>requestStatus.result</c>가 <c>true</c>인지.</summary>
    public static bool Ok(JsonObject d) => d["requestStatus"]?["result"]?.GetValue<bool>() == true;

    public void Drop()
    {
        obs?.Dispose();
        obs = null;
    }
}
