using System.IO;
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
            Assert.Equal(File.ReadAllText(Path.Combine(Shell.Bin, "version.txt")).Trim(), m["version"]);
            Assert.Equal(s.Url, m["updateBase"]);
        }
    }
}
