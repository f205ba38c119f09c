/*
 * Hosts a local web UI in a WebView2 control inside a WinForms window and supplies the native
 * shell around it: update download and install, remembered window placement, and bringing an
 * already running window forward. Init creates the browser environment under the per-user data
 * folder, serves the web folder next to the executable from a virtual https host, keeps navigation
 * inside that origin, and starts a background update check. The page and the window exchange JSON
 * web messages: the page sends a "type" that OnMessage dispatches, and the window answers through
 * Post. CheckUpdate stores a verified installer in the ready* fields, which InstallUpdate later
 * hands to a PowerShell script before closing the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// A janela do PrineTra: WebView2 + a casca nativa (atualização, ícone, posição da janela).
internal class App : Form
{
    const string DefaultUpdateBase = "https://updates.example";
    const string Host = "app.prinetra";                                // origem virtual do app

    readonly string exeDir, dataDir;
    readonly string version;        // esta casca (version.txt, ao lado do .exe)
    readonly string updateBase;     // onde procura atualização
    readonly bool dev;

    WebView2 web;
    /// <summary>
    /// Null until an installer's hash has matched latest.json; OnMessage and InstallUpdate treat
    /// null as "no update ready".
    /// </summary>
    string readyInstaller;          // setup da atualização baixada e confirmada pelo SHA-256
    string readyVersion, readyNotes;

    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    public App(string[] args)
    {
        exeDir = AppDomain.CurrentDomain.BaseDirectory;
        dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrineTra");
        version = ReadVersion();
        updateBase = DefaultUpdateBase;
        dev = false;
        foreach (string a in args)
        {
            if (a.StartsWith("--update-url=")) updateBase = a.Substring(13).TrimEnd('/');
            if (a == "--dev") dev = true;
        }
        // Read after the arguments, so when set it overrides both the default and any
        // --update-url.
        string env = Environment.GetEnvironmentVariable("PRINETRA_UPDATE_URL");
        if (!string.IsNullOrEmpty(env)) updateBase = env.TrimEnd('/');

        // Init puts the WebView2 folder here and SaveWindow writes window.txt here, so it must
        // exist before either runs.
        Directory.CreateDirectory(dataDir);
        Text = "PrineTra";
        BackColor = Color.FromArgb(11, 10, 16);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        MinimumSize = new Size(980, 640);
        RestoreWindow();

        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(11, 10, 16) };
        Controls.Add(web);
        // Browser setup is asynchronous, so it runs on Load; on failure Init shows an error and
        // closes the form.
        Load += async (s, e) => await Init();
        FormClosing += (s, e) => SaveWindow();
    }

    string ReadVersion()
    {
        try { return File.ReadAllText(Path.Combine(exeDir, "version.txt")).Trim(); }
        catch { return "0.0.0"; }
    }

    // ---------------- webview ----------------

    async Task Init()
    {
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataDir, "WebView2"),
                new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
            await web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            MessageBox.Show("O PrineTra precisa do Microsoft Edge WebView2 (já vem no Windows 11).\n\n" +
                "Baixe em https://go.microsoft.com/fwlink/p/?LinkId=2124703 e abra o PrineTra de novo.\n\n" + ex.Message,
                "PrineTra", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        CoreWebView2 core = web.CoreWebView2;
        core.SetVirtualHostNameToFolderMapping(Host, Path.Combine(exeDir, "web"), CoreWebView2HostResourceAccessKind.Allow);
        // DevTools, default context menus and browser shortcut keys are enabled only with --dev.
        core.Settings.AreDevToolsEnabled = dev;
        core.Settings.AreDefaultContextMenusEnabled = dev;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = dev;
        core.Settings.IsZoomControlEnabled = false;
        core.DocumentTitleChanged += (s, e) => { Text = string.IsNullOrEmpty(core.DocumentTitle) ? "PrineTra" : core.DocumentTitle; };
        core.NewWindowRequested += (s, e) => { e.Handled = true; OpenExternal(e.Uri); }; // target=_blank → navegador
        core.NavigationStarting += (s, e) =>
        {
            // Any navigation outside the virtual host is cancelled and passed to OpenExternal,
            // which opens only https URLs, so other schemes are dropped.
            if (!e.Uri.StartsWith("https://" + Host + "/")) { e.Cancel = true; OpenExternal(e.Uri); }
        };
        core.WebMessageReceived += OnMessage;
        core.Navigate("https://" + Host + "/index.html");
        // Not awaited, and with manual=false, so the page hears about it only if a download starts
        // or an update becomes ready.
        CheckUpdate();
    }

    static void OpenExternal(string uri)
    {
        if (uri != null && uri.StartsWith("https://"))
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch { }
    }

    /// <summary>
    /// Messages are dropped silently if CoreWebView2 does not exist yet or posting fails.
    /// </summary>
    void Post(object msg) { try { if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(Json.Serialize(msg)); } catch { } }

    void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        Dictionary<string, object> m;
        // Malformed JSON, a missing "type" or an unknown type is ignored.
        try { m = Json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); } catch { return; }
        object type;
        if (!m.TryGetValue("type", out type)) return;
        switch (type as string)
        {
            case "ready":
                // If a download finished before the page said "ready", update-ready is sent again
                // so the page still learns of it.
                Post(new { type = "app", version, updateBase });
                if (readyInstaller != null) Post(new { type = "update-ready", version = readyVersion, notes = readyNotes });
                break;
            case "check-update": CheckUpdate(true); break;
            case "install-update": InstallUpdate(); break;
            case "open-site": OpenExternal(updateBase); break;
        }
    }

    static void Log(string s)
    {
        try
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "PrineTra-atualizar.log"),
                DateTime.Now.ToString("dd/MM HH:mm:ss") + "  " + s + "\r\n", Encoding.UTF8);
        }
        catch { }
    }

    // ---------------- atualização: baixa sozinho, avisa, instala com um clique ----------------

    // latest.json estático: {"version","installer","sha256","notes"}. O SHA-256 do setup é conferido.
    async Task CheckUpdate(bool manual = false)
    {
        // If the combined setting is rejected, it falls back to TLS 1.2 alone.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
        catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        if (manual) Post(new { type = "update-status", text = "Procurando atualização…" });
        try
        {
            Dictionary<string, object> u;
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                wc.Headers[HttpRequestHeader.UserAgent] = "PrineTra/" + version;
                wc.Encoding = Encoding.UTF8;
                // The ticks query string and the no-cache header keep caches from returning an old
                // latest.json.
                string body = await wc.DownloadStringTaskAsync(updateBase + "/updates/latest.json?t=" + DateTime.UtcNow.Ticks);
                u = Json.Deserialize<Dictionary<string, object>>(body);
            }
            // A missing "version" key throws and ends in the catch; an unparsable version makes
            // IsNewer false, so it counts as no update.
            string v = u["version"] as string;
            if (!IsNewer(v, version))
            {
                Log("sem atualização (" + version + ", servidor " + v + ")");
                if (manual) Post(new { type = "update-status", text = "Você está na versão mais nova (" + version + ")." });
                return;
            }
            string installer = u["installer"] as string;
            string expected = ((u["sha256"] as string) ?? "").ToLowerInvariant();
            // The installer must be a bare file name under /updates/, with no slash or "..", and
            // the hash must be 64 characters, the length of a hex SHA-256 digest.
            if (string.IsNullOrEmpty(installer) || installer.Contains("..") || installer.Contains("/") || expected.Length != 64)
                throw new InvalidDataException("latest.json inválido");

            string dest = Path.Combine(Path.GetTempPath(), "PrineTra-Setup-" + v + ".exe");
            // The setup is named by version, so a file left from an earlier run that still matches
            // the hash is reused.
            if (!(File.Exists(dest) && Sha256(dest) == expected)) // se já baixado, pula o download
            {
                // The download goes to a .part file and replaces dest only after the hash matches,
                // so dest never holds a partial or mismatched file.
                string part = dest + ".part";
                Post(new { type = "update-status", text = "Baixando a versão " + v + "…" });
                using (var wcd = new WebClient())
                {
                    wcd.Headers[HttpRequestHeader.UserAgent] = "PrineTra/" + version;
                    await wcd.DownloadFileTaskAsync(updateBase + "/updates/" + installer + "?t=" + DateTime.UtcNow.Ticks, part);
                }
                if (Sha256(part) != expected) { File.Delete(part); throw new InvalidDataException("assinatura SHA-256 não confere"); }
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(part, dest);
            }
            // All three fields are set together and only on success.
            readyInstaller = dest;
            readyVersion = v;
            object notes;
            // Notes are optional: a missing key gives "", a non-string value gives null.
            readyNotes = u.TryGetValue("notes", out notes) ? notes as string : "";
            Log("versão " + v + " pronta em " + dest);
            Post(new { type = "update-ready", version = v, notes = readyNotes });
        }
        catch (Exception ex)
        {
            // Failures are only logged; the page is told only when the check was manual.
            Log("falha ao procurar atualização: " + ex.Message);
            if (manual) Post(new { type = "update-status", text = "Não deu para procurar atualização agora." });
            // offline, servidor fora do ar, versão ruim — nada disso vira popup.
        }
    }

    void InstallUpdate()
    {
        // Also checks that the file still exists, since the temp folder can change after the
        // download.
        if (readyInstaller == null || !File.Exists(readyInstaller))
        {
            Post(new { type = "update-status", text = "A atualização ainda não está pronta." });
            return;
        }
        try
        {
            // Copia a janela de atualização e o logo para %TEMP% e abre a partir de lá.
            string tmp = Path.Combine(Path.GetTempPath(), "PrineTra-update");
            Directory.CreateDirectory(tmp);
            string cmd = Path.Combine(tmp, "update_window.ps1");
            string logo = Path.Combine(tmp, "logo.png");
            File.Copy(Path.Combine(exeDir, "update_window.ps1"), cmd, true);
            File.Copy(Path.Combine(exeDir, "logo-256.png"), logo, true);
            // Each path is wrapped in double quotes so paths with spaces reach the script intact.
            string args = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + cmd
                        + "\" -Installer \"" + readyInstaller + "\" -Version \"" + readyVersion
                        + "\" -AppExe \"" + Application.ExecutablePath + "\" -Logo \"" + logo + "\"";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe", args)
            { UseShellExecute = false, CreateNoWindow = true });
            Log("janela de atualização iniciada para " + readyVersion);
            // Closing raises FormClosing, so SaveWindow still records the window placement.
            Close(); // a janela fecha e o instalador assume
        }
        catch (Exception ex)
        {
            Log("erro ao iniciar atualização: " + ex.Message);
            Post(new { type = "update-status", text = "Erro ao iniciar a atualização: " + ex.Message });
        }
    }

    /// <summary>
    /// Compares as System.Version, so "1.10.0" is newer than "1.9.0" and "1.2.0" is newer than
    /// "1.2"; null or an unparsable value on either side, such as "1", gives false.
    /// </summary>
    static bool IsNewer(string a, string b)
    {
        Version va, vb;
        if (!Version.TryParse(a ?? "", out va) || !Version.TryParse(b ?? "", out vb)) return false;
        return va > vb;
    }

    /// <summary>
    /// Lowercase hex without dashes, matching the lowercased expected value from latest.json.
    /// </summary>
    static string Sha256(string path)
    {
        using (var f = File.OpenRead(path))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }

    // ---------------- janela: lembra tamanho/posição entre aberturas ----------------

    string WinFile { get { return Path.Combine(dataDir, "window.txt"); } }

    /// <summary>
    /// Starts at 1440x900 centered; saved bounds are applied only if wider than 600 and overlapping
    /// the working area of their screen, and any read or parse error, including a missing file on
    /// first start, opens maximized.
    /// </summary>
    void RestoreWindow()
    {
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1440, 900);
        try
        {
            var p = File.ReadAllText(WinFile).Split(',');
            Rectangle r = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
            if (Screen.FromRectangle(r).WorkingArea.IntersectsWith(r) && r.Width > 600)
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
            }
            // "max" maximizes on top of the saved normal bounds, so un-maximizing returns to them.
            if (p.Length > 4 && p[4] == "max") WindowState = FormWindowState.Maximized;
        }
        catch { WindowState = FormWindowState.Maximized; }
    }

    void SaveWindow()
    {
        try
        {
            // When maximized or minimized, RestoreBounds is saved so the next start gets the
            // normal-size rectangle, e.g. "100,50,1440,900,max".
            Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            File.WriteAllText(WinFile, r.X + "," + r.Y + "," + r.Width + "," + r.Height + "," + (WindowState == FormWindowState.Maximized ? "max" : "normal"));
        }
        catch { }
    }

    // 2ª abertura: em vez de abrir outra janela, traz a que já está na frente.
    public static void SignalExisting()
    {
        // Takes the first other process with this name that has a main window, restores and
        // activates it, and stops; processes without a window are skipped.
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("PrineTra"))
        {
            if (p.Id == System.Diagnostics.Process.GetCurrentProcess().Id) continue;
            IntPtr h = p.MainWindowHandle;
            if (h == IntPtr.Zero) continue;
            NativeMethods.ShowWindow(h, 9);   // SW_RESTORE
            NativeMethods.SetForegroundWindow(h);
            break;
        }
    }
}

/// <summary>
/// P/Invoke declarations for the two window calls used by SignalExisting.
/// </summary>
internal static class NativeMethods
{
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmdShow);
}
