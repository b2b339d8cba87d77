// Stand-in for the WebView2 control and its runtime: the control shows the text of the page that Source points to;
// each line on standard input is a web message from the page, and the replies are written as lines on standard output.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        public static string GetAvailableBrowserVersionString() { return "stand-in"; }

        /// <summary>
        /// The browser folder and the options are ignored here.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options) {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        readonly string message;
        public CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2 {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning disable CS0067 // not raised: a stand-in page opens no window
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067

        internal void Receive(string message) {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }

        public void PostWebMessageAsJson(string json) { Console.WriteLine(json); }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Label {
        Uri source;

        public WebView2() { ForeColor = System.Drawing.Color.Gray; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source {
            get { return source; }
            set {
                source = value;
                using (var web = new WebClient()) Text = web.DownloadString(value);
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            CoreWebView2 = new CoreWebView2();
            new Thread(() => {
                string line;
                while ((line = Console.In.ReadLine()) != null) {
                    string message = line;
                    BeginInvoke((Action)(() => CoreWebView2.Receive(message)));
                }
            }) { IsBackground = true }.Start();
            return Task.FromResult(0);
        }
    }
}
