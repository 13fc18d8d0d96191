using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class SetupTests
{
    const string ChromeKey = "software/google/chrome/nativemessaginghosts/com.dratenia.evtevo";
    const string EdgeKey = "software/microsoft/edge/nativemessaginghosts/com.dratenia.evtevo";
    const string UninstallKey = "software/microsoft/windows/currentversion/uninstall/evtevo";
    /// <summary>
    /// Shared out target for every command; each call overwrites it, so only the latest command's
    /// text can be checked.
    /// </summary>
    string output;

    [Fact]
    public void AutoInstallsTheConnectorDownloadsCodexAndEndsZeroOnceSignedIn()
    {
        using (Sandbox box = new Sandbox { Lang = "ja_JP.UTF-8" })
        {
            Process release = box.Server("release-server.py", "" + box.ReleasePort);
            // A first /auto run, before SignIn, is expected to end 2; the same call after SignIn
            // below is expected to end 0.
            Assert.Equal(2, box.Setup("/auto", out output));
            string manifest = Path.Combine(box.Root, "native/com.dratenia.evtevo.json");
            Assert.Contains("\"path\": \"" + Path.Combine(box.Root, "native/evteVo-host.exe") + "\"", File.ReadAllText(manifest));
            // Registry gives the raw values.xml text, where a value is the text of an element,
            // hence the > and < around the manifest path.
            Assert.Contains(">" + manifest + "<", box.Registry(ChromeKey));
            Assert.Contains(">" + manifest + "<", box.Registry(EdgeKey));
            string uninstall = box.Registry(UninstallKey);
            Assert.Contains(">evteVo PC連携プログラム<", uninstall);
            // The uninstall command quotes the setup path, and the quotes are stored XML-escaped
            // as &quot;.
            Assert.Contains(">&quot;" + Path.Combine(box.Root, "evteVo-Setup.exe") + "&quot; /uninstall<", uninstall);
            Assert.True(File.Exists(Path.Combine(box.Root, "evteVo-Setup.exe")));
            Assert.True(File.Exists(Path.Combine(box.Root, "bin/codex.exe")));

            // The second /auto runs with the release server already stopped.
            box.Stop(release);
            box.SignIn();
            Assert.Equal(0, box.Setup("/auto", out output));
        }
    }

    [Fact]
    public void ConnectorAnswersStatusAndPromptsThroughCodex()
    {
        using (Sandbox box = new Sandbox())
        {
            box.Server("release-server.py", "" + box.ReleasePort);
            box.Server("model-server.py", "" + box.ModelPort);
            Assert.Equal(2, box.Setup("/auto", out output));

            // The extension origin argument is given the way a browser starts a native messaging
            // host.
            Process host = box.Start("mono", Path.Combine(box.Root, "native/evteVo-host.exe") + " chrome-extension://EXTENSION_ID_1/");
            // loggedIn is false because SignIn was never called in this test.
            Assert.Equal("{\"ok\":true,\"codex\":true,\"loggedIn\":false}", Ask(host, "{\"type\":\"status\"}"));
            Assert.Equal("{\"ok\":true,\"text\":\"Stand-in answer to: Name three colours\"}", Ask(host, "{\"prompt\":\"Name three colours\"}"));
            // Closing stdin is the end of input for the connector, which is then expected to exit
            // 0 within 30 s.
            host.StandardInput.Close();
            Assert.True(host.WaitForExit(30000));
            Assert.Equal(0, host.ExitCode);
        }
    }

    // the browser's part: one framed message out, one framed reply back
    static string Ask(Process host, string message)
    {
        byte[] body = Encoding.UTF8.GetBytes(message);
        Stream input = host.StandardInput.BaseStream;
        // Native messaging frames start with a 4-byte length in native byte order, which
        // BitConverter also uses, so these match on the same machine.
        input.Write(BitConverter.GetBytes(body.Length), 0, 4);
        input.Write(body, 0, body.Length);
        input.Flush();
        // The inner Read takes the 4-byte length, and the outer Read then takes exactly that many
        // body bytes.
        byte[] reply = Read(host.StandardOutput.BaseStream, BitConverter.ToInt32(Read(host.StandardOutput.BaseStream, 4), 0));
        return Encoding.UTF8.GetString(reply);
    }

    static byte[] Read(Stream s, int count)
    {
        byte[] buf = new byte[count];
        // Stream.Read may return fewer bytes than asked, so reading continues until count; a
        // return of 0 is end of stream and fails the test instead of looping forever.
        for (int got = 0, n; got < count; got += n)
            Assert.True((n = s.Read(buf, got, count - got)) > 0, "the connector ended its output");
        return buf;
    }

    [Fact]
    public void UninstallQuietRemovesKeysFilesAndThenTheInstallFolder()
    {
        using (Sandbox box = new Sandbox())
        {
            box.Server("release-server.py", "" + box.ReleasePort);
            Assert.Equal(2, box.Setup("/auto", out output));

            Assert.Equal(0, box.Setup("/uninstall /quiet", out output));
            Assert.Null(box.Registry(ChromeKey));
            Assert.Null(box.Registry(EdgeKey));
            Assert.Null(box.Registry(UninstallKey));
            Assert.False(Directory.Exists(Path.Combine(box.Root, "native")));
            Assert.False(Directory.Exists(Path.Combine(box.Root, "bin")));
            // Root may still exist when setup returns, so its removal is polled for up to 10 s
            // (100 × 100 ms).
            for (int i = 0; i < 100 && Directory.Exists(box.Root); i++) Thread.Sleep(100);
            Assert.False(Directory.Exists(box.Root));
        }
    }

    [Fact]
    public void FetchtestDownloadsCodexAndRejectsAnArchiveWithoutOne()
    {
        using (Sandbox box = new Sandbox())
        {
            string dir = Path.Combine(box.Home, "fetched");
            Process release = box.Server("release-server.py", "" + box.ReleasePort);
            Assert.Equal(0, box.Setup("/fetchtest " + dir, out output));
            // The line names the saved codex.exe and then the version output, which starts with a
            // digit.
            Assert.Matches("OK " + Regex.Escape(Path.Combine(dir, "codex.exe")) + " codex-cli \\d", output);

            box.Stop(release);
            string notes = Path.Combine(box.Home, "notes.txt");
            File.WriteAllText(notes, "no program here");
            // The restarted server is given a plain text file as its second argument, so the
            // download holds no Codex program.
            box.Server("release-server.py", box.ReleasePort + " " + notes);
            Assert.NotEqual(0, box.Setup("/fetchtest " + dir, out output));
            Assert.Contains("Could not find the Codex program in the download.", output);
        }
    }

    [Fact]
    public void WindowSetsUpSignsInAndClosesOnDone()
    {
        using (Sandbox box = new Sandbox())
        {
            box.StartDisplay();
            Process release = box.Server("release-server.py", "" + box.ReleasePort);
            Process setup = box.Start("mono", Sandbox.SetupExe, false);
            // --sync waits until a window titled exactly evteVo exists; the printed window id is
            // used for every later click.
            Assert.Equal(0, box.Run("xdotool", "search --sync --name ^evteVo$", out output));
            string window = output.Trim();
            string codex = Path.Combine(box.Root, "bin/codex.exe");

            // a double click on "Start setup" runs one setup: one download, and no "Try again" on the way to the sign-in step
            box.Run("xdotool", "mousemove --window " + window + " 390 321 click --repeat 2 --delay 0 1", out output);
            // Each poll, for up to 600 polls until the sign-in window appears, records whether a
            // "Try again" window was seen, so a brief failure is still caught.
            bool failed = false;
            for (int i = 0; i < 600 && box.Run("xdotool", "search --name \"^Sign in to ChatGPT$\"", out output) != 0; i++)
                failed |= box.Run("xdotool", "search --name \"^Try again$\"", out output) == 0;
            Assert.False(failed);
            box.Stop(release);
            // The server's stderr log must show exactly one GET /codex, proving the double click
            // led to a single download.
            Assert.Single(Regex.Matches(release.StandardError.ReadToEnd(), "GET /codex"));

            // the main button, now "Sign in to ChatGPT" (clicks while it works are ignored)
            ClickUntil(box, window, () => Sandbox.Running(codex, "login"));
            box.SignIn();
            ClickUntil(box, window, () => setup.HasExited);   // "Done" closes the program
            Assert.Equal(0, setup.ExitCode);
        }
    }

    /// <summary>
    /// Clicks the main button point (390, 321) once a second, at most 120 times, stopping as soon
    /// as done() holds, then asserts done() so a timeout fails the test.
    /// </summary>
    void ClickUntil(Sandbox box, string window, Func<bool> done)
    {
        for (int i = 0; i < 120 && !done(); i++)
        {
            box.Run("xdotool", "mousemove --window " + window + " 390 321 click 1", out output);
            Thread.Sleep(1000);
        }
        Assert.True(done());
    }

    [Fact]
    public void ShotWritesAPngOfTheWindow()
    {
        using (Sandbox box = new Sandbox())
        {
            box.StartDisplay();
            string shot = Path.Combine(box.Home, "shot.png");
            Assert.Equal(0, box.Setup("/shot " + shot, out output));
            byte[] png = File.ReadAllBytes(shot);
            // ISO-8859-1 maps each byte to one char, so byte 0x89 compares equal to "\x89".
            Assert.Equal("\x89PNG", Encoding.GetEncoding("iso-8859-1").GetString(png, 0, 4));
            // IHDR: width and height, big-endian; the window is at least its 520 x 360 client area
            Assert.True(png[18] * 256 + png[19] >= 520 && png[22] * 256 + png[23] >= 360);
        }
    }
}
