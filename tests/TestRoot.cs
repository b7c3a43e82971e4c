using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using NORVIVO.Stubs;

// 시험들은 한 임시 폴더의 config.json·저장된 로그인·정적 상태를 함께 쓰므로 차례로 돈다.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NORVIVO.Tests;

/// <summary>
/// 시험은 저장소의 shared/ 에 쓰지 않는다: 시작할 때 임시 폴더에 shared/ui.json 을 복사하고
/// 프로그램의 RepoRoot 가 그 폴더를 가리키게 한다 (Util.RepoRoot 는 AppContext.BaseDirectory 에서 찾는다).
/// 사용자 로컬 폴더도 임시 폴더로 돌린다. 복사한 ui.json 의 api_base 는 닫힌 포트, api_base_fallback 은
/// 여기서 띄운 계정 서비스 대역이다.
/// </summary>
static class TestRoot
{
    public static string Dir = "";
    public static string Dead = "";
    public static AccountService Service = null!;

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [ModuleInitializer]
    internal static void Init()
    {
        var repo = Util.RepoRoot;
        Dir = Directory.CreateTempSubdirectory("norvivo-test-").FullName;
        var bin = Directory.CreateDirectory(Path.Combine(Dir, "bin")).FullName;
        Directory.CreateDirectory(Path.Combine(Dir, "shared"));
        var ui = JsonNode.Parse(File.ReadAllText(Path.Combine(repo, "shared", "ui.json")))!;
        Dead = "http://127.0.0.1:" + FreePort();
        Service = new AccountService("http://127.0.0.1:" + FreePort()).Start();
        ui["app"]!["api_base"] = Dead;
        ui["app"]!["api_base_fallback"] = new JsonArray(Service.Base);
        File.WriteAllText(Path.Combine(Dir, "shared", "ui.json"), ui.ToJsonString());
        // 개발 설정: 방송인 화면은 끈 채 그 화면의 버전만 낮춰 둔다 (FeatureOn 시험이 화면을 켠다).
        Directory.CreateDirectory(Path.Combine(Dir, "AutoState"));
        File.WriteAllText(Path.Combine(Dir, "AutoState", "dev.json"), """{ "bj_view": false, "version": "0.0.1" }""");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", bin + Path.DirectorySeparatorChar);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Dir, "local")).FullName);
    }

    public static string Shared(string name) => Path.Combine(Dir, "shared", name);
}
