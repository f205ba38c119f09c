/*
 * Runs the app as a child process in a fresh temporary folder and drives it through its standard
 * input and output, while a background thread answers HTTP requests from files under that folder.
 * Construction creates the folders and starts the server. Offer writes what the server will hand
 * out, Start launches the process with environment variables that point it at the server and the
 * temporary folders, and Send and Wait exchange JSON lines. Output lines are queued by the
 * process's event handler and drained by WaitLine, which records each one in Seen so that a
 * timeout can print everything received. Dispose kills the process, stops the server and deletes
 * the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// O PrineTra.exe de verdade sob mono, com os stand-ins de stubs/: a página é a entrada e a saída do processo.
// O servidor de atualização é um HttpListener em 127.0.0.1 que serve a pasta srv/ do teste.
internal sealed class Shell : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Exe = Path.Combine(Bin, "PrineTra.exe");
    public static readonly byte[] Setup = Encoding.ASCII.GetBytes("setup de teste do PrineTra");
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    public readonly string Tmp, Data, Updates, Url;
    public readonly List<string> Seen = new List<string>();
    public Process App;
    readonly HttpListener server = new HttpListener();
    readonly BlockingCollection<string> lines = new BlockingCollection<string>();

    public Shell()
    {
        // Each Shell gets its own GUID-named folder, and Data and Updates are created inside it,
        // so a single recursive delete in Dispose removes everything a test wrote.
        Tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "prinetra-" + Guid.NewGuid().ToString("N"))).FullName;
        Data = Directory.CreateDirectory(Path.Combine(Tmp, "data", "PrineTra")).FullName;
        Updates = Directory.CreateDirectory(Path.Combine(Tmp, "srv", "updates")).FullName;
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // HttpListener prefixes must end with a slash.
        server.Prefixes.Add(Url + "/");
        server.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            // Closing the listener in Dispose makes GetContext throw, which ends this loop and its
            // thread.
            try { c = server.GetContext(); } catch { return; }
            string f = Path.Combine(Tmp, "srv", c.Request.Url.AbsolutePath.TrimStart('/'));
            if (File.Exists(f)) { byte[] b = File.ReadAllBytes(f); c.Response.OutputStream.Write(b, 0, b.Length); }
            else c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }

    public static string Sha256(byte[] b)
    {
        // Gives lowercase hex with no separators: 64 characters for the 32-byte hash.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }

    // updates/latest.json, com o setup servido em updates/<installer>
    public void Offer(string version, string installer = "PrineTra-Setup.exe", string sha256 = null)
    {
        string setup = Path.Combine(Updates, installer);
        // The installer name may contain a subfolder, as in sub/PrineTra-Setup.exe, so that folder
        // is created before the file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(setup));
        File.WriteAllBytes(setup, Setup);
        // The anonymous type's member names become the JSON keys version, installer, sha256 and
        // notes. A null sha256 is replaced by the real hash of Setup, while a given value is
        // written as is.
        File.WriteAllText(Path.Combine(Updates, "latest.json"), Json.Serialize(new
        { version, installer, sha256 = sha256 ?? Sha256(Setup), notes = "Novidades da " + version }));
    }

    // --update-url= aponta para onde não há nada: PRINETRA_UPDATE_URL vence o argumento.
    public void Start()
    {
        var si = new ProcessStartInfo("mono", "\"" + Exe + "\" --update-url=http://127.0.0.1:9")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardOutputEncoding = new UTF8Encoding(false),
        };
        si.EnvironmentVariables["PRINETRA_UPDATE_URL"] = Url + "/";
        // TMPDIR sends the app's temporary files, such as downloaded setups and the update log,
        // into Tmp, and XDG_DATA_HOME puts its data under Tmp/data, which is where Data lives.
        si.EnvironmentVariables["TMPDIR"] = Tmp;
        si.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Tmp, "data");
        // The stubs/ folder, found four levels above the output folder, goes first on PATH, so
        // programs the app starts by name are looked up there before the system's.
        si.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "stubs"))
            + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        App = Process.Start(si);
        // The handler is attached before BeginOutputReadLine so no line is missed. A null Data
        // marks the end of the stream and is dropped.
        App.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
        App.BeginOutputReadLine();
    }

    public void Send(string type)
    {
        // The type is inserted without escaping, so it must not contain quotes or backslashes.
        // Flush hands the line to the app's reader thread at once.
        App.StandardInput.WriteLine("{\"type\":\"" + type + "\"}");
        App.StandardInput.Flush();
    }

    public string WaitLine(Func<string, bool> match)
    {
        string line;
        // Each wait allows 60 seconds for the next line, not for the whole match. Lines that don't
        // match are consumed and kept only in Seen.
        while (lines.TryTake(out line, TimeSpan.FromSeconds(60)))
        {
            Seen.Add(line);
            if (match(line)) return line;
        }
        throw new TimeoutException("nada esperado na saída:\n" + string.Join("\n", Seen));
    }

    public static Dictionary<string, object> Message(string line)
    {
        // A line that is not a JSON object, such as the -NoProfile command line, gives null
        // instead of throwing.
        try { return Json.Deserialize<Dictionary<string, object>>(line); } catch { return null; }
    }

    public Dictionary<string, object> Wait(string type, string text = null)
    {
        return Message(WaitLine(l =>
        {
            var m = Message(l);
            // The text is compared only when one is given, so Wait("update-status", answer) skips
            // status lines whose text differs.
            return m != null && (m["type"] as string) == type && (text == null || (m["text"] as string) == text);
        }));
    }

    public void Dispose()
    {
        // Failures to kill the process or delete the folder are swallowed so cleanup goes on. If
        // Start was never called, App is null, and that exception is caught as well.
        try { if (!App.HasExited) App.Kill(); } catch { }
        server.Close();
        try { Directory.Delete(Tmp, true); } catch { }
    }
}
