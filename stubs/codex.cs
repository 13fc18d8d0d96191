// Stand-in for the Windows build of Codex that the setup program downloads, which cannot run here:
// a managed codex.exe that hands every call on to the real Codex CLI (`codex` on PATH, from npm)
// with the same arguments, stdin, stdout, stderr and exit code. stubs/release-server.py builds it.
using System.Diagnostics;
using System.Linq;

static class Codex
{
    static int Main(string[] args)
    {
        string line = string.Join(" ", args.Select(a => a.Length > 0 && a.IndexOfAny(new[] { ' ', '"', '\'' }) < 0 ? a : "\"" + a.Replace("\"", "\\\"") + "\""));
        using (Process p = Process.Start(new ProcessStartInfo("codex", line) { UseShellExecute = false }))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
