/*
 * Starts a single-instance Windows Forms app, keeps its data in a per-profile folder, manages a
 * library of local video files, and can update itself. Main reads the command line, then uses a
 * named event to hand off to an instance that is already running, wires every unhandled-exception
 * path to Log, and runs MainForm. Library keeps a key-to-path map in library.json that is loaded
 * lazily and guarded by one lock. It fills that map from folder scans and from copies that arrive
 * in chunks into a ".part" file, which is renamed when complete. SubStream limits how many bytes
 * are read from another stream. Updater downloads and unpacks a zip in the background, then writes
 * a batch script that replaces the executable after this process exits and starts it again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Web.Script.Serialization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Trame
{
    internal static class Program
    {
        public const string Version = "1.6.0";
        /// <summary>
        /// Replaced by "--url=" with trailing slashes trimmed; Updater compares it to this default
        /// to decide whether the restarted process needs "--url" again.
        /// </summary>
        public static string Origin = "https://portail.example";
        /// <summary>
        /// Holds only letters and digits after Main filters it; it suffixes both DataDir and the
        /// instance event name, so each profile runs and stores data independently.
        /// </summary>
        public static string Profile = "";
        public static bool StartInTray;
        /// <summary>
        /// Recomputed on every access, so Profile must be set before first use. Example: Profile
        /// "b2" gives "...\Trame-b2", while an empty Profile gives "...\Trame".
        /// </summary>
        public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trame" + (Profile.Length > 0 ? "-" + Profile : ""));

        /// <summary>
        /// Serializes callers from any thread so the size check, delete and append happen as one
        /// step.
        /// </summary>
        private static readonly object logGate = new object();

        /// <summary>
        /// Never throws, because the exception handlers in Main call it; any I/O failure is dropped
        /// silently.
        /// </summary>
        public static void Log(string msg)
        {
            try
            {
                lock (logGate) 
                {
                    Directory.CreateDirectory(DataDir);
                    string path = Path.Combine(DataDir, "erreurs.log");
                    // Past 1048576 bytes (1 MiB) the log is deleted and started again rather than
                    // rotated, so it stays near 1 MiB plus one message.
                    if (File.Exists(path) && new FileInfo(path).Length > 1048576) File.Delete(path);
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>Signal partagé : lancer Trame une seconde fois affiche la fenêtre déjà ouverte.</summary>
        public static EventWaitHandle ShowSignal;

        /// <summary>
        /// Windows Forms requires the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Arguments are applied in order, so a later duplicate overrides an earlier one;
            // unknown arguments are ignored.
            foreach (string a in args)
            {
                if (a.StartsWith("--url=")) Origin = a.Substring(6).TrimEnd('/');
                if (a == "--tray") StartInTray = true;
                // Substring(10) skips "--profile=". Example: "--profile=Test-1" becomes "Test1".
                if (a.StartsWith("--profile=")) Profile = new string(a.Substring(10).Where(char.IsLetterOrDigit).ToArray());
            }
            bool createdNew;
            // The name combines the user and the profile, so only launches sharing both count as a
            // second instance. AutoReset makes each Set release one wait.
            ShowSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Trame-Show-" + Environment.UserName + Profile, out createdNew);
            // A second launch only signals and exits, before any window or handler is created.
            if (!createdNew) { ShowSignal.Set(); return; }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to ThreadException instead of ending the
            // process; the handlers below only log them.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Log("erreur : " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log("erreur fatale : " + e.ExceptionObject);
            // SetObserved keeps an unobserved task exception from escalating further after it is
            // logged.
            TaskScheduler.UnobservedTaskException += (s, e) => { Log("erreur tâche : " + e.Exception); e.SetObserved(); };
            Application.Run(new MainForm());
        }
    }

    /// <summary>Flux qui ne livre que le nombre d'octets demandé.</summary>
    internal class SubStream : Stream
    {
        /// <summary>
        /// Owned by the wrapper, which disposes it.
        /// </summary>
        private readonly Stream inner;
        /// <summary>
        /// Bytes still allowed to be read; it reaches zero at the limit or after a read error.
        /// </summary>
        private long left;
        public SubStream(Stream s, long length) { inner = s; left = length; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (left <= 0) return 0;
            int n;
            // Math.Min keeps the cast within int range because count is an int. Example: left = 10
            // and count = 4096 asks the inner stream for 10 bytes.
            try { n = inner.Read(buffer, offset, (int)Math.Min(count, left)); }
            catch (Exception e) { Program.Log("lecture fichier : " + e.Message); left = 0; return 0; } // fichier verrouillé : on arrête
            // If the inner stream ends first, this returns 0 while left is still positive, so
            // readers see a short stream.
            left -= n; return n;
        }
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        /// <summary>
        /// Forward-only: length and position are not exposed.
        /// </summary>
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
        public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        /// <summary>
        /// Disposing the wrapper also closes the inner stream.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }

    internal static class Library
    {
        private static string FilePath { get { return Path.Combine(Program.DataDir, "library.json"); } }


        /// <summary>
        /// Writes the whole map each time. Errors are dropped, so the in-memory map can be ahead of
        /// the file; callers hold gate.
        /// </summary>
        private static void Save() { try { Directory.CreateDirectory(Program.DataDir); File.WriteAllText(FilePath, json.Serialize(map)); } catch { } }
        /// <summary>
        /// Load comes first because map stays null until something reads it.
        /// </summary>
        public static void Set(string key, string path) { lock (gate) { Load(); map[key] = path; Save(); } }
        public static void Remove(string key) { lock (gate) { Load(); map.Remove(key); Save(); } }

        /// <summary>Extension du fichier reçu, d'après le type annoncé par la page.</summary>
        static string ExtOf(string mime)
        {
            // Any type not listed, including null, gives ".mp4".
            switch (mime) { case "video/webm": return ".webm"; case "video/x-matroska": return ".mkv"; case "video/quicktime": return ".mov"; case "video/x-msvideo": return ".avi"; default: return ".mp4"; }
        }

        /// <summary>Identifiant envoyé par la page : limité aux caractères sûrs.</summary>
        static bool SafeKey(string k) { return !string.IsNullOrEmpty(k) && k.Length <= 64 && k.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-'); }

        /// <summary>Fichier de travail qui reçoit les octets tant que la copie n'est pas terminée.</summary>
        public static string PartPath(string key)
        {
            // Only letters, digits, '_' and '-' pass, so the key has no separators or dots and the
            // path is a direct child of CopiesDir.
            if (!SafeKey(key)) throw new Exception("Identifiant invalide");
            return Path.Combine(CopiesDir, key + ".part");
        }

        /// <summary>Début d'une nouvelle copie : tout fichier laissé par une copie interrompue est effacé.</summary>
        public static void StoreBegin(string key, long size)
        {
            Directory.CreateDirectory(CopiesDir);
            // FileMode.Create truncates any leftover ".part" from an earlier attempt.
            using (FileStream fs = new FileStream(PartPath(key), FileMode.Create, FileAccess.Write)) { fs.SetLength(0); }
        }

        public static string CopiesDir { get { return Path.Combine(Program.DataDir, "copies"); } }

        public static void StoreChunk(string key, long offset, byte[] data)
        {
            // The file is reopened for each chunk and written at its offset, so chunks may arrive
            // in any order. Writing past the end extends the file. FileShare.Read allows readers
            // while this runs; no lock is held here.
            using (FileStream fs = new FileStream(PartPath(key), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            { fs.Position = offset; fs.Write(data, 0, data.Length); }
        }

        /// <summary>Tout le contenu attendu est là : le fichier prend son nom définitif et la bibliothèque le retrouve par sa clé.</summary>
        public static void StoreDone(string key, long size, string mime)
        {
            string partPath = PartPath(key);
            string final = Path.Combine(CopiesDir, key + ExtOf(mime));
            // Only the length is checked. Example: size 5000000 and a part of 4999000 bytes
            // throws, and the ".part" file stays in place.
            if (new FileInfo(partPath).Length != size) throw new Exception("Copie incomplète");
            // File.Move throws if the target exists, so an earlier copy with the same key and
            // extension is removed first.
            if (File.Exists(final)) File.Delete(final);
            File.Move(partPath, final);
            Set(key, final);
        }
        public static void DropCopy(string key)
        {
            // The key check also keeps the wildcard pattern below within one key's files.
            if (!SafeKey(key) || !Directory.Exists(CopiesDir)) return;
            // Keys contain no dots, so "key.*" matches that key's ".part" file and its finished
            // copy of any extension; files that cannot be deleted are skipped.
            foreach (string f in Directory.GetFiles(CopiesDir, key + ".*")) { try { File.Delete(f); } catch { } }
            // The map entry is removed only when it points inside CopiesDir, so entries that Scan
            // recorded for user folders stay.
            lock (gate) { Load(); string p; if (map.TryGetValue(key, out p) && p.StartsWith(CopiesDir, StringComparison.OrdinalIgnoreCase)) { map.Remove(key); Save(); } }
        }
        /// <summary>Seul ce qui n'est pas en transit compte.</summary>
        public static List<string> Copies()
        {
            var keys = new List<string>();
            // A key is a file name without its extension, so files still arriving as ".part" are
            // not listed.
            if (Directory.Exists(CopiesDir)) foreach (string f in Directory.GetFiles(CopiesDir)) if (!f.EndsWith(".part")) keys.Add(Path.GetFileNameWithoutExtension(f));
            return keys;
        }


        private static Dictionary<string, string> map;
        private static void Load()
        {
            if (map != null) return;
            // A missing or unreadable file gives an empty map, which the next Save writes over the
            // file.
            try { map = json.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>(); }
            catch { map = new Dictionary<string, string>(); }
        }
        /// <summary>
        /// Returns null for an unknown key.
        /// </summary>
        public static string Get(string key) { lock (gate) { Load(); string p; return map.TryGetValue(key, out p) ? p : null; } }

        public static string KeyOf(string path)
        {
            using (SHA1 sha = SHA1.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
                // Lowercasing makes case variants of a path share a key. The result is "w" plus 23
                // hex digits, 24 characters in all, which passes SafeKey.
                return "w" + BitConverter.ToString(h).Replace("-", "").Substring(0, 23).ToLowerInvariant();
            }
        }

        public static string Mime(string path)
        {
            // Chooses by extension alone; ".m4v" and anything unlisted fall back to "video/mp4".
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".webm": return "video/webm";
                case ".mkv": return "video/x-matroska";
                case ".mov": return "video/quicktime";
                case ".avi": return "video/x-msvideo";
                case ".ogv": return "video/ogg";
                default: return "video/mp4";
            }
        }

        /// <summary>Extensions des vidéos reconnues.</summary>
        public static readonly HashSet<string> Ext = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp4", ".m4v", ".webm", ".mkv", ".mov", ".avi", ".ogv" };

        /// <summary>
        /// Walks folders depth-first with an explicit stack and skips hidden subfolders and folders
        /// it cannot read. It returns one item per video and records each key's path in the map;
        /// pending counts files for which Prep.Request returned true.
        /// </summary>
        public static List<Dictionary<string, object>> Scan(string root, out int pending)
        {
            pending = 0;
            var found = new List<Dictionary<string, object>>();
            var stack = new Stack<string>();
            stack.Push(root);
            var fresh = new Dictionary<string, string>();
            // The 5000 cap is checked only before each folder, so the last folder's files are all
            // added and the count can go past it.
            while (stack.Count > 0 && found.Count < 5000)
            {
                string dir = stack.Pop();
                try { foreach (string d in Directory.GetDirectories(dir)) if ((new DirectoryInfo(d).Attributes & FileAttributes.Hidden) == 0) stack.Push(d); } catch { } // un dossier inaccessible (droits) : on passe, sans planter le scan
                string[] files;
                try { files = Directory.GetFiles(dir); } catch { continue; }
                foreach (string f in files)
                {
                    // Ext ignores case, so ".MP4" matches.
                    if (!Ext.Contains(Path.GetExtension(f))) continue;
                    long size;
                    try { size = new FileInfo(f).Length; } catch { continue; } // fichier disparu entre-temps
                    // 102400 bytes is 100 KiB.
                    if (size < 102400) continue; // les minuscules ne sont pas des films
                    string oKey = KeyOf(f);
                    string hash = Prep.Hash(f);
                    var sides = Prep.SideSubs(f);
                    if (Prep.Request(f, oKey)) pending++;
                    var prepared = Prep.Prepared(oKey);
                    // Entries from Prep.Prepared replace the original file in the results, one
                    // item each, but they keep the original file name for display.
                    if (prepared != null && prepared.Count > 0)
                    {
                        foreach (var t in prepared)
                        {
                            string pf = Convert.ToString(t["file"]);
                            if (!File.Exists(pf)) continue;
                            // The original's key is reused when an entry points back at the
                            // scanned file itself.
                            string key = pf == f ? oKey : KeyOf(pf);
                            fresh[key] = pf;
                            var subs = Prep.SubsOf(t);
                            // The side subtitles are added to each prepared entry's list, so every
                            // variant offers them.
                            subs.AddRange(sides);
                            found.Add(new Dictionary<string, object>{
                                {"key", key},
                                {"name", Path.GetFileName(f)},
                                {"size", new FileInfo(pf).Length},
                                {"mime", Mime(pf)},
                                {"lang", Convert.ToString(t["lang"])},
                                {"hash", hash},
                                {"subs", subs}
                            });
                        }
                        continue;
                    }
                    // Without prepared entries, the scanned file is listed as it is.
                    fresh[oKey] = f;
                    found.Add(new Dictionary<string, object>{
                        {"key", oKey},
                        {"name", Path.GetFileName(f)},
                        {"size", size},
                        {"mime", Mime(f)},
                        {"hash", hash},
                        {"subs", sides}
                    });
                }
            }
            // New keys are merged into the map, not swapped in, so entries from earlier scans and
            // from copies remain; the map is written once, at the end.
            lock (gate)
            {
                Load();
                foreach (var kv in fresh) map[kv.Key] = kv.Value;
                Save();
            }
            return found;
        }
        private static readonly object gate = new object();
        /// <summary>
        /// Raised so a large map does not exceed the serializer's default length limit.
        /// </summary>
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }

    internal static class Updater
    {
        public static Dictionary<string, object> Status()
        {
            // Each field is read separately, so a snapshot can mix values from slightly different
            // moments.
            return new Dictionary<string, object> { { "state", state }, { "got", Interlocked.Read(ref got) }, { "total", Interlocked.Read(ref total) }, { "error", error } };
        }
        /// <summary>
        /// Written on the task thread and read by Status from other threads.
        /// </summary>
        private static volatile string state = "idle", error = "";
        private static long got, total;
        public static void Start(string url, Action quit)
        {
            // A call during "download" or "install" is ignored; from "idle" or "error" a new
            // attempt starts.
            if (state == "download" || state == "install") return;
            state = "download"; error = ""; got = 0; total = 0;
            Task.Run(() =>
            {
                try
                {
                    string tmp = Path.Combine(Path.GetTempPath(), "Trame-maj");
                    // Clears leftovers from a previous attempt, so the zip and extraction folders
                    // start empty.
                    if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                    Directory.CreateDirectory(tmp);
                    string zip = Path.Combine(tmp, "Trame-Windows.zip");
                    // Zéro cache : un paramètre unique évite de recevoir une copie en cache.
                    var req = (HttpWebRequest)WebRequest.Create(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);
                    // In milliseconds: 20 s to get the response and 30 s for each read.
                    req.Timeout = 20000; req.ReadWriteTimeout = 30000;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (Stream src = resp.GetResponseStream())
                    using (FileStream dst = File.Create(zip))
                    {
                        // ContentLength is -1 when the server sends no length, so the completeness
                        // check below applies only when total is positive.
                        Interlocked.Exchange(ref total, resp.ContentLength);
                        var buf = new byte[65536];
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0) { dst.Write(buf, 0, n); Interlocked.Add(ref got, n); }
                    }
                    if (total > 0 && got != total) throw new Exception("Téléchargement incomplet");
                    string unzipDir = Path.Combine(tmp, "zip");
                    // Extraction fails if files already exist there; the folder is new because tmp
                    // was just cleared.
                    ZipFile.ExtractToDirectory(zip, unzipDir);
                    // Trame.exe peut se trouver dans un sous-dossier du zip.
                    string exe = Directory.GetFiles(unzipDir, "Trame.exe", SearchOption.AllDirectories).FirstOrDefault();
                    if (exe == null) throw new Exception("Le fichier téléchargé ne contient pas Trame");
                    // Only the top-level files of the folder holding Trame.exe are copied later.
                    string newDir = Path.GetDirectoryName(exe), appDir = Application.StartupPath;
                    // Le zip téléchargé transmet la marque « provenant d'Internet » à ses fichiers, et Windows peut alors
                    // bloquer leur chargement : les marques sont retirées avant la copie.
                    foreach (string f in Directory.GetFiles(newDir)) { try { File.Delete(f + ":Zone.Identifier"); } catch { } }
                    // Le script survit à l'exécutable et recopie ce qui a été téléchargé, après avoir attendu que Trame ait disparu.
                    string log = Path.Combine(Program.DataDir, "erreurs.log");
                    // The script waits up to about 30 s for this process ID to disappear, then
                    // tries the copy 15 times, 2 s apart. It logs a failure, copies any ".cmd"
                    // files, and restarts with the same profile and origin.
                    string cmd = Path.Combine(tmp, "maj.cmd");
                    // Quotes are removed from Origin and '%' is doubled, because cmd expands %...%
                    // inside the script.
                    File.WriteAllText(cmd,
                        "@echo off\r\nset N=0\r\n:attente\r\n" +
                        "tasklist /FI \"PID eq " + Process.GetCurrentProcess().Id + "\" | find \"" + Process.GetCurrentProcess().Id + "\" >nul && (timeout /t 1 >nul & set /a N+=1 & if %N% LSS 30 goto attente)\r\n" +
                        // Plusieurs tentatives : l'exe peut rester verrouillé un moment (antivirus).
                        "set N=0\r\n:copie\r\ncopy /Y \"" + newDir + "\\*.exe\" \"" + appDir + "\\\" >nul && copy /Y \"" + newDir + "\\*.dll\" \"" + appDir + "\\\" >nul && goto fin\r\n" +
                        "set /a N+=1\r\nif %N% LSS 15 (timeout /t 2 >nul & goto copie)\r\n" +
                        "echo %date% %time%  mise a jour : copie impossible vers " + appDir + " >> \"" + log + "\"\r\n" +
                        ":fin\r\ncopy /Y \"" + newDir + "\\*.cmd\" \"" + appDir + "\\\" >nul 2>&1\r\n" +
                        "start \"\" \"" + Path.Combine(appDir, "Trame.exe") + "\"" + (Program.Profile.Length > 0 ? " --profile=" + Program.Profile : "") + (Program.Origin != "https://portail.example" ? " \"--url=" + Program.Origin.Replace("\"", "").Replace("%", "%%") + "\"" : "") + "\r\n",
                        new UTF8Encoding(false));
                    // Set before the script starts, so a Start call from now on is ignored.
                    state = "install";
                    // The doubled quotes around the script path keep cmd /c from splitting a path
                    // that contains spaces; no console window is shown.
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c \"\"" + cmd + "\"\"") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
                    Program.Log("mise à jour lancée depuis " + url);
                    // A short pause before quit gives the script time to start; its waiting loop
                    // ends only once this process has exited.
                    Thread.Sleep(800);
                    quit();
                }
                catch (Exception e)
                {
                    // The message becomes visible through Status and a later Start can try again.
                    error = e.Message; state = "error";
                    Program.Log("mise à jour : " + e);
                }
            });
        }
    }
}
