// STAND-IN do runtime Edge WebView2, que não roda fora do Windows: não é um navegador.
// A "página" é o terminal: cada linha lida da entrada padrão é uma mensagem JSON que a página
// posta (WebMessageReceived, na thread da janela); cada mensagem que o app posta sai como uma
// linha na saída padrão. Navigate lê o arquivo mapeado e usa o <title> dele como DocumentTitle.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null)
        {
            // All three arguments are ignored and no runtime or user data folder is set up,
            // whereas the real CreateAsync uses them to start the browser runtime.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Every flag here starts false and is never read. In the real runtime each defaults to
        /// true and changes how the page behaves.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        static readonly Encoding Utf8 = new UTF8Encoding(false);
        static readonly StreamWriter Output = new StreamWriter(Console.OpenStandardOutput(), Utf8) { AutoFlush = true };
        readonly Control owner;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Thread page;

        internal CoreWebView2(Control owner) { this.owner = owner; Settings = new CoreWebView2Settings(); }

        public CoreWebView2Settings Settings { get; private set; }
        public string DocumentTitle { get; private set; }

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // The access kind is ignored, so any file in a mapped folder is read without the real
            // Deny, Allow or DenyCors checks.
            folders[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, e);
            if (e.Cancel) return;
            var u = new Uri(uri);
            string folder;
            if (!folders.TryGetValue(u.Host, out folder)) return;
            string html = File.ReadAllText(Path.Combine(folder, u.AbsolutePath.TrimStart('/')));
            Match t = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DocumentTitle = t.Success ? t.Groups[1].Value.Trim() : "";
            if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
            if (page == null) { page = new Thread(ReadPage) { IsBackground = true }; page.Start(); }
        }

        // cada linha do terminal é uma mensagem que a página posta
        void ReadPage()
        {
            var input = new StreamReader(Console.OpenStandardInput(), Utf8);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                string json = line;
                owner.BeginInvoke((Action)(() =>
                {
                    if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json });
                }));
            }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (Output) Output.WriteLine(webMessageAsJson);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
