using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace NORVIVO;

/// <summary>웹 위젯 페이지를 보이지 않는 WebView2에서 열어, 페이지가 웹소켓으로 받은 글과 페이지의 글을 중계하는 부품.</summary>
/// <remarks>
/// 화면 밖의 창 하나에 WebView2를 두고, 문서가 만들어질 때 넣는 스크립트가 WebSocket을 감싸 받은 글을 콘솔로 내보냅니다.
/// WebView2 조작은 모두 UI 스레드에서 하며, 다른 스레드는 <see cref="Call"/>·<see cref="Eval"/>·<see cref="Measure"/>로 일을 맡깁니다.
/// </remarks>
public sealed class WidgetBrowser
{
    private const double ReloadAfter = 15, OpenTimeout = 30, ReloadGap = 30, LostAfter = 20;
    private const int TickMs = 1000;

    private static readonly string Flags =
        "--disable-background-timer-throttling --disable-renderer-backgrounding "
        + "--disable-backgrounding-occluded-windows "
        + "--disable-features=IntensiveWakeUpThrottling,HardwareMediaKeyHandling "
        + "--autoplay-policy=no-user-gesture-required";

    private static WidgetBrowser? browser;
    /// <summary>열려 있는 페이지 — 이름마다 하나.</summary>
    private readonly Dictionary<string, Page> pages = [];

    private readonly Dispatcher ui;
    private readonly HwndSource host;
    private readonly Task<CoreWebView2Environment> env;
    private readonly DispatcherTimer timer;

    /// <summary>브라우저를 하나만 만들어 돌려줍니다 — 이미 있으면 그것을, WebView2 런타임이 없으면 <c>null</c>.</summary>
    public static WidgetBrowser? Start(Action<string> log)
    {
        if (browser is not null) return browser;
        try
        {
            // WebView2 런타임이 설치돼 있지 않으면 여기서 예외가 납니다.
            CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch (Exception)
        {
            log("[위젯 연결] ⚠ 이 PC에 Microsoft Edge WebView2 런타임이 없어 위젯에 연결할 수 없습니다 → 닉네임을 OCR로 읽고 시그벽꾸 카드를 만들지 않습니다.\n     해결: Microsoft 홈페이지에서 'WebView2 런타임'(Evergreen)을 설치한 뒤 " + AppInfo.Name + "를 다시 켜 주세요.");
            return null;
        }
        return browser = new WidgetBrowser();
    }

    /// <summary>이미 있는 브라우저 — 없으면 <c>null</c>. 만들지 않습니다.</summary>
    public static WidgetBrowser? Get() => browser;

    /// <summary>지금 스레드를 UI 스레드로 삼아 창과 WebView2 환경을 준비합니다.</summary>
    private WidgetBrowser()
    {
        ui = Dispatcher.CurrentDispatcher;
        // WebView2의 await가 이 스레드로 돌아오도록 스레드 창구를 둡니다.
        if (SynchronizationContext.Current is not DispatcherSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(ui));

        host = new HwndSource(new HwndSourceParameters("NORVIVO widget browser", 800, 600)
        {
            WindowStyle = unchecked((int)0x90000000),  // 팝업 | 보임
            ExtendedWindowStyle = 0x08000080,          // 활성화 안 함 | 도구 창
            PositionX = -30000, PositionY = -30000,    // 화면 밖
        });
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Id, "webview2");
        env = CoreWebView2Environment.CreateAsync(null, data, new CoreWebView2EnvironmentOptions(Flags));

        // 페이지마다 연결 상태를 정해진 틈으로 살핍니다.
        timer = new DispatcherTimer(TimeSpan.FromMilliseconds(TickMs), DispatcherPriority.Background, (_, _) =>
        {
            // A copy is taken so that a callback run inside Tick can open or close pages without
            // changing the dictionary during the loop.
            foreach (var p in pages.Values.ToList()) p.Tick();
        }, ui);
        timer.Start();
    }

    private static string? Str(string? json)
    {
        // A null or invalid input makes Parse throw, and the catch then returns null.
        try { return JsonNode.Parse(json!) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null; }
        catch { return null; }
    }

    // ── 공개 ──

    private bool Gui => ui.CheckAccess();

    /// <summary>아무 스레드에서 일을 UI 스레드에 시킵니다 — 이미 UI 스레드면 곧, 아니면 비동기로. WebView2 조작은 반드시 한 스레드에서 해야 합니다.</summary>
    public void Call(Action fn)
    {
        if (Gui) fn();
        else ui.BeginInvoke(fn);
    }

    /// <summary><paramref name="url"/>을 열고, 페이지의 웹소켓이 글을 받을 때마다 <paramref name="onFrame"/>으로 넘깁니다.</summary>
    /// <param name="kind">페이지 이름 — 같은 이름으로 다시 열면 먼저 연 페이지는 닫힙니다.</param>
    /// <param name="onText">페이지의 글이 바뀔 때마다 받습니다(<paramref name="text"/>가 켜졌을 때만).</param>
    /// <param name="onState">이어지고 있는가 — 판단이 바뀔 때만 알립니다.</param>
    /// <param name="paint">끄면 페이지를 그리지 않습니다(html을 숨김).</param>
    /// <remarks>끊어졌는지는 소켓의 열림·닫힘으로 스스로 알고, 오래 끊기면 다시 불러옵니다.</remarks>
    public void Open(string kind, string url, bool text = false, Action<string>? onFrame = null,
        Action<string>? onText = null, Action<bool>? onState = null, bool paint = true) => Call(() =>
    {
        // Reopening with the same name closes the old page first, so its callbacks stop before the
        // new page is stored.
        CloseNow(kind);
        pages[kind] = new Page(this, url, text, onFrame, onText, onState, paint);
    });

    /// <summary>페이지를 닫습니다.</summary>
    public void Close(string kind) => Call(() => CloseNow(kind));
    /// <summary>UI 스레드에서 — 페이지를 떼고 닫습니다.</summary>
    private void CloseNow(string kind)
    {
        if (pages.Remove(kind, out var p)) p.Close();
    }

    /// <summary>페이지 안에서 식을 실행해 결과(문자열)를 기다립니다 — 시간이 지나거나 문자열이 아니면 <c>null</c>.</summary>
    public string? Eval(string kind, string js, double timeout)
    {
        if (Gui) return null;  // UI 스레드에서 기다리면 스스로 막힙니다
        var done = new ManualResetEventSlim();
        string? result = null;
        ui.InvokeAsync(async () =>
        {
            // Str turns the JSON the script returns into a string; a number, object or null gives
            // null, as does a missing page.
            try { if (pages.TryGetValue(kind, out var p) && p.Wv is { } w) result = Str(await w.ExecuteScriptAsync(js)); }
            catch { } finally { done.Set(); }
        });
        // On timeout the script keeps running on the UI thread; a result that arrives later is
        // dropped, because the method has already returned.
        done.Wait(TimeSpan.FromSeconds(timeout));
        return result;
    }

    /// <summary><paramref name="path"/>를 임시 페이지로 열어, 식이 빈 문자열이 아닌 값을 돌려줄 때까지 <paramref name="every"/>초마다 실행하고 그 값을 돌려줍니다(시간이 지나면 <c>null</c>).</summary>
    /// <remarks>UI 스레드가 아닌 스레드에서 부릅니다. 끝나면 임시 페이지를 닫습니다.</remarks>
    public string? Measure(string path, string js, double timeout, double every = 0.2)
    {
        if (Gui) return null;  // UI 스레드에서 기다리면 스스로 막힙니다
        Page? page = null;
        // The temporary page is not added to pages, so Tick never checks or reloads it and
        // Close(kind) cannot reach it.
        ui.InvokeAsync(() => page = new Page(this, new Uri(path).AbsoluteUri, text: false, onFrame: null, onText: null, onState: null, paint: true));
        double until = Util.Now() + timeout;
        try
        {
            while (Util.Now() < until)
            {
                Thread.Sleep(TimeSpan.FromSeconds(every));
                string? v = null;
                var done = new ManualResetEventSlim();
                ui.InvokeAsync(async () =>
                {
                    try { if (page?.Wv is { } w) v = Str(await w.ExecuteScriptAsync(js)); }
                    catch { } finally { done.Set(); }
                });
                // Each wait is capped at the time left, with at least 0.1 s, so one slow script
                // cannot push the call far past its timeout.
                done.Wait(TimeSpan.FromSeconds(Math.Max(0.1, until - Util.Now())));
                if (!string.IsNullOrEmpty(v)) return v;
            }
            return null;
        }
        finally
        {
            // Runs on every exit path, including when a value is found, so the temporary page is
            // always closed.
            ui.InvokeAsync(() => page?.Close());
        }
    }

    // ── 페이지 하나 ──

    public static readonly string Tag = "__norvivo_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant() + "__";
    public static readonly string Script = (@"(() => {
  const TAG = '%TAG%', TEXT = %TEXT%, PAINT = %PAINT%, say = console.log.bind(console), W = window.WebSocket;
  function H(u, p) {
    const ws = p === undefined ? new W(u) : new W(u, p);
    ws.addEventListener('open', () => say(TAG + 'open'));
    ws.addEventListener('close', e => say(TAG + 'close' + e.code));
    ws.addEventListener('message', e => { if (typeof e.data === 'string') say(TAG + 'frame' + e.data); });
    return ws;
  }
  H.prototype = W.prototype;
  for (const k of ['CONNECTING', 'OPEN', 'CLOSING', 'CLOSED']) H[k] = W[k];
  window.WebSocket = H;
  if (!PAINT) {
    const hide = () => { const s = document.createElement('style'); s.textContent = 'html{display:none!important}'; document.documentElement.appendChild(s); };
    if (document.documentElement) hide(); else document.addEventListener('DOMContentLoaded', hide);
  }
  if (!TEXT) return;
  let last = null;
  const send = () => { const t = document.body ? document.body.innerText : ''; if (t !== last) { last = t; say(TAG + 'text' + t); } };
  const watch = () => { new MutationObserver(send).observe(document.documentElement, {subtree: true, childList: true, characterData: true}); send(); };
  if (document.documentElement) watch(); else document.addEventListener('DOMContentLoaded', watch);
})();").ReplaceLineEndings("\n");

    /// <remarks>브라우저(<see cref="b"/>)의 창을 빌려 그 위에 WebView2를 짓습니다. 만들어지자마자 짓기 시작합니다.</remarks>
    private sealed class Page
    {
        private readonly WidgetBrowser b;
        private readonly bool text, paint;
        public Action<string>? OnFrame;
        public Action<string>? OnText;
        public Action<bool>? OnState;
        public CoreWebView2? Wv;

        private CoreWebView2Controller? ctl;
        private bool closed, creating;
        private string url;
        private bool? state;
        /// <summary>끊긴 것으로 판단해 다시 부른 횟수 — 진단용(재장전이 얼마나 자주 오는지 보입니다).</summary>
        public int Reloads;
        private int openN;                              // 지금 열려 있는 소켓 수
        private bool everOpen;                          // 한 번이라도 연결됐었나
        private double? closedAt;                       // 마지막 소켓이 닫힌 때
        private double loadedAt;

        public Page(WidgetBrowser b, string url, bool text, Action<string>? onFrame,
            Action<string>? onText, Action<bool>? onState, bool paint = true)
        {
            this.b = b;
            this.url = url;
            this.text = text;
            this.paint = paint;
            OnFrame = onFrame;
            OnText = onText;
            OnState = onState;
            loadedAt = Util.Now();
            _ = Create();
        }

        private async Task Create()
        {
            creating = true;
            try
            {
                var e = await b.env;
                var opts = e.CreateCoreWebView2ControllerOptions();
                opts.IsInPrivateModeEnabled = true;  // 디스크에 쓰지 않습니다
                var c = await e.CreateCoreWebView2ControllerAsync(b.host.Handle, opts);
                // Close may run while the controller is being created; the new controller is
                // closed here instead of being kept by a removed page.
                if (closed) { c.Close(); return; }
                ctl = c;
                c.Bounds = new System.Drawing.Rectangle(0, 0, 800, 600);
                var w = c.CoreWebView2;
                w.IsMuted = true;
                w.Settings.AreDefaultScriptDialogsEnabled = false;
                await w.AddScriptToExecuteOnDocumentCreatedAsync(
                    "if (window === window.top) " + Script.Replace("%TAG%", Tag)
                        .Replace("%TEXT%", text ? "true" : "false").Replace("%PAINT%", paint ? "true" : "false"));
                // The handler is attached before Runtime.enable, so console calls made right after
                // enabling are not missed.
                w.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled").DevToolsProtocolEventReceived += (_, a) => Console(a.ParameterObjectAsJson);
                await w.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
                // Checked again after the awaits above, since Close can run between them.
                if (closed) { c.Close(); return; }
                Wv = w;
                LoadNew(url);
            }
            catch
            {
                try { ctl?.Close(); } catch { }
                ctl = null;
            }
            finally { creating = false; }
        }

        private void LoadNew(string u)
        {
            url = u;
            // 새로 불러오면 소켓 수와 시각을 처음부터 다시 셉니다
            openN = 0; everOpen = false; closedAt = null; loadedAt = Util.Now();
            try { Wv?.Navigate(u); } catch { }
        }

        /// <summary>스크립트가 콘솔로 보낸 글을 읽어 알림합니다.</summary>
        private void Console(string json)
        {
            string? arg0;
            // The first console argument must be a plain string value; anything else is ignored.
            try { arg0 = (string?)JsonNode.Parse(json)?["args"]?[0]?["value"]; } catch { return; }
            if (arg0 is not { } a || !a.StartsWith(Tag, StringComparison.Ordinal)) return;
            var body = a[Tag.Length..];
            try
            {
                if (body.StartsWith("frame", StringComparison.Ordinal)) OnFrame?.Invoke(body[5..]);
                else if (body.StartsWith("text", StringComparison.Ordinal)) OnText?.Invoke(body[4..]);
                else if (body == "open") { openN++; everOpen = true; closedAt = null; }
                else if (body.StartsWith("close", StringComparison.Ordinal))
                {
                    // Clamped at zero, since a close can come for a socket opened before LoadNew
                    // reset the count.
                    openN = Math.Max(0, openN - 1);
                    if (openN == 0) closedAt = Util.Now();
                }
            }
            catch { }
        }

        /// <remarks>이어지고 있는가는 소켓의 열림·닫힘으로 판단하고, 오래 끊겼으면 페이지를 다시 불러옵니다.</remarks>
        public void Tick()
        {
            double now = Util.Now();
            // 이어지고 있는가 — 열린 소켓이 있으면 예, 닫힌 뒤로 오래 지났거나 처음부터 열리지 않으면 아니오; 판단이 바뀔 때만 알립니다.
            bool? connected = openN > 0 ? true
                : closedAt is { } lost ? (now - lost < LostAfter ? null : false)
                : (now - loadedAt < OpenTimeout ? null : false);
            if (connected is { } s && s != state)
            {
                state = s;
                try { OnState?.Invoke(s); } catch { }
            }

            // 재장전 — 충분히 오래 끊겼거나 한 번도 열리지 않았고, 마지막으로 불러온 뒤 간격이 지났으면 다시 부릅니다.
            bool lost2 = closedAt is { } c2 && now - c2 >= ReloadAfter
                || !everOpen && openN == 0 && now - loadedAt >= OpenTimeout;
            // ReloadGap counts from the last load, so after a reload (which resets loadedAt) a
            // page that stays disconnected is reloaded at most every 30 seconds, even once
            // ReloadAfter (15 s) has passed.
            if (lost2 && now - loadedAt >= ReloadGap)
            {
                Reloads++;
                if (Wv is not null) LoadNew(url);
                else if (!creating && !closed) { loadedAt = now; _ = Create(); }
            }
        }

        public void Close()
        {
            closed = true;
            // Clearing the callbacks stops console events that are still queued from reaching the
            // caller after Close.
            OnFrame = OnText = null;
            OnState = null;
            Wv = null;
            try { ctl?.Close(); } catch { }
        }
    }
}
