using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Trame {

  // Préparation des vidéos pour la lecture dans le navigateur. En arrière-plan,
  // pour chaque film qui en a besoin, on pose dans son dossier :
  //   - un .mp4 par piste audio (audioN.mp4) : vidéo recopiée telle quelle,
  //     audio recopié ou recalculé en AAC stéréo, sans sous-titres ;
  //   - les sous-titres texte, en webvtt (stN.vtt).
  // Le fichier source n'est jamais retouché. ffmpeg et ffprobe sont téléchargés
  // une fois ; s'ils manquent, les films ne sont juste pas préparés.
  internal static class Prep {
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
    private static readonly object gate = new object();
    private static readonly Queue<string> queue = new Queue<string>();      // chemins source
    private static readonly HashSet<string> queued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static Thread worker;
    private static bool downloading;
    public static string Status = "";   // ce qui se passe, sous le bouton Bibliothèque

    private static string Dir { get { return Path.Combine(Program.DataDir, "ffmpeg"); } }
    private static string Ffmpeg { get { return Path.Combine(Dir, "ffmpeg.exe"); } }
    private static string Ffprobe { get { return Path.Combine(Dir, "ffprobe.exe"); } }
    public static string PreparedDir { get { return Path.Combine(Program.DataDir, "prepared"); } }

    public static bool Ready { get { return File.Exists(Ffmpeg) && File.Exists(Ffprobe); } }

    // ---------------- identité du fichier ----------------

    // Même méthode qu'OpenSubtitles : 64 Ko du début + 64 Ko de la fin + taille.
    // Comme ça même un gros film se signe aussitôt, et le
    // hash ne change pas si le fichier est déplacé ou renommé.
    public static string Hash(string path) {
      try {
        using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
          long size = f.Length;
          // Both 64 KB blocks must fit without overlapping, so files under 128 KB (131072 bytes)
          // get no key and the caller receives null.
          if (size < 131072) return null;               // trop petit pour être un film
          // The sum starts from the file size and wraps modulo 2^64, since ulong addition is
          // unchecked by default. A 200000-byte file starts at 0x30d40, then 8192 words from each
          // end are added.
          ulong h = (ulong)size;
          byte[] buf = new byte[65536];
          f.Read(buf, 0, 65536);
          for (int i = 0; i < 65536; i += 8) h += BitConverter.ToUInt64(buf, i);
          f.Position = size - 65536;
          f.Read(buf, 0, 65536);
          for (int i = 0; i < 65536; i += 8) h += BitConverter.ToUInt64(buf, i);
          // "x16" pads to 16 hex digits, so every key has the same length and can be used as a
          // folder name.
          return h.ToString("x16");
        }
      } catch { return null; }
    }

    // ---------------- sous-titres à côté du film ----------------

    // Films/Troie.2004.mkv -> Troie.2004.fr.srt, Troie.2004.en.srt...
    // La langue est le dernier morceau du suffixe dans le nom du fichier.
    private static string ReadText(string path) {
      byte[] b = File.ReadAllBytes(path);
      // Strict UTF-8 decoding throws on invalid bytes, which is what sends the text to the
      // Windows-1252 fallback. The BOM character is only stripped on the UTF-8 path.
      try { return new UTF8Encoding(false, true).GetString(b).TrimStart('\uFEFF'); }
      catch { return Encoding.GetEncoding(1252).GetString(b); }
    }

    public static List<Dictionary<string, object>> SideSubs(string video) {
      List<Dictionary<string, object>> outl = new List<Dictionary<string, object>>();
      string dir = Path.GetDirectoryName(video);
      string baseName = Path.GetFileNameWithoutExtension(video);
      // Any I/O error stops the scan and returns the files collected so far.
      try {
        foreach (string f in Directory.GetFiles(dir)) {
          string ext = Path.GetExtension(f).ToLowerInvariant();
          if (ext != ".srt" && ext != ".vtt") continue;
          string name = Path.GetFileNameWithoutExtension(f);
          // The prefix test ignores case. For Troie.2004.en.forced.srt the suffix is "en.forced"
          // and the lang is "forced", because the last piece wins.
          if (!name.StartsWith(baseName, StringComparison.OrdinalIgnoreCase)) continue;
          string suffix = name.Substring(baseName.Length).Trim('.', ' ', '_', '-', '(', ')', '[', ']');
          // Oversized files are skipped before they are read.
          if (new FileInfo(f).Length > 600000) continue;   // trop gros pour des sous-titres
          outl.Add(new Dictionary<string, object> {
            { "lang", suffix.Split('.', ' ', '_', '-').LastOrDefault() ?? "" },
            { "text", ReadText(f) },
            { "label", suffix.Length > 0 ? suffix : "" },
            { "source", "local" }
          });
        }
      } catch { }
      return outl;
    }

    // ---------------- ffmpeg ----------------

    // Téléchargé une fois, depuis les builds windows "essentials".
    public static void EnsureFfmpeg() {
      // The flag is set under the lock, so concurrent callers start only one download thread. The
      // finally block clears it whether the download works or fails.
      lock (gate) { if (Ready || downloading) return; downloading = true; }
      new Thread(() => {
        try {
          Status = "Téléchargement de ffmpeg…";
          // The OR adds TLS 1.2 to the enabled protocols without removing the others, because .NET
          // 4.5 does not enable it by default.
          ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
          Directory.CreateDirectory(Dir);
          string zip = Path.Combine(Dir, "ffmpeg.zip");
          using (WebClient w = new WebClient()) {
            w.Headers.Add("User-Agent", "Trame");
            w.DownloadFile("https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip", zip);
          }
          // Dedans il y a un dossier ffmpeg-.../bin/ — on en sort juste les deux exe.
          using (ZipArchive a = ZipFile.OpenRead(zip))
            foreach (ZipArchiveEntry e in a.Entries)
              if (e.FullName.EndsWith("/bin/ffmpeg.exe") || e.FullName.EndsWith("/bin/ffprobe.exe"))
                e.ExtractToFile(Path.Combine(Dir, e.Name), true);
          // If any earlier step throws, the zip is left behind and Status carries the error
          // message.
          File.Delete(zip);
          Status = "";
        } catch (Exception ex) { Status = "ffmpeg indisponible : " + ex.Message; }
        finally { lock (gate) downloading = false; Wake(); }
      }) { IsBackground = true }.Start();
    }

    // on lit TOUT ce qui sort, pas juste les dernières lignes : sinon le processus
    // se bloque dès qu'il remplit le tampon et l'attente ne finit jamais
    private static string Run(string exe, string args, int timeoutMs) {
      ProcessStartInfo si = new ProcessStartInfo(exe, args) {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8
      };
      using (Process p = Process.Start(si)) {
        // basse priorité : ce qui a du CPU dispo, sinon rien — le cinéma passe avant
        p.PriorityClass = ProcessPriorityClass.BelowNormal;
        // Both pipes are drained asynchronously, so neither can fill up and the wait below keeps its
        // timeout even when the process never exits.
        Task<string> errTask = p.StandardError.ReadToEndAsync();
        Task<string> outTask = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } throw new Exception("délai dépassé"); }
        // A non-zero exit turns the first 300 characters of stderr into the exception message.
        if (p.ExitCode != 0) throw new Exception(errTask.Result.Length > 300 ? errTask.Result.Substring(0, 300) : errTask.Result);
        return outTask.Result;
      }
    }

    public class Track { public int Index; public string Codec, Lang, Title; }

    public class Info {
      public string VCodec;                       // première piste vidéo vraie (pas la pochette)
      public List<Track> Audio = new List<Track>();
      public List<Track> Subs = new List<Track>();
    }

    private static Info Probe(string path) {
      string s = Run(Ffprobe, "-v error -print_format json -show_streams \"" + path + "\"", 60000);
      Dictionary<string, object> j = json.Deserialize<Dictionary<string, object>>(s);
      Info info = new Info();
      int aIdx = 0, sIdx = 0;
      // Audio and subtitle indices count per type in stream order. This matches the 0:a:N and
      // 0:s:N selectors that ffmpeg is given later.
      foreach (Dictionary<string, object> st in (ArrayList)j["streams"]) {
        string type = Convert.ToString(st["codec_type"]);
        string codec = st.ContainsKey("codec_name") ? Convert.ToString(st["codec_name"]) : "";
        Dictionary<string, object> tags = st.ContainsKey("tags") ? st["tags"] as Dictionary<string, object> : null;
        string lang = tags != null && tags.ContainsKey("language") ? Convert.ToString(tags["language"]) : "";
        string title = tags != null && tags.ContainsKey("title") ? Convert.ToString(tags["title"]) : "";
        // Streams flagged attached_pic are cover art and are passed over. Only the first real
        // video stream is kept.
        if (type == "video" && info.VCodec == null
            && !(st.ContainsKey("disposition") && Convert.ToInt32(((Dictionary<string, object>)st["disposition"])["attached_pic"]) == 1)) {
          info.VCodec = codec;
        } else if (type == "audio") {
          info.Audio.Add(new Track { Index = aIdx++, Codec = codec, Lang = lang, Title = title });
        } else if (type == "subtitle") {
          info.Subs.Add(new Track { Index = sIdx++, Codec = codec, Lang = lang, Title = title });
        }
      }
      return info;
    }

    // audio que la plupart des navigateurs savent lire ; le reste est recalculé
    private static readonly HashSet<string> OkAudio = new HashSet<string> { "aac", "mp3", "opus", "vorbis", "flac" };
    private static readonly HashSet<string> OkVideo = new HashSet<string> { "h264", "vp8", "vp9", "av1" };
    private static readonly HashSet<string> TextSubs = new HashSet<string> { "subrip", "srt", "ass", "ssa", "mov_text", "webvtt", "text" };

    private static string Folder(string key) { return Path.Combine(PreparedDir, key); }
    private static string DoneMark(string key) { return Path.Combine(Folder(key), "prete.json"); }

    /// <summary>
    /// Work is needed for several audio tracks, any audio codec outside OkAudio, any text subtitle
    /// track, or an mkv, avi or mov container.
    /// </summary>
    private static bool NeedsPrep(string path, Info i) {
      string ext = Path.GetExtension(path).ToLowerInvariant();
      // This is true when at least one audio track's codec is not in OkAudio.
      bool audioToConvert = i.Audio.Any(a => !OkAudio.Contains(a.Codec));
      bool subsToExtract = i.Subs.Any(s => TextSubs.Contains(s.Codec));
      // le navigateur ne lit pas ces conteneurs-là : sans préparation pas de lecture
      return i.Audio.Count > 1 || audioToConvert || subsToExtract || ext == ".mkv" || ext == ".avi" || ext == ".mov";
    }

    public static List<Dictionary<string, object>> Prepared(string key) {
      // A missing marker and unreadable JSON both give null, which Request treats as not prepared.
      if (!File.Exists(DoneMark(key))) return null;
      try {
        return json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(DoneMark(key)));
      } catch { return null; }
    }

    // ---------------- file d'attente ----------------

    private static void Wake() { }

    // Le même film peut être demandé plusieurs fois : un seul passage par
    // fichier. Rend true si le film est à préparer (ou si ffmpeg est en route),
    // false s'il l'est déjà ou si sa préparation a échoué.
    public static bool Request(string path, string key) {
      // A finished marker or a recorded error stops the film from being queued again. Deleting
      // erreur.txt is what allows a retry.
      if (Prepared(key) != null) return false;
      if (File.Exists(Path.Combine(Folder(key), "erreur.txt"))) return false;
      // Until ffmpeg is present nothing is queued. The result reports whether a download is in
      // progress.
      if (!Ready) { EnsureFfmpeg(); lock (gate) return downloading; }
      lock (gate) {
        // The set keeps a path from being queued twice while it waits or runs. Work removes it in
        // its finally block.
        if (queued.Add(path)) queue.Enqueue(path);
        // A single worker drains the queue. It clears its slot under the lock as it finds the queue
        // empty, so a path queued after that starts a new one.
        if (worker == null || !worker.IsAlive) {
          worker = new Thread(Work) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
          worker.Start();
        }
      }
      return true;
    }

    private static void Work() {
      while (true) {
        string path; lock (gate) { if (queue.Count == 0) { worker = null; break; } path = queue.Dequeue(); }
        string key = Library.KeyOf(path);
        try { PrepareOne(path, key); }
        catch (Exception e) { try { Directory.CreateDirectory(Folder(key)); File.WriteAllText(Path.Combine(Folder(key), "erreur.txt"), e.Message); } catch { } }
        finally { lock (gate) queued.Remove(path); }
      }
    }

    private static void PrepareOne(string path, string key) {
      Info i = Probe(path);
      List<Dictionary<string, object>> audios = new List<Dictionary<string, object>>();
      Directory.CreateDirectory(Folder(key));

      if (!NeedsPrep(path, i)) {             // mp4 + aac déjà bons : le streaming du PC suffit
        // "[]" still counts as done: Prepared returns an empty list, not null.
        File.WriteAllText(DoneMark(key), "[]");
        return;
      }

      // 1) sous-titres texte -> webvtt, un fichier par piste, extraits indépendamment
      List<Dictionary<string, object>> subs = new List<Dictionary<string, object>>();
      // At most 8 text tracks are taken. A track that fails is skipped without stopping the
      // others.
      foreach (Track s in i.Subs.Where(x => TextSubs.Contains(x.Codec)).Take(8)) {
        string f = Path.Combine(Folder(key), "st" + s.Index + ".vtt");
        try {
          Status = "Extraction des sous-titres…";
          Run(Ffmpeg, "-y -hide_banner -loglevel error -i \"" + path + "\" -map 0:s:" + s.Index + " -f webvtt \"" + f + "\"", 300000);
          subs.Add(new Dictionary<string, object> { { "lang", s.Lang }, { "label", s.Title }, { "file", f }, { "source", "integre" } });
        } catch { }
      }

      // 2) vidéo recopiée telle quelle (zéro perte, vitesse du disque) + une piste audio par fichier
      if (i.VCodec != null && OkVideo.Contains(i.VCodec) && i.Audio.Count > 0) {
        foreach (Track a in i.Audio.Take(6)) {
          string o = Path.Combine(Folder(key), "audio" + a.Index + ".mp4");
          string tmp = o + ".tmp.mp4";       // .mp4 : ffmpeg choisit le format au nom du fichier
          Status = "Préparation : " + Path.GetFileName(path) + " (" + (a.Lang.Length > 0 ? a.Lang : "piste " + (a.Index + 1)) + ")";
          // seule piste et déjà de l'aac : on la recopie ; sinon on la calcule
          string audioOpt = (a.Codec == "aac" && i.Audio.Count == 1) ? "-c:a copy" : "-c:a aac -b:a 192k -ac 2";
          // Keeping only letters and digits makes the tag a single token on the command line. An
          // empty result becomes "und".
          string langArg = new string(a.Lang.Where(char.IsLetterOrDigit).ToArray());
          // 0:V passes over cover art, as Probe does, so the copied video is the one it found.
          Run(Ffmpeg, "-y -hide_banner -loglevel error -i \"" + path + "\" -map 0:V:0 -map 0:a:" + a.Index
                      + " -c:v copy " + audioOpt + " -sn -dn -movflags +faststart"
                      + " -metadata:s:a:0 language=" + (langArg.Length > 0 ? langArg : "und")
                      + " \"" + tmp + "\"", 4 * 3600 * 1000);
          // Encoding goes to the temporary name first, so audioN.mp4 only ever exists as a
          // finished file.
          if (File.Exists(o)) File.Delete(o);
          File.Move(tmp, o);
          audios.Add(new Dictionary<string, object> { { "file", o }, { "lang", a.Lang }, { "title", a.Title } });
        }
      }
      // Every audio entry carries the same subtitle list.
      var meta = audios.Select(o => new Dictionary<string, object> { { "file", o["file"] }, { "lang", o["lang"] }, { "title", o["title"] }, { "subs", subs } }).ToList();
      // aucune piste préparée : le film garde quand même ses sous-titres texte,
      // rattachés au fichier source (lang vide)
      if (!audios.Any() && subs.Any()) meta.Add(new Dictionary<string, object> { { "file", path }, { "lang", "" }, { "title", "" }, { "subs", subs } });
      // The marker is written last, so its presence means every file it lists is already in place.
      File.WriteAllText(DoneMark(key), json.Serialize(meta));
      Status = "";
    }

    public static string FfmpegExe { get { return Ffmpeg; } }

    // les sous-titres décodés d'une préparation, sous le format du catalogue
    public static List<Dictionary<string, object>> SubsOf(Dictionary<string, object> prepared) {
      List<Dictionary<string, object>> outl = new List<Dictionary<string, object>>();
      // After deserialization, a JSON array comes back as ArrayList. Any other shape makes the
      // cast null and gives an empty list.
      ArrayList l = prepared.ContainsKey("subs") ? prepared["subs"] as ArrayList : null;
      if (l == null) return outl;
      foreach (Dictionary<string, object> s in l) {
        try {
          // An entry whose .vtt file cannot be read is skipped.
          outl.Add(new Dictionary<string, object> {
            { "lang", s["lang"] }, { "label", s["label"] },
            { "text", File.ReadAllText(Convert.ToString(s["file"])) }, { "source", "integre" }
          });
        } catch { }
      }
      return outl;
    }
  }
}
