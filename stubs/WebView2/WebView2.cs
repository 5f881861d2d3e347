// Remplaçant (stand-in) de Microsoft Edge WebView2 sous Mono, où le vrai navigateur ne tourne pas.
// Ce n'est pas un navigateur : il garde l'adresse de la page et joue la page du site depuis l'entrée
// standard, une action par ligne (voir Play), en levant les événements que MainForm écoute.
// Tout ce que la page recevrait est écrit sur la sortie standard.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment env)
        {
            // This stub completes at once and creates a CoreWebView2 object that starts no browser
            // process, ignoring env; the WebView2 control starts an Edge browser process
            // asynchronously.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The stub drops the browser arguments; the WebView2 options pass them to the browser
        /// process when it starts.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content; public int StatusCode; public string ReasonPhrase, Headers;
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "Mozilla/5.0";
    }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds { DiskCache = 1 << 2, ServiceWorkers = 1 << 8 }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2Profile
    {
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds kinds)
        {
            // Nothing is cleared here: the stub prints the kinds, which a flags enum formats as
            // "DiskCache, ServiceWorkers", while WebView2 deletes that data from the profile.
            CoreWebView2.Print("cleared " + kinds);
            return Task.FromResult(0);
        }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string name) { return Values.ContainsKey(name); }
        public string GetHeader(string name) { return Values[name]; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new CoreWebView2WebResourceRequest();
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2
    {
        readonly Control control;
        readonly List<Regex> filters = new List<Regex>();
        string page;
        Thread reader;

        internal CoreWebView2(Control control) { this.control = control; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();
        public bool ContainsFullScreenElement { get; private set; }
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;

        internal static void Print(string line) { Console.Out.WriteLine(line); Console.Out.Flush(); }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$"));
        }

        public void Navigate(string uri)
        {
            var a = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, a);
            if (a.Cancel) { Print("cancelled " + uri); return; }
            page = uri;
            Print("navigated " + uri);
            if (reader != null) return;
            // Dès la première page, les actions de la page arrivent par l'entrée standard, sur le thread de la fenêtre.
            reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string action = line;
                    try { control.BeginInvoke(new Action(() => Play(action))); } catch { break; }
                }
            }) { IsBackground = true };
            reader.Start();
        }

        public void Reload() { Navigate(page); }

        /// <summary>
        /// The stub writes the text to standard output instead of delivering it to the page's
        /// script as WebView2 does.
        /// </summary>
        public void PostWebMessageAsString(string text) { Print(text); }

        /// <summary>Une action de la page : JSON posté, GET, navigate, open, title, fullscreen, microphone.</summary>
        public void Play(string action)
        {
            action = action.Trim();
            if (action.StartsWith("{")) { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(action)); return; }
            string[] w = action.Split(new[] { ' ' }, 2);
            string rest = w.Length > 1 ? w[1].Trim() : "";
            switch (w[0])
            {
                case "GET": { string[] g = rest.Split(new[] { ' ' }, 2); Get(g[0], g.Length > 1 ? g[1].Trim() : null); break; }
                case "navigate": Navigate(rest); break;
                case "open":
                {
                    var a = new CoreWebView2NewWindowRequestedEventArgs { Uri = rest };
                    NewWindowRequested?.Invoke(this, a);
                    Print((a.Handled ? "new window handled " : "new window ") + rest);
                    break;
                }
                case "title": DocumentTitle = rest; DocumentTitleChanged?.Invoke(this, null); break;
                case "fullscreen": ContainsFullScreenElement = rest == "on"; ContainsFullScreenElementChanged?.Invoke(this, null); break;
                case "microphone":
                {
                    var a = new CoreWebView2PermissionRequestedEventArgs { Uri = rest, PermissionKind = CoreWebView2PermissionKind.Microphone };
                    PermissionRequested?.Invoke(this, a);
                    Print("microphone " + a.State + " " + rest);
                    break;
                }
                default: Print("action inconnue : " + action); break;
            }
        }

        void Get(string uri, string range)
        {
            var a = new CoreWebView2WebResourceRequestedEventArgs();
            a.Request.Uri = uri;
            if (range != null) a.Request.Headers.Values["Range"] = range;
            if (filters.Any(f => f.IsMatch(uri))) WebResourceRequested?.Invoke(this, a);
            var r = a.Response;
            if (r == null) { Print("not intercepted " + uri); return; }
            Print(r.StatusCode + " " + r.ReasonPhrase);
            foreach (string h in (r.Headers ?? "").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)) Print(h);
            long n = 0;
            if (r.Content != null)
                using (r.Content)
                {
                    var buf = new byte[65536];
                    int got;
                    while ((got = r.Content.Read(buf, 0, buf.Length)) > 0) n += got;
                }
            Print(n + " bytes");
        }
    }
}
