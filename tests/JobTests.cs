using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Trame.Tests.Harness;

namespace Trame.Tests
{
    // Un test par travail de shared/jobs.md, à travers MainForm et la page jouée par le remplaçant de WebView2.
    public class JobTests
    {
        public JobTests() { Ready(); }

        /// <summary>
        /// Casts the scan reply's "files" entry, an ArrayList of dictionaries, to a typed list. It
        /// throws if the key is missing or if an entry is not a dictionary.
        /// </summary>
        static List<Dictionary<string, object>> Files(Dictionary<string, object> scan)
        {
            return ((ArrayList)scan["files"]).Cast<Dictionary<string, object>>().ToList();
        }

        [Fact]
        public void Start_LoadsThePageAfterClearingTheCache()
        {
            int mark = Mark;
            var form = Open();
            // Exactly these two lines must come out, in this order: the cache is cleared before
            // the first page is loaded.
            Assert.Equal(new[] { "cleared DiskCache, ServiceWorkers", "navigated " + Program.Origin + "/?app=windows" }, Wait(mark, l => l.StartsWith("navigated ")));
            Assert.True(Ui(() => form.Visible && form.Text == "Trame"));
            Menu(form, "Quitter Trame");
        }

        [Fact]
        public void SecondLaunch_ShowsTheHiddenWindow()
        {
            // This is a named auto-reset event built from the user name and profile, so the call
            // to Main below can find the first instance's signal.
            Program.ShowSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Trame-Show-" + Environment.UserName + Program.Profile);
            Program.StartInTray = true;
            var form = Open();
            Program.StartInTray = false;
            // With StartInTray set, the window opens hidden, and only the second launch below
            // makes it visible.
            Assert.False(Ui(() => form.Visible));
            Main();
            Until(() => Ui(() => form.Visible), 10);
            Menu(form, "Quitter Trame");
        }

        [Fact]
        public void Tray_StartupValueCloseAndQuit()
        {
            const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Deleting the startup value first gives a known starting state; passing false keeps
            // DeleteValue from throwing when the value is absent.
            using (var k = Registry.CurrentUser.CreateSubKey(runKey)) k.DeleteValue("Trame", false);
            Func<object> startup = () => { using (var k = Registry.CurrentUser.OpenSubKey(runKey)) return k.GetValue("Trame"); };
            var form = Open();
            Menu(form, "Démarrer avec Windows");
            // The menu item toggles the value: the first click writes the quoted executable path
            // plus --tray, and the second click removes it.
            Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", startup());
            Menu(form, "Démarrer avec Windows");
            Assert.Null(startup());
            Ui(() => form.Close());
            // Closing the window only hides it without disposing it; only "Quitter Trame" disposes
            // the form.
            Assert.False(Ui(() => form.Visible || form.IsDisposed));
            Menu(form, "Quitter Trame");
            Assert.True(Ui(() => form.IsDisposed));
        }

        [Fact]
        public void Window_KeysAndPageTitle()
        {
            var form = Window;
            // Sans gestionnaire de fenêtres (Xvfb), X11 ne rapporte pas l'état agrandi : seule la bordure se vérifie ici.
            Key(form, Keys.F11);
            Assert.Equal(FormBorderStyle.None, Ui(() => form.FormBorderStyle));
            Key(form, Keys.Escape);
            Assert.Equal(FormBorderStyle.Sizable, Ui(() => form.FormBorderStyle));
            int mark = Mark;
            Key(form, Keys.F5);
            Wait(mark, l => l.StartsWith("navigated "));
            Play(form, "title Films");
            Assert.Equal("Films", Ui(() => form.Text));
            // An empty title makes the window fall back to "Trame".
            Play(form, "title");
            Assert.Equal("Trame", Ui(() => form.Text));
        }

        [Fact]
        public void OtherSites_OpenOutside()
        {
            // Play returns the lines printed up to the first line that matches, so Last is the
            // page's outcome. Navigation to another host is cancelled, and a new window for it is
            // handled by the form.
            Assert.Equal("cancelled http://ailleurs.example/film", Play(Window, "navigate http://ailleurs.example/film", l => l.EndsWith("/film")).Last());
            Assert.Equal("new window handled https://ailleurs.example/", Play(Window, "open https://ailleurs.example/", l => l.StartsWith("new window")).Last());
            Assert.Equal("navigated " + Program.Origin + "/films", Play(Window, "navigate " + Program.Origin + "/films", l => l.EndsWith("/films")).Last());
            Assert.Equal("cancelled https://portail.example.net/film", PlayAtDefaultOrigin("navigate https://portail.example.net/film", l => l.EndsWith("/film")));
        }

        [Fact]
        public void Microphone_OnlyForTheSite()
        {
            Assert.Equal("microphone Allow " + Program.Origin + "/salon", Play(Window, "microphone " + Program.Origin + "/salon", l => l.StartsWith("microphone")).Last());
            Assert.Equal("microphone Default https://ailleurs.example/", Play(Window, "microphone https://ailleurs.example/", l => l.StartsWith("microphone")).Last());
            Assert.Equal("microphone Default https://portail.example.net/", PlayAtDefaultOrigin("microphone https://portail.example.net/", l => l.StartsWith("microphone")));
        }

        [Fact]
        public void LocalVideo_ServedInRanges()
        {
            string path = Path.Combine(Temp, "gros.mp4");
            // The file is 5 << 20 = 5242880 bytes. For the open-ended range bytes=100-, the reply
            // stops at 100 + 4194304 − 1 = 4194403, so one reply carries at most 4 MiB.
            File.WriteAllBytes(path, new byte[5 << 20]);
            Library.Set("gros", path);
            var seen = Get("gros", "bytes=100-");
            Assert.Contains("Content-Range: bytes 100-4194403/5242880", seen);
            Assert.Contains("4194304 bytes", seen);
            // A key that was never set gives 404.
            Assert.Equal("404 Not Found", Get("rien")[0]);
        }

        [Fact]
        public void Info_GivesPlatformAndVersion()
        {
            var r = Result("info");
            Assert.Equal("windows", r["platform"]);
            Assert.Equal("1.6.0", r["version"]);
        }

        /// <summary>
        /// The archive is created with leaveOpen set, because it writes its central directory when
        /// disposed. ToArray must therefore run after the using ends, while mem is still open.
        /// </summary>
        static byte[] Zip(string entry)
        {
            var mem = new MemoryStream();
            using (var z = new ZipArchive(mem, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(z.CreateEntry(entry).Open())) w.Write("MZ");
            return mem.ToArray();
        }

        [Fact]
        public void Update_FromTheSiteZip()
        {
            // The first archive lacks a Trame folder and must be rejected; the second holds
            // Trame/Trame.exe.
            Site["/maj/vide.zip"] = () => Zip("lisezmoi.txt");
            Site["/maj/Trame-Windows.zip"] = () => Zip("Trame/Trame.exe");
            var form = Open();
            Ask("update", new { url = Program.Origin + "/maj/vide.zip" }, form);
            Until(() => (string)Result("updateStatus")["state"] == "error", 20);
            Assert.Equal("Le fichier téléchargé ne contient pas Trame", Result("updateStatus")["error"]);

            string path = Environment.GetEnvironmentVariable("PATH");
            // Prefixing PATH with stubs/bin, using ':' as the separator, makes the update run the
            // stub commands. PATH is restored once the form is gone.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + path);
            Ask("update", new { url = Program.Origin + "/maj/Trame-Windows.zip" }, form);
            // The form being disposed shows the program quit to let the installer run.
            Until(() => Ui(() => form.IsDisposed), 20);
            Environment.SetEnvironmentVariable("PATH", path);
            Assert.Equal("install", Result("updateStatus")["state"]);
            string cmd = File.ReadAllText(Path.Combine(Path.GetTempPath(), "Trame-maj", "maj.cmd"));
            // The script must copy every .exe from the extracted Trame folder into the program's
            // folder.
            Assert.Contains("copy /Y \"" + Path.Combine(Path.GetTempPath(), "Trame-maj", "zip", "Trame") + "\\*.exe\" \"" + Application.StartupPath + "\\\"", cmd);
        }

        [Fact]
        public void OfflineCopy_StoredListedServedDropped()
        {
            Result("storeBegin", new { key = "film-1", size = 6 });
            // The chunks arrive out of order, offset 3 before offset 0, yet the file must read 1
            // to 6 in order.
            Result("storeChunk", new { key = "film-1", offset = 3, data = Convert.ToBase64String(new byte[] { 4, 5, 6 }) });
            Result("storeChunk", new { key = "film-1", offset = 0, data = Convert.ToBase64String(new byte[] { 1, 2, 3 }) });
            Result("storeDone", new { key = "film-1", size = 6, mime = "video/webm" });
            // The mime video/webm gives the stored copy a .webm extension.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, File.ReadAllBytes(Path.Combine(Library.CopiesDir, "film-1.webm")));
            Assert.Contains("film-1", Copies());
            // A stored copy is served by its key like a library film, with all 6 bytes.
            var seen = Get("film-1");
            Assert.Contains("6 bytes", seen);
            Assert.True(Convert.ToInt64(Result("freeSpace")["bytes"]) > 0);
            Result("dropCopy", new { key = "film-1" });
            Assert.DoesNotContain("film-1", Copies());
            Assert.Equal("404 Not Found", Get("film-1")[0]);
        }

        [Fact]
        public void Stamp_ExtractEncodedAndReadBack()
        {
            Site["/film.mp4"] = () => File.ReadAllBytes(Path.Combine(Films, "Solo.mp4"));
            // The signature image is one 64×32 red frame made by ffmpeg.
            string png = Convert.ToBase64String(File.ReadAllBytes(Video("signature.png", "-f lavfi -i color=c=red:s=64x32 -frames:v 1")));
            string job = (string)Result("stampStart", new { url = Program.Origin + "/film.mp4", png, width = 160, height = 160, vkbps = 300, start = 0.5, duration = 1.5 })["job"];
            // The test polls until the job has left the download and encode phases, then requires
            // "done".
            Until(() => { var phase = (string)Result("stampStatus", new { job })["phase"]; return phase != "download" && phase != "encode"; });
            var status = Result("stampStatus", new { job });
            Assert.Equal("done", status["phase"]);
            long size = Convert.ToInt64(status["size"]);
            var mp4 = new MemoryStream();
            // The test reads in 20000-byte pieces: for a size of 45000, the offsets are 0, 20000
            // and 40000, and the last piece gives 5000 bytes.
            for (long at = 0; at < size; at += 20000)
            {
                var chunk = Convert.FromBase64String((string)Result("stampRead", new { job, offset = at, length = 20000 })["data"]);
                mp4.Write(chunk, 0, chunk.Length);
            }
            Assert.Equal(size, mp4.Length);
            // Reading at offset == size is refused rather than returning an empty piece.
            Assert.Equal("Lecture invalide", Error("stampRead", new { job, offset = size, length = 10 }));
            File.WriteAllBytes(Path.Combine(Temp, "signee.mp4"), mp4.ToArray());
            string probe = Sh("ffprobe", "-v error -show_entries stream=codec_name,width,height:format=duration -of compact \"" + Path.Combine(Temp, "signee.mp4") + "\"");
            Assert.Contains("codec_name=h264|width=160|height=160", probe);
            Assert.Contains("codec_name=aac", probe);
            Result("stampClear", new { job });
            // After stampClear, the job no longer exists.
            Assert.Equal("Préparation introuvable", Error("stampStatus", new { job }));
        }

        [Fact]
        public async Task PickFolder_GivesPathAndName()
        {
            // Ask runs on another task because the folder dialog blocks it until Dialog answers.
            var reply = Task.Run(() => Ask("pickFolder"));
            Dialog("OK");
            var r = (Dictionary<string, object>)(await reply)["result"];
            // The reply's name must be the last part of the chosen path; a cancelled dialog gives
            // a null result.
            Assert.Equal(new DirectoryInfo((string)r["path"]).Name, r["name"]);
            reply = Task.Run(() => Ask("pickFolder"));
            Dialog("Cancel");
            Assert.Null((await reply)["result"]);
        }

        [Fact]
        public async Task PickFile_ThenServed()
        {
            string solo = Path.Combine(Films, "Solo.mp4");
            var reply = Task.Run(() => Ask("pickFile"));
            Dialog("Open", solo);
            var r = (Dictionary<string, object>)(await reply)["result"];
            // The size is compared as an int, so the reply must carry this number as an int.
            Assert.Equal(new object[] { Library.KeyOf(solo), "Solo.mp4", (int)new FileInfo(solo).Length, "video/mp4" }, new[] { r["key"], r["name"], r["size"], r["mime"] });
            Assert.Contains((int)new FileInfo(solo).Length + " bytes", Get((string)r["key"]));
        }

        [Fact]
        public void Scan_ListsTheFilmsWithTheirSubtitles()
        {
            var r = Result("scan", new { path = Films });
            Assert.Contains("pending", r.Keys);
            Assert.Contains("status", r.Keys);
            var files = Files(r);
            // Petit.mp4 and Cache.mp4 must not be listed.
            Assert.DoesNotContain(files, f => f["name"] is "Petit.mp4" || f["name"] is "Cache.mp4");
            var solo = files.Single(f => (string)f["name"] == "Solo.mp4");
            var subs = ((ArrayList)solo["subs"]).Cast<Dictionary<string, object>>().OrderBy(s => s["lang"]).ToList();
            // Subtitles are sorted by lang and flattened into lang, label and text: "en" before
            // "fr".
            Assert.Equal(new object[] { "en", "VO.en", "Déjà vu", "fr", "fr", "Bonjour à tous" }, subs.SelectMany(s => new[] { s["lang"], s["label"], s["text"] }));
            // Identical content gives an identical hash, and the unreadable Casse.mp4 gets a null
            // hash.
            Assert.Equal(solo["hash"], files.Single(f => (string)f["name"] == "Copie.mp4")["hash"]);
            Assert.Null(files.Single(f => (string)f["name"] == "Casse.mp4")["hash"]);
        }

        [Fact]
        public void Preparation_OneEntryPerAudioTrack()
        {
            string duo = Path.Combine(Films, "Duo.mkv"), solo = Path.Combine(Films, "Solo.mp4");
            Result("scan", new { path = Films });
            string casse = Path.Combine(Prep.PreparedDir, Library.KeyOf(Path.Combine(Films, "Casse.mp4")), "erreur.txt");
            // The test waits for both films to be prepared and for Casse.mp4's error file to
            // exist.
            Until(() => Prep.Prepared(Library.KeyOf(duo)) != null && Prep.Prepared(Library.KeyOf(solo)) != null && File.Exists(casse));
            string dir = Path.Combine(Prep.PreparedDir, Library.KeyOf(duo));
            Assert.True(new[] { "audio0.mp4", "audio1.mp4", "st0.vtt" }.All(f => File.Exists(Path.Combine(dir, f))));
            // Solo.mp4 gets an empty prepared list.
            Assert.Empty(Prep.Prepared(Library.KeyOf(solo)));
            var r = Result("scan", new { path = Films });
            // After the preparation, a new scan reports nothing pending.
            Assert.Equal(0, r["pending"]);
            var files = Files(r);
            var tracks = files.Where(f => (string)f["name"] == "Duo.mkv").ToList();
            // Duo.mkv is listed once per audio track, in the order fre then eng, and each entry
            // carries the subtitles.
            Assert.Equal(new[] { "fre", "eng" }, tracks.Select(t => t["lang"]));
            Assert.All(tracks, t => Assert.Contains("Bonjour", (string)((Dictionary<string, object>)((ArrayList)t["subs"])[0])["text"]));
            Assert.Equal("200 OK", Get((string)tracks[1]["key"])[0]);
            // Solo.mp4 keeps its plain library key.
            Assert.Equal(Library.KeyOf(solo), files.Single(f => (string)f["name"] == "Solo.mp4")["key"]);
        }

        [Fact]
        public void UnknownCommand_IsAnError()
        {
            Assert.Equal("Commande inconnue : lire", Error("lire"));
        }

        [Fact]
        public void Log_StartsAgainPastOneMegabyte()
        {
            string log = Path.Combine(Program.DataDir, "erreurs.log");
            // At 1,100,000 characters, the log is past one megabyte. After one more entry, the
            // file holds only that entry, under 100 bytes.
            File.WriteAllText(log, new string('x', 1100000));
            Program.Log("essai");
            Assert.EndsWith("  essai" + Environment.NewLine, File.ReadAllText(log));
            Assert.True(new FileInfo(log).Length < 100);
        }
    }
}
