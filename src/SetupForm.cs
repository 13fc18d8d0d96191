/*
 * Runs a fixed-size setup dialog that takes the user through three steps: installing a connector,
 * finding or downloading Codex, and signing in to ChatGPT. The main button drives a small phase
 * machine, and each click either starts a background worker (Work or Login) or closes the form.
 * Workers touch controls only through Ui, which moves delegates onto the UI thread, and they set
 * the next phase inside those delegates. The Codex path found by Work is kept in a field for Login
 * to reuse. Errors are shown in the note label, and the button is enabled again for a retry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// evteVo 설치 창 — PC 연결 프로그램 설치 + Codex 준비 + ChatGPT 로그인.
///  - 관리자 권한 없음(현재 사용자 범위)
///  - 제거기 등록 포함
/// </summary>
internal class SetupForm : Form
{
    /// <summary>
    /// Ready and Failed let a click start Work, NeedLogin starts Login, and Done closes the form;
    /// clicks in Working or LoggingIn do nothing.
    /// </summary>
    private enum Phase { Ready, Working, NeedLogin, LoggingIn, Done, Failed }
    private Phase phase = Phase.Ready;
    /// <summary>
    /// Path to the Codex program; it is null until Work sets it from FindCodex or DownloadCodex,
    /// and Login relies on it being set.
    /// </summary>
    private string codex;

    private readonly Label title = new Label();
    private readonly Label sub = new Label();
    private readonly Label s1 = new Label(), s2 = new Label(), s3 = new Label();
    private readonly Label note = new Label();
    private readonly ProgressBar bar = new ProgressBar();
    private readonly Button main = new Button();
    private readonly Button close = new Button();

    public SetupForm()
    {
        Text = "evteVo";
        Font = new Font(Setup.UiFont, 10f);
        ClientSize = new Size(520, 360);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        // If the icon cannot be extracted, the form still opens with the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
        catch { }

        title.Text = T("evteVo AI 연결", "Connect evteVo AI");
        title.Font = new Font(Font.FontFamily, 16f, FontStyle.Bold);
        title.SetBounds(28, 22, 470, 34);

        sub.Text = T("내 ChatGPT 구독으로 evteVo 의 AI 기능(제목 · 썸네일 · 설명 · 챕터)을 쓰도록 이 PC 를 준비합니다. 몇 분이면 끝납니다.",
                     "Sets up this PC so evteVo AI features (titles, thumbnails, descriptions, chapters) run on your own ChatGPT subscription. Takes a few minutes.");
        sub.ForeColor = Color.FromArgb(90, 95, 120);
        sub.SetBounds(30, 60, 460, 44);

        Label[] steps = { s1, s2, s3 };
        // Step rows are 32 pixels apart, so the labels sit at y = 116, 148 and 180, above the
        // progress bar at 216.
        for (int i = 0; i < steps.Length; i++) steps[i].SetBounds(30, 116 + i * 32, 460, 26);

        bar.SetBounds(30, 216, 460, 14);
        bar.Visible = false;

        note.ForeColor = Color.FromArgb(90, 95, 120);
        note.SetBounds(30, 238, 460, 52);

        main.SetBounds(290, 302, 200, 38);
        main.BackColor = Color.FromArgb(109, 74, 255);
        main.ForeColor = Color.White;
        main.FlatStyle = FlatStyle.Flat;
        main.FlatAppearance.BorderSize = 0;
        main.Font = new Font(Font, FontStyle.Bold);
        main.Click += OnMain;

        close.SetBounds(180, 302, 100, 38);
        close.Text = T("닫기", "Close");
        close.FlatStyle = FlatStyle.Flat;
        close.Click += delegate { Close(); };

        Controls.AddRange(new Control[] { title, sub, s1, s2, s3, bar, note, main, close });

        Step(s1, 0, T("PC 연결 프로그램 설치", "Install the PC connector"));
        Step(s2, 0, T("Codex 준비 (OpenAI 공식 프로그램)", "Get Codex (official OpenAI program)"));
        Step(s3, 0, T("ChatGPT 로그인", "Sign in to ChatGPT"));
        main.Text = T("설치 시작", "Start setup");
        note.Text = T("관리자 권한은 필요 없습니다. Codex 가 없으면 OpenAI 공식 배포처(GitHub)에서 약 110MB 를 받습니다.",
                      "No administrator rights needed. If Codex is missing, about 110 MB is downloaded from OpenAI’s official release page (GitHub).");
    }

    /// <summary>
    /// State codes: 0 pending (circle), 1 in progress (ellipsis, bold, blue), 2 done (check,
    /// green), 3 failed (cross, red); any other value is drawn as pending.
    /// </summary>
    private void Step(Label l, int state, string text)
    {
        string mark = state == 2 ? "✓" : state == 3 ? "✕" : state == 1 ? "…" : "○";
        l.Text = mark + "  " + text;
        l.ForeColor = state == 2 ? Color.FromArgb(12, 166, 120) : state == 3 ? Color.FromArgb(224, 49, 49) : state == 1 ? Color.FromArgb(79, 91, 213) : Color.FromArgb(40, 42, 60);
        l.Font = new Font(Font, state == 1 ? FontStyle.Bold : FontStyle.Regular);
    }

    private void Ui(Action a)
    {
        // From a worker thread, BeginInvoke queues the delegate without waiting, so the worker
        // keeps going; on the UI thread the delegate runs at once.
        if (InvokeRequired) BeginInvoke(a); else a();
    }

    private void OnMain(object sender, EventArgs e)
    {
        if (phase == Phase.Ready || phase == Phase.Failed)
        {
            // Disabling the button before the worker starts means the second click of a double
            // click finds it off, so only one worker runs.
            phase = Phase.Working; main.Enabled = false;
            // A background thread does not keep the process alive after the window is closed
            // mid-setup.
            new System.Threading.Thread(Work) { IsBackground = true }.Start();
        }
        else if (phase == Phase.NeedLogin)
        {
            phase = Phase.LoggingIn; main.Enabled = false;
            new System.Threading.Thread(Login) { IsBackground = true }.Start();
        }
        else if (phase == Phase.Done)
        {
            Close();
        }
    }

    private void Work()
    {
        try
        {
            Ui(delegate { Step(s1, 1, T("PC 연결 프로그램 설치 중", "Installing the PC connector")); });
            Setup.InstallConnector();
            Setup.RegisterUninstall();
            Ui(delegate { Step(s1, 2, T("PC 연결 프로그램 설치됨", "PC connector installed")); Step(s2, 1, T("Codex 찾는 중", "Looking for Codex")); });

            codex = Setup.FindCodex();
            if (codex == null)
            {
                Ui(delegate { bar.Visible = true; bar.Value = 0; Step(s2, 1, T("Codex 내려받는 중", "Downloading Codex")); });
                // The callback turns bytes into a percentage and whole MB; for example, got =
                // 57,671,680 of total = 115,343,360 gives pct = 50 and the text "55 / 110 MB".
                codex = Setup.DownloadCodex(Setup.BinDir, delegate(long got, long total)
                {
                    // An unknown or zero total skips the update, which also avoids dividing by
                    // zero.
                    if (total <= 0) return;
                    int pct = (int)(got * 100 / total);
                    // Math.Min keeps the value at or below the bar's maximum of 100 if more bytes
                    // arrive than were reported.
                    Ui(delegate { bar.Value = Math.Min(100, pct); note.Text = (got / 1048576) + " / " + (total / 1048576) + " MB"; });
                });
                Ui(delegate { bar.Visible = false; });
            }

            Ui(delegate { Step(s2, 2, T("Codex 준비됨", "Codex ready")); });

            // If the account is already signed in, the login step is skipped and setup finishes.
            if (Setup.LoggedIn(codex))
            { Finish(); return; }

            Ui(delegate
            {
                // The phase changes on the UI thread in the same delegate that enables the button,
                // so a click cannot see the old phase.
                phase = Phase.NeedLogin;
                Step(s3, 1, T("ChatGPT 로그인이 필요합니다", "Sign in to ChatGPT"));
                note.Text = T("버튼을 누르면 브라우저가 열립니다. ChatGPT 유료 구독 계정으로 로그인한 뒤 이 창으로 돌아오세요.",
                              "Your browser will open. Sign in with your paid ChatGPT account, then come back to this window.");
                main.Text = T("ChatGPT 로그인", "Sign in to ChatGPT");
                main.Enabled = true;
            });
        }
        catch (Exception ex)
        {
            Ui(delegate
            {
                // Failed sends the next click back through all of Work, including the connector
                // install.
                phase = Phase.Failed;
                bar.Visible = false;
                note.Text = T("문제가 생겼습니다: ", "Something went wrong: ") + ex.Message;
                main.Text = T("다시 시도", "Try again");
                main.Enabled = true;
            });
        }
    }

    private void Login()
    {
        Ui(delegate { Step(s3, 1, T("브라우저에서 로그인하는 중", "Waiting for you to sign in in the browser")); });
        try
        {
            Process p = Setup.StartLogin(codex);
            // Each pass waits up to 3 seconds for the login process and then checks the sign-in;
            // the loop ends on exit, on confirmed sign-in, or after 10 minutes.
            DateTime until = DateTime.Now.AddMinutes(10);
            while (DateTime.Now < until)
            {
                if (p.WaitForExit(3000)) break;
                if (Setup.LoggedIn(codex)) break;
            }
            // The process may still be running after a confirmed sign-in or a timeout; errors from
            // Kill, such as the process exiting first, are ignored.
            if (!p.HasExited) { try { p.Kill(); } catch { } }
            p.Dispose();
            // Only this final check counts as success, because the process can exit without a
            // completed sign-in.
            if (Setup.LoggedIn(codex)) { Finish(); return; }
            throw new Exception(T("로그인이 확인되지 않았습니다. 다시 눌러 주세요.", "Sign-in was not confirmed. Please try again."));
        }
        catch (Exception ex)
        {
            Ui(delegate
            {
                // Returning to NeedLogin makes the next click retry only the sign-in, not the
                // install or download.
                phase = Phase.NeedLogin;
                Step(s3, 3, T("ChatGPT 로그인", "Sign in to ChatGPT"));
                note.Text = ex.Message;
                main.Enabled = true;
            });
        }
    }

    private void Finish()
    {
        Ui(delegate
        {
            // Setting Done makes the next click on the main button close the form.
            phase = Phase.Done;
            Step(s3, 2, T("ChatGPT 로그인됨", "Signed in to ChatGPT"));
            title.Text = T("준비가 끝났습니다", "You’re all set");
            note.Text = T("크롬의 evteVo 로 돌아가세요. 몇 초 안에 \"연결됨\"으로 바뀝니다. 바뀌지 않으면 크롬을 껐다 켜 주세요.",
                          "Go back to evteVo in Chrome — it switches to “Connected” within seconds. If not, restart Chrome.");
            main.Text = T("완료", "Done");
            main.Enabled = true;
        });
    }

    /// <summary>
    /// Picks between the Korean and English text through Setup.T.
    /// </summary>
    private static string T(string ko, string en) { return Setup.T(ko, en); }
}
