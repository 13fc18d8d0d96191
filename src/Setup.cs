/*
 * Installs a browser native-messaging host for the current user, makes sure a working codex
 * executable is present, and checks its ChatGPT sign-in. Main picks a mode from the arguments:
 * uninstall, a download test, a silent install that reports the result as an exit code, a
 * screenshot of the setup window, or the normal SetupForm window. InstallConnector writes the host
 * files and a manifest and points the Chrome and Edge registry keys at it. RegisterUninstall
 * copies the installer into Root so the Apps list can call it back. FindCodex or DownloadCodex
 * supplies the executable path that LoggedIn and StartLogin run through Psi and Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

static class Setup
{
    static readonly string[] ExtIds = new string[] {
        "EXTENSION_ID_1",
        "EXTENSION_ID_2",
        "EXTENSION_ID_3",
        "EXTENSION_ID_4",
        "EXTENSION_ID_5"
    };
    const string HostName = "com.dratenia.evtevo";
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evteVo");
    static readonly string NativeDir = Path.Combine(Root, "native");
    public static readonly string BinDir = Path.Combine(Root, "bin");
    /// <summary>
    /// Both keys sit under HKEY_CURRENT_USER (see InstallConnector), so no administrator rights are
    /// needed; each key's default value holds the manifest path.
    /// </summary>
    static readonly string[] RegHosts = new string[] {
        @"Software\Google\Chrome\NativeMessagingHosts\" + HostName,
        @"Software\Microsoft\Edge\NativeMessagingHosts\" + HostName
    };
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\evteVo";

    // 화면 언어 — 설치기가 번역하는 언어(영어 · 한국어 · 일본어 · 인도네시아어 · 스페인어)로 맞춘다
    public static readonly string Lang = PickLang();
    /// <summary>
    /// PickLang has already run at this point because Lang's initializer comes first in the text;
    /// Ko is true only for Korean UI cultures.
    /// </summary>
    public static bool Ko = (Lang == "ko");

    static string PickLang()
    {
        // For example, a pt-BR UI culture gives "pt", which is not in the list and falls through
        // to "en".
        string c = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // "in" is the older ISO code for Indonesian and is mapped to "id" so it matches the
        // table's column.
        if (c == "in") c = "id";
        if (c == "ko" || c == "ja" || c == "id" || c == "es") return c;
        return "en";
    }

    // 영어 · 한국어가 아닌 언어는 이 표, 그 안에도 없으면 영어.
    static readonly Dictionary<string, string[]> TR = new Dictionary<string, string[]>()
    {
        { "evteVo PC connector", new string[] { "evteVo PC連携プログラム", "Konektor PC evteVo", "Conector para PC de evteVo" } },
        { "Remove the evteVo PC connector?\n(Codex downloaded by this installer is removed too. Your ChatGPT account stays as is.)", new string[] { "evteVo PC連携プログラムを削除しますか?\n(このインストーラーがダウンロードした Codex も削除します。ChatGPT アカウントはそのままです。)", "Hapus konektor PC evteVo?\n(Codex yang diunduh oleh installer ini juga dihapus. Akun ChatGPT Anda tetap seperti semula.)", "¿Quitar el conector para PC de evteVo?\n(También se quita el Codex que descargó este instalador. Tu cuenta de ChatGPT no cambia.)" } },
        { "Removed.", new string[] { "削除しました。", "Sudah dihapus.", "Listo, se quitó." } },
        { "Could not find the Codex program in the download.", new string[] { "ダウンロードしたファイルに Codex のプログラムが見つかりませんでした。", "Program Codex tidak ditemukan di file unduhan.", "No se encontró el programa Codex en la descarga." } },
        { "Connect evteVo AI", new string[] { "evteVo の AI を連携", "Hubungkan AI evteVo", "Conectar la IA de evteVo" } },
        { "Sets up this PC so evteVo AI features (titles, thumbnails, descriptions, chapters) run on your own ChatGPT subscription. Takes a few minutes.", new string[] { "evteVo の AI 機能(タイトル・サムネイル・説明・チャプター)をご自身の ChatGPT サブスクで動かせるよう、この PC を準備します。数分かかります。", "Menyiapkan PC ini agar fitur AI evteVo (judul, thumbnail, deskripsi, bab) berjalan dengan langganan ChatGPT Anda sendiri. Butuh beberapa menit.", "Prepara esta PC para que la IA de evteVo (títulos, miniaturas, descripciones, capítulos) use tu propia suscripción de ChatGPT. Tarda unos minutos." } },
        { "Close", new string[] { "閉じる", "Tutup", "Cerrar" } },
        { "Install the PC connector", new string[] { "PC連携プログラムをインストール", "Pasang konektor PC", "Instalar el conector para PC" } },
        { "Get Codex (official OpenAI program)", new string[] { "Codex を準備(OpenAI 公式プログラム)", "Siapkan Codex (program resmi OpenAI)", "Preparar Codex (programa oficial de OpenAI)" } },
        { "Sign in to ChatGPT", new string[] { "ChatGPT にログイン", "Masuk ke ChatGPT", "Iniciar sesión en ChatGPT" } },
        { "Start setup", new string[] { "セットアップ開始", "Mulai pemasangan", "Empezar la instalación" } },
        { "No administrator rights needed. If Codex is missing, about 110 MB is downloaded from OpenAI’s official release page (GitHub).", new string[] { "管理者権限は不要です。Codex がない場合は、OpenAI の公式リリースページ(GitHub)から約 110 MB をダウンロードします。", "Tidak perlu hak administrator. Jika Codex belum ada, sekitar 110 MB diunduh dari halaman rilis resmi OpenAI (GitHub).", "No se necesitan permisos de administrador. Si falta Codex, se descargan unos 110 MB de la página oficial de versiones de OpenAI (GitHub)." } },
        { "Installing the PC connector", new string[] { "PC連携プログラムをインストール中", "Memasang konektor PC", "Instalando el conector para PC" } },
        { "PC connector installed", new string[] { "PC連携プログラムをインストールしました", "Konektor PC terpasang", "Conector para PC instalado" } },
        { "Looking for Codex", new string[] { "Codex を確認中", "Mencari Codex", "Buscando Codex" } },
        { "Downloading Codex", new string[] { "Codex をダウンロード中", "Mengunduh Codex", "Descargando Codex" } },
        { "Codex ready", new string[] { "Codex の準備ができました", "Codex siap", "Codex listo" } },
        { "Your browser will open. Sign in with your paid ChatGPT account, then come back to this window.", new string[] { "ブラウザが開きます。有料の ChatGPT アカウントでログインし、この画面に戻ってきてください。", "Browser akan terbuka. Masuk dengan akun ChatGPT berbayar Anda, lalu kembali ke jendela ini.", "Se abrirá tu navegador. Inicia sesión con tu cuenta de ChatGPT de pago y vuelve a esta ventana." } },
        { "Something went wrong: ", new string[] { "問題が発生しました: ", "Terjadi masalah: ", "Algo salió mal: " } },
        { "Try again", new string[] { "もう一度", "Coba lagi", "Intentar de nuevo" } },
        { "Waiting for you to sign in in the browser", new string[] { "ブラウザでのログインを待っています", "Menunggu Anda masuk di browser", "Esperando a que inicies sesión en el navegador" } },
        { "Sign-in was not confirmed. Please try again.", new string[] { "ログインを確認できませんでした。もう一度お試しください。", "Login belum terkonfirmasi. Silakan coba lagi.", "No se confirmó el inicio de sesión. Inténtalo de nuevo." } },
        { "Signed in to ChatGPT", new string[] { "ChatGPT にログインしました", "Sudah masuk ke ChatGPT", "Sesión iniciada en ChatGPT" } },
        { "You’re all set", new string[] { "準備ができました", "Semua siap", "¡Todo listo!" } },
        { "Go back to evteVo in Chrome — it switches to “Connected” within seconds. If not, restart Chrome.", new string[] { "Chrome の evteVo に戻ってください。数秒で「連携済み」に変わります。変わらない場合は Chrome を再起動してください。", "Kembali ke evteVo di Chrome — dalam beberapa detik statusnya berubah menjadi “Terhubung”. Jika tidak, mulai ulang Chrome.", "Vuelve a evteVo en Chrome: en unos segundos cambia a “Conectado”. Si no, reinicia Chrome." } },
        { "Done", new string[] { "完了", "Selesai", "Listo" } }
    };

    // 화면 문구를 화면 언어로 — ko 는 원문(한국어), 영어 · 한국어가 아닌 언어는 표에 있으면 그 번역, 없으면 영어
    public static string T(string ko, string en)
    {
        if (Lang == "ko") return ko;
        if (Lang != "en")
        {
            string[] t;
            // The English text is the lookup key, and the column follows the language: ja → 0, id
            // → 1, anything else (only "es" reaches here) → 2. For example, with Lang "id", T(...,
            // "Done") returns "Selesai".
            if (TR.TryGetValue(en, out t)) return t[Lang == "ja" ? 0 : (Lang == "id" ? 1 : 2)];
        }
        return en;
    }

    // 화면 문구의 글꼴
    public static string UiFont { get { return Lang == "ko" ? "Malgun Gothic" : (Lang == "ja" ? "Yu Gothic UI" : "Segoe UI"); } }

    [STAThread]
    static int Main(string[] args)
    {
        // This applies to every later HttpWebRequest in the process, including the release
        // download in DownloadCodex.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The QuietUninstallString written by RegisterUninstall adds "/quiet" as the second
        // argument, which skips both message boxes.
        if (args.Length >= 1 && args[0] == "/uninstall") return Uninstall(args.Length > 1 && args[1] == "/quiet");
        if (args.Length >= 2 && args[0] == "/fetchtest")
        {
            // Downloads into the folder given on the command line, prints each progress callback
            // as "received / total", and then prints the extracted path and its --version output.
            string p = DownloadCodex(args[1], (g, t) => Console.WriteLine(g + " / " + t));
            Console.WriteLine("OK " + p + " " + RunQuick(p, "--version", 30).Trim());
            return 0;
        }
        // This is a silent install with no window. It returns 0 when signed in, 2 when Codex is
        // ready but not signed in, and 1 on any exception from the install, registration or
        // download.
        if (args.Length >= 1 && args[0] == "/auto")
        {
            try
            {
                InstallConnector();
                RegisterUninstall();
                string codex = FindCodex();
                if (codex == null) codex = DownloadCodex(BinDir, (g, t) => { });
                return LoggedIn(codex) ? 0 : 2;
            }
            catch { return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // In screenshot mode the form opens, waits 600 ms after Shown so the layout can settle,
        // saves itself as a PNG to args[1], and closes, which ends Application.Run.
        if (args.Length >= 2 && args[0] == "/shot")
        {
            SetupForm f = new SetupForm();
            string shot = args[1];
            f.Shown += delegate
            {
                System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer();
                tm.Interval = 600;
                tm.Tick += delegate
                {
                    // The timer is stopped first so the capture runs only once.
                    tm.Stop();
                    using (Bitmap bmp = new Bitmap(f.Width, f.Height))
                    {
                        f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                        bmp.Save(shot, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    f.Close();
                };
                tm.Start();
            };
            Application.Run(f);
        }
        else Application.Run(new SetupForm());
        return 0;
    }

    // ── 설치: 연결 프로그램(네이티브 메시징 호스트) + 레지스트리 ──────────────

    public static void InstallConnector()
    {
        Directory.CreateDirectory(NativeDir);
        // This clears files that an earlier run renamed because they could not be deleted. A file
        // still locked stays, and the failure is ignored.
        foreach (string f in Directory.GetFiles(NativeDir, "*.old"))
            try { File.Delete(f); } catch { }
        string[] files = new string[] { "host.ps1", "host.bat", "evteVo-host.exe" };
        foreach (string name in files)
        {
            string target = Path.Combine(NativeDir, name);
            if (File.Exists(target))
            {
                // If a host file is still in use and cannot be deleted, it is renamed with a
                // tick-count suffix so a fresh copy can be written under the original name.
                try { File.Delete(target); }
                catch { File.Move(target, target + "." + DateTime.Now.Ticks + ".old"); }
            }
            // Each embedded resource must be named exactly like its file;
            // GetManifestResourceStream returns null for a missing name.
            using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (FileStream dst = File.Create(target)) src.CopyTo(dst);
        }
        string exe = Path.Combine(NativeDir, "evteVo-host.exe");
        StringBuilder origins = new StringBuilder();
        for (int i = 0; i < ExtIds.Length; i++) origins.Append((i > 0 ? ", " : "") + "\"chrome-extension://" + ExtIds[i] + "/\"");
        // Backslashes in the exe path are doubled so the JSON string decodes back to the real
        // Windows path.
        string json = "{\n  \"name\": \"" + HostName + "\",\n  \"description\": \"evteVo PC connector\",\n  \"path\": \"" + exe.Replace("\\", "\\\\") + "\",\n  \"type\": \"stdio\",\n  \"allowed_origins\": [" + origins + "]\n}\n";
        string jsonPath = Path.Combine(NativeDir, HostName + ".json");
        // UTF8Encoding(false) writes the manifest without a byte-order mark.
        File.WriteAllText(jsonPath, json, new UTF8Encoding(false));
        foreach (string key in RegHosts)
        {
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(key))
                rk.SetValue("", jsonPath);
        }
    }

    // 지금 실행 중인 설치기를 설치 폴더로 복사해 '앱 및 기능'의 삭제 명령이 그 사본을 가리키게 한다
    public static void RegisterUninstall()
    {
        // Location is the path of the installer that is running now.
        string cur = Assembly.GetExecutingAssembly().Location;
        string setupExe = Path.Combine(Root, "evteVo-Setup.exe");
        string ua = "\"" + setupExe + "\" /uninstall";   // 설치 폴더의 설치기로 지움
        // The copy is skipped when this is already the copy in Root, because copying a running
        // file onto itself would fail.
        if (!string.Equals(Path.GetFullPath(cur), Path.GetFullPath(setupExe), StringComparison.OrdinalIgnoreCase))
            File.Copy(cur, setupExe, true);
        // HKCU is used here as well, so the uninstall entry is per user.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            k.SetValue("DisplayName", T("evteVo PC 연결 프로그램", "evteVo PC connector"));
            k.SetValue("DisplayVersion", "1.0.0");
            k.SetValue("Publisher", "DRATENIA AI");
            k.SetValue("URLInfoAbout", "https://connector.example/download/");
            k.SetValue("DisplayIcon", setupExe);
            k.SetValue("UninstallString", ua);
            k.SetValue("QuietUninstallString", ua + " /quiet");
            k.SetValue("InstallLocation", Root);
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    static int Uninstall(bool quiet)
    {
        // Any answer other than OK returns 1 and leaves everything in place.
        if (!quiet && MessageBox.Show(T("evteVo PC 연결 프로그램을 지울까요?\n(설치 파일이 받은 Codex 도 함께 지웁니다. ChatGPT 계정 · 구독은 그대로입니다.)", "Remove the evteVo PC connector?\n(Codex downloaded by this installer is removed too. Your ChatGPT account stays as is.)"), "evteVo", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 1;
        // The false argument makes a missing key a no-op, so running the uninstall twice does not
        // throw.
        foreach (string key in RegHosts) Registry.CurrentUser.DeleteSubKeyTree(key, false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        try { Directory.Delete(NativeDir, true); } catch { }
        try { Directory.Delete(BinDir, true); } catch { }
        // The installer copy in Root may be the program that is running. Three pings wait about
        // two seconds so this process can exit before rmdir removes Root and the exe.
        Process.Start(new ProcessStartInfo("cmd.exe", "/d /c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + Root + "\"") { CreateNoWindow = true, UseShellExecute = false });
        if (!quiet) MessageBox.Show(T("지웠습니다.", "Removed."), "evteVo");
        return 0;
    }

    // ── Codex (openai/codex 공식 릴리스의 Windows 단일 실행 파일) ──────────────

    public static string FindCodex()
    {
        // Candidates are tried in order: this installer's own bin folder, the npm global shim, and
        // then codex.exe followed by codex.cmd in each PATH folder. The first match wins.
        List<string> cand = new List<string>();
        cand.Add(Path.Combine(BinDir, "codex.exe"));
        cand.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm\\codex.cmd"));
        foreach (string d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            if (d.Trim().Length == 0) continue;
            cand.Add(Path.Combine(d.Trim(), "codex.exe"));
            cand.Add(Path.Combine(d.Trim(), "codex.cmd"));
        }
        foreach (string p in cand)
        {
            try
            {
                // A file counts only if running "--version" prints text containing "codex" in any
                // case. Launch errors and timeouts (empty output) fall through to the next
                // candidate, and null means none qualified.
                if (File.Exists(p) && RunQuick(p, "--version", 30).ToLower().Contains("codex")) return p;
            }
            catch { }
        }
        return null;
    }

    static string Arch()
    {
        // A 32-bit process on 64-bit Windows sees its own architecture in PROCESSOR_ARCHITECTURE
        // and the real one in PROCESSOR_ARCHITEW6432, so both are checked. For example, "ARM64
        // x86" gives "aarch64".
        string a = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? "") + " " + (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "");
        return a.ToUpper().Contains("ARM64") ? "aarch64" : "x86_64";
    }

    public static string DownloadCodex(string dir, Action<long, long> progress)
    {
        Directory.CreateDirectory(dir);
        // The CODEX_RELEASE_URL environment variable replaces the base address and must end with a
        // slash, because the file name is appended directly. On x86_64 the asset name is
        // codex-x86_64-pc-windows-msvc.exe.tar.gz.
        string url = (Environment.GetEnvironmentVariable("CODEX_RELEASE_URL") ?? "https://github.com/openai/codex/releases/latest/download/") + "codex-" + Arch() + "-pc-windows-msvc.exe.tar.gz";
        string tmp = Path.Combine(dir, "codex.download");
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.UserAgent = "evteVo-Setup";
        req.Timeout = 60000;
        req.ReadWriteTimeout = 60000;
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (Stream stream = resp.GetResponseStream())
        using (FileStream fs = File.Create(tmp))
        {
            // ContentLength is -1 when the server sends no length, so the progress callback can
            // receive a total of -1.
            long total = resp.ContentLength;
            long got = 0;
            byte[] buf = new byte[81920];
            int n;
            // The progress callback runs on this thread after every chunk of up to 80 KB.
            while ((n = stream.Read(buf, 0, buf.Length)) > 0) { fs.Write(buf, 0, n); got += n; progress(got, total); }
        }
        string outPath = Path.Combine(dir, "codex.exe");
        // The archive is gzip-compressed tar, so the gzip layer is removed here and the tar reader
        // walks the plain stream.
        using (FileStream fs = File.OpenRead(tmp))
        using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
        {
            if (!ExtractExeFromTar(gz, outPath)) throw new Exception(T("내려받은 Codex 파일에서 실행 파일을 찾지 못했습니다.", "Could not find the Codex program in the download."));
        }
        // The temporary archive is deleted only after a successful extraction, and any existing
        // codex.exe has already been overwritten by then.
        File.Delete(tmp);
        return outPath;
    }

    // tar 를 512 바이트 머리 단위로 읽어 첫 번째 .exe 일반 파일을 꺼낸다
    static bool ExtractExeFromTar(Stream tar, string outPath)
    {
        byte[] header = new byte[512];
        // Each pass reads one 512-byte header. A short read means the stream ended inside a
        // header, and the loop ends with false.
        while (ReadFull(tar, header, 512) == 512)
        {
            bool empty = true;
            foreach (byte b in header) if (b != 0) { empty = false; break; }
            // An all-zero header block marks the end of a tar archive.
            if (empty) return false;
            string name = Encoding.ASCII.GetString(header, 0, 100).TrimEnd('\0');
            // The size field is 12 bytes of octal text padded with NULs or spaces. For example,
            // "00000001750" is 1000 bytes.
            string sizeText = Encoding.ASCII.GetString(header, 124, 12).Trim('\0', ' ');
            long size = sizeText.Length > 0 ? Convert.ToInt64(sizeText, 8) : 0;
            char type = (char)header[156];
            // File data is padded to whole 512-byte blocks, so 1000 bytes gives (1000 + 511) / 512
            // * 512 = 1024.
            long padded = (size + 511) / 512 * 512;
            // Type '0', or NUL in older archives, marks a regular file. Directories, links and
            // other entries are skipped even if their name ends in .exe.
            if ((type == '0' || type == '\0') && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                using (FileStream fs = File.Create(outPath)) Copy(tar, fs, size);
                // This consumes the padding after the copied data; for 1000 bytes it skips 24
                // bytes.
                Skip(tar, padded - size);
                return true;
            }
            // A non-matching entry is skipped along with its padding, so the next read lands on
            // the next header.
            Skip(tar, padded);
        }
        return false;
    }

    static int ReadFull(Stream s, byte[] buf, int len)
    {
        int got = 0;
        int n;
        while (got < len && (n = s.Read(buf, got, len - got)) > 0) got += n;
        return got;
    }

    static void Copy(Stream s, Stream d, long len)
    {
        byte[] buf = new byte[81920];
        while (len > 0)
        {
            // The request is capped at the bytes still owed, so no data from the next tar block is
            // read.
            int n = s.Read(buf, 0, (int)Math.Min(buf.Length, len));
            // At the end of the stream, both Copy and Skip stop quietly and leave len unfinished.
            if (n <= 0) return;
            d.Write(buf, 0, n);
            len -= n;
        }
    }

    static void Skip(Stream s, long len)
    {
        byte[] buf = new byte[4096];
        while (len > 0)
        {
            int n = s.Read(buf, 0, (int)Math.Min(buf.Length, len));
            if (n <= 0) return;
            len -= n;
        }
    }

    // ── ChatGPT 로그인 (codex login) ──────────────

    public static bool LoggedIn(string codex)
    {
        try
        {
            int code;
            string output = Run(codex, "login status", 30, out code);
            // Sign-in counts only with exit code 0 and no "not logged in" text in either stream. A
            // timeout gives code -1, and any exception gives false.
            return code == 0 && !output.ToLower().Contains("not logged in");
        }
        catch { return false; }
    }

    public static Process StartLogin(string codex)
    {
        ProcessStartInfo psi = Psi(codex, "login");
        // Output is not redirected because nothing reads it; a redirected pipe left unread could
        // fill and stall the login process. The caller gets the Process object and must dispose
        // it.
        psi.RedirectStandardOutput = false;
        psi.RedirectStandardError = false;
        return Process.Start(psi);
    }

    static ProcessStartInfo Psi(string exe, string args)
    {
        ProcessStartInfo psi;
        // A .cmd file cannot be started directly with UseShellExecute off, so it runs through the
        // command interpreter. /d skips AutoRun commands, and /s makes cmd strip only the outer
        // pair of quotes, which keeps a quoted path with spaces intact.
        if (exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase))
            psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe", "/d /s /c \"\"" + exe + "\" " + args + "\"");
        else
            psi = new ProcessStartInfo(exe, args);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        // The temp folder is used as the working directory so the child does not run in the
        // installer's own folder.
        psi.WorkingDirectory = Path.GetTempPath();
        return psi;
    }

    static string RunQuick(string exe, string args, int sec)
    {
        int code;
        return Run(exe, args, sec, out code);
    }

    static string Run(string exe, string args, int sec, out int code)
    {
        using (Process p = Process.Start(Psi(exe, args)))
        {
            // Both streams are read while the timeout runs, so a full error stream or a stalled child
            // cannot block the wait.
            Task<string> output = p.StandardOutput.ReadToEndAsync(), error = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(sec * 1000))
            {
                try { p.Kill(); } catch { }
                // A timed-out run reports code -1 and empty output, whether or not Kill succeeded.
                code = -1;
                return "";
            }
            code = p.ExitCode;
            // Standard output comes first and standard error follows it, so callers search both
            // streams together.
            return output.Result + error.Result;
        }
    }
}
