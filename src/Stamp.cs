/*
 * Burns a PNG overlay onto a video fetched from an https address, as a background job named by a
 * random id. Start checks the settings, creates the job folder and starts Work on its own thread,
 * then returns the id. Work waits for Prep to supply ffmpeg, downloads the source, encodes the
 * chosen excerpt while reading ffmpeg's progress, and checks the output size. Callers poll Status,
 * fetch the result through Read once the phase is "done", and call Cancel or Clear. The jobs map
 * and each Job's fields are shared between the worker thread and these callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace Trame {

  // Gravure d'une signature (image PNG) sur une vidéo, sur le PC. La vidéo est
  // téléchargée depuis son URL, ffmpeg la met à la taille voulue, pose la
  // signature par-dessus et n'en garde que l'extrait demandé. Le résultat est
  // un fichier mp4 normal, plafonné à 150 Mo, relu ensuite par morceaux.
  internal static class Stamp {
    /// <summary>
    /// The lock on this map covers only adding, finding and removing jobs; the Job fields are
    /// written by Work and read by callers without it.
    /// </summary>
    private static readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
    /// <summary>
    /// 150 × 1024 × 1024 = 157,286,400 bytes, checked only after encoding ends.
    /// </summary>
    private const long MAX_OUT = 150L * 1024 * 1024;   // plafond du fichier de lecture

    private class Job {
      public string Id;
      /// <summary>
      /// Work sets "ffmpeg" only while waiting for the tools; "done" and "error" are final, and
      /// Read requires "done".
      /// </summary>
      public string Phase = "download";             // ffmpeg | download | encode | done | error
      /// <summary>
      /// Runs from 0 to 100; during encoding it stops at 99 until the output passes its checks.
      /// </summary>
      public double Pct;
      public string Out, Dir, Error;
      public long Size;
      public bool Cancel;
      /// <summary>
      /// Set only while ffmpeg runs, so Cancel and Clear have a process to kill.
      /// </summary>
      public Process Proc;
    }

    private static string Root { get { return Path.Combine(Program.DataDir, "stamp"); } }

    /// <summary>
    /// Throws on a null id, an unknown id, or an id already removed by Clear.
    /// </summary>
    private static Job Get(string id) {
      lock (jobs) { Job j; if (id == null || !jobs.TryGetValue(id, out j)) throw new Exception("Préparation introuvable"); return j; }
    }

    public static string Start(string url, string pngB64, int w, int h, int vkbps, double start, double duration) {
      Uri u;
      // Accepts https, or plain http only when the host is loopback.
      if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && u.IsLoopback)))
        throw new Exception("Adresse de vidéo refusée (https attendu)");
      // Allowed ranges: width 2 to 3840, height 2 to 2160, bitrate 100 to 12000 kbps, a positive
      // duration and a non-negative start.
      if (w < 2 || h < 2 || w > 3840 || h > 2160 || vkbps < 100 || vkbps > 12000 || duration <= 0 || start < 0)
        throw new Exception("Réglages de préparation invalides");
      // les préparations de plus d'un jour sont effacées
      try { if (Directory.Exists(Root)) foreach (DirectoryInfo d in new DirectoryInfo(Root).GetDirectories()) if (d.LastWriteTime < DateTime.Now.AddDays(-1)) { try { d.Delete(true); } catch { } } } catch { }
      // The "N" format gives 32 hex digits with no hyphens, which also names the job folder.
      Job j = new Job { Id = Guid.NewGuid().ToString("N") };
      j.Dir = Path.Combine(Root, j.Id);
      Directory.CreateDirectory(j.Dir);
      j.Out = Path.Combine(j.Dir, "signee.mp4");
      lock (jobs) jobs[j.Id] = j;
      // The PNG is decoded before the thread starts, so a malformed base64 string makes Start
      // throw to its caller.
      byte[] png = Convert.FromBase64String(pngB64);
      new Thread(() => Work(j, u, png, w, h, vkbps, start, duration)) { IsBackground = true }.Start();
      return j.Id;
    }

    private static void Work(Job j, Uri url, byte[] png, int w, int h, int vkbps, double start, double duration) {
      try {
        // ffmpeg est téléchargé au besoin, il n'y a rien à installer
        if (!Prep.Ready) {
          j.Phase = "ffmpeg";
          Prep.EnsureFfmpeg();
          DateTime t0 = DateTime.Now;
          // Polls every 500 ms and gives up on cancel, on Prep's failure text, or after 15
          // minutes.
          while (!Prep.Ready) {
            if (j.Cancel) throw new Exception("Préparation annulée");
            // Prep reports a failed download only through this status text, so its prefix is
            // matched here.
            if (Prep.Status != null && Prep.Status.StartsWith("ffmpeg indisponible")) throw new Exception(Prep.Status);
            if ((DateTime.Now - t0).TotalMinutes > 15) throw new Exception("ffmpeg met trop de temps à arriver");
            Thread.Sleep(500);
          }
        }
        j.Phase = "download"; j.Pct = 0;
        string dl = Path.Combine(j.Dir, "source.bin");
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
        rq.UserAgent = "Mozilla/5.0 Trame";
        rq.AllowAutoRedirect = true;
        rq.Timeout = 60000;
        rq.ReadWriteTimeout = 120000;
        using (HttpWebResponse resp = (HttpWebResponse)rq.GetResponse())
        using (Stream src = resp.GetResponseStream())
        using (FileStream dst = new FileStream(dl, FileMode.Create, FileAccess.Write)) {
          // ContentLength is -1 when the server sends no length, and Pct then stays at 0 for the
          // whole download.
          long total = resp.ContentLength, got = 0;
          byte[] buf = new byte[131072];
          int n;
          while ((n = src.Read(buf, 0, buf.Length)) > 0) {
            if (j.Cancel) throw new Exception("Préparation annulée");
            dst.Write(buf, 0, n);
            got += n;
            // For example, 50 MB received out of 200 MB gives 25.
            if (total > 0) j.Pct = got * 100.0 / total;
          }
        }
        // le PNG passe par un fichier, que ffmpeg lit comme seconde entrée
        string pngPath = Path.Combine(j.Dir, "signature.png");
        File.WriteAllBytes(pngPath, png);

        j.Phase = "encode"; j.Pct = 0;
        // -ss et -t avant -i : ffmpeg saute directement au début de l'extrait
        // au lieu de décoder tout ce qui précède.
        string filt = string.Format(CultureInfo.InvariantCulture,
          "[0:v:0]scale={0}:{1}:force_original_aspect_ratio=decrease,pad={0}:{1}:(ow-iw)/2:(oh-ih)/2,format=yuv420p[a];[a][1:v]overlay=0:0:format=auto[v]", w, h);
        // The filter fits the video inside w×h while keeping its aspect ratio, pads the rest
        // evenly, then lays the PNG at the top left. With vkbps 2000, maxrate is 2500k and bufsize
        // 4000k. The "?" in 0:a:0? lets a source with no audio still encode.
        string args = string.Format(CultureInfo.InvariantCulture,
          "-y -hide_banner -loglevel error -nostats -progress pipe:1"
          + " -ss {7} -t {8} -i \"{0}\" -i \"{1}\" -filter_complex \"{2}\" -map \"[v]\" -map 0:a:0? -c:v libx264 -preset veryfast -b:v {3}k -maxrate {4}k -bufsize {5}k -pix_fmt yuv420p -c:a aac -b:a 64k -ac 2 -movflags +faststart \"{6}\"",
          dl, pngPath, filt, vkbps, (int)(vkbps * 1.25), vkbps * 2, j.Out,
          start.ToString(CultureInfo.InvariantCulture), duration.ToString(CultureInfo.InvariantCulture));
        ProcessStartInfo si = new ProcessStartInfo(Prep.FfmpegExe, args) {
          UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
        };
        string err = "";
        using (Process p = Process.Start(si)) {
          j.Proc = p;
          p.PriorityClass = ProcessPriorityClass.BelowNormal;       // toujours après le cinéma
          // Stderr is read through events and kept to about 600 characters, while stdout is read
          // line by line below.
          p.ErrorDataReceived += (s, e) => { if (e.Data != null && err.Length < 600) err += e.Data + " "; };
          p.BeginErrorReadLine();
          string line;
          // -progress pipe:1 writes key=value lines; the loop ends when ffmpeg closes its output.
          while ((line = p.StandardOutput.ReadLine()) != null) {
            if (line.StartsWith("out_time_us=") || line.StartsWith("out_time_ms=")) {
              long us;                                               // µs malgré le nom : bug ffmpeg historique
              // Both prefixes are 12 characters long, so one Substring serves either key. Example:
              // 30,000,000 µs into a 60 s excerpt gives 50.
              if (long.TryParse(line.Substring(12), out us) && us > 0) j.Pct = Math.Min(99, us / 1000000.0 / duration * 100.0);
            }
          }
          p.WaitForExit();
          j.Proc = null;
          // Tested before the exit code, because a killed ffmpeg also exits non-zero; this way the
          // job reads as cancelled.
          if (j.Cancel) throw new Exception("Préparation annulée");
          if (p.ExitCode != 0) throw new Exception("La gravure a échoué : " + (err.Length > 250 ? err.Substring(0, 250) : err));
        }
        try { File.Delete(dl); } catch { }
        FileInfo fi = new FileInfo(j.Out);
        // Any output under 1000 bytes counts as empty.
        if (!fi.Exists || fi.Length < 1000) throw new Exception("La vidéo protégée est vide");
        if (fi.Length > MAX_OUT) throw new Exception("La vidéo protégée fait " + fi.Length / 1048576 + " Mo : plus que les 150 Mo permis. Raccourcis la vidéo.");
        j.Size = fi.Length;
        j.Pct = 100;
        j.Phase = "done";
      } catch (Exception e) {
        j.Error = e.Message;
        j.Phase = "error";
      }
    }

    public static Dictionary<string, object> Status(string id) {
      Job j = Get(id);
      return new Dictionary<string, object> { { "phase", j.Phase }, { "pct", j.Pct }, { "size", j.Size }, { "error", j.Error } };
    }

    // Le résultat est relu par morceaux (4 Mo au plus), rendus en base64.
    public static string Read(string id, long offset, int length) {
      Job j = Get(id);
      if (j.Phase != "done") throw new Exception("La vidéo protégée n'est pas prête");
      // The offset must fall inside the file, and the length must be between 1 and 4 MiB.
      if (length < 1 || length > 4194304 || offset < 0 || offset >= j.Size) throw new Exception("Lecture invalide");
      using (FileStream f = new FileStream(j.Out, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        f.Position = offset;
        // The last chunk is shortened: with Size 10,000,000, offset 9,000,000 and length
        // 4,194,304, the buffer holds 1,000,000 bytes.
        byte[] buf = new byte[Math.Min(length, j.Size - offset)];
        int got = 0;
        // A single Read may return fewer bytes than asked, so it repeats until the buffer is full
        // or the stream ends.
        while (got < buf.Length) { int n = f.Read(buf, got, buf.Length - got); if (n <= 0) break; got += n; }
        return Convert.ToBase64String(buf, 0, got);
      }
    }

    public static void Cancel(string id) {
      Job j = Get(id);
      // The flag stops the download loop and the ffmpeg wait, and Kill ends an encode already
      // running.
      j.Cancel = true;
      try { if (j.Proc != null && !j.Proc.HasExited) j.Proc.Kill(); } catch { }
    }

    // Nettoyage après téléchargement (ou abandon) : la copie locale ne traîne
    // pas.
    public static void Clear(string id) {
      Job j;
      // Removed first, so any later Get for this id throws.
      lock (jobs) { if (!jobs.TryGetValue(id, out j)) return; jobs.Remove(id); }
      j.Cancel = true;
      try { if (j.Proc != null && !j.Proc.HasExited) j.Proc.Kill(); } catch { }
      // The folder is deleted on its own thread after a 1.5 s pause, so Clear returns at once; a
      // failed delete is ignored.
      new Thread(() => { Thread.Sleep(1500); try { Directory.Delete(j.Dir, true); } catch { } }) { IsBackground = true }.Start();
    }
  }
}
