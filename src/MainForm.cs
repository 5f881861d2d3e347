/*
 * Hosts the Trame web interface in a WebView2 control and gives it system access through a JSON
 * message bridge, a local file server and a tray icon. At load the form creates a WebView2
 * environment with background throttling turned off, wires navigation, permission, resource and
 * message handlers, probes the site and clears the cache only when online, then navigates to the
 * site. Page scripts post messages with an id, a cmd and args; OnMessage dispatches them, runs
 * slow work on the thread pool and answers through Reply, always back on the UI thread. Requests
 * under /local/ are answered by ServeLocal from files registered in Library, with byte ranges.
 * Closing the window only hides it to the tray unless quitting is set, which the Quit menu,
 * updates and startup failure set before calling Close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Trame
{
    // La fenêtre qui affiche l'interface de Trame (en HTML/JS/CSS, dans WebView2).
    // Pas d'action système dans le JS : tout passe par le pont OnMessage.
    class MainForm : Form
    {
        /// <summary>
        /// The browser control that fills the whole form; its CoreWebView2 stays null until the
        /// asynchronous setup in Load finishes, so Reply and OnKey check for that.
        /// </summary>
        readonly WebView2 web;
        /// <summary>
        /// Tray icon that keeps Trame reachable while the window is hidden; it is hidden again on
        /// every real close so no stale icon is left behind.
        /// </summary>
        readonly NotifyIcon tray;
        /// <summary>
        /// Serializer for both directions of the bridge; the raised length limit lets large
        /// messages through, such as storeChunk payloads carrying base64 file data, which the
        /// default limit would reject.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Kept after Load because ServeLocal needs it to build every response, including 404, 416
        /// and 500 ones.
        /// </summary>
        CoreWebView2Environment env;
        /// <summary>
        /// Window state and border saved when entering fullscreen and restored when leaving it.
        /// </summary>
        FormWindowState before;
        FormBorderStyle beforeBorder = FormBorderStyle.Sizable;
        /// <summary>
        /// True while the window is in borderless fullscreen, whether entered with F11 or by the
        /// page's fullscreen element.
        /// </summary>
        bool fullscreen;

        /// <summary>
        /// Per-user autostart key in HKCU; the entry's value name is "Trame".
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Set just before a Close that must really end the program; without it OnFormClosing turns
        /// a user close into a hide.
        /// </summary>
        bool quitting;
        /// <summary>
        /// The "still running" balloon is shown only on the first hide of each run.
        /// </summary>
        bool trayHintShown;

        public MainForm()
        {
            Text = "Trame";
            BackColor = System.Drawing.Color.FromArgb(8, 9, 12);
            StartPosition = FormStartPosition.CenterScreen;
            Size = new System.Drawing.Size(1360, 860);
            MinimumSize = new System.Drawing.Size(480, 400);
            KeyPreview = true;

            // Reuses the executable's own icon for the window and, through SetupTray, for the
            // tray; failure leaves the default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            web = new WebView2();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(8, 9, 12);
            Controls.Add(web);

            KeyDown += OnKey;
            tray = new NotifyIcon();
            // SetupTray reads Icon, so it must run after the icon has been set above.
            SetupTray();
            if (Program.StartInTray)
            {
                // Starting minimized and out of the taskbar avoids a visible flash before Load
                // hides the window.
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
            }
            // Réveil demandé par une copie déjà ouverte (qui lance Trame un 2e coup) :
            // clic sur l'icône ou double-clic lance aussi Trame — la fenêtre revient au premier plan.
            new Thread(() =>
            {
                // Each time another launch signals ShowSignal, the window is restored on the UI
                // thread; once BeginInvoke throws, for example because the form's handle no longer
                // exists, the loop ends and the background thread exits.
                while (true)
                {
                    Program.ShowSignal.WaitOne();
                    try { BeginInvoke(new Action(ShowMain)); } catch { break; }
                }
            }) { IsBackground = true }.Start();

            Load += async (s, e) =>
            {
                if (Program.StartInTray) BeginInvoke(new Action(Hide));  // la fenêtre prépare son moteur mais reste cachée (après Show, qui la rend visible au sortir de Load)
                try
                {
                    // The WebView2 user data folder (cache, cookies, storage) lives in a WebView2
                    // subfolder of Program.DataDir.
                    string data = Path.Combine(Program.DataDir, "WebView2");
                    var opts = new CoreWebView2EnvironmentOptions(
                        // Le film doit avancer même fenêtre réduite ou recouverte.
                        "--disable-background-timer-throttling --disable-renderer-backgrounding " +
                        "--disable-backgrounding-occluded-windows " +
                        "--disable-features=CalculateNativeWinOcclusion,IntensiveWakeUpThrottling," +
                        // Candidats ICE avec les vraies IP locales (pas de noms mDNS).
                        "WebRtcHideLocalIpsWithMdns");
                    // Creation throws when the WebView2 runtime is missing; the catch below then
                    // offers the download page and quits.
                    env = await CoreWebView2Environment.CreateAsync(null, data, opts);
                    await web.EnsureCoreWebView2Async(env);

                    var core = web.CoreWebView2;
                    // Dev tools, the status bar and the default context menus are turned off so
                    // the page looks like an application.
                    core.Settings.AreDevToolsEnabled = false;
                    core.Settings.IsStatusBarEnabled = false;
                    core.Settings.AreDefaultContextMenusEnabled = false;
                    // The site receives the app token and Program.Version appended to the normal
                    // user agent in every request.
                    core.Settings.UserAgent += " BelTVApp/" + Program.Version + " (Windows)";

                    // Follows the page's own fullscreen requests, such as the video player's, by
                    // switching the whole window.
                    core.ContainsFullScreenElementChanged += (o, a) => SetFullscreen(core.ContainsFullScreenElement);
                    core.DocumentTitleChanged += (o, a) => Text = string.IsNullOrEmpty(core.DocumentTitle) ? "Trame" : core.DocumentTitle;
                    // Popups never open inside the app; the requested address goes to the default
                    // browser, and only if it is http or https.
                    core.NewWindowRequested += (o, a) => { a.Handled = true; OpenOutside(a.Uri); };
                    core.NavigationStarting += (o, a) =>
                    {
                        Uri u;
                        // Only http/https navigations outside the site are cancelled and sent to
                        // the browser; other schemes proceed. The trailing slash keeps a host that
                        // merely begins with the same text as Program.Origin from counting as the
                        // site.
                        if (Uri.TryCreate(a.Uri, UriKind.Absolute, out u) &&
                            (u.Scheme == "http" || u.Scheme == "https") &&
                            !a.Uri.StartsWith(Program.Origin + "/")) { a.Cancel = true; OpenOutside(a.Uri); }
                    };
                    // Intercepte aussi les fichiers locaux : on les sert nous-mêmes, avec plages d'octets.
                    core.AddWebResourceRequestedFilter(Program.Origin + "/local/*", CoreWebView2WebResourceContext.All);
                    // Only requests matching the filter above reach ServeLocal, so every other
                    // request goes to the network as usual.
                    core.WebResourceRequested += ServeLocal;
                    core.WebMessageReceived += OnMessage;
                    // Micro : seulement pour les pages du site.
                    core.PermissionRequested += (o, a) =>
                    {
                        // Any permission other than the microphone, or one asked for by a page
                        // outside the site, keeps WebView2's default handling.
                        if (a.PermissionKind == CoreWebView2PermissionKind.Microphone &&
                            a.Uri.StartsWith(Program.Origin + "/"))
                            a.State = CoreWebView2PermissionState.Allow;
                    };

                    // Sans connexion, on garde le cache pour que l'interface s'ouvre quand même ;
                    // avec connexion, on le vide pour charger la dernière version.
                    bool online = true;
                    try
                    {
                        // HEAD request with a 4 second timeout run off the UI thread; GetResponse
                        // throws on error statuses, timeouts and name failures, and all of those
                        // land in the catch and count as offline.
                        online = await Task.Run(() =>
                        {
                            var rq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(Program.Origin + "/");
                            rq.Method = "HEAD"; rq.Timeout = 4000;
                            using (var rp = (System.Net.HttpWebResponse)rq.GetResponse())
                                return (int)rp.StatusCode < 400;
                        });
                    }
                    catch { online = false; }
                    // Offline, the disk cache and service workers are kept so the last loaded
                    // interface can still open.
                    if (!online)
                    {
                        Program.Log("démarrage sans connexion : interface gardée sur le PC");
                    }
                    else try { await core.Profile.ClearBrowsingDataAsync(
                        CoreWebView2BrowsingDataKinds.DiskCache |
                        CoreWebView2BrowsingDataKinds.ServiceWorkers); }
                    catch (Exception ex) { Program.Log("nettoyage cache : " + ex.Message); }

                    // The app=windows query lets the page tell it is running in this shell.
                    core.Navigate(Program.Origin + "/?app=windows");
                }
                catch (Exception ex)
                {
                    var r = MessageBox.Show(
                        "Trame a besoin du composant « Microsoft Edge WebView2 », absent de cet ordinateur.\n\n" +
                        "Clique sur OK pour ouvrir la page de Microsoft qui l'installe (gratuit), puis relance Trame.\n\n" +
                        "Tu peux aussi utiliser Trame dans ton navigateur : " + Program.Origin + "\n\nDétail : " + ex.Message,
                        "Trame", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                    // OK opens the WebView2 download page in the default browser; either way the
                    // app then quits, since nothing works without the engine.
                    if (r == DialogResult.OK) OpenOutside("https://developer.microsoft.com/microsoft-edge/webview2/#download");
                    // Without quitting, OnFormClosing would cancel this close and only hide the
                    // window.
                    quitting = true;
                    Close();
                }
            };
        }

        void SetupTray()
        {
            // Falls back to the generic application icon when none could be extracted.
            tray.Icon = Icon ?? System.Drawing.SystemIcons.Application;
            tray.Text = "Trame — partage tes films";
            var menu = new ContextMenu();
            menu.MenuItems.Add("Ouvrir Trame", delegate { ShowMain(); });
            var startup = new MenuItem("Démarrer avec Windows") { Checked = IsStartup() };
            // The check mark is re-read from the registry after the toggle, so it shows the real
            // state even when SetStartup failed silently.
            startup.Click += delegate { SetStartup(!startup.Checked); startup.Checked = IsStartup(); };
            menu.MenuItems.Add(startup);
            menu.MenuItems.Add("-");
            // Quitting is set before Close so OnFormClosing lets the close through instead of
            // hiding.
            menu.MenuItems.Add("Quitter Trame", delegate { quitting = true; tray.Visible = false; Close(); });
            tray.ContextMenu = menu;
            tray.DoubleClick += delegate { ShowMain(); };
            tray.Visible = true;
        }

        /// <summary>
        /// Restores the window from tray or minimized state: back in the taskbar, shown,
        /// un-minimized and brought to the front.
        /// </summary>
        void ShowMain()
        {
            ShowInTaskbar = true;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Only a user close without quitting is turned into a hide; closes for other reasons, such
        /// as Windows shutdown, go through like a real quit.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // La croix ferme la fenêtre mais Trame continue à servir les films depuis l'icône près de l'horloge.
            if (!quitting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                // Fullscreen is left first so the window reappears with its normal border and
                // state.
                if (fullscreen) SetFullscreen(false);
                Hide();
                if (!trayHintShown)
                {
                    trayHintShown = true;
                    tray.ShowBalloonTip(5000, "Trame continue en arrière-plan",
                        "Tes films restent disponibles pour la famille. Clic droit sur l'icône Trame près de l'horloge › " +
                        "Quitter pour l'arrêter.", ToolTipIcon.Info);
                }
                return;
            }
            // Real close: the tray icon is removed before the form goes away.
            tray.Visible = false;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// True when the Run key exists and has a "Trame" value; any registry error reads as off.
        /// </summary>
        static bool IsStartup()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue("Trame") != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Turning on writes the quoted executable path with --tray; turning off deletes the value
        /// and does nothing if it is absent. Every error is ignored, which is why the tray menu
        /// re-reads the state afterwards.
        /// </summary>
        static void SetStartup(bool on)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true))
                    if (on) k.SetValue("Trame", "\"" + Application.ExecutablePath + "\" --tray");
                    else k.DeleteValue("Trame", false);
            }
            catch { }
        }

        // Sert les fichiers locaux avec gestion des plages d'octets.
        // Évite de charger tout le fichier en mémoire : un film peut peser plusieurs Go.
        void ServeLocal(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                Uri u = new Uri(e.Request.Uri);
                // The rest of the path after /local/ is the URL-decoded key that pickFile
                // registered with Library.Set; a key that is unknown or points to a deleted file
                // gets 404.
                string key = Uri.UnescapeDataString(u.AbsolutePath.Substring("/local/".Length));
                string path = Library.Get(key);
                if (path == null || !File.Exists(path))
                {
                    e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "Access-Control-Allow-Origin: *");
                    return;
                }
                long total = new FileInfo(path).Length;
                long start = 0, end = total - 1;
                bool ranged = false;
                string range = e.Request.Headers.Contains("Range") ? e.Request.Headers.GetHeader("Range") : null;
                if (!string.IsNullOrEmpty(range) && range.StartsWith("bytes="))
                {
                    // Only the first range of a multi-range header is served. "bytes=100-" gives
                    // start 100 and end at the last byte; "bytes=100-199" gives 100 to 199, with
                    // the end clamped to the file's last byte.
                    string spec = range.Substring("bytes=".Length).Split(',')[0];
                    string[] pr = spec.Split('-');
                    if (pr[0].Length > 0)
                    {
                        start = long.Parse(pr[0]);
                        if (pr.Length > 1 && pr[1].Length > 0) end = Math.Min(long.Parse(pr[1]), total - 1);
                    }
                    else if (pr.Length > 1 && pr[1].Length > 0)
                    {
                        // Suffix form: "bytes=-500" on a 1000 byte file gives start 500, end 999;
                        // a suffix larger than the file starts at 0.
                        start = Math.Max(0, total - long.Parse(pr[1]));
                    }
                    ranged = true;
                }
                // Pour la vidéo/audio : plage bornée à 4 Mo par réponse.
                if (Library.Mime(path).StartsWith("video/") || Library.Mime(path).StartsWith("audio/"))
                {
                    // Media replies are capped at 4194304 bytes and always marked partial.
                    // Example: a 10485760 byte video asked from 0 is answered with bytes
                    // 0-4194303/10485760 and status 206, and the player asks again for the rest.
                    if (end - start + 1 > 4 * 1024 * 1024) { end = start + 4 * 1024 * 1024 - 1; ranged = true; }
                }
                // A start at or past the file's end, such as "bytes=2000-" on a 1000 byte file,
                // gets 416 with the total size in Content-Range.
                if (start >= total)
                {
                    e.Response = env.CreateWebResourceResponse(null, 416, "Range Not Satisfiable",
                        "Content-Range: bytes */" + total + "\r\nAccess-Control-Allow-Origin: *");
                    return;
                }
                // Sharing read, write and delete lets other programs keep using, moving or
                // deleting the file while it streams; SequentialScan with a 64 KB buffer suits
                // front-to-back reading.
                var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
                fs.Position = start;
                // Example: start 100 and end 199 give a Content-Length of 100.
                long length = end - start + 1;
                // Expose-Headers lets page scripts read Content-Range and Content-Length, and
                // no-store keeps these partial bodies out of the browser cache.
                string headers = "Content-Type: " + Library.Mime(path) + "\r\nContent-Length: " + length +
                                 "\r\nAccept-Ranges: bytes\r\nAccess-Control-Allow-Origin: *" +
                                 "\r\nAccess-Control-Expose-Headers: Content-Range, Content-Length" +
                                 "\r\nCache-Control: no-store";
                if (ranged) headers += "\r\nContent-Range: bytes " + start + "-" + end + "/" + total;
                // The stream is positioned at start and handed over with the computed length, so
                // the file is never read whole into memory.
                e.Response = env.CreateWebResourceResponse(new SubStream(fs, length), ranged ? 206 : 200, ranged ? "Partial Content" : "OK", headers);
            }
            catch (Exception ex)
            {
                // Any failure, such as an unparsable range number, becomes a 500. Line breaks are
                // removed from the message because the headers string uses CRLF to separate
                // headers, and a newline would break it.
                e.Response = env.CreateWebResourceResponse(null, 500, "Error", "X-Error: " + ex.Message.Replace("\r", " ").Replace("\n", " "));
            }
        }

        // Pont JS → C# : l'interface demande des actions système (liste des fichiers, copie sur un disque, etc.).
        void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string raw;
            // Messages that are not strings, or not a JSON object, are dropped without a reply.
            try { raw = e.TryGetWebMessageAsString(); } catch { return; }
            Dictionary<string, object> msg;
            try { msg = json.Deserialize<Dictionary<string, object>>(raw); } catch { return; }
            // A missing id becomes 0 and a missing cmd an empty string, which falls to the
            // unknown-command reply.
            object id = msg.ContainsKey("id") ? msg["id"] : 0;
            string cmd = msg.ContainsKey("cmd") ? Convert.ToString(msg["cmd"]) : "";
            Dictionary<string, object> args = msg.ContainsKey("args") ? msg["args"] as Dictionary<string, object> : null;
            switch (cmd)
            {
                case "info":
                    Reply(id, true, new Dictionary<string, object> { { "platform", "windows" }, { "version", Program.Version }, { "update", true }, { "serverService", false } }, null);
                    break;
                case "update":
                {
                    string url = args != null && args.ContainsKey("url") ? Convert.ToString(args["url"]) : "";
                    // Only update packages under the site's own address are accepted.
                    if (!url.StartsWith(Program.Origin + "/")) { Reply(id, false, null, "Adresse de mise à jour refusée"); return; }
                    Updater.Start(url, delegate
                    {
                        // When the updater asks to close, the app quits for real on the UI thread,
                        // with the tray icon removed.
                        BeginInvoke(new Action(delegate { quitting = true; tray.Visible = false; Close(); }));
                    });
                    // The reply returns at once with the current updater status; the page can
                    // follow progress with updateStatus.
                    Reply(id, true, Updater.Status(), null);
                    break;
                }
                case "updateStatus":
                    Reply(id, true, Updater.Status(), null);
                    break;
                case "storeBegin": case "storeChunk": case "storeDone": case "dropCopy":
                case "copies": case "freeSpace":
                {
                    // Copies locales hors-ligne : le film arrive en morceaux depuis le site
                    // et s'enregistre sur ce PC.
                    var a = args ?? new Dictionary<string, object>();
                    // A missing key stays null and is passed to Library as is; a missing size,
                    // offset, data or mime entry throws and comes back as an error reply.
                    string key = a.ContainsKey("key") ? Convert.ToString(a["key"]) : null;
                    // Disk work runs on the thread pool; each reply is marshalled back with
                    // BeginInvoke because Reply uses CoreWebView2, which belongs to the UI thread.
                    Task.Run(delegate
                    {
                        try
                        {
                            object res = null;
                            switch (cmd)
                            {
                                case "storeBegin": Library.StoreBegin(key, Convert.ToInt64(a["size"])); break;
                                // Each chunk carries its byte offset and base64 data, decoded here
                                // before Library writes it.
                                case "storeChunk": Library.StoreChunk(key, Convert.ToInt64(a["offset"]), Convert.FromBase64String(Convert.ToString(a["data"]))); break;
                                case "storeDone": Library.StoreDone(key, Convert.ToInt64(a["size"]), Convert.ToString(a["mime"])); break;
                                case "dropCopy": Library.DropCopy(key); break;
                                case "copies": res = new Dictionary<string, object> { { "keys", Library.Copies() } }; break;
                                case "freeSpace":
                                {
                                    // Place libre sur le disque qui reçoit les copies.
                                    Directory.CreateDirectory(Library.CopiesDir);
                                    var d = new DriveInfo(Path.GetPathRoot(Library.CopiesDir));
                                    res = new Dictionary<string, object> { { "bytes", d.AvailableFreeSpace } };
                                    break;
                                }
                            }
                            BeginInvoke(new Action(delegate { Reply(id, true, res, null); }));
                        }
                        catch (Exception ex) { BeginInvoke(new Action(delegate { Reply(id, false, null, ex.Message); })); }
                    });
                    break;
                }
                case "stampStart": case "stampStatus": case "stampRead": case "stampCancel": case "stampClear":
                {
                    var a = args ?? new Dictionary<string, object>();
                    // Same pattern as the copy commands: work on the thread pool, answer on the UI
                    // thread, and any exception, including a missing argument, becomes ok false
                    // with the message.
                    Task.Run(delegate
                    {
                        try
                        {
                            object res = null;
                            string job = a.ContainsKey("job") ? Convert.ToString(a["job"]) : null;
                            switch (cmd)
                            {
                                case "stampStart":
                                    // Numbers are converted with the invariant culture so a
                                    // decimal point is read the same way on a French system; start
                                    // defaults to 0 when absent.
                                    res = new Dictionary<string, object> { { "job", Stamp.Start(Convert.ToString(a["url"]), Convert.ToString(a["png"]), Convert.ToInt32(a["width"]), Convert.ToInt32(a["height"]), Convert.ToInt32(a["vkbps"]), a.ContainsKey("start") ? Convert.ToDouble(a["start"], System.Globalization.CultureInfo.InvariantCulture) : 0, Convert.ToDouble(a["duration"], System.Globalization.CultureInfo.InvariantCulture)) } };
                                    break;
                                case "stampStatus": res = Stamp.Status(job); break;
                                case "stampRead": res = new Dictionary<string, object> { { "data", Stamp.Read(job, Convert.ToInt64(a["offset"]), Convert.ToInt32(a["length"])) } }; break;
                                case "stampCancel": Stamp.Cancel(job); break;
                                case "stampClear": Stamp.Clear(job); break;
                            }
                            BeginInvoke(new Action(delegate { Reply(id, true, res, null); }));
                        }
                        catch (Exception ex) { BeginInvoke(new Action(delegate { Reply(id, false, null, ex.Message); })); }
                    });
                    break;
                }
                case "pickFolder":
                {
                    using (var dlg = new FolderBrowserDialog())
                    {
                        dlg.Description = "Choisis le dossier qui contient tes films ou tes séries";
                        dlg.ShowNewFolderButton = false;
                        // Cancelling still answers ok with a null result, so the page can tell a
                        // cancel apart from an error.
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                            Reply(id, true, new Dictionary<string, object> { { "path", dlg.SelectedPath }, { "name", new DirectoryInfo(dlg.SelectedPath).Name } }, null);
                        else
                            Reply(id, true, null, null); // annulé
                    }
                    break;
                }
                case "pickFile":
                {
                    using (var dlg = new OpenFileDialog())
                    {
                        dlg.Title = "Choisis la vidéo à partager";
                        dlg.Filter = "Vidéos|*.mp4;*.m4v;*.webm;*.mkv;*.mov;*.avi;*.ogv|Tous les fichiers|*.*";
                        if (dlg.ShowDialog(this) != DialogResult.OK) { Reply(id, true, null, null); return; }
                        string f = dlg.FileName;
                        // Registering the key lets later /local/<key> requests be resolved by
                        // ServeLocal.
                        string key = Library.KeyOf(f);
                        Library.Set(key, f);
                        Reply(id, true, new Dictionary<string, object>
                        {
                            { "key", key }, { "name", Path.GetFileName(f) },
                            { "size", new FileInfo(f).Length }, { "mime", Library.Mime(f) }
                        }, null);
                    }
                    break;
                }
                case "scan":
                {
                    string path = args != null && args.ContainsKey("path") ? Convert.ToString(args["path"]) : null;
                    // Le scan peut parcourir un dossier réseau / NAS : jamais sur le thread d'interface.
                    Task.Run(delegate
                    {
                        try
                        {
                            // A missing or unreachable folder is reported as an error reply with
                            // the path in the message.
                            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                                throw new Exception("Dossier introuvable sur ce PC : " + path);
                            int pending;
                            // The reply carries the file list, the pending count Library.Scan
                            // returns, and Prep.Status at that moment.
                            var files = Library.Scan(path, out pending);
                            BeginInvoke(new Action(delegate
                            {
                                Reply(id, true, new Dictionary<string, object>
                                {
                                    { "files", files }, { "pending", pending }, { "status", Prep.Status }
                                }, null);
                            }));
                        }
                        catch (Exception ex) { BeginInvoke(new Action(delegate { Reply(id, false, null, ex.Message); })); }
                    });
                    break;
                }
                default: Reply(id, false, null, "Commande inconnue : " + cmd); break;
            }
        }

        // Répond à l'interface, si le navigateur est prêt.
        void Reply(object id, bool ok, object result, string error)
        {
            // Before the engine is ready there is nowhere to post, so the reply is dropped.
            var core = web.CoreWebView2;
            if (core == null) return;
            var envelope = new Dictionary<string, object>();
            envelope["id"] = id; envelope["ok"] = ok; envelope["result"] = result; envelope["error"] = error;
            // Every reply has the same shape (id, ok, result, error) so the page can match it to
            // its request by id.
            core.PostWebMessageAsString(json.Serialize(envelope));
        }

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int dark = 1;
            try
            {
                // Asks for a dark title bar; when the first call returns a non-zero HRESULT it
                // retries with attribute 19. Any failure leaves the default title bar.
                if (DwmSetWindowAttribute(Handle, 20, ref dark, 4) != 0) // DWMWA_USE_IMMERSIVE_DARK_MODE
                    DwmSetWindowAttribute(Handle, 19, ref dark, 4);
            }
            catch { }
        }

        static void OpenOutside(string url)
        {
            Uri u;
            // Anything that is not an absolute http or https address is ignored, so only web pages
            // are ever handed to the shell.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) ||
                (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return;
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }

        void OnKey(object sender, KeyEventArgs e)
        {
            // F11 toggles app fullscreen. Escape leaves it only when the page shows no fullscreen
            // element, since the page handles its own exit, and F5 reloads once the engine exists.
            if (e.KeyCode == Keys.F11) { SetFullscreen(!fullscreen); e.Handled = true; }
            else if (e.KeyCode == Keys.Escape && fullscreen &&
                     (web.CoreWebView2 == null || !web.CoreWebView2.ContainsFullScreenElement)) { SetFullscreen(false); }
            else if (e.KeyCode == Keys.F5 && web.CoreWebView2 != null) { web.CoreWebView2.Reload(); e.Handled = true; }
        }

        void SetFullscreen(bool on)
        {
            // Repeated calls with the current state do nothing, which keeps the saved state from
            // being overwritten by the fullscreen one.
            if (on == fullscreen) return;
            fullscreen = on;
            if (on)
            {
                before = WindowState;
                beforeBorder = FormBorderStyle;
                FormBorderStyle = FormBorderStyle.None;
                // Passing through Normal makes the Maximized assignment take effect even when the
                // window was already maximized, so the borderless window is laid out again to
                // cover the screen.
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                FormBorderStyle = beforeBorder;
                WindowState = before;
            }
        }
    }
}
