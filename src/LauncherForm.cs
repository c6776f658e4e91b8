/*
 * Shows the launcher window and, on a background thread, brings the Game folder in line with a
 * signed file list before enabling Play. Showing the form calls Start, which runs Work: Work
 * downloads manifest.txt and manifest.sig and checks the signature with Updater.Verify. Sync then
 * parses the list, may replace the launcher itself, hashes local files, deletes unlisted ones and
 * downloads the rest. Worker code reaches controls only through Ui, which posts to the UI thread,
 * and the busy flag is shared between the worker and the close prompt. A run ends in Fail or Ready
 * unless the launcher replaces itself, and the button text then decides whether Play retries or
 * starts the game.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MatRempitLauncher {
  // The game's own launcher: one window, a Play button, a status line and
  // a progress bar.
  internal class LauncherForm : Form {
    static readonly Color Ink = Color.FromArgb(16, 12, 20);
    static readonly Color Accent = Color.FromArgb(255, 214, 0);
    static readonly Color Muted = Color.FromArgb(170, 165, 180);

    readonly string dir;        // where the launcher lives
    readonly string gameDir;    // the Game folder under it
    /// <summary>
    /// Always ends with a slash, so file names such as manifest.txt can be appended directly.
    /// </summary>
    readonly string baseUrl;
    readonly string logFile;
    /// <summary>
    /// Set by --auto; makes Ready start the game without a click.
    /// </summary>
    readonly bool auto;
    readonly Label status; readonly ProgressBar bar; readonly Button play;
    /// <summary>
    /// Written by the worker thread and read on the UI thread when closing, hence volatile; true
    /// from Start until Fail, Ready or the self-update.
    /// </summary>
    volatile bool busy;

    public LauncherForm(string[] args) {
      dir = Path.GetDirectoryName(Application.ExecutablePath);
      gameDir = Path.Combine(dir, "Game");
      int ai = Array.IndexOf(args, "--updates");
      // Takes the argument after --updates, trims trailing slashes and adds one, so "srv/pc//"
      // becomes "srv/pc/"; a final --updates with no value falls back to the default.
      baseUrl = (ai >= 0 && ai + 1 < args.Length) ? args[ai + 1].TrimEnd('/') + "/" : Updater.DefaultUrl;
      auto = Array.IndexOf(args, "--auto") >= 0;
      string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MatRempit");
      try { Directory.CreateDirectory(logDir); } catch { }
      logFile = Path.Combine(logDir, "launcher.log");
      // Overwrites the log on each launch, so it covers only the current run; Log appends to it
      // afterwards.
      try { File.WriteAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " launcher " + Updater.LauncherVersion + ", updates from " + baseUrl + Environment.NewLine); } catch { }
      Text = "Mat Rempit: The Rise";
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
      FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
      StartPosition = FormStartPosition.CenterScreen; BackColor = Ink;
      ClientSize = new Size(900, 510);
      Font = new Font("Segoe UI", 10f);
      PictureBox pb = new PictureBox { Location = new Point(0, 0), Size = new Size(900, 420), SizeMode = PictureBoxSizeMode.Zoom };
      // The stream is null when no resource with that name is embedded, and the banner then stays
      // blank.
      Stream bm = Assembly.GetExecutingAssembly().GetManifestResourceStream("banner.jpg");
      if (bm != null) pb.Image = Image.FromStream(bm);
      Controls.Add(pb);
      status = new Label { Location = new Point(24, 436), Size = new Size(620, 24), ForeColor = Color.White, Text = "Starting..." };
      Controls.Add(status);
      // Progress maps a fraction from 0 to 1 onto this range, giving tenth-of-a-percent steps.
      bar = new ProgressBar { Location = new Point(24, 466), Size = new Size(620, 14), Style = ProgressBarStyle.Continuous, Maximum = 1000 };
      Controls.Add(bar);
      Label ver = new Label { Location = new Point(24, 484), Size = new Size(620, 20), ForeColor = Muted, Font = new Font("Segoe UI", 8.5f), Text = "" };
      // Named so that ShowVersion and Ready can find it through Controls["ver"] without a field.
      ver.Name = "ver"; Controls.Add(ver);
      play = new Button { Location = new Point(670, 436), Size = new Size(206, 56), Text = "PLAY", Enabled = false,
        FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Ink, Font = new Font("Segoe UI", 16f, FontStyle.Bold),
        Cursor = Cursors.Hand };
      play.FlatAppearance.BorderSize = 0;
      play.Click += (a, b) => Play();
      Controls.Add(play);
      // Checking starts only once the window is shown, so the worker's BeginInvoke calls have a
      // window handle to post to.
      Shown += (a, b) => Start();
      // busy is cleared before the code closes the form itself, so only a close during a running
      // check or download asks first; answering No cancels the close.
      FormClosing += (s, e) => { if (busy && e.CloseReason == CloseReason.UserClosing &&
          MessageBox.Show(this, "Stop the update?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) e.Cancel = true; };
    }

    /// <summary>
    /// Disables Play before the worker starts, so a second click can't start a second worker; the
    /// thread is a background thread so it doesn't keep the process alive once the window closes.
    /// </summary>
    void Start() { play.Enabled = false; play.Text = "PLAY"; busy = true;
      Thread t = new Thread(Work); t.IsBackground = true; t.Start(); }

    /// <summary>
    /// Posts without waiting; errors from a form whose handle is already gone are swallowed, so
    /// late updates after closing are dropped.
    /// </summary>
    void Ui(Action a) { try { if (!IsDisposed) BeginInvoke(a); } catch { } }
    void Status(string s) { Ui(() => status.Text = s); }
    // A running record of what happened, written to the log file.
    void Log(string s) { try { File.AppendAllText(logFile, DateTime.Now.ToString("HH:mm:ss") + " " + s + Environment.NewLine); } catch { } }
    /// <summary>
    /// Clamps the scaled value because setting Value outside 0..Maximum throws: k=0.4567 gives 456,
    /// and k above 1 gives 1000.
    /// </summary>
    void Progress(double k) { Ui(() => bar.Value = Math.Max(0, Math.Min(bar.Maximum, (int)(k * bar.Maximum)))); }
    void ShowVersion(string s) { Ui(() => Controls["ver"].Text = s); }

    /// <summary>
    /// Ends a run with the reason shown in a warning colour; the button becomes TRY AGAIN, which
    /// Play treats as a restart.
    /// </summary>
    void Fail(string why) {
      busy = false;
      Log("STOPPED: " + why);
      Ui(() => { status.Text = why; status.ForeColor = Color.FromArgb(255, 140, 120);
        play.Text = "TRY AGAIN"; play.Enabled = true; });
    }

    void Ready(string version) {
      busy = false;
      Log("READY " + version);
      Ui(() => { status.ForeColor = Color.White; status.Text = "Ready to ride."; bar.Value = bar.Maximum;
        play.Text = "PLAY"; play.Enabled = true;
        Controls["ver"].Text = "Version " + version + "  -  files checked";
        // With --auto the game starts as soon as the files check out, from inside this action on
        // the UI thread.
        if (auto) Play(); });
    }

    void Work() {
      try {
        // Restricts HTTPS to TLS 1.2 for every request this process makes.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Removes the launcher that UpdateSelf moved aside; if that fails, it is tried again on
        // the next run.
        try { File.Delete(Path.Combine(dir, Updater.LauncherExe + ".old")); } catch { }
        Status("Checking for updates...");
        byte[] manifest, sig;
        try {
          string nocache = "?t=" + DateTime.UtcNow.Ticks; // never serve a stale list
          manifest = Get(baseUrl + "manifest.txt" + nocache);
          sig = Get(baseUrl + "manifest.sig" + nocache);
        } catch (WebException e) { Log("no connection: " + e.Message); Fail("Can't reach the game's update server. Mat Rempit: The Rise is played online - check your internet and try again."); return; }
        // Nothing from the list is used before this: a list whose signature doesn't verify stops
        // the run before any file is touched.
        if (!Updater.Verify(manifest, sig)) { Fail("The update list didn't pass the security check. Please try again later."); return; }
        Log("signed list OK");
        Sync(manifest);
      } catch (Exception e) { Fail("Something went wrong: " + e.Message); }
    }

    // Everything after the signature check: bring the Game folder in line
    // with the verified list.
    void Sync(byte[] manifest) {
      // Parse throws on a bad header or entry, which ends up in Work's catch and is shown through
      // Fail.
      Manifest m = Manifest.Parse(Encoding.UTF8.GetString(manifest));
      ShowVersion("Version " + m.Version);
      // A newer launcher first: it carries the updater we're running now.
      if (m.Launcher != null && m.LauncherVersion > Updater.LauncherVersion) { UpdateSelf(m); return; }
      // Checked before any file is deleted or replaced.
      if (GameRunning()) { Fail("The game is already running. Close it first."); return; }
      Directory.CreateDirectory(gameDir);
      List<Entry> toGet = new List<Entry>();
      // Full local paths of listed files, compared case-insensitively, used to find files that
      // aren't in the list.
      HashSet<string> wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      long total = 0, seen = 0;
      foreach (Entry e in m.Files) total += e.Size;
      foreach (Entry e in m.Files) {
        string f = Local(e); wanted.Add(f);
        // The percentage is by bytes, not by file count: after a 90 MB file and before a 10 MB one
        // in a 100 MB list, it shows 90%.
        Status("Checking game files... " + (total > 0 ? (int)(100.0 * seen / total) : 0) + "%");
        FileInfo fi = new FileInfo(f);
        // Size is compared first, so only files of the right size are hashed; hashes compare
        // exactly, so listed hashes must be lowercase hex as Hex produces.
        if (!fi.Exists || fi.Length != e.Size || Updater.HashFile(f) != e.Hash) { toGet.Add(e); Log((fi.Exists ? "changed: " : "missing: ") + e.Path); }
        seen += e.Size; Progress(total > 0 ? (double)seen / total : 1);
      }
      // Remove anything that isn't part of the game, once the game's data
      // folder is there or none of the game's files are.
      if (Directory.Exists(Path.Combine(gameDir, "MatRempit_Data")) || toGet.Count == m.Files.Count) {
        foreach (string f in Directory.GetFiles(gameDir, "*", SearchOption.AllDirectories)) {
          if (wanted.Contains(Path.GetFullPath(f))) continue;
          // gameDir has no trailing separator, so cutting its length plus one leaves the path
          // relative to Game.
          Log("not ours, removed: " + f.Substring(gameDir.Length + 1));
          // Read-only files are set to normal first, since File.Delete refuses them; other
          // failures leave the file where it is.
          try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } catch { }
        }
        RemoveEmptyDirs(gameDir);
      }
      if (toGet.Count > 0) {
        // Totals only the files to fetch, so the bar starts again from zero for the download
        // phase.
        long sizeAll = 0; foreach (Entry e in toGet) sizeAll += e.Size;
        long done = 0; int n = 0;
        foreach (Entry e in toGet) {
          n++;
          Status(String.Format("Downloading update {0} - file {1} of {2} ({3:0.0} of {4:0.0} MB)",
            m.Version, n, toGet.Count, done / 1048576.0, sizeAll / 1048576.0));
          // start is a copy taken per file, because the callback runs later: with sizeAll 10 MB,
          // start 8 MB and 1 MB of a 2 MB file read, the bar shows 0.9.
          long start = done;
          Download(e, Local(e), b => Progress(sizeAll > 0 ? (double)(start + b) / sizeAll : 1));
          // Download has already checked that exactly e.Size bytes came out, so this keeps done
          // exact.
          done += e.Size;
        }
      }
      Ready(m.Version);
    }

    string Local(Entry e) {
      // List paths use forward slashes; they become Windows separators and are made absolute so
      // they match the full paths from Directory.GetFiles in the cleanup.
      return Path.GetFullPath(Path.Combine(gameDir, e.Path.Replace('/', Path.DirectorySeparatorChar)));
    }

    // Fetch one file. The server keeps them compressed under their hash; we
    // check the decompressed result against the same hash before using it,
    // so a file that comes out wrong - or a link that was cut off - is
    // thrown away instead of started.
    void Download(Entry e, string to, Action<long> progress) {
      Directory.CreateDirectory(Path.GetDirectoryName(to));
      // Data is written to a .part file and moved over the target only after the checks pass, so a
      // failed download never replaces a working file.
      string part = to + ".part";
      // Blobs are named by hash, so files with the same content share one blob.
      HttpWebRequest w = (HttpWebRequest)WebRequest.Create(baseUrl + "blobs/" + e.Hash + ".bin");
      w.UserAgent = "MatRempitLauncher/" + Updater.LauncherVersion;
      // In milliseconds: 30 seconds to get a response, 60 seconds for each read.
      w.Timeout = 30000; w.ReadWriteTimeout = 60000;
      using (WebResponse r = w.GetResponse())
      using (Stream src = r.GetResponseStream())
      using (GZipStream gz = new GZipStream(src, CompressionMode.Decompress))
      using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write))
      using (SHA256 sha = SHA256.Create()) {
        byte[] buf = new byte[65536]; long got = 0; int n;
        while ((n = gz.Read(buf, 0, buf.Length)) > 0) {
          fs.Write(buf, 0, n); sha.TransformBlock(buf, 0, n, null, 0);
          // Stops as soon as the output passes the listed size, instead of writing the whole
          // stream before the final check.
          got += n; if (got > e.Size) throw new Exception("a download was bigger than it should be");
          progress(got);
        }
        // Finishes the hash with an empty final block; sha.Hash can only be read after this.
        sha.TransformFinalBlock(buf, 0, 0);
        // fs is closed first because its open handle would block File.Delete.
        if (got != e.Size || Updater.Hex(sha.Hash) != e.Hash) { fs.Close(); File.Delete(part); throw new Exception("a downloaded file didn't pass the check - try again"); }
      }
      // File.Move fails when the target exists, so the old file is cleared first, read-only flag
      // included.
      if (File.Exists(to)) { File.SetAttributes(to, FileAttributes.Normal); File.Delete(to); }
      File.Move(part, to);
    }

    // The running launcher can't overwrite itself, so it moves itself aside,
    // puts the new one in its place and starts that.
    void UpdateSelf(Manifest m) {
      Status("Updating the launcher...");
      string me = Application.ExecutablePath, newName = me + ".new";
      // Keeps the divisor at least 1 when the listed size is 0.
      Download(m.Launcher, newName, b => Progress((double)b / Math.Max(1, m.Launcher.Size)));
      // Windows allows renaming a running executable though not overwriting it; the .old copy is
      // deleted by Work on a later run.
      File.Move(me, me + ".old");
      File.Move(newName, me);
      // Cleared before Close so the stop prompt isn't raised.
      busy = false;
      Ui(() => {
        // The new launcher is started from the UI thread with the same working folder, then this
        // window closes.
        Process.Start(new ProcessStartInfo(me) { WorkingDirectory = dir, UseShellExecute = false });
        Close();
      });
    }

    void Play() {
      // Any other text, TRY AGAIN after Fail, means a retry: reset the status colour and run the
      // check again.
      if (play.Text != "PLAY") { status.ForeColor = Color.White; Start(); return; }
      try {
        string exe = Path.Combine(gameDir, "MatRempit.exe");
        byte[] t = new byte[24];
        // A fresh random 24-byte value, written as 48 hex characters.
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(t);
        string ticket = Updater.Hex(t);
        string ticketDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MatRempit");
        Directory.CreateDirectory(ticketDir);
        // Stores the ticket with the current UTC ticks next to the log, and passes the same ticket
        // to the game as -launch.
        File.WriteAllText(Path.Combine(ticketDir, "launch.ticket"), ticket + "|" + DateTime.UtcNow.Ticks);
        Process.Start(new ProcessStartInfo(exe, "-launch " + ticket) { WorkingDirectory = gameDir, UseShellExecute = false });
        Log("PLAY");
        Close();
      } catch (Exception e) { Fail("Couldn't start the game: " + e.Message); }
    }

    /// <summary>
    /// Counts only MatRempit processes whose executable path starts with this launcher's Game
    /// folder; processes whose module path can't be read are skipped.
    /// </summary>
    bool GameRunning() {
      foreach (Process p in Process.GetProcessesByName("MatRempit")) {
        try { if (Path.GetFullPath(p.MainModule.FileName).StartsWith(gameDir, StringComparison.OrdinalIgnoreCase)) return true; }
        catch { }
      }
      return false;
    }

    static byte[] Get(string url) {
      HttpWebRequest w = (HttpWebRequest)WebRequest.Create(url);
      w.UserAgent = "MatRempitLauncher/" + Updater.LauncherVersion; w.Timeout = 15000;
      // Reads the whole response and then rejects anything over 4 << 20 = 4,194,304 bytes; the
      // timeout is 15 seconds.
      using (WebResponse r = w.GetResponse())
      using (Stream s = r.GetResponseStream())
      using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); if (ms.Length > 4 << 20) throw new Exception("update list too big"); return ms.ToArray(); }
    }

    /// <summary>
    /// Depth-first: children are handled before their parent is checked, so a chain of empty
    /// folders goes in one pass; root itself is never deleted.
    /// </summary>
    static void RemoveEmptyDirs(string root) {
      foreach (string d in Directory.GetDirectories(root)) {
        RemoveEmptyDirs(d);
        try { if (Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d); } catch { }
      }
    }
  }
}
