/*
 * Starts a local Python engine, or joins one already serving this same install folder, then shows
 * its web UI in a WebView2 window. The static Url is shared state: IsOurServer probes the fixed
 * port, and if that fails Url is rewritten to the port from FreePort before StartServer, WaitAlive
 * and the window use it. When WebView2 cannot start, the default browser opens Url instead. The
 * page sends "pick-files" or "pick-folder" messages and gets a JSON reply with the chosen paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class Program {
    static Process server;
    const int FixedPort = 8765;
    static string Url = "http://127.0.0.1:" + FixedPort;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    [STAThread]
    static int Main(string[] args) {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // The "private" subfolder holds the launch log and the WebView2 profile; CreateDirectory
        // does nothing if the folder already exists.
        string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sanitizer");
        Directory.CreateDirectory(Path.Combine(home, "private"));

        // one engine: if a server of this very build is already running, join it
        bool ownServer = false;
        // A match leaves Url on the fixed port and starts nothing. Otherwise Url must be rewritten
        // here, before WaitAlive and the window read it.
        if (!IsOurServer(Url, root)) {
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            ownServer = StartServer(root, home, port);
        }
        // The same wait covers both a joined engine and a new one; on timeout the launcher exits
        // with code 1 and shows no window.
        if (!WaitAlive(TimeSpan.FromSeconds(40))) {
            MessageBox.Show("The Sanitizer engine did not start.\nSee: " + Path.Combine(home, "private\\desktop-launch.log"),
                "Sanitizer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        Application.EnableVisualStyles();
        try {
            RunWebView2Window(home);
        } catch (Exception) {
            // WebView2 runtime missing: fall back to the browser so the app still works.
            Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true });
            // This blocks forever, so the finally never runs and an engine this launcher started
            // keeps serving the browser tab.
            Thread.Sleep(Timeout.Infinite);
        } finally {
            // Only an engine this launcher started is killed; a joined engine is left running. A
            // failed kill is ignored.
            if (ownServer && server != null && !server.HasExited) {
                try { server.Kill(); } catch {}
            }
        }
        return 0;
    }

    static bool IsOurServer(string url, string root) {
        try {
            var req = WebRequest.Create(url + "/api/version");
            req.Timeout = 900;
            using (var resp = req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream())) {
                string body = sr.ReadToEnd();
                // For root "C:\App\", the trim gives "C:\App" and the replace gives "C:\\App",
                // which is how that path appears inside a JSON string. Any error or timeout counts
                // as no match.
                return body.Contains(root.TrimEnd('\\').Replace("\\", "\\\\"));
            }
        } catch { return false; }
    }

    static int FreePort() {
        // The fixed port while it is free, so the next launcher's probe finds this engine.
        var listener = new TcpListener(IPAddress.Loopback, FixedPort);
        // If 8765 is taken, port 0 lets the OS pick any free loopback port instead.
        try { listener.Start(); } catch (SocketException) { listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); }
        int p = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The listener only finds a number, and stopping it frees the port for the engine to bind.
        // Between this call and the engine's start, another process could take the port.
        listener.Stop();
        return p;
    }

    static bool StartServer(string root, string home, int port) {
        var psi = new ProcessStartInfo {
            FileName = Path.Combine(root, "python\\pythonw.exe"),
            Arguments = "\"" + Path.Combine(root, "app\\serve.py") + "\"",
            WorkingDirectory = Path.Combine(root, "app"),
            UseShellExecute = false, CreateNoWindow = true
        };
        // SANITIZER_STAMP is the same trimmed root text that IsOurServer looks for in a version
        // reply.
        psi.EnvironmentVariables["SANITIZER_HOME"] = home;
        psi.EnvironmentVariables["SANITIZER_PORT"] = port.ToString();
        psi.EnvironmentVariables["SANITIZER_STAMP"] = root.TrimEnd('\\');
        server = Process.Start(psi);
        return true;
    }

    static bool WaitAlive(TimeSpan t) {
        DateTime end = DateTime.UtcNow + t;
        do {
            try {
                var req = WebRequest.Create(Url + "/api/config");
                req.Timeout = 900;
                // Any response ends the wait. WebRequest throws on refusals, timeouts and error
                // statuses, and each throw leads to a 350 ms pause. The do-while makes at least
                // one probe even with a zero span.
                using (req.GetResponse()) { return true; }
            } catch { Thread.Sleep(350); }
        } while (DateTime.UtcNow < end);
        return false;
    }

    // Honor the system light/dark setting: follow Windows' "AppsUseLightTheme".
    static bool SystemPrefersDark() {
        try {
            using (var p = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                       "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize")) {
                // A missing key or value reads as 1, meaning light. Only a stored 0 means dark,
                // and any error also gives light.
                return p != null && Convert.ToInt32(p.GetValue("AppsUseLightTheme", 1)) == 0;
            }
        } catch { return false; }
    }

    // Minimal JSON string escape for path text we already control (Windows paths).
    static string JsonEsc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

    static string PathsJson(string cmd, string[] paths) {
        var sb = new System.Text.StringBuilder();
        // cmd is inserted without escaping; both callers pass fixed words. For instance,
        // ("pick-files", ["C:\a.pdf"]) gives {"cmd":"pick-files","paths":["C:\\a.pdf"]}, and an
        // empty array gives "paths":[].
        sb.Append("{\"cmd\":\"").Append(cmd).Append("\",\"paths\":[");
        for (int i = 0; i < paths.Length; i++) {
            if (i > 0) sb.Append(",");
            sb.Append("\"").Append(JsonEsc(paths[i])).Append("\"");
        }
        sb.Append("]}");
        return sb.ToString();
    }

    static void RunWebView2Window(string home) {
        // Throws here, where Main's catch sees it, when the WebView2 runtime is missing.
        CoreWebView2Environment.GetAvailableBrowserVersionString();
        bool dark = SystemPrefersDark();
        var form = new Form {
            Text = "Sanitizer", Width = 1280, Height = 860,
            StartPosition = FormStartPosition.CenterScreen,
            BackColor = dark ? System.Drawing.Color.FromArgb(15, 18, 22)
                             : System.Drawing.Color.FromArgb(246, 248, 250),
        };
        // This runs once the native handle exists, which the DWM call needs. If attribute 20
        // returns anything other than zero, the same value is tried with attribute 19.
        form.HandleCreated += (s, e) => {
            int useDark = dark ? 1 : 0;
            if (DwmSetWindowAttribute(form.Handle, 20, ref useDark, sizeof(int)) != 0)
                DwmSetWindowAttribute(form.Handle, 19, ref useDark, sizeof(int));
        };
        string ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sanitizer.ico");
        if (File.Exists(ico)) form.Icon = new System.Drawing.Icon(ico);
        var wv = new WebView2 { Dock = DockStyle.Fill };
        form.Controls.Add(wv);
        // The core must finish initializing before settings, handlers or Source can be used, so
        // each step awaits the one before.
        form.Load += async (s, e) => {
            // CurrentUser profile folder (not Program Files), so it's writable.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(home, "private\\webview2-data"), null);
            await wv.EnsureCoreWebView2Async(env);
            wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
            wv.CoreWebView2.WebMessageReceived += (s2, e2) => {
                string msg = null;
                // A message that is not a string makes TryGetWebMessageAsString throw, and such a
                // message is dropped.
                try { msg = e2.TryGetWebMessageAsString(); } catch { return; }
                if (msg == "pick-files") {
                    using (var d = new OpenFileDialog {
                        Multiselect = true,
                        Title = "Add documents to Sanitizer",
                        Filter = "Documents|*.pdf;*.docx;*.doc;*.pptx;*.xlsx;*.xls;*.csv;*.txt;*.md;*.html;*.htm;*.json;*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp|All files|*.*",
                    }) {
                        // A cancelled dialog still posts a reply with an empty paths list, so the
                        // page always hears back.
                        string[] files = d.ShowDialog(form) == DialogResult.OK ? d.FileNames : new string[0];
                        wv.CoreWebView2.PostWebMessageAsJson(PathsJson("pick-files", files));
                    }
                } else if (msg == "pick-folder") {
                    using (var d = new FolderBrowserDialog {
                        Description = "Choose the project folder (the AI-ready workspace)",
                        ShowNewFolderButton = true,
                    }) {
                        // On cancel, the reply carries an empty path string.
                        string folder = d.ShowDialog(form) == DialogResult.OK ? d.SelectedPath : "";
                        wv.CoreWebView2.PostWebMessageAsJson(
                            "{\"cmd\":\"pick-folder\",\"path\":\"" + JsonEsc(folder) + "\"}");
                    }
                }
            };
            wv.CoreWebView2.NewWindowRequested += (s2, e2) => {
                // Marking the request handled stops WebView2 from opening its own window; a web
                // link goes to the default browser instead, and any other scheme or path is dropped.
                e2.Handled = true;
                Uri link;
                if (Uri.TryCreate(e2.Uri, UriKind.Absolute, out link)
                    && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
                    Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
            };
            // Source is set last, so both handlers are attached before the page can send messages
            // or open windows.
            wv.Source = new Uri(Url);
        };
        // This blocks until the form closes; control then returns to Main's finally block.
        Application.Run(form);
    }
}
