namespace NORVIVO;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // 업데이트 적용/시작 훅을 스스로 가로채 처리합니다 — 반드시 가장 먼저 호출해야 합니다 (공식 권장 패턴)
        Velopack.VelopackApp.Build().Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
