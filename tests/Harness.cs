using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Trame.Tests
{
    // Ce qu'il faut aux tests : un dossier de données à eux (ffmpeg de Debian lié dedans), le site servi
    // sur 127.0.0.1, un thread d'interface qui fait tourner les fenêtres, et ce que la page reçoit.
    static class Harness
    {
        public static readonly string Temp = Path.Combine(Path.GetTempPath(), "trame-tests");
        public static readonly Dictionary<string, Func<byte[]>> Site = new Dictionary<string, Func<byte[]>>();
        static readonly StringWriter output = new StringWriter();
        static readonly TextWriter console = TextWriter.Synchronized(output);
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static Control ui;
        static int lastId;

        static Harness()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
            if (Directory.Exists(Temp)) Directory.Delete(Temp, true);   // ce qu'a laissé la série précédente
            Directory.CreateDirectory(Path.Combine(Program.DataDir, "ffmpeg"));
            Sh("ln", "-sf /usr/bin/ffmpeg \"" + Path.Combine(Program.DataDir, "ffmpeg", "ffmpeg.exe") + "\"");
            Sh("ln", "-sf /usr/bin/ffprobe \"" + Path.Combine(Program.DataDir, "ffmpeg", "ffprobe.exe") + "\"");
            Console.SetOut(console);
            Console.SetIn(TextReader.Null);

            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start(); Program.Origin = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port; port.Stop();
            var http = new HttpListener();
            http.Prefixes.Add(Program.Origin + "/");
            http.Start();
            Site["/"] = () => new byte[0];
            new Thread(() => { while (true) { var rq = http.GetContext(); ThreadPool.QueueUserWorkItem(_ => Answer(rq)); } }) { IsBackground = true }.Start();

            Program.ShowSignal = new EventWaitHandle(false, EventResetMode.AutoReset);
            // Le contrôle est rendu par une variable locale : le thread ne touche pas Harness pendant son initialisation.
            var ready = new ManualResetEvent(false);
            Control c = null;
            var t = new Thread(() => { c = new Control(); c.CreateControl(); var h = c.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.WaitOne();
            ui = c;
        }

        /// <summary>Appelé par chaque classe de tests avant tout : le dossier de données et l'origine sont alors en place.</summary>
        public static void Ready() { }

        static void Answer(HttpListenerContext c)
        {
            Func<byte[]> f;
            byte[] body = Site.TryGetValue(c.Request.Url.AbsolutePath, out f) ? f() : null;
            c.Response.StatusCode = body == null ? 404 : 200;
            if (body != null && c.Request.HttpMethod != "HEAD") c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        /// <summary>Lance un programme et rend sa sortie ; il doit réussir.</summary>
        public static string Sh(string exe, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, exe + " " + args + " : " + err.Result);
                return output;
            }
        }

        /// <summary>Le dossier du dépôt, au-dessus de tests/bin.</summary>
        public static string Root
        {
            get
            {
                string dir = Path.GetDirectoryName(new Uri(typeof(Harness).Assembly.CodeBase).LocalPath);
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        /// <summary>Répond à la boîte de dialogue ouverte (sous Mono, une fenêtre comme une autre) : nom de fichier, puis bouton.</summary>
        public static void Dialog(string button, string file = null)
        {
            Form dlg = null;
            Until(() => (dlg = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm)))) != null, 20);
            Ui(() =>
            {
                foreach (var tree in dlg.Controls.OfType<TreeView>()) tree.SelectedNode = tree.SelectedNode ?? tree.Nodes[0];
                if (file != null) dlg.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                dlg.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
            });
        }

        public static T Ui<T>(Func<T> f) { return (T)ui.Invoke(f); }
        public static void Ui(Action f) { ui.Invoke(f); }

        public static int Mark { get { return Lines().Length - 1; } }   // la dernière ligne est encore vide
        static string[] Lines() { lock (console) return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None); }

        /// <summary>Attend qu'une ligne écrite après la marque vérifie la condition ; rend les lignes écrites jusqu'à elle.</summary>
        public static string[] Wait(int mark, Func<string, bool> match, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                var l = Lines();
                for (int i = mark; i < l.Length - 1; i++) if (match(l[i])) return l.Skip(mark).Take(i - mark + 1).ToArray();
                Thread.Sleep(30);
            }
            throw new TimeoutException("rien reçu qui convienne ; dernières lignes :\n" + string.Join("\n", Lines().Skip(mark).Take(20)));
        }

        /// <summary>Une fenêtre Trame ouverte comme Program.Main l'ouvre, sa page chargée.</summary>
        public static MainForm Open()
        {
            int mark = Mark;
            var form = Ui(() => { var f = new MainForm(); f.Show(); return f; });
            Wait(mark, l => l.StartsWith("navigated "));
            return form;
        }

        /// <summary>Un élément du menu de l'icône près de l'horloge, cliqué.</summary>
        public static void Menu(MainForm form, string item)
        {
            var tray = (NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Ui(() => tray.ContextMenu.MenuItems.Cast<MenuItem>().First(m => m.Text == item).PerformClick());
        }

        public static void Key(MainForm form, Keys key)
        {
            Ui(() => typeof(MainForm).GetMethod("OnKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, new KeyEventArgs(key) }));
        }

        public static void Until(Func<bool> done, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done()) { Assert.True(DateTime.Now < end, "délai dépassé"); Thread.Sleep(100); }
        }

        /// <summary>Une vidéo faite par ffmpeg avec ses sources lavfi.</summary>
        public static string Video(string name, string args)
        {
            string path = Path.Combine(Temp, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Sh("ffmpeg", "-v error -y " + args + " \"" + path + "\"");
            return path;
        }

        /// <summary>Le dossier de films du scan : un mkv à deux pistes audio et un sous-titre, un mp4 et ses sous-titres,
        /// sa copie renommée, un film illisible, un fichier trop petit et un dossier caché.</summary>
        public static string Films
        {
            get
            {
                string dir = Path.Combine(Temp, "films");
                if (Directory.Exists(dir)) return dir;
                string srt = Path.Combine(Temp, "s.srt");
                File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:02,000\nBonjour\n");
                string src = "-f lavfi -i testsrc=d=3:s=320x240 -f lavfi -i sine=d=3 ";
                Video("films/Duo.mkv", src + "-f lavfi -i sine=f=880:d=3 -i \"" + srt + "\" -map 0 -map 1 -map 2 -map 3 -c:v libx264 -b:v 1M -c:a:0 aac -c:a:1 libvorbis -c:s srt -metadata:s:a:0 language=fre -metadata:s:a:1 language=eng");
                string solo = Video("films/Solo.mp4", src + "-c:v libx264 -b:v 1M -c:a aac");
                File.Copy(solo, Path.Combine(dir, "Copie.mp4"));
                Directory.CreateDirectory(Path.Combine(dir, ".cache"));
                File.Copy(solo, Path.Combine(dir, ".cache", "Cache.mp4"));
                File.WriteAllBytes(Path.Combine(dir, "Petit.mp4"), new byte[100000]);
                File.WriteAllBytes(Path.Combine(dir, "Casse.mp4"), Enumerable.Range(0, 120000).Select(i => (byte)(i * 7)).ToArray());
                File.WriteAllText(Path.Combine(dir, "Solo.fr.srt"), "\uFEFFBonjour à tous", new System.Text.UTF8Encoding(false));
                File.WriteAllBytes(Path.Combine(dir, "Solo.VO.en.srt"), System.Text.Encoding.GetEncoding(1252).GetBytes("Déjà vu"));
                return dir;
            }
        }

        static MainForm shared;
        public static MainForm Window { get { return shared ?? (shared = Open()); } }

        /// <summary>Ce que fait la page : une action du remplaçant de WebView2, jouée sur le thread de la fenêtre ;
        /// sans condition, on attend qu'elle soit jouée, sinon qu'une ligne écrite la vérifie.</summary>
        public static string[] Play(MainForm form, string action, Func<string, bool> match = null)
        {
            int mark = Mark;
            Action play = () => ((WebView2)form.Controls[0]).CoreWebView2.Play(action);
            if (match == null) { form.Invoke(play); return null; }
            form.BeginInvoke(play);
            return Wait(mark, match);
        }

        /// <summary>Une action jouée dans la fenêtre commune avec l'origine par défaut de Trame ; sa dernière ligne.</summary>
        public static string PlayAtDefaultOrigin(string action, Func<string, bool> match)
        {
            string origin = Program.Origin;
            try { Program.Origin = "https://portail.example"; return Play(Window, action, match).Last(); }
            finally { Program.Origin = origin; }
        }

        /// <summary>Une requête de la page vers ORIGIN/local/KEY : la réponse imprimée, jusqu'à son nombre d'octets.</summary>
        public static string[] Get(string key, string range = "")
        {
            return Play(Window, "GET " + Program.Origin + "/local/" + key + " " + range, l => Regex.IsMatch(l, @"^\d+ bytes$"));
        }

        /// <summary>Une commande du pont : la réponse de Trame, désérialisée.</summary>
        public static Dictionary<string, object> Ask(string cmd, object args = null, MainForm form = null)
        {
            int id = Interlocked.Increment(ref lastId);
            string prefix = "{\"id\":" + id + ",";
            string line = Play(form ?? Window, json.Serialize(new { id, cmd, args }), l => l.StartsWith(prefix)).Last();
            return json.Deserialize<Dictionary<string, object>>(line);
        }

        /// <summary>Les clés des copies hors ligne, comme la page les reçoit.</summary>
        public static string[] Copies() { return ((System.Collections.ArrayList)Result("copies")["keys"]).Cast<string>().ToArray(); }

        /// <summary>Trame lancé avec ces arguments (Program.Main), une copie étant déjà ouverte.</summary>
        public static void Main(params string[] args)
        {
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        public static Dictionary<string, object> Result(string cmd, object args = null)
        {
            var r = Ask(cmd, args);
            Assert.True((bool)r["ok"], Convert.ToString(r["error"]));
            return r["result"] as Dictionary<string, object>;
        }

        public static string Error(string cmd, object args = null)
        {
            var r = Ask(cmd, args);
            Assert.False((bool)r["ok"]);
            return (string)r["error"];
        }
    }
}
