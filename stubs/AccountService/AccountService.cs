// 대역(stand-in): 프로그램 자체 웹 서비스를 이 컴퓨터(127.0.0.1)에서 흉내 내는 작은 서버.
// 계정은 메모리에만 둔다. 가입·로그인·저장된 로그인 이어 쓰기·로그아웃, SNS 시작·동의 화면·상태 묻기·
// SNS 가입·연결·연결 끊기, 계정 정보(유료 요금제 없음), 기록 받기(너무 크면 413), 문의 목록·보내기,
// 새 버전 정보(처음에는 새 버전 없음)와 새 버전이 없는 업데이트 목록을 답하고, 약관·개인정보·문의 안내의
// 짧은 페이지를 보여 준다. 실제 서비스가 아니다.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace NORVIVO.Stubs;

public sealed class AccountService
{
    /// <summary>기록 한 번에 받는 글자 크기 (넘으면 413). 프로그램이 나누어 보내는 한 덩이(머리줄 포함 1,000,000자 안쪽)는 받는다.</summary>
    public int LogMax { get; set; } = 1_000_000;
    /// <summary>한 계정에 로그인할 수 있는 기기 수 (넘으면 device_locked).</summary>
    public const int Devices = 2;
    /// <summary>새 버전 정보 (GET /v1/releases). 처음에는 알릴 새 버전이 없다.</summary>
    public JsonObject Releases { get; set; } = new() { ["latest"] = "0.0.0", ["min_supported"] = "0.0.0", ["releases"] = new JsonArray(), ["notes"] = "" };

    sealed class User
    {
        public string Login = "", Password = "";
        public bool HasPassword = true;
        public HashSet<string> Devices = [];
        public Dictionary<string, string> Sns = [];     // provider → SNS 이메일
        public List<JsonObject> Support = [];
        public int Logs;
    }
    sealed class SnsState { public string Provider = ""; public User? LinkTo; public string? Email; }

    /// <summary>문의 주제 코드 → 목록에 보이는 이름 (프로그램의 문의 창이 고르는 차례).</summary>
    static readonly Dictionary<string, string> Topics = new() { ["idea"] = "아이디어", ["review"] = "후기", ["issue"] = "문제", ["suggest"] = "제안", ["etc"] = "기타" };
    static readonly Dictionary<string, string> Pages = new() { ["/terms"] = "이용약관", ["/privacy"] = "개인정보 처리방침", ["/support"] = "문의" };

    readonly Dictionary<string, User> users = [];
    readonly Dictionary<string, User> tokens = [];
    readonly Dictionary<string, SnsState> states = [];
    readonly object gate = new();
    readonly HttpListener http = new();
    public string Base { get; }

    public AccountService(string baseUrl)
    {
        Base = baseUrl.TrimEnd('/');
        http.Prefixes.Add(Base + "/");
    }

    public AccountService Start()
    {
        http.Start();
        new Thread(Loop) { IsBackground = true }.Start();
        return this;
    }

    public void Stop() => http.Close();

    public static void Main(string[] args)
    {
        var url = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5080";
        new AccountService(url).Start();
        Console.WriteLine($"계정 서비스 대역: {url} (Ctrl+C 로 끝)");
        Thread.Sleep(Timeout.Infinite);
    }

    void Loop()
    {
        while (http.IsListening)
        {
            HttpListenerContext c;
            try { c = http.GetContext(); } catch (Exception) { return; }
            ThreadPool.QueueUserWorkItem(_ => Serve(c));
        }
    }

    sealed class Refuse(int status, string code, string message) : Exception(message)
    {
        public readonly int Status = status;
        public readonly string Code = code;
    }

    void Serve(HttpListenerContext c)
    {
        int status = 200;
        string type = "application/json";
        string text;
        try
        {
            var body = c.Request.HasEntityBody ? JsonNode.Parse(new StreamReader(c.Request.InputStream).ReadToEnd()) as JsonObject ?? [] : [];
            lock (gate)
            {
                var r = Route(c.Request, body);
                if (r is string html) { type = "text/html; charset=utf-8"; text = html; }
                else text = ((JsonNode)r).ToJsonString();
            }
        }
        catch (Refuse e) { status = e.Status; text = new JsonObject { ["code"] = e.Code, ["message"] = e.Message }.ToJsonString(); }
        catch (Exception e) { status = 400; text = new JsonObject { ["code"] = "bad_request", ["message"] = e.Message }.ToJsonString(); }
        var bytes = Encoding.UTF8.GetBytes(text);
        c.Response.StatusCode = status;
        c.Response.ContentType = type;
        try { c.Response.OutputStream.Write(bytes); c.Response.Close(); } catch (Exception) { }
    }

    static string S(JsonNode? n) => n?.GetValue<string>() ?? "";

    User Auth(HttpListenerRequest req)
        => req.Headers["Authorization"] is { } h && h.StartsWith("Bearer ") && tokens.TryGetValue(h[7..], out var u)
            ? u : throw new Refuse(401, "login_needed", "다시 로그인해 주세요.");

    JsonObject Enter(User u, string device)
    {
        if (!u.Devices.Contains(device) && u.Devices.Count >= Devices)
            throw new Refuse(403, "device_locked", $"이 계정은 이미 기기 {Devices}대에서 쓰고 있어요. 기기를 바꾸려면 문의해 주세요.");
        u.Devices.Add(device);
        var token = Guid.NewGuid().ToString("N");
        tokens[token] = u;
        return new() { ["token"] = token, ["email"] = u.Login.Contains('@') ? u.Login : null, ["name"] = u.Login };
    }

    JsonObject Info(User u) => new()
    {
        ["email"] = u.Login.Contains('@') ? u.Login : null, ["name"] = u.Login,
        ["sns"] = new JsonArray([.. u.Sns.Select(kv => (JsonNode)new JsonObject { ["provider"] = kv.Key, ["email"] = kv.Value })]),
        // 유료 요금제 없음.
        ["plan"] = "무료", ["until"] = null, ["unlimited"] = false, ["days"] = null, ["ratio"] = 0,
    };

    User New(string login, string password, bool hasPassword)
    {
        if (login == "") throw new Refuse(400, "login_needed", "아이디를 입력해 주세요.");
        if (users.ContainsKey(login)) throw new Refuse(409, "exists", "이미 쓰고 있는 아이디예요.");
        return users[login] = new User { Login = login, Password = password, HasPassword = hasPassword };
    }

    SnsState State(string id) => states.TryGetValue(id, out var s) ? s : throw new Refuse(404, "expired", "SNS 로그인 시간이 지났어요. 다시 시도해 주세요.");

    object Route(HttpListenerRequest req, JsonObject b)
    {
        string path = req.Url!.AbsolutePath, m = req.HttpMethod;
        switch (m, path)
        {
            case ("POST", "/v1/auth/signup"):
                if (S(b["password"]).Length < 4) throw new Refuse(400, "weak_password", "비밀번호는 4자 이상이어야 해요.");
                return Enter(New(S(b["login"]), S(b["password"]), true), S(b["device"]));
            case ("POST", "/v1/auth/login"):
                if (!users.TryGetValue(S(b["login"]), out var u) || !u.HasPassword || u.Password != S(b["password"]))
                    throw new Refuse(401, "wrong_password", "아이디 또는 비밀번호가 맞지 않아요.");
                return Enter(u, S(b["device"]));
            case ("POST", "/v1/auth/resume"):
                if (!tokens.TryGetValue(S(b["token"]), out var ru)) throw new Refuse(401, "expired", "로그인이 끝났어요. 다시 로그인해 주세요.");
                if (!ru.Devices.Contains(S(b["device"]))) throw new Refuse(403, "device_locked", "다른 기기에서 저장된 로그인이에요.");
                return new JsonObject { ["email"] = ru.Login.Contains('@') ? ru.Login : null, ["name"] = ru.Login };
            case ("POST", "/v1/auth/logout"):
                tokens.Remove(S(b["token"]));
                return new JsonObject();
            case ("GET", "/v1/sns/providers"):
                return new JsonObject { ["providers"] = new JsonArray("kakao", "naver", "google") };
            case ("POST", "/v1/sns/start"):
            {
                var id = Guid.NewGuid().ToString("N");
                states[id] = new SnsState { Provider = S(b["provider"]), LinkTo = (bool?)b["link"] == true ? Auth(req) : null };
                return new JsonObject { ["state"] = id, ["url"] = $"{Base}/sns/consent?state={id}" };
            }
            case ("GET", "/sns/consent"):
            {
                var s = State(req.QueryString["state"] ?? "");
                if (req.QueryString["email"] is not { Length: > 0 } email)
                    return $"<!doctype html><meta charset=utf-8><title>{s.Provider} 동의</title><form>" +
                           $"<input type=hidden name=state value=\"{req.QueryString["state"]}\"><p>{s.Provider} 계정 이메일</p>" +
                           "<input name=email type=email required><button>동의하고 계속</button></form>";
                s.Email = email;
                return "<!doctype html><meta charset=utf-8><p>동의했어요. 프로그램으로 돌아가세요.</p>";
            }
            case ("GET", "/v1/sns/poll"):
            {
                var s = State(req.QueryString["state"] ?? "");
                if (s.Email == null) return new JsonObject { ["status"] = "waiting" };
                if (s.LinkTo != null) { s.LinkTo.Sns[s.Provider] = s.Email; return new JsonObject { ["status"] = "linked", ["message"] = "연결했어요." }; }
                if (users.Values.FirstOrDefault(x => x.Sns.GetValueOrDefault(s.Provider) == s.Email) is { } su)
                {
                    var ok = Enter(su, req.QueryString["device"] ?? "");
                    ok["status"] = "ok";
                    return ok;
                }
                if (users.TryGetValue(s.Email, out var same))
                    return new JsonObject { ["status"] = "link_needed", ["login"] = same.Login, ["has_password"] = same.HasPassword };
                return new JsonObject { ["status"] = "signup_needed" };
            }
            case ("POST", "/v1/sns/signup"):
            {
                var s = State(S(b["state"]));
                var nu = New(s.Email ?? throw new Refuse(400, "not_agreed", "SNS 동의가 아직이에요."), "", false);
                nu.Sns[s.Provider] = s.Email;
                return Enter(nu, S(b["device"]));
            }
            case ("POST", "/v1/sns/link"):
            {
                var s = State(S(b["state"]));
                if (s.Email == null || !users.TryGetValue(s.Email, out var lu) || lu.Password != S(b["password"]))
                    throw new Refuse(401, "wrong_password", "비밀번호가 맞지 않아요.");
                lu.Sns[s.Provider] = s.Email;
                return Enter(lu, S(b["device"]));
            }
            case ("POST", "/v1/sns/unlink"):
            {
                var au = Auth(req);
                au.Sns.Remove(S(b["provider"]));
                return Info(au);
            }
            case ("GET", "/v1/account"):
                return Info(Auth(req));
            case ("POST", "/v1/logs"):
            {
                var au = Auth(req);
                if (S(b["text"]).Length > LogMax) throw new Refuse(413, "too_large", "기록이 너무 커요.");
                au.Logs++;
                return new JsonObject();
            }
            case ("GET", "/v1/releases"):
                Auth(req);
                return Releases.DeepClone().AsObject();
            case ("GET", "/v1/support"):
                return new JsonObject { ["items"] = new JsonArray([.. Auth(req).Support.Select(x => (JsonNode)x.DeepClone())]) };
            case ("POST", "/v1/support"):
                Auth(req).Support.Add(new JsonObject
                {
                    ["created_at"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                    ["topic_name"] = Topics.GetValueOrDefault(S(b["topic"]), S(b["topic"])), ["body"] = S(b["body"]), ["status"] = "wait",
                });
                return new JsonObject();
            case ("GET", "/terms" or "/privacy" or "/support"):
                var title = Pages[path];
                return $"<!doctype html><meta charset=utf-8><title>{title}</title><h1>{title}</h1><p>계정 서비스 대역의 안내 페이지예요. 실제 서비스가 아니에요.</p>";
        }
        // 업데이트 목록 — 새 버전 없음.
        if (m == "GET" && path.StartsWith("/v1/updates/") && path.EndsWith(".json")) return new JsonObject { ["Assets"] = new JsonArray() };
        throw new Refuse(404, "not_found", "없는 주소예요.");
    }
}
