/*
 * Checks the rules behind the jobs: byte ranges, copy keys and sizes, the checks that stamp and
 * update run, full-screen handling, starting offline and argument parsing. Each test goes through
 * the same Harness helpers as the job tests and puts back any static Program setting it changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Trame.Tests.Harness;

namespace Trame.Tests
{
    // Les règles, branches et cas d'erreur sur lesquels reposent les travaux.
    public class RuleTests
    {
        public RuleTests() { Ready(); }

        [Fact]
        public void ServeLocal_Ranges()
        {
            string path = Path.Combine(Temp, "plages.mp4");
            File.WriteAllBytes(path, new byte[1000]);
            Library.Set("plages", path);
            var seen = Get("plages", "bytes=10-19");
            Assert.Equal("206 Partial Content", seen[0]);
            Assert.Contains("Content-Range: bytes 10-19/1000", seen);
            Assert.Equal("10 bytes", seen.Last());
            seen = Get("plages", "bytes=-100");
            Assert.Contains("Content-Range: bytes 900-999/1000", seen);
            Assert.Equal("100 bytes", seen.Last());
            seen = Get("plages", "bytes=1000-");
            Assert.Equal("416 Range Not Satisfiable", seen[0]);
            Assert.Contains("Content-Range: bytes */1000", seen);
        }

        [Fact]
        public void OfflineCopy_KeysSizesAndTransit()
        {
            // A key containing ".." is refused.
            Assert.Equal("Identifiant invalide", Error("storeBegin", new { key = "../film", size = 1 }));
            Result("storeBegin", new { key = "film-2", size = 4 });
            Result("storeChunk", new { key = "film-2", offset = 0, data = Convert.ToBase64String(new byte[3]) });
            // A copy is not listed until storeDone accepts it.
            Assert.DoesNotContain("film-2", Copies());
            // A declared size of 4 with only 3 bytes written is refused. Declaring 3 with
            // application/octet-stream succeeds and stores the copy as .mp4.
            Assert.Equal("Copie incomplète", Error("storeDone", new { key = "film-2", size = 4, mime = "video/x-matroska" }));
            Result("storeDone", new { key = "film-2", size = 3, mime = "application/octet-stream" });
            Assert.True(File.Exists(Path.Combine(Library.CopiesDir, "film-2.mp4")));
            Result("dropCopy", new { key = "film-2" });
        }

        [Fact]
        public void Stamp_RefusesBadAddressesAndSettings()
        {
            // ok is a valid baseline, and each case below changes one field: http, width 3841,
            // vkbps 99, or start −1 with duration 0.
            var ok = new { url = "https://videos.example/a.mp4", png = "", width = 640, height = 360, vkbps = 1000, start = 0, duration = 5 };
            Assert.Equal("Adresse de vidéo refusée (https attendu)", Error("stampStart", new { url = "http://videos.example/a.mp4", ok.png, ok.width, ok.height, ok.vkbps, ok.start, ok.duration }));
            Assert.Equal("Réglages de préparation invalides", Error("stampStart", new { ok.url, ok.png, width = 3841, ok.height, ok.vkbps, ok.start, ok.duration }));
            Assert.Equal("Réglages de préparation invalides", Error("stampStart", new { ok.url, ok.png, ok.width, ok.height, vkbps = 99, ok.start, ok.duration }));
            Assert.Equal("Réglages de préparation invalides", Error("stampStart", new { ok.url, ok.png, ok.width, ok.height, ok.vkbps, start = -1, duration = 0 }));
        }

        [Fact]
        public void Stamp_ReadBeforeDoneAndCancel()
        {
            // The site holds its answer for 1500 ms, so the read comes before the job is done and
            // the cancel arrives mid-download.
            Site["/lent.mp4"] = () => { Thread.Sleep(1500); return new byte[200000]; };
            string job = (string)Result("stampStart", new { url = Program.Origin + "/lent.mp4", png = "", width = 64, height = 64, vkbps = 100, duration = 1 })["job"];
            Assert.Equal("La vidéo protégée n'est pas prête", Error("stampRead", new { job, offset = 0, length = 10 }));
            Result("stampCancel", new { job });
            Until(() => (string)Result("stampStatus", new { job })["phase"] == "error", 20);
            Assert.Equal("Préparation annulée", Result("stampStatus", new { job })["error"]);
        }

        [Fact]
        public void Update_RefusesOtherAddresses()
        {
            Assert.Equal("Adresse de mise à jour refusée", Error("update", new { url = "https://ailleurs.example/Trame-Windows.zip" }));
            // The second address starts with the origin's text but names another host, and it must
            // be refused too.
            Assert.Equal("Adresse de mise à jour refusée", Error("update", new { url = Program.Origin + ".ailleurs.example/Trame-Windows.zip" }));
        }

        [Fact]
        public void Window_PageFullScreenHoldsEscape()
        {
            var form = Window;
            // While the page is full screen, Escape keeps the border off; only "fullscreen off"
            // restores Sizable.
            Play(form, "fullscreen on");
            Key(form, Keys.Escape);
            Assert.Equal(FormBorderStyle.None, Ui(() => form.FormBorderStyle));
            Play(form, "fullscreen off");
            Assert.Equal(FormBorderStyle.Sizable, Ui(() => form.FormBorderStyle));
        }

        [Fact]
        public void Start_WithoutConnectionKeepsTheCache()
        {
            string origin = Program.Origin, log = Path.Combine(Program.DataDir, "erreurs.log");
            File.Delete(log);
            Program.Origin = "http://127.0.0.1:1";
            try
            {
                int mark = Mark;
                var form = Open();
                Assert.DoesNotContain(Wait(mark, l => l.StartsWith("navigated ")), l => l.StartsWith("cleared"));
                Assert.Contains("démarrage sans connexion", File.ReadAllText(log));
                Menu(form, "Quitter Trame");
            }
            finally { Program.Origin = origin; }
        }

        [Fact]
        public void Main_ReadsItsArguments()
        {
            string origin = Program.Origin;
            var signal = Program.ShowSignal;
            // An event under the name Main will use for profile "ab" exists for the whole call.
            using (new EventWaitHandle(false, EventResetMode.AutoReset, "Trame-Show-" + Environment.UserName + "ab"))
            {
                Main("--url=http://films.example:8080/", "--profile=a-b", "--tray");
                // The trailing slash is dropped from the origin, and the profile "a-b" loses its
                // dash, giving the data folder Trame-ab.
                Assert.Equal("http://films.example:8080", Program.Origin);
                Assert.True(Program.StartInTray);
                Assert.Equal("Trame-ab", Path.GetFileName(Program.DataDir));
            }
            // Program's static state is restored by hand, because the other tests rely on it.
            Program.Origin = origin; Program.Profile = ""; Program.StartInTray = false; Program.ShowSignal = signal;
        }
    }
}
