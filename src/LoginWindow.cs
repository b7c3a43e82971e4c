/*
 * Builds the login dialog and the account dialog in code, using the UiParts helpers and Dialogs.
 * SignIn creates a fresh Account, runs the modal Login window, and publishes the account as
 * Account.Current only when the window closes with true; ShowAccount and SnsSection read
 * Account.Current, so they need a completed sign-in. SNS login opens a server-given address in the
 * browser, then a 2-second DispatcherTimer polls with the returned state token until the status is
 * no longer "waiting". The final status decides what happens next: log in directly, run a sign-up
 * dialog, or confirm a link with the account password. The account window stacks sections for
 * subscription, SNS links, settings transfer, reports and uninstall; the SNS requests there run on
 * worker tasks, and logout or uninstall is acted on only after the window has closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using static NORVIVO.UiParts;
using Microsoft.Win32;

namespace NORVIVO
{
    /// <summary>
    /// 로그인 창 — 아이디(또는 이메일)와 비밀번호로 로그인하고, 회원가입·SNS 로그인도 고릅니다. 계정 창도 여기서 그립니다.
    /// </summary>
    public static class LoginWindow
    {
        /// <summary>
        /// Korean user-facing texts kept as constants. UpdateTitle is the only public one; here it
        /// titles the message shown when resuming a saved login throws ApiError.
        /// </summary>
        const string LogoutAsk = "로그아웃하면 프로그램이 다시 켜지고 로그인 창이 나와요. 로그아웃할까요?";
        const string EmptyMsg = "아이디(또는 이메일)와 비밀번호를 넣어 주세요.";
        public const string UpdateTitle = "업데이트";
        const string DeviceTitle = "기기 등록";

        /// <summary>
        /// The same value also serves as the top and bottom padding of the login header and of the
        /// account window's first section.
        /// </summary>
        internal const double Pad = 24;               // 안내·내용 줄의 좌우 여백

        /// <summary>설명 글 + 입력칸을 구획 하나로 묶는 데 씁니다.</summary>
        internal static StackPanel Section(StackPanel v, Thickness margin)
        {
            // The new panel is appended to v at once, so sections appear in the order they are
            // created; callers fill the returned panel afterwards.
            var s = new StackPanel { Margin = margin };
            v.Children.Add(s);
            return s;
        }

        static Grid Bar(double ratio)
        {
            // The ratio is scaled to thousandths to split two star columns. For example, 0.25
            // gives on = 250 and columns 250* and 750*, so the fill covers the first quarter. The
            // ratio must lie in 0..1 so that both widths stay non-negative.
            int on = (int)(ratio * 1000);
            var b = new Grid { Height = 8 };
            b.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(on, GridUnitType.Star) });
            b.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1000 - on, GridUnitType.Star) });
            var track = new Border { CornerRadius = new CornerRadius(4) };
            track.SetResourceReference(Border.BackgroundProperty, "C.card");
            // The track spans both columns. The fill stays in column 0, and because it is added
            // after the track it is drawn on top.
            Grid.SetColumnSpan(track, 2);
            var fill = new Border { CornerRadius = new CornerRadius(4) };
            fill.SetResourceReference(Border.BackgroundProperty, "G.primary");
            b.Children.Add(track);
            b.Children.Add(fill);
            return b;
        }

        internal static FrameworkElement SnsIcon(string provider, double size = 18)
        {
            // The icon file is read from shared/icons/sns_<provider>.svg under the repository root
            // on every call, and its markup is parsed with regular expressions instead of an SVG
            // library.
            string svg = File.ReadAllText(Path.Combine(Util.RepoRoot, "shared", "icons", "sns_" + provider + ".svg"));
            // Only an integer viewBox of the form "0 0 w h" matches. Without a match the groups
            // are empty, and double.Parse throws FormatException.
            var vb = Regex.Match(svg, "viewBox=\"0 0 (\\d+) (\\d+)\"");
            double w = double.Parse(vb.Groups[1].Value), h = double.Parse(vb.Groups[2].Value);
            var c = new Canvas { Width = w, Height = h };
            // Only path elements written exactly as fill="#RRGGBB" followed by d="..." are drawn.
            // Other attribute orders or colour forms are skipped without notice.
            foreach (Match m in Regex.Matches(svg, "<path fill=\"(#[0-9A-Fa-f]{6})\" d=\"([^\"]+)\"/>"))
                c.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(m.Groups[2].Value),
                    Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.Groups[1].Value)),
                });
            // The canvas keeps the viewBox size, and the Viewbox scales it uniformly to a size ×
            // size square.
            return new Viewbox { Width = size, Height = size, Child = c, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>
        /// SnsBadge indexes this table directly, so a provider outside these three keys throws
        /// KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<string, string> SnsBg = new Dictionary<string, string>
        {
            ["kakao"] = "#FEE500", ["naver"] = "#03C75A", ["google"] = "#FFFFFF",
        };

        static Border SnsBadge(string provider)
        {
            var bg = (Color)ColorConverter.ConvertFromString(SnsBg[provider]);
            // The Google background is white, so it gets a light grey outline to stay visible. The
            // other providers use a border in their own background colour.
            var border = provider == "google" ? Color.FromRgb(0xDA, 0xDC, 0xE0) : bg;
            return new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(bg), BorderBrush = new SolidColorBrush(border),
                Child = SnsIcon(provider, 14),
            };
        }

        /// <summary>이전에 쓴 방법을 가리킵니다.</summary>
        static Border Recent() => new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B)),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = T.Label("login_recent"), FontSize = 11, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
            },
        };

        /// <summary>SNS 로그인 버튼 — 아이콘과 이름으로 그립니다.</summary>
        internal static Button SnsButton(string provider, Action<string> onClick, bool enabled = true, bool recent = false)
        {
            // Builds one provider button: the icon and a localized label sit in a row centred
            // inside a Grid, and the optional "recent" stamp is laid over the right edge of that
            // Grid.
            string name = Account.SnsName(provider);

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            row.Children.Add(SnsIcon(provider, 18));
            row.Children.Add(new TextBlock
            {
                Text = T.Label(enabled ? "login_sns" : "login_sns_off").Replace("{name}", name),
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            });

            // A Grid lets the stamp overlap the centred row without pushing it sideways.
            var wrap = new Grid();
            wrap.Children.Add(row);
            if (recent)
            {
                // A new badge is built for each button because a WPF element can have only one
                // parent.
                var stamp = Recent();
                stamp.HorizontalAlignment = HorizontalAlignment.Right;
                wrap.Children.Add(stamp);
            }
            // The style is picked by provider name. Any name other than kakao or naver falls back
            // to the Google style.
            var b = new Button { Content = wrap, Style = (Style)Application.Current.Resources[provider switch
            {
                "kakao" => "SnsKakao", "naver" => "SnsNaver", _ => "SnsGoogle",
            }] };
            b.IsEnabled = enabled;
            b.Tag = enabled;                    // SNS 로 로그인하는 중에 IsEnabled 를 건드리므로 여기에 둔다.
            // The wrapper follows the button's inner width so the stamp sits at the right edge.
            // For example, ActualWidth 300 with 12 px padding on each side gives 300 − 24 − 2 + 4
            // = 278. Math.Max keeps the width non-negative while the button has not yet been laid
            // out.
            b.SizeChanged += (_, _) => wrap.Width = Math.Max(0, b.ActualWidth - b.Padding.Left - b.Padding.Right - 2 + 4);
            // The provider name is handed back to the callback, so one handler can serve every
            // button.
            b.Click += (_, _) => onClick(provider);
            return b;
        }

        /// <summary>
        /// Opens the address in the default browser through the shell, but only after SafeUrl
        /// accepts it. A rejected address is logged and nothing is opened.
        /// </summary>
        static void Open(string url)
        {
            if (!SafeUrl(url))                    // 응답을 거쳐 온 URL 이므로 열기 전에 확인합니다.
            {
                Account.Note("[계정] ⚠ https 주소가 아니라서 브라우저로 열지 않았습니다");
                return;
            }
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        static bool SafeUrl(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttps
                || (u.Scheme == Uri.UriSchemeHttp && (u.Host == "127.0.0.1" || u.Host == "localhost")));   // 테스트 환경

        static (CheckBox Check, FrameworkElement Row) CheckRow(string text, FrameworkElement tail = null)
        {
            var cb = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
            var label = Text(text);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Cursor = Cursors.Hand;
            // Clicking the label toggles the box, because a separate TextBlock does not forward
            // clicks to the CheckBox. An indeterminate (null) state counts as unchecked and
            // becomes checked.
            label.MouseLeftButtonUp += (_, _) => cb.IsChecked = !(cb.IsChecked == true);
            var kids = new List<FrameworkElement> { cb, label };
            if (tail != null) kids.Add(tail);
            return (cb, HBox(kids, 6, kids.Count));
        }

        /// <summary>약관·개인정보처리방침·마케팅 동의 — 묶음과 각각, 그리고 약관 보기.</summary>
        static Func<(bool Agreed, bool Marketing)> AgreeBox(StackPanel v)
        {
            // Adds the agreement rows to v and returns a reader, so the check states are read when
            // the form is submitted, not when it is built.
            Add(v, Text(T.Label("agree_title"), "Muted"), HalfGap * 2);

            CheckBox every;
            (every, var row) = CheckRow(T.Label("agree_all"));
            Add(v, row, HalfGap);

            // The order terms, privacy, marketing matters: the reader at the end treats indexes 0
            // and 1 as required and index 2 as the marketing choice.
            var boxes = new List<CheckBox>();
            foreach ((string key, string page) in new[] {
                ("agree_terms", "/terms"), ("agree_privacy", "/privacy"), ("agree_marketing", (string)null) })
            {
                (CheckBox cb, FrameworkElement r) = CheckRow(T.Label(key), page == null ? null :
                    Btn(T.Label("agree_view"), "Link", () => Open(AppInfo.ApiBase + page)));
                Add(v, r, HalfGap);
                boxes.Add(cb);
            }

            bool busy = false;                        // 칸끼리 서로 다시 부르는 것을 막음
            // Setting every box from the "all" box would fire Sync once per box; the busy flag
            // makes those calls return at once. In the same way, Sync writing the "all" box does
            // not re-run Each. For example, with terms and privacy checked and marketing
            // unchecked, "all" stays off; checking marketing turns it on without changing the
            // other boxes.
            void Each(bool on) { if (busy) return; busy = true; foreach (var cb in boxes) cb.IsChecked = on; busy = false; }
            void Sync()      { if (busy) return; busy = true; every.IsChecked = boxes.All(b => b.IsChecked == true); busy = false; }
            every.Checked   += (_, _) => Each(true);
            every.Unchecked += (_, _) => Each(false);
            foreach (var cb in boxes) { cb.Checked += (_, _) => Sync(); cb.Unchecked += (_, _) => Sync(); }
            // Agreement needs only the first two boxes. Marketing is optional and is returned as a
            // separate flag.
            return () => (boxes[0].IsChecked == true && boxes[1].IsChecked == true, boxes[2].IsChecked == true);
        }

        /// <summary>플랫폼 고르기 + 그 플랫폼의 아이디. (code, platformId) 를 돌려줍니다.</summary>
        static Func<(string Code, string Id)> PlatformBox(StackPanel v)
        {
            // The combo shows the display names (Item2) of Account.Platforms, and the reader maps
            // the selected index back to the code (Item1).
            Add(v, Text(T.Label("signup_platform"), "Muted"), HalfGap * 2);
            var combo = Add(v, new ComboBox { ItemsSource = Account.Platforms.Select(x => x.Item2).ToList(), SelectedIndex = 0 }, HalfGap);
            combo.SetResourceReference(FrameworkElement.HeightProperty, "B.BigHeight");
            Add(v, Text(T.Label("signup_platform_id"), "Muted"), HalfGap * 2);
            var id = Add(v, Field("", "BigField"), HalfGap);
            // Caps the platform ID at 50 characters on input.
            id.MaxLength = 50;
            Add(v, Text(T.Label("signup_platform_id_hint"), "Muted", true), HalfGap);
            // Math.Max guards against SelectedIndex −1. The ID is trimmed and leading @ signs are
            // removed, so " @abc " becomes "abc".
            return () => (Account.Platforms[Math.Max(0, combo.SelectedIndex)].Item1,
                          id.Text.Trim().TrimStart('@'));
        }

        /// <summary>SNS 첫 로그인 — 가입하러 온 사람에게 가입을 받습니다. (마케팅 동의, 플랫폼, 플랫폼 ID) 를 돌려줍니다.</summary>
        static (bool Marketing, string Platform, string PlatformId)? SnsSignupDialog(Window owner, string provider)
        {
            (Window w, StackPanel v) = Dialogs.NewDialog(owner, T.Label("sns_signup_title"), 400);
            // Returns null when the dialog is cancelled or closed. The tuple is filled only after
            // both checks pass.
            Add(v, Text(T.Label("sns_signup_text").Replace("{name}", Account.SnsName(provider)), null, true), null);
            var plat = PlatformBox(v);
            var agreed = AgreeBox(v);
            var err = Add(v, Text("", "Error", true), HalfGap);
            (bool Marketing, string Platform, string PlatformId)? got = null;
            var next = Btn(T.Label("signup_button"), "Primary", () =>
            {
                (bool b, bool marketing) = agreed();
                (string platform, string id) = plat();
                // The checks run in order, platform ID first and then agreement, and the first
                // failure is shown while the dialog stays open.
                if (id.Length == 0) { err.Text = T.Label("signup_platform_need"); return; }
                if (!b) { err.Text = T.Label("agree_need"); return; }
                got = (marketing, platform, id);
                // Setting DialogResult closes the modal dialog, and ShowDialog below then returns.
                w.DialogResult = true;
            });
            Add(Dialogs.Footer(w), HBox(new FrameworkElement[] {
                Btn(T.Label("dlg_cancel"), null, () => w.DialogResult = false),
                next }, null, 0), Gap);
            w.ShowDialog();
            return got;
        }

        /// <summary>기존 계정에 이 SNS 를 연결 — 비밀번호로 확인함. 비밀번호를 돌려줍니다.</summary>
        static string SnsLinkDialog(Window owner, string provider, string login)
        {
            (Window w, StackPanel v) = Dialogs.NewDialog(owner, T.Label("sns_link_title"), 400);
            // Returns the typed password, or null if the dialog is cancelled or closed.
            Add(v, Text(T.Label("sns_link_text").Replace("{login}", login).Replace("{name}", Account.SnsName(provider)), null, true), null);
            Add(v, Text(T.Label("login_password"), "Muted"), HalfGap * 2);
            var pw = Add(v, new PasswordBox { Style = (Style)Application.Current.Resources["PasswordField"] }, HalfGap);
            string got = null;
            var ok = Btn(T.Label("sns_link_button"), "Primary", () =>
            {
                // An empty password is ignored and the dialog stays open.
                if (pw.Password.Length == 0) return;
                got = pw.Password;
                w.DialogResult = true;
            });
            // Makes Enter submit the password.
            ok.IsDefault = true;
            Add(Dialogs.Footer(w), HBox(new FrameworkElement[] { Btn(T.Label("dlg_cancel"), null, () => w.DialogResult = false), ok }, null, 0), Gap);
            // Focus waits for Loaded because the PasswordBox cannot take keyboard focus before the
            // window is shown.
            w.Loaded += (_, _) => Keyboard.Focus(pw);
            w.ShowDialog();
            return got;
        }

        /// <summary>
        /// Builds the modal login window and returns true only if it closes with DialogResult true:
        /// after a password login, a completed sign-up, a successful SNS flow, or a resumed saved
        /// login. Every account call here runs on the UI thread, so the form is disabled before
        /// calls and re-enabled after failures.
        /// </summary>
        static bool Login(Account acc)
        {
            (Window w, StackPanel v) = Dialogs.NewDialog(null, AppInfo.Name + " " + T.Label("login_title"), 400);
            w.ShowInTaskbar = true;          // 작업 표시줄·Alt+Tab 에 보이도록
            v.Margin = new Thickness(0);     // 각 구획이 여백을 직접 둡니다.

            var hero = new StackPanel();
            var head = new Border { Padding = new Thickness(Pad, 26, Pad, 22), Child = hero };
            head.SetResourceReference(Border.BackgroundProperty, "G.sub");
            v.Children.Add(head);

            var logo = Logo(64);
            logo.HorizontalAlignment = HorizontalAlignment.Center;
            Add(hero, logo, null);
            // The "welcome" heading is used only when neither an email nor a name is saved;
            // otherwise the heading greets a returning user.
            Add(hero, Text(T.Label(string.IsNullOrEmpty(acc.Email) && string.IsNullOrEmpty(acc.Name)
                ? "login_welcome" : "login_hello"), "HeroTitle"), null);
            var intro = Add(hero, Text(T.Label("login_intro"), "Muted", true), null);
            intro.TextAlignment = TextAlignment.Center;

            var form = Section(v, new Thickness(Pad, 20, Pad, 20));
            double sp = HalfGap + 2;

            var snsBox = new StackPanel();
            form.Children.Add(snsBox);
            var sns = new Dictionary<string, Button>();
            // Render's buttons call through this variable, which is read at click time, so
            // reassigning it below to StartSns takes effect for buttons that already exist.
            Action<string> startSns = _ => { };
            void Render(List<string> providers)
            {
                // Rebuilds the button for every entry in Account.Sns and refills the sns
                // dictionary, so SnsBusy always sees the current buttons. Only providers in the
                // given list are enabled, and the "recent" stamp goes on the last method used.
                snsBox.Children.Clear();
                sns.Clear();
                bool first = true;
                foreach ((string provider, string _) in Account.Sns)
                {
                    var b = SnsButton(provider, x => startSns(x), providers.Contains(provider),
                        acc.LastMethod == provider);
                    b.Margin = new Thickness(0, first ? 0 : HalfGap, 0, 0);
                    first = false;
                    sns[provider] = b;
                    snsBox.Children.Add(b);
                }
            }
            Render(new List<string>());         // 목록을 받기 전에는 모두 꺼 둠
            var wait = Add(form, Text("", "Muted", true), sp);
            // Its Click handler is attached further down, once StopSns exists.
            var cancel = Add(form, Btn(T.Label("login_sns_cancel"), "Link", null), sp);
            wait.Visibility = cancel.Visibility = Visibility.Collapsed;

            var authWays = new List<FrameworkElement> { Text(T.Label("login_or"), "Muted") };
            if (acc.LastMethod == "password") authWays.Add(Recent());
            Add(form, HBox(authWays, HalfGap), sp + HalfGap).HorizontalAlignment = HorizontalAlignment.Center;
            Add(form, Text(T.Label("login_email"), "Muted"), sp);
            // The ID field starts with the saved email. If there is none and the last method was
            // password, it starts with the saved name; otherwise it is empty. For example, Email
            // null, LastMethod "password" and Name "kim" give "kim".
            var email = Add(form, Field(acc.Email ?? (acc.LastMethod == "password" ? acc.Name : "") ?? "", "BigField"), sp);

            Add(form, Text(T.Label("login_password"), "Muted"), sp + HalfGap);
            var pw = Add(form, new PasswordBox { Style = (Style)Application.Current.Resources["PasswordField"] }, sp);

            var auto = new CheckBox { IsChecked = acc.Auto, Style = (Style)Application.Current.Resources["Switch"], VerticalAlignment = VerticalAlignment.Center };
            var autoText = Text(T.Label("login_auto"));
            autoText.Cursor = Cursors.Hand;
            // The label toggles only while the switch is enabled, so it cannot change the choice
            // while SnsBusy has locked the form.
            autoText.MouseLeftButtonUp += (_, _) => { if (auto.IsEnabled) auto.IsChecked = !(auto.IsChecked == true); };
            Add(form, HBox(new FrameworkElement[] { auto, autoText }, sp, 2), sp + HalfGap);
            Add(form, Text(T.Label("login_auto_note"), "Muted", true), sp);

            var err = Add(form, Text("", "Error", true), sp);   // 오류 문구

            Button btn = null, signupBtn = null;
            (string Provider, string State)? pending = null;  // 브라우저 로그인을 기다리는 중
            // Fires every 2 seconds once StartSns starts it. StopSns and closing the window stop
            // it.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            startSns = provider => StartSns(provider);
            timer.Tick += (_, _) => PollSns();
            cancel.Click += (_, _) => StopSns();
            w.Closed += (_, _) => timer.Stop();

            // A synchronous Invoke at Render priority lets pending rendering run first, so the
            // disabled state is painted before a blocking account call takes the UI thread.
            void Repaint() => w.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

            void SnsBusy(bool on)
            {
                // btn and signupBtn are assigned later in this method, before the window is shown,
                // which is the earliest time any caller of SnsBusy can run.
                foreach (UIElement k in new UIElement[] { email, pw, auto, btn, signupBtn })
                    k.IsEnabled = !on;
                foreach (Button b in sns.Values)         // 쓸 수 없는 곳은 계속 꺼 둠
                    b.IsEnabled = b.Tag is bool enabled && enabled && !on;
                Repaint();
            }

            /// <summary>로그인 오류를 보여 줍니다. 기기 등록이 잠겼으면 저장된 로그인을 지우고 지원 페이지를 권합니다.</summary>
            void LoginError(Exception x, string loginId = "")
            {
                // An offline failure gets a fixed message and skips the ApiError handling below.
                if (x is OfflineException) { err.Text = "서버에 연결할 수 없어요. 인터넷 연결을 확인해 주세요."; return; }
                // Every caller passes only ApiError or OfflineException, through its catch filter
                // or the stored sign-up error, so this cast holds once the offline case has
                // returned.
                var e = (ApiError)x;
                err.Text = e.Message;
                // A locked device clears the saved login first, reporting ForgetFailed if that
                // fails. It then offers the support page, built from the login ID (empty for SNS
                // errors) and "pc".
                if (e.Code == "device_locked")
                {
                    try { acc.Logout(); }
                    catch (ForgetFailed)
                    {
                        Account.Note("[계정] ⚠ 로그아웃을 마치지 못했습니다 — 저장된 로그인을 지우지 못함");
                        Dialogs.Message(w, DeviceTitle, T.Label("logout_failed"));
                    }
                    if (Dialogs.Message(w, DeviceTitle, e.Message, true, T.Label("support_open"), T.Label("dlg_close")))
                        Open(Account.SupportUrl(loginId, "pc"));
                }
            }

            // Locks the form and runs the account call synchronously. On success it shows the
            // optional welcome message and then closes the window with true. An ApiError or
            // OfflineException shows the error and unlocks the form, leaving the window open.
            void Finish(Action fn, string loginId = "", bool welcome = false)
            {
                SnsBusy(true);
                try
                {
                    fn();
                    if (welcome)                 // 처음 가입한 사람을 맞이합니다.
                        Dialogs.Message(w, T.Label("signup_welcome_title"), T.Label("signup_welcome_text"));
                    w.DialogResult = true;
                }
                catch (Exception x) when (x is ApiError or OfflineException) { LoginError(x, loginId); SnsBusy(false); }
            }

            void Submit()
            {
                // The ID is trimmed but the password is passed as typed.
                string aid = email.Text.Trim(), p = pw.Password;
                if (aid.Length == 0 || p.Length == 0) { err.Text = EmptyMsg; return; }
                err.Text = "";
                // The ID is also passed on so a device-locked error can put it into the support
                // address.
                Finish(() => acc.Login(aid, p, auto.IsChecked == true), aid);
            }

            // Opens the sign-up dialog owned by the login window. A successful sign-up already
            // logs in, so the login window closes with true right after the welcome message.
            void Signup()
            {
                (Window d, StackPanel f) = Dialogs.NewDialog(w, T.Label("signup_title"), 400);
                Add(f, Text(T.Label("signup_intro"), "Muted", true), null);

                var p1 = new PasswordBox { Style = (Style)Application.Current.Resources["PasswordField"] };
                var p2 = new PasswordBox { Style = (Style)Application.Current.Resources["PasswordField"] };

                Add(f, Text(T.Label("signup_login"), "Muted"), HalfGap * 2);
                var login = Add(f, Field("", "BigField"), HalfGap);
                Add(f, Text(T.Label("signup_login_hint"), "Muted", true), HalfGap);
                Add(f, Text(T.Label("signup_password"), "Muted"), HalfGap);
                Add(f, p1, HalfGap);
                Add(f, Text(T.Label("signup_password2"), "Muted"), HalfGap);
                Add(f, p2, HalfGap);

                var plat = PlatformBox(f);
                var agreed = AgreeBox(f);
                var serr = Add(f, Text("", "Error", true), HalfGap);

                (Exception, string)? locked = null;   // 기기 등록이 잠겼으면 창을 닫은 뒤 로그인 창에서 알립니다.

                var okBtn = Btn(T.Label("signup_button"), "Primary", () =>
                {
                    string l = login.Text.Trim();
                    (bool b, bool marketing) = agreed();
                    (string platform, string platformId) = plat();
                    // The checks run in this order and only the first failure is shown: empty
                    // fields, mismatched passwords, missing platform ID, then missing agreement.
                    if (l.Length == 0 || p1.Password.Length == 0) { serr.Text = EmptyMsg; return; }
                    if (p1.Password != p2.Password) { serr.Text = T.Label("signup_mismatch"); return; }
                    if (platformId.Length == 0) { serr.Text = T.Label("signup_platform_need"); return; }
                    if (!b) { serr.Text = T.Label("agree_need"); return; }
                    serr.Text = "";
                    f.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);   // 오류 문구를 지운 화면을 먼저 그림
                    // The call blocks the UI thread, and the dialog closes with true only after
                    // Signup returns without throwing.
                    try { acc.Signup(l, p1.Password, marketing, platform, platformId, auto.IsChecked == true); d.DialogResult = true; }
                    catch (OfflineException) { serr.Text = "서버에 연결할 수 없어요. 인터넷 연결을 확인해 주세요."; }
                    catch (ApiError e)
                    {
                        // A locked device closes the sign-up dialog, keeping the error and the ID
                        // so the login window can show them after ShowDialog returns.
                        if (e.Code == "device_locked") { locked = (e, l); d.DialogResult = false; }
                        else serr.Text = e.Message;
                    }
                });
                okBtn.IsDefault = true;

                Add(Dialogs.Footer(d), HBox(new FrameworkElement[] {
                    Btn(T.Label("dlg_cancel"), null, () => d.DialogResult = false), okBtn }, null, 0), Gap);
                d.Loaded += (_, _) => Keyboard.Focus(login);

                // Only the success path above sets DialogResult true. Cancel, closing and the
                // locked case all end up in the other branch.
                if (d.ShowDialog() == true)
                {
                    Dialogs.Message(w, T.Label("signup_welcome_title"), T.Label("signup_welcome_text"));
                    w.DialogResult = true;          // 가입하면 바로 로그인됨
                }
                else if (locked is { } held) LoginError(held.Item1, held.Item2);
            }

            // --- OAuth 로그인 ---
            // 순서: 서버에서 받은 주소를 브라우저로 열고 결과를 물어 봄.
            //   가입된 사람 → 바로 로그인 · 가입되지 않은 사람 → 가입 · 기존 계정에 연결해야 함 → 비밀번호로 확인.

            void StopSns()
            {
                // Clearing pending makes any tick still queued return at once, and the form is
                // unlocked again.
                timer.Stop();
                pending = null;
                wait.Visibility = cancel.Visibility = Visibility.Collapsed;
                SnsBusy(false);
            }

            void StartSns(string provider)
            {
                // The form stays locked for the whole browser flow. The account section calls
                // SnsStart with true, while this login flow passes false.
                err.Text = "";
                SnsBusy(true);
                JsonObject r;
                try { r = acc.SnsStart(provider, false); }
                catch (Exception x) when (x is ApiError or OfflineException) { LoginError(x); SnsBusy(false); return; }
                // The state token is kept for polling and for the later finish, sign-up or link
                // calls. The address is opened only if SafeUrl accepts it.
                pending = (provider, (string)r["state"]);
                Open((string)r["url"]);
                wait.Text = T.Label("login_sns_wait").Replace("{name}", Account.SnsName(provider));
                wait.Visibility = cancel.Visibility = Visibility.Visible;
                cancel.IsEnabled = true;
                // Polling starts only after the browser has been sent to the provider.
                timer.Start();
            }

            /// <summary>브라우저 로그인의 결과를 묻습니다.</summary>
            void PollSns()
            {
                // Ticks that arrive after StopSns, or before any start, do nothing.
                if (pending is not { } pend) return;
                var (provider, state) = pend;
                JsonObject r;
                try { r = acc.SnsPoll(state); }
                catch (OfflineException) { return; }            // 연결이 잠시 끊기면 다음 번에 다시 물음
                catch (ApiError e)
                {
                    // Any other API error ends the flow. An "expired" code gets its own localized
                    // text.
                    StopSns();
                    err.Text = e.Code == "expired" ? T.Label("sns_expired") : e.Message;
                    return;
                }
                // A missing status becomes "", which falls through to the server message at the
                // end.
                string status = (string)r["status"] ?? "";
                if (status == "waiting") return;
                // Polling stops before any dialog opens. The modal message loop would otherwise
                // keep delivering ticks and could start the same step again.
                StopSns();
                // Reads the auto-login switch as it is now, after the browser round trip.
                bool keep = auto.IsChecked == true;

                // A member who is already registered is logged in with the poll response itself.
                if (status == "ok")        { Finish(() => acc.SnsFinish(r, provider, keep), welcome: false); return; }
                if (status == "signup_needed")
                {
                    // Declining the offer to sign up just returns, leaving the form unlocked by
                    // StopSns.
                    if (!Dialogs.Message(w, T.Label("sns_no_member_title"),
                        T.Label("sns_no_member_text").Replace("{name}", Account.SnsName(provider)).Replace("{app}", AppInfo.Name),
                        true, T.Label("dlg_ok"), T.Label("dlg_cancel"))) return;
                    // The sign-up uses the same state token and shows the welcome message on
                    // success.
                    if (SnsSignupDialog(w, provider) is { } info)
                        Finish(() => acc.SnsSignup(state, provider, info.Marketing, info.Platform, info.PlatformId, keep), welcome: true);
                    return;
                }
                if (status == "link_needed")
                {
                    string aid = (string)r["login"] ?? "";
                    // has_password must be a JSON true. A missing value, a non-boolean or false
                    // shows the "no password" message, because the link cannot be confirmed
                    // without one.
                    if (r["has_password"] is not JsonValue hp || !hp.TryGetValue(out bool has) || !has)
                    { Dialogs.Message(w, T.Label("sns_link_title"), T.Label("sns_link_nopw").Replace("{login}", aid).Replace("{name}", Account.SnsName(provider))); return; }
                    string pwLink = SnsLinkDialog(w, provider, aid);
                    // A null password means the link dialog was cancelled, so nothing happens.
                    if (pwLink != null) Finish(() => acc.SnsLinkLogin(state, provider, pwLink, keep), aid);
                    return;
                }
                // Any other status shows the server's message, or the offline text if there is
                // none.
                err.Text = Account.StrOf(r["message"])
                    ?? "서버에 연결할 수 없어요. 인터넷 연결을 확인해 주세요.";
            }

            // The buttons are created after the local functions so Submit and Signup can be passed
            // directly.
            btn = Btn(T.Label("login_button"), "Primary", Submit);
            btn.IsDefault = true;                   // Enter 키로 로그인
            Add(form, btn, sp);
            signupBtn = Btn(T.Label("login_signup"), "Link", Signup);
            // The quit link closes the window with false, so SignIn returns null.
            Add(form, HBox(new FrameworkElement[] { signupBtn, Text("·", "Muted"), Btn(T.Label("login_quit"), "Link", () => w.DialogResult = false) }, HalfGap), sp).HorizontalAlignment = HorizontalAlignment.Center;

            // 아이디가 있으면 비밀번호 칸에, 없으면 아이디 칸에 커서를 둠
            w.Loaded += (_, _) => Keyboard.Focus(string.IsNullOrEmpty(email.Text) ? email : pw);

            // Deferred to Background priority after the first render, so the window is visible
            // before the synchronous provider-list and resume calls hold the UI thread.
            w.ContentRendered += (_, _) => w.Dispatcher.BeginInvoke(() =>
            {
                Render(acc.SnsProviders());
                // A saved login is resumed only when auto-login is on and something is saved.
                // Otherwise the form simply waits for input.
                if (acc.Auto && acc.HasSaved)
                {
                    intro.Text = T.Label("login_auto_wait");
                    SnsBusy(true);
                    string loginState, loginErr;
                    // An ApiError while resuming is shown under the update title and closes the
                    // window with false.
                    try { (loginState, loginErr) = acc.Resume(); }
                    catch (ApiError e)
                    {
                        Dialogs.Message(w, UpdateTitle, e.Message);
                        w.DialogResult = false; return;
                    }
                    // Any state other than "login" counts as already logged in. Only "login"
                    // returns to the manual form, showing the accompanying error if there is one.
                    if (loginState != "login") { w.DialogResult = true; return; }
                    intro.Text = T.Label("login_intro");
                    err.Text = loginErr ?? "";
                    SnsBusy(false);
                    Keyboard.Focus(pw);
                }
            }, DispatcherPriority.Background);
            // Closing the window without a result gives null, which counts as false.
            return w.ShowDialog() == true;
        }

        /// <summary>로그인 창을 띄우고, 로그인하면 그 계정을 돌려줍니다. 그만두면 null.</summary>
        public static Account SignIn()
        {
            // A fresh Account is used, and Account.Current changes only after a successful login,
            // so a cancelled login leaves it as it was.
            var acc = new Account();
            if (!Login(acc)) return null;
            Account.Current = acc;
            return acc;
        }

        /// <summary>계정 창의 SNS 연동 칸 — 연결·해제.</summary>
        static void SnsSection(StackPanel v, Window w)
        {
            // Builds the SNS link rows in the account window. Unlike the login window, every
            // request here goes through Call on a worker task, so the window stays responsive.
            var acc = Account.Current;
            double sp = HalfGap + 2;
            string title = T.Label("account_sns_title");
            var box = Section(v, new Thickness(Pad, Gap + 4, Pad, 0));
            Add(box, Text(title, "CardTitle"), sp);
            Add(box, Text(T.Label("account_sns_note"), "Muted", true), sp);

            var rows = Add(box, new StackPanel(), sp);
            var wait = Add(box, Text("", "Muted", true), sp);
            var cancel = Add(box, Btn(T.Label("login_sns_cancel"), "Link", null), sp);
            cancel.HorizontalAlignment = HorizontalAlignment.Left;
            wait.Visibility = cancel.Visibility = Visibility.Collapsed;

            // This timer and pending token are separate from the ones in the login window.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            (string Provider, string State)? pending = null;
            // Placeholders that are replaced below. Render's buttons call through these variables,
            // so the later assignments take effect.
            Action<string> link = _ => { }, unlink = _ => { };
            // The offered providers are read once, synchronously, when the section is built.
            List<string> providers = acc.SnsProviders();
            // Set when the window closes so late replies skip their callbacks.
            bool closed = false;

            // 연동 목록을 다시 그림
            void Render(JsonObject info)
            {
                rows.Children.Clear();
                // A null info, after a failed request, shows an error line in place of the rows.
                if (info == null)
                {
                    Add(rows, Text(T.Label("account_sns_error"), "Muted", true), null);
                    return;
                }
                // A missing or non-array "sns" value is treated as no links.
                var links = (info["sns"] as JsonArray) ?? new JsonArray();
                // Entries without a provider are skipped, and for duplicates the first entry wins;
                // for example, two kakao entries keep only the first one's email.
                var have = links.OfType<JsonObject>().Where(x => (string)x["provider"] != null)
                    .GroupBy(x => (string)x["provider"]).ToDictionary(g => g.Key, g => g.First());
                bool first = true;
                foreach ((string provider, string label) in Account.Sns)
                {
                    have.TryGetValue(provider, out var l);
                    // l is null when the provider is not linked, so email and masked are null too
                    // and the status text is empty.
                    string email = (string)l?["email"];
                    string masked = email != null ? Account.MaskEmail(email) : null;
                    var state = Text(l == null ? "" :
                        T.Label("account_sns_linked") + (string.IsNullOrEmpty(masked) ? "" : " · " + masked), "Muted");
                    state.VerticalAlignment = VerticalAlignment.Center;
                    var name = Text(label);
                    name.VerticalAlignment = VerticalAlignment.Center;
                    string p = provider;
                    var toggle = Btn(T.Label(l != null ? "account_sns_unlink" : "account_sns_link"), "Small",
                        l != null ? () => unlink(p) : () => link(p));
                    // Unlinking is always possible. Linking is allowed only for providers the
                    // server currently offers.
                    toggle.IsEnabled = l != null || providers.Contains(provider);
                    Add(rows, HBox(new FrameworkElement[] { SnsBadge(provider), name, state, toggle }, sp, 3), first ? 0 : HalfGap);
                    first = false;
                }
            }

            // 요청은 Task 에서, 결과는 Dispatcher 에서 — 화면이 멈추지 않게.
            void Call<TR>(Func<TR> work, Action<TR, Exception> done)
            {
                // The work runs on a pool thread, and its result or exception is passed back
                // through BeginInvoke. done is skipped once the window has closed.
                Task.Run(() =>
                {
                    TR r = default;
                    Exception err = null;
                    try { r = work(); } catch (Exception x) { err = x; }
                    w.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!closed) done(r, err);
                        // Exceptions other than offline or API errors are rethrown on the UI
                        // thread with their original stack, after done has already seen them.
                        if (err != null && err is not (OfflineException or ApiError))          // 그 밖의 오류는 다시 던짐
                            ExceptionDispatchInfo.Throw(err);
                    }));
                });
            }

            // Any error re-renders the list in its error state.
            void Refresh() => Call(acc.AccountInfo, (info, e) => Render(e == null ? info : null));

            // Stops polling and hides the wait line. It does not touch the working flag, which
            // belongs to the start and unlink requests.
            void StopLink()
            {
                timer.Stop();
                pending = null;
                wait.Visibility = cancel.Visibility = Visibility.Collapsed;
            }

            // 한 번에 SNS 요청 하나만 보냄
            bool working = false, polling = false;
            link = p =>
            {
                // The working flag allows only one start or unlink request at a time, until its
                // reply arrives.
                if (working) return;
                working = true;
                Call(() => acc.SnsStart(p, true), (r, e) =>
                {
                    working = false;
                    // The reply must carry both state and url as strings; an error or a missing
                    // field shows a message. r is null when the call threw, hence the ?. operator.
                    if (e != null || Account.StrOf(r?["state"]) is not string state
                        || Account.StrOf(r?["url"]) is not string url)
                    {
                        Dialogs.Message(w, title, e is ApiError a ? a.Message : "서버에 연결할 수 없어요. 인터넷 연결을 확인해 주세요.");
                        return;
                    }
                    // pending is set before the browser opens, so the first tick can already poll.
                    pending = (p, state);
                    Open(url);
                    wait.Text = T.Label("account_sns_wait").Replace("{name}", Account.SnsName(p));
                    wait.Visibility = cancel.Visibility = Visibility.Visible;
                    timer.Start();
                });
            };

            void PollLink()
            {
                JsonObject r;
                // The polling flag keeps ticks from overlapping when one request takes longer than
                // the 2-second interval.
                if (polling || pending is not { } pend) return;
                var (provider, state) = pend;
                polling = true;
                Call(() => acc.SnsPoll(state), (resp, e) =>
                {
                    polling = false;
                    if (pending?.State != state) return;       // 그사이 취소되었거나 새로 시작했으면 무시
                    // An API error ends the flow. The expired code gets its own text.
                    if (e is ApiError expired) { StopLink(); Dialogs.Message(w, title, expired.Code == "expired" ? T.Label("sns_expired") : expired.Message); return; }
                    r = resp;
                    var status = r == null ? null :     // 연결이 잠시 끊기면 계속 기다림
                        ((string)r["status"] ?? "");
                    if (status == null || status == "waiting") return;
                    StopLink();
                    // Only "linked" counts as success. Any other final status shows the server
                    // message or the offline text, and the list is then reloaded either way.
                    Dialogs.Message(w, title, status == "linked"
                        ? T.Label("account_sns_done").Replace("{name}", Account.SnsName(provider))
                        : (Account.StrOf(r["message"]) ?? "서버에 연결할 수 없어요. 인터넷 연결을 확인해 주세요."));
                    Refresh();
                });
            }

            unlink = p =>
            {
                // Asks for confirmation before unlinking. A request still in flight blocks a new
                // one.
                if (working) return;
                if (!Dialogs.Message(w, title, T.Label("account_sns_unlink_ask").Replace("{name}", Account.SnsName(p)), true)) return;
                working = true;
                Call(() => acc.SnsUnlink(p), (info, e) =>
                {
                    working = false;
                    // The unlink reply carries the updated account info, so the list is redrawn
                    // from it without a separate refresh.
                    if (e != null || info == null)
                    {
                        Dialogs.Message(w, title, e is ApiError a ? a.Message : "서버에 연결할 수 없어요. 인터넷 연결을 확인해 주세요.");
                        return;
                    }
                    Render(info);
                });
            };

            timer.Tick += (_, _) => PollLink();
            cancel.Click += (_, _) => StopLink();
            // Closing the window stops polling and makes late replies skip their callbacks.
            w.Closed += (_, _) => { closed = true; timer.Stop(); };
            // The first load is asynchronous, so the rows stay empty until the reply arrives.
            Refresh();
        }

        /// <summary>계정 창의 '설정 옮기기' 칸 — 파일로 내보내고, 파일에서 들임.</summary>
        static void SettingsSection(StackPanel v, Window w, MainWindow main)
        {
            string title = T.Label("settings_title");
            // The Documents folder is the starting folder for both file dialogs and the place
            // where the backup is written.
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // The label supplies the description part of the dialog filter, and "|*.json" supplies
            // the pattern.
            string filter = T.Label("settings_filter").Replace("{name}", AppInfo.Name) + "|*.json";
            double sp = HalfGap + 2;

            var box = Section(v, new Thickness(Pad, Gap + 4, Pad, 0));
            Add(box, Text(title, "CardTitle"), sp);
            Add(box, Text(T.Label("settings_note"), "Muted", true), sp);

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var export = Btn(T.Label("settings_export"), null, Export);
            export.Margin = new Thickness(0, 0, Gap / 2, 0);
            var import = Btn(T.Label("settings_import"), null, Import);
            import.Margin = new Thickness(Gap / 2, 0, 0, 0);
            Grid.SetColumn(import, 1);
            row.Children.Add(export);
            row.Children.Add(import);
            Add(box, row, sp);

            void ApplyFile(Func<JsonObject, int> apply, string what,
                Dictionary<string, int> added = null, string note = "")
            {
                // ApplySettings returns how many items changed, or null if saving failed; in that
                // case the main window's last save error is shown.
                int? n = main.ApplySettings(apply);
                if (n == null) { Dialogs.Message(w, title, main.LastSaveError); return; }
                SettingsSync.Log(SettingsSync.LoadedNote(what, n.Value));
                Dialogs.Message(w, title, SettingsSync.DoneText(n.Value, added) + note);
            }

            void Export()
            {
                // The suggested file name carries the date as yyyyMMdd.
                var dlg = new SaveFileDialog
                {
                    Title = T.Label("settings_export"), Filter = filter,
                    InitialDirectory = docs, FileName = T.Label("settings_file_name")
                        .Replace("{name}", AppInfo.Name).Replace("{date}", DateTime.Now.ToString("yyyyMMdd")),
                };
                if (dlg.ShowDialog(w) != true) return;
                // Only I/O and access errors are caught and shown; the success message appears
                // only after the write succeeds.
                try { SettingsSync.ExportFile(dlg.FileName, main.Cfg); }
                catch (Exception x) when (x is IOException or UnauthorizedAccessException)
                { Dialogs.Message(w, title, x.Message); return; }
                SettingsSync.Log("[설정 옮기기] 설정을 파일로 내보냈습니다");
                Dialogs.Message(w, title, T.Label("settings_exported").Replace("{path}", dlg.FileName));
            }

            // 들이기 — 바꾸기는 지금 설정을 먼저 파일로 남기고, 더하기는 파일의 항목을 지금 설정에 더함.
            void Import()
            {
                var dlg = new OpenFileDialog { Title = T.Label("settings_import"), Filter = filter, InitialDirectory = docs };
                if (dlg.ShowDialog(w) != true) return;
                // ReadFile returns null for a file it cannot use, and the import stops there.
                JsonObject sent = SettingsSync.ReadFile(dlg.FileName);
                if (sent == null) { Dialogs.Message(w, title, T.Label("settings_bad_file")); return; }

                // Closing the choice dialog returns neither key, so nothing is applied.
                string how = Dialogs.Choose(w, title, T.Label("settings_import_ask"), new[]
                {
                    ("replace", T.Label("settings_replace")),
                    ("add", T.Label("settings_add")),
                });
                if (how == "add")
                {
                    // Apply fills the dictionary with counts of what it added, and DoneText
                    // reports them.
                    var added = new Dictionary<string, int>();
                    ApplyFile(cfg => SettingsSync.Apply(cfg, sent, added), "파일에서 설정을 더했습니다", added);
                }
                else if (how == "replace")
                {
                    // The backup name includes the time down to the second, so several
                    // replacements on one day get separate files.
                    string backup = Path.GetFullPath(Path.Combine(docs,
                        T.Label("settings_backup_name").Replace("{name}", AppInfo.Name)
                         .Replace("{date}", DateTime.Now.ToString("yyyyMMdd_HHmmss"))));
                    // If the backup cannot be written, the replacement is abandoned and the
                    // current settings stay as they are.
                    try { SettingsSync.ExportFile(backup, main.Cfg); }
                    catch (Exception x) when (x is IOException or UnauthorizedAccessException)
                    { Dialogs.Message(w, title, x.Message); return; }
                    SettingsSync.Log("[설정 옮기기] 바꾸기 전 설정을 파일로 남겼습니다");
                    ApplyFile(cfg => SettingsSync.Apply(cfg, sent), "파일에서 설정을 가져왔습니다",
                        note: "\n" + T.Label("settings_backup_done").Replace("{path}", backup));
                }
            }
        }

        /// <summary>계정 창의 '보고 보내기' 칸 — 켜고 끄는 스위치.</summary>
        static void ReportSection(StackPanel v, MainWindow main)
        {
            double sp = HalfGap + 2;
            var box = Section(v, new Thickness(Pad, Gap + 4, Pad, 0));
            Add(box, Text(T.Label("report_title"), "CardTitle"), sp);
            Add(box, Text(T.Label("report_note"), "Muted", true), sp);
            // Reports count as on unless send_reports is exactly JSON false; a missing, null or
            // true value, or any other kind, leaves the switch on.
            bool on = main.Cfg["send_reports"] is not JsonValue v2 || v2.GetValueKind() != JsonValueKind.False;
            var sw = new CheckBox { IsChecked = on, Style = (Style)Application.Current.Resources["Switch"], VerticalAlignment = VerticalAlignment.Center };
            // Click fires after IsChecked has already toggled. If saving fails, the switch is set
            // back and the save error is shown, but only when the switch is inside a window.
            sw.Click += (_, _) => { if (!main.SetSendReports(sw.IsChecked == true))
                {
                    sw.IsChecked = !(sw.IsChecked == true);
                    if (Window.GetWindow(sw) is { } owner)
                        Dialogs.Message(owner, T.Label("report_title"), main.LastSaveError);
                }; };
            var label = Text(T.Label("report_switch"));
            label.VerticalAlignment = VerticalAlignment.Center;
            Add(box, HBox(new FrameworkElement[] { label, sw }, HalfGap, 1), sp + 4);
        }

        /// <summary>계정 창의 '프로그램 제거' 칸.</summary>
        static void UninstallSection(StackPanel v, Action pick)
        {
            double sp = HalfGap + 2;
            var box = Section(v, new Thickness(Pad, Gap + 4, Pad, 0));
            Add(box, Text(T.Label("uninstall_title"), "CardTitle"), sp);
            Add(box, Text(T.Label("uninstall_note"), "Muted", true), sp);
            // pick is called when the button is pressed; ShowAccount uses it to mark uninstall and
            // close the window.
            Add(box, HBox(new FrameworkElement[] { Btn(T.Label("uninstall_button"), "Small", pick) }, null, 1), sp + 4);
        }

        /// <summary>계정 창 — 구독, SNS 연동, 설정 옮기기, 보고, 제거, 로그아웃.</summary>
        /// <returns>true 이면 로그아웃했습니다.</returns>
        public static bool ShowAccount(MainWindow main, System.Windows.Window owner = null)
        {
            // Without an owner the dialog belongs to the main window.
            owner ??= main;
            var acc = Account.Current;
            // The card data is read once, so the window shows a snapshot taken when it opens.
            Account.CardInfoData info = acc.CardInfo();
            (Window w, StackPanel v) = Dialogs.NewDialog(owner, T.Label("account"), 400);
            Add(v, HBox(new FrameworkElement[] { Dialogs.GuideButton(w, "account") }, null, 0), null);
            v.Margin = new Thickness(0);     // 각 구획이 여백을 직접 둡니다.

            // 이메일 첫 글자, 없으면 물음표
            var avatar = new Border
            {
                Width = 56, Height = 56, CornerRadius = new CornerRadius(28),
                Child = new TextBlock
                {
                    Text = (info.Email.Length > 0 ? info.Email.Substring(0, 1) : "?").ToUpperInvariant(),
                    FontSize = 24, FontWeight = FontWeights.ExtraBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // info.Email must not be null, since its Length is read; "abc@x" gives "A" and an
            // empty email gives "?".
            avatar.SetResourceReference(Border.BackgroundProperty, "G.primary");
            ((TextBlock)avatar.Child).SetResourceReference(TextBlock.ForegroundProperty, "C.accent_text");

            var ident = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Add(ident, Text(info.Email, "Email"), null);
            // A null OfflineUntil shows the active pill. Otherwise the offline pill shows the date
            // until which it holds.
            var badge = info.OfflineUntil == null
                ? Pill(T.Label("account_active"), "pill_ok").Item1
                : Pill(T.Label("account_offline") + " · " + info.OfflineUntil + "까지", "pill_warn").Item1;
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            Add(ident, badge, 4);

            var head = Section(v, new Thickness(Pad, Pad, Pad, HalfGap));
            head.Children.Add(HBox(new FrameworkElement[] { avatar, ident }, Gap + 4, null, 1));

            // 구독 카드
            var plan = new StackPanel();
            var card = new Border { Padding = new Thickness(Gap + 10, Gap + 8, Gap + 10, Gap + 8), Child = plan };
            card.SetResourceReference(Border.BackgroundProperty, "G.sub");
            card.SetResourceReference(Border.CornerRadiusProperty, "W.CardRadius");
            Add(plan, HBox(new FrameworkElement[] { Text(info.Plan, "SubPlan"),
                Text(info.Until != null ? info.Until + "까지" : "", "Muted") }, null, 1), null);
            if (info.Unlimited)
            {
                Add(plan, Text(T.Label("account_unlimited"), "Dday"), 4);
                Add(plan, Text(T.Label("account_beta_note"), "Muted"), 4);
            }
            else
            {
                // Days 0 shows "D-DAY", a number such as 12 shows "D-12", and null shows "-".
                Add(plan, Text(info.Days is 0 ? "D-DAY" : info.Days is int n ? $"D-{n}" : "-", "Dday"), 4);
                Add(plan, Text(info.Days is 0 ? T.Label("account_today")
                    : info.Days is int days ? T.Label("account_days").Replace("{n}", days.ToString()) : "", "Muted"), 4);
            }
            // The bar shows info.Ratio, which has to lie in 0..1.
            Add(plan, Bar(info.Ratio), 4 + HalfGap);
            Section(v, new Thickness(Pad, HalfGap, Pad, 0)).Children.Add(card);

            // Sections appear in call order below the subscription card.
            SnsSection(v, w);
            SettingsSection(v, w, main);
            ReportSection(v, main);

            // Both flags are set by buttons that close the window; they are acted on only after
            // ShowDialog returns.
            bool logout = false, uninstall = false;

            UninstallSection(v, () => { uninstall = true; w.DialogResult = false; });

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var logoutBtn = Btn(T.Label("account_logout"), null, () => { logout = true; w.DialogResult = false; });
            logoutBtn.Margin = new Thickness(0, 0, Gap / 2, 0);
            var closeBtn = Btn(T.Label("dlg_close"), "Primary", () => w.DialogResult = true);
            closeBtn.Margin = new Thickness(Gap / 2, 0, 0, 0);
            Grid.SetColumn(closeBtn, 1);
            row.Children.Add(logoutBtn);
            row.Children.Add(closeBtn);
            Section(v, new Thickness(Pad, 20, Pad, Pad)).Children.Add(row);

            w.ShowDialog();
            // Uninstall takes priority over logout and returns false.
            if (uninstall) { main.Uninstall(); return false; }
            // Logout is confirmed again after the account window has closed. Declining returns
            // false.
            if (logout && Dialogs.Message(owner, T.Label("account_logout"), LogoutAsk, true))
            {
                // If the saved login cannot be removed, the method returns false, so the caller
                // does not treat the user as logged out.
                try { acc.Logout(); }
                catch (ForgetFailed)
                {
                    Account.Note("[계정] ⚠ 로그아웃을 마치지 못했습니다 — 저장된 로그인을 지우지 못함");
                    Dialogs.Message(owner, T.Label("account_logout"), T.Label("logout_failed"));
                    return false;
                }
                // true tells the caller the logout went through; the confirmation text says the
                // program then restarts into the login window.
                return true;
            }
            return false;
        }
    }
}
