namespace NORVIVO;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // 업데이트 적용/시작 훅을 스스로 가로채 처리합니다 — 반드시 가장 먼저 호출해야 합니다 (공식 권장 패턴)
        Velopack.VelopackApp.Build().Run();

        // --replay-check: 창 없이 녹화 검증을 돌리고 그 결과를 종료 코드로 돌려줍니다.
        if (args.Contains("--replay-check")) return ReplayCheck.Run(Console.Out);

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
