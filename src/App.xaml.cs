using System.Windows;

namespace NORVIVO;

/// <summary>
/// 시작 순서: 앞선 인스턴스 기다리기(--after) → 중복 실행 막기 → 테마 → 로그인(그만두면 끝) → 메인 창 → 처음이면 설정 도우미.
/// 로그인 창이 닫혀도 앱이 끝나지 않도록 끝내기는 메인 창이 직접 한다 (ShutdownMode="OnExplicitShutdown").
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // 잡지 못한 오류는 오류 기록에 남긴다 (LogUpload 가 보고서로 보낸다).
        DispatcherUnhandledException += (_, x) => Crash(x.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, x) => Crash(x.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, x) => Crash(x.Exception);
        Account.Note = NORVIVO.MainWindow.Write;
        SingleInstance.WaitExit(e.Args);
        if (!SingleInstance.Acquire()) { Shutdown(); return; }
        var theme = ConfigStore.S(ConfigStore.LoadOrEmpty()["theme"]);
        UiTheme.Current.Use(theme == "" ? null : theme, Resources);
        if (LoginWindow.SignIn() == null) { Shutdown(); return; }
        var main = new MainWindow();
        MainWindow = main;
        main.Show();
        if (!WizardWindow.IsDone()) main.ShowWizard();
    }

    static void Crash(object error)
    {
        try
        {
            var dir = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Util.DataDir, "results")).FullName;
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "csharp_app.log"), $"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====\n{error}\n");
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }
    }
}
