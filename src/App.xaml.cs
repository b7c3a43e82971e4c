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
}
