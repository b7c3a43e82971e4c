using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NORVIVO;

/// <summary>서비스가 요청을 거절함 — Message 는 서버가 준 그대로 보여 준다.</summary>
public sealed class ApiError(string message, string code, int status) : Exception(message)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
}

/// <summary>서비스에 닿지 못함 (모든 서버 주소가 안 됨).</summary>
public sealed class OfflineException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>저장된 로그인을 지우지 못함.</summary>
public sealed class ForgetFailed(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// 프로그램 자체 웹 서비스(AppInfo.ApiBase)의 계정. JSON 을 주고받고, 한 주소에 닿지 못하면
/// AppInfo.ApiBases 의 다음 주소로 간다. 로그인은 사용자 로컬 폴더의 login.json 에 저장한다.
/// </summary>
public sealed class Account
{
    public static Account? Current { get; set; }

    /// <summary>기록 줄을 받을 곳 — 어느 스레드에서나 부른다.</summary>
    public static Action<string> Note { get; set; } = _ => { };

    public static readonly List<(string Provider, string Label)> Sns = [("kakao", "카카오"), ("naver", "네이버"), ("google", "구글")];
    public static readonly List<(string Code, string Label)> Platforms = [("panda", "팬더티비"), ("soop", "SOOP"), ("chzzk", "치지직"), ("youtube", "유튜브"), ("etc", "기타")];

    /// <summary>
    /// The lookup of a missing provider yields a default tuple whose Label is null, so an unknown
    /// provider is shown by its raw name.
    /// </summary>
    public static string SnsName(string provider) => Sns.FirstOrDefault(x => x.Provider == provider).Label ?? provider;
    public static string? StrOf(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    public static string Why(Exception e) => e is ApiError a ? $"{a.Status} {a.Code}: {a.Message}" : e.Message;

    /// <summary>a***@mail.com 꼴.</summary>
    public static string MaskEmail(string email)
    {
        int at = email.IndexOf('@');
        return at <= 0 ? email : email[0] + new string('*', Math.Max(1, at - 1)) + email[at..];
    }

    public static string SupportUrl(string loginId, string from)
        => $"{AppInfo.ApiBase}/support?login={Uri.EscapeDataString(loginId)}&from={Uri.EscapeDataString(from)}";

    public sealed record CardInfoData(string Email, string? OfflineUntil, string Plan, string? Until, bool Unlimited, int? Days, double Ratio);

    const string Offline = "서버에 연결할 수 없어요. 인터넷 연결을 확인해 주세요.";
    static string SavePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Id, "login.json");
    static readonly string Device = Environment.MachineName;

    string? token;
    public string? Email { get; private set; }
    public string? Name { get; private set; }
    /// <summary>"password" 또는 SNS 이름.</summary>
    public string? LastMethod { get; private set; }
    public bool Auto { get; private set; }
    public bool HasSaved => token != null;

    /// <summary>저장된 로그인을 읽는다 (없으면 빈 계정).</summary>
    public Account()
    {
        try
        {
            // A missing file or folder throws an IOException subclass and is caught; a non-object
            // root leaves the account empty.
            if (JsonNode.Parse(File.ReadAllText(SavePath)) is not JsonObject o) return;
            token = StrOf(o["token"]); Email = StrOf(o["email"]); Name = StrOf(o["name"]);
            // A non-bool "auto" throws InvalidOperationException, which is caught; fields set
            // before it keep their values.
            LastMethod = StrOf(o["method"]); Auto = (bool?)o["auto"] == true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { }
    }

    /// <summary>요청 하나. 닿지 못하면 다음 주소로, 모두 안 되면 OfflineException. 거절은 ApiError.</summary>
    JsonObject Call(HttpMethod method, string path, JsonObject? body = null, bool auth = false)
    {
        // The last server that answered is tried first, then the others once each in list order.
        var order = new List<string> { AppInfo.ApiBase };
        order.AddRange(AppInfo.ApiBases.Where(b => b != AppInfo.ApiBase));
        Exception? last = null;
        foreach (var b in order)
        {
            // A request is built for each server because one HttpRequestMessage cannot be sent
            // twice.
            using var req = new HttpRequestMessage(method, b + path);
            if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            if (auth && token != null) req.Headers.Authorization = new("Bearer", token);
            HttpResponseMessage res;
            string text;
            try
            {
                // The 15 s limit is per server; hitting it raises TaskCanceledException, which
                // moves on to the next server.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                // This blocks the calling thread until the reply, or every server, has failed.
                res = Util.Web.SendAsync(req, cts.Token).GetAwaiter().GetResult();
                text = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                last = e;
                Note($"[{Util.Ts(Util.Now())}] ⚠ [계정] 서버 {b} 에 닿지 못함 ({e.GetType().Name})");
                continue;
            }
            // Any reply, including an error status, makes this server the first tried next time.
            AppInfo.ApiBase = b;
            JsonObject? o = null;
            // A body that is not JSON leaves o null: an error then reports the bare status code,
            // and a success returns an empty object.
            try { o = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
            if (!res.IsSuccessStatusCode)
                throw new ApiError(StrOf(o?["message"]) ?? $"서버 오류 ({(int)res.StatusCode})", StrOf(o?["code"]) ?? "", (int)res.StatusCode);
            return o ?? [];
        }
        // last holds the failure of the final server tried.
        throw new OfflineException(Offline, last);
    }

    JsonObject Post(string path, JsonObject body, bool auth = false) => Call(HttpMethod.Post, path, body, auth);
    JsonObject Get(string path) => Call(HttpMethod.Get, path, null, true);

    /// <summary>받은 로그인을 들고, keep 이면 다음 시작 때 자동으로 쓰도록 저장한다.</summary>
    void Take(JsonObject r, string method, bool keep)
    {
        // This throws before any field changes, so a bad reply leaves the previous login in place.
        token = StrOf(r["token"]) ?? throw new ApiError("로그인 응답이 올바르지 않아요.", "bad_reply", 200);
        Email = StrOf(r["email"]); Name = StrOf(r["name"]); LastMethod = method; Auto = keep;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            // The token is written even when keep is false; "auto" records keep, and the
            // constructor reads the token either way.
            File.WriteAllText(SavePath, new JsonObject { ["token"] = token, ["email"] = Email, ["name"] = Name, ["method"] = method, ["auto"] = keep }.ToJsonString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Note($"[{Util.Ts(Util.Now())}] ⚠ [계정] 로그인을 저장하지 못함: {e.Message}"); }
    }

    public void Login(string id, string pw, bool keep)
        => Take(Post("/v1/auth/login", new() { ["login"] = id, ["password"] = pw, ["device"] = Device }), "password", keep);

    public void Signup(string login, string pw, bool marketing, string platform, string platformId, bool keep)
        => Take(Post("/v1/auth/signup", new() { ["login"] = login, ["password"] = pw, ["marketing"] = marketing,
            ["platform"] = platform, ["platform_id"] = platformId, ["device"] = Device }), "password", keep);

    /// <summary>
    /// 저장된 로그인으로 다시 들어간다. ("ok", null) 이면 들어감, ("login", 까닭) 이면 로그인 창을 보인다.
    /// 업데이트가 필요하다는 거절(update_required)만 ApiError 로 올린다.
    /// </summary>
    public (string State, string? Error) Resume()
    {
        if (token == null) return ("login", null);
        try
        {
            var r = Post("/v1/auth/resume", new() { ["token"] = token, ["device"] = Device });
            Email = StrOf(r["email"]) ?? Email; Name = StrOf(r["name"]) ?? Name;
            return ("ok", null);
        }
        catch (OfflineException e) { return ("login", e.Message); }
        catch (ApiError e) when (e.Code != "update_required")
        {
            // Any rejection other than update_required drops the saved login. A failed delete is
            // ignored because the token is already cleared in memory.
            try { Forget(); } catch (ForgetFailed) { }
            return ("login", e.Message);
        }
    }

    /// <summary>서버에 로그아웃을 알리고(닿지 않아도 됨) 저장된 로그인을 지운다.</summary>
    public void Logout()
    {
        // Errors are swallowed so Forget always runs.
        try { if (token != null) Post("/v1/auth/logout", new() { ["token"] = token }); }
        catch (Exception e) when (e is OfflineException or ApiError) { }
        Forget();
    }

    void Forget()
    {
        // Cleared before the delete, so HasSaved is false even if ForgetFailed is thrown.
        token = null; Auto = false;
        try { File.Delete(SavePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new ForgetFailed(e.Message, e); }
    }

    /// <summary>쓸 수 있는 SNS. 서버에 닿지 못하면 빈 목록.</summary>
    public List<string> SnsProviders()
    {
        // Entries that are not strings are dropped.
        try { return (Call(HttpMethod.Get, "/v1/sns/providers")["providers"] as JsonArray ?? []).Select(StrOf).OfType<string>().ToList(); }
        catch (Exception e) when (e is OfflineException or ApiError) { return []; }
    }

    /// <summary>
    /// Linking sends the token, because it attaches the provider to the signed-in account.
    /// </summary>
    public JsonObject SnsStart(string provider, bool link) => Post("/v1/sns/start", new() { ["provider"] = provider, ["link"] = link }, auth: link);
    public JsonObject SnsPoll(string state) => Call(HttpMethod.Get, $"/v1/sns/poll?state={Uri.EscapeDataString(state)}&device={Uri.EscapeDataString(Device)}");
    public void SnsFinish(JsonObject reply, string provider, bool keep) => Take(reply, provider, keep);
    public void SnsSignup(string state, string provider, bool marketing, string platform, string platformId, bool keep)
        => Take(Post("/v1/sns/signup", new() { ["state"] = state, ["marketing"] = marketing, ["platform"] = platform, ["platform_id"] = platformId, ["device"] = Device }), provider, keep);
    public void SnsLinkLogin(string state, string provider, string pw, bool keep)
        => Take(Post("/v1/sns/link", new() { ["state"] = state, ["password"] = pw, ["device"] = Device }), provider, keep);
    public JsonObject SnsUnlink(string provider) => Post("/v1/sns/unlink", new() { ["provider"] = provider }, auth: true);
    public JsonObject AccountInfo() => Get("/v1/account");

    /// <summary>계정 카드. 서버에 닿지 못하면 마지막으로 아는 이메일만.</summary>
    public CardInfoData CardInfo()
    {
        JsonObject r;
        try { r = Get("/v1/account"); }
        catch (Exception e) when (e is OfflineException or ApiError) { r = []; }
        // When offline, r is empty: the email falls back to the remembered Email, then Name, and
        // the plan is "무료". ratio is clamped, so 1.3 → 1 and -0.2 → 0.
        return new(StrOf(r["email"]) ?? Email ?? Name ?? "", StrOf(r["offline_until"]), StrOf(r["plan"]) ?? "무료",
                   StrOf(r["until"]), (bool?)r["unlimited"] == true, (int?)r["days"], Math.Clamp((double?)r["ratio"] ?? 0, 0, 1));
    }

    public void SendLog(JsonObject log) => Post("/v1/logs", log, auth: true);

    /// <summary>새 버전 정보 — latest, min_supported, releases, notes (Updates 가 읽는 꼴).</summary>
    public JsonObject Releases() => Get("/v1/releases");

    /// <summary>자동 업데이트 요청에 붙일 머리글.</summary>
    public IDictionary<string, string> UpdateHeaders()
        => token == null ? new Dictionary<string, string>() : new Dictionary<string, string> { ["Authorization"] = "Bearer " + token };

    public List<JsonObject> SupportList() => (Get("/v1/support")["items"] as JsonArray ?? []).OfType<JsonObject>().ToList();
    public void SupportSend(string topic, string body) => Post("/v1/support", new() { ["topic"] = topic, ["body"] = body }, auth: true);
}
