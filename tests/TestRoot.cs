using System.Runtime.CompilerServices;

namespace NORVIVO.Tests;

/// <summary>
/// 시험은 저장소의 shared/ 에 쓰지 않는다: 시작할 때 임시 폴더에 shared/ui.json 을 복사하고
/// 프로그램의 RepoRoot 가 그 폴더를 가리키게 한다 (Util.RepoRoot 는 AppContext.BaseDirectory 에서 찾는다).
/// </summary>
static class TestRoot
{
    public static string Dir = "";

    [ModuleInitializer]
    internal static void Init()
    {
        var repo = Util.RepoRoot;
        Dir = Directory.CreateTempSubdirectory("norvivo-test-").FullName;
        var bin = Directory.CreateDirectory(Path.Combine(Dir, "bin")).FullName;
        Directory.CreateDirectory(Path.Combine(Dir, "shared"));
        File.Copy(Path.Combine(repo, "shared", "ui.json"), Path.Combine(Dir, "shared", "ui.json"));
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", bin + Path.DirectorySeparatorChar);
    }

    public static string Shared(string name) => Path.Combine(Dir, "shared", name);
}
