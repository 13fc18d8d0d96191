using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>
/// One user's machine for a test: a HOME of its own, stubs/ on PATH, the stand-in servers on 127.0.0.1.
/// Each process it starts leads a process group of its own (setsid); Dispose ends every group.
/// </summary>
sealed class Sandbox : IDisposable
{
    static readonly string Top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public static readonly string SetupExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe");
    public readonly string Home = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
    public readonly int ReleasePort = FreePort(), ModelPort = FreePort();
    public string Lang = "en_US.UTF-8";
    string display;
    readonly List<Process> groups = new List<Process>();

    public string Root { get { return Path.Combine(Home, ".local/share/evteVo"); } }

    public Sandbox()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".codex"));
        File.WriteAllText(Path.Combine(Home, ".codex/config.toml"), "model = \"stand-in\"\nmodel_provider = \"standin\"\n[model_providers.standin]\n" +
            "name = \"stand-in\"\nbase_url = \"http://127.0.0.1:" + ModelPort + "/v1\"\nwire_api = \"responses\"\n");
    }

    public Process Start(string command, string args, bool redirect = true)
    {
        ProcessStartInfo psi = new ProcessStartInfo("setsid", command + " " + args) { UseShellExecute = false };
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = redirect;
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["PATH"] = Path.Combine(Top, "stubs") + ":" + Environment.GetEnvironmentVariable("HOME") + "/.dotnet/tools:" + Environment.GetEnvironmentVariable("PATH");
        psi.EnvironmentVariables["CODEX_RELEASE_URL"] = "http://127.0.0.1:" + ReleasePort + "/";
        psi.EnvironmentVariables["LANG"] = Lang;
        psi.EnvironmentVariables.Remove("LC_ALL");
        if (display != null) psi.EnvironmentVariables["DISPLAY"] = display;
        Process p = Process.Start(psi);
        groups.Add(p);
        return p;
    }

    /// <summary>Runs a command to its end and returns its exit code; stdout and stderr go to output.</summary>
    public int Run(string command, string args, out string output)
    {
        Process p = Start(command, args);
        p.StandardInput.Close();
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(180000), command + " " + args + " did not end");
        output = stdout.Result + stderr.Result;
        return p.ExitCode;
    }

    /// <summary>The setup program, started as the user starts it.</summary>
    public int Setup(string args, out string output) { return Run("mono", SetupExe + " " + args, out output); }

    public Process Server(string script, string args)
    {
        Process p = Start("python3", Path.Combine(Top, "stubs", script) + " " + args);
        int port = int.Parse(args.Split(' ')[0]);
        for (int i = 0; i < 300; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) return p; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new Exception(script + " does not answer");
    }

    /// <summary>The stand-in for the browser sign-in: an API key given to Codex from another process.</summary>
    public void SignIn()
    {
        Process p = Start("codex", "login --with-api-key");
        p.StandardInput.Write("sk-test");
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
    }

    public void StartDisplay()
    {
        int n = Enumerable.Range(50, 50).First(i => !File.Exists("/tmp/.X" + i + "-lock"));
        Start("Xvfb", ":" + n + " -screen 0 1024x768x24", false);
        display = ":" + n;
        for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + n); i++) Thread.Sleep(100);
    }

    /// <summary>A registry key's values as Mono stores them, or null where the key is gone.</summary>
    public string Registry(string key)
    {
        string values = Path.Combine(Home, ".mono/registry/CurrentUser", key, "values.xml");
        return File.Exists(values) ? File.ReadAllText(values) : null;
    }

    /// <summary>Whether a process runs whose command line ends with these arguments.</summary>
    public static bool Running(params string[] args)
    {
        string end = string.Join("\0", args) + "\0";
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            try { if (File.ReadAllText(dir + "/cmdline").EndsWith(end)) return true; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return false;
    }

    /// <summary>Ends the process group that this process leads, stragglers included.</summary>
    public void Stop(Process group)
    {
        Signal("TERM", group);
        group.WaitForExit(5000);
        Signal("KILL", group);
        group.WaitForExit();
    }

    static void Signal(string name, Process group)
    {
        ProcessStartInfo psi = new ProcessStartInfo("kill", "-" + name + " -- -" + group.Id) { UseShellExecute = false, RedirectStandardError = true };
        using (Process kill = Process.Start(psi))
        {
            kill.StandardError.ReadToEnd();
            kill.WaitForExit();
        }
    }

    public void Dispose()
    {
        foreach (Process p in groups) Stop(p);
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }

    static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
