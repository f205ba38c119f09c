/*
 * xUnit tests that run the app through Shell and check both its answers to page messages and what
 * its updater does with the offer from the local server. Each test builds its own Shell and may
 * write an offer before Start. It then sends message types, waits for matching JSON lines, and
 * afterwards checks the files left in the temporary folder.
 */
using System.IO;
using System.Threading;
using Xunit;

public class ShellTests
{
    [Fact]
    public void ReadyAnswersVersionAndUpdateUrlFromEnvironment()
    {
        using (var s = new Shell())
        {
            s.Start();
            s.Send("ready");
            var m = s.Wait("app");
            // The reported version must equal version.txt from the output folder, trimmed.
            // updateBase must be the environment URL without its trailing slash, not the
            // --update-url argument.
            Assert.Equal(File.ReadAllText(Path.Combine(Shell.Bin, "version.txt")).Trim(), m["version"]);
            Assert.Equal(s.Url, m["updateBase"]);
        }
    }

    [Fact]
    public void DownloadsNewerVersionAtStart()
    {
        using (var s = new Shell())
        {
            // The offer is written before Start, so the app must download 2.0.0 with no message
            // sent. The file must land in Tmp as PrineTra-Setup-<version>.exe with the served
            // bytes.
            s.Offer("2.0.0");
            s.Start();
            var m = s.Wait("update-ready");
            Assert.Equal("2.0.0", m["version"]);
            Assert.Equal("Novidades da 2.0.0", m["notes"]);
            Assert.Equal(Shell.Setup, File.ReadAllBytes(Path.Combine(s.Tmp, "PrineTra-Setup-2.0.0.exe")));
        }
    }

    // o setup é sempre servido com o nome dado: só a regra pode recusá-lo
    [Theory]
    [InlineData("2.0.0", "PrineTra-Setup.exe", "0000000000000000000000000000000000000000000000000000000000000000", "Não deu para procurar atualização agora.")]
    [InlineData("1.0.0", "PrineTra-Setup.exe", null, "Você está na versão mais nova (1.0.0).")]
    [InlineData("2.0.0", "sub/PrineTra-Setup.exe", null, "Não deu para procurar atualização agora.")]
    [InlineData("2.0.0", "..PrineTra-Setup.exe", null, "Não deu para procurar atualização agora.")]
    public void UpdateRules(string version, string installer, string sha256, string answer)
    {
        // The cases are a given sha256 other than the setup's own hash, an offer of 1.0.0, an
        // installer name with a folder, and one starting with two dots. Each must end in the
        // listed status text, with no setup kept.
        using (var s = new Shell())
        {
            s.Offer(version, installer, sha256);
            s.Start();
            // a procura automática do início termina antes (escreve no log), para não disputar o download
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(s.Tmp, "PrineTra-atualizar.log")), 60000));
            s.Send("check-update");
            s.Wait("update-status", answer);
            // Seen holds every line read up to the status, so this shows no update-ready came
            // before it. The next check looks only at Tmp, not at the copy that Offer put in
            // srv/updates.
            Assert.DoesNotContain(s.Seen, l => l.Contains("update-ready"));
            Assert.Empty(Directory.GetFiles(s.Tmp, "PrineTra-Setup-*"));
        }
    }

    [Fact]
    public void InstallHandsOverToUpdateWindowAndKeepsWindow()
    {
        using (var s = new Shell())
        {
            string win = Path.Combine(s.Data, "window.txt");
            // The window bounds are saved before start. After the update exit, the file must hold
            // the same numbers with normal appended.
            File.WriteAllText(win, "100,80,1000,700");
            s.Offer("1.0.0");
            s.Start();
            // Installing while only 1.0.0 is offered must give just the not-ready status. The
            // newer offer and a manual check then make an update ready.
            s.Send("install-update");
            s.Wait("update-status", "A atualização ainda não está pronta.");
            s.Offer("2.0.0");
            s.Send("check-update");
            s.Wait("update-ready");
            s.Send("install-update");
            // The handover appears as a non-JSON output line starting with -NoProfile, after which
            // the app must exit within 30 seconds.
            string line = s.WaitLine(l => l.StartsWith("-NoProfile"));
            Assert.True(s.App.WaitForExit(30000));

            string tmp = Path.Combine(s.Tmp, "PrineTra-update");
            // The arguments must name the script and logo copied into Tmp/PrineTra-update, the
            // downloaded setup, the version and the app's own exe, in this order. The next two
            // asserts check that the copies are byte-equal to the shipped files.
            Assert.Contains("-File " + Path.Combine(tmp, "update_window.ps1") + " -Installer " + Path.Combine(s.Tmp, "PrineTra-Setup-2.0.0.exe")
                + " -Version 2.0.0 -AppExe " + Shell.Exe + " -Logo " + Path.Combine(tmp, "logo.png"), line);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Shell.Bin, "update_window.ps1")), File.ReadAllBytes(Path.Combine(tmp, "update_window.ps1")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Shell.Bin, "logo-256.png")), File.ReadAllBytes(Path.Combine(tmp, "logo.png")));
            Assert.Equal("100,80,1000,700,normal", File.ReadAllText(win));
        }
    }
}
