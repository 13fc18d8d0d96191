using System.Diagnostics;
using System.IO;
using System.Reflection;

/// <summary>
/// PC 연결 프로그램 — 브라우저가 네이티브 메시징 호스트로 실행한다.
/// 같은 폴더의 host.ps1 을 창 없이 실행하고, 표준 입출력을 그대로 넘긴다.
/// </summary>
static class Connector
{
    static int Main(string[] args)
    {
        string script = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "host.ps1");
        ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"");
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        using (Process p = Process.Start(psi))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
