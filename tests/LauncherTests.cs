using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using MatRempitLauncher;
using UpdateServerStandIn;
using Xunit;

// The launcher's jobs, through its own code. Form tests need an X display
// (xvfb-run); the form's private members are reached by reflection.
public class LauncherTests : IDisposable {
  const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
  /// <summary>
  /// The log lives outside tmp, so Dispose never clears it and its lines pile up from earlier
  /// tests.
  /// </summary>
  static readonly string LogFile = Path.Combine(Environment.GetFolderPath(
    Environment.SpecialFolder.LocalApplicationData), "MatRempit", "launcher.log");
  /// <summary>
  /// xUnit makes a new instance for each test, so each test gets its own fresh folder.
  /// </summary>
  readonly string tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
  public void Dispose() { Directory.Delete(tmp, true); }

  /// <summary>
  /// Rethrows the inner exception so Assert.Throws sees the launcher's own exception and not the
  /// reflection wrapper. xUnit's Throws&lt;Exception&gt; matches the exact type, so the launcher
  /// must throw plain Exception.
  /// </summary>
  static void Call(object o, string name, params object[] a) {
    try { o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, a); }
    catch (TargetInvocationException e) { throw e.InnerException; }
  }

  // A form as Program makes it, its Game folder under tmp.
  LauncherForm Form(int port) {
    LauncherForm f = new LauncherForm(new[] { "--updates", "http://127.0.0.1:" + port + "/" });
    // Set after construction, so every later step reads and writes under tmp/Game.
    typeof(LauncherForm).GetField("gameDir", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, Path.Combine(tmp, "Game"));
    return f;
  }

  string Put(string path, string text) {
    string f = Path.Combine(tmp, path); Directory.CreateDirectory(Path.GetDirectoryName(f));
    File.WriteAllText(f, text); return f;
  }

  /// <summary>
  /// Port 0 lets the OS choose a free port; the listener is stopped before the port is returned, so
  /// nothing is listening there afterwards.
  /// </summary>
  static int FreePort() {
    TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start();
    int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
  }

  [Fact]
  public void ParseReadsTheList() {
    // A CRLF ending on the first line is accepted. The path "level 0" contains a space and is
    // still kept whole.
    Manifest m = Manifest.Parse("MRTR-PC 1\r\nversion 0.4\nlauncher 2 " + Hash + " 10\nfile " + Hash + " 5 MatRempit_Data/level 0\n");
    Assert.Equal("0.4", m.Version);
    Assert.Equal(2, m.LauncherVersion);
    Assert.Equal(Updater.LauncherExe, m.Launcher.Path);
    Assert.Equal("MatRempit_Data/level 0", Assert.Single(m.Files).Path);
  }

  [Fact]
  public void ParseRefusesBadLists() {
    Assert.Throws<Exception>(() => Manifest.Parse("MRTR-PC 2\nversion 0.4\n"));
    // In order: a parent step, a rooted path, a backslash, a drive prefix and an empty segment.
    foreach (string path in new[] { "../x", "/etc/x", "a\\x", "C:x", "a//x" })
      Assert.Throws<Exception>(() => Manifest.Parse("MRTR-PC 1\nfile " + Hash + " 1 " + path));
    // A hash that is not 64 hex characters is rejected.
    Assert.Throws<Exception>(() => Manifest.Parse("MRTR-PC 1\nfile abc 1 x"));
  }

  [Fact]
  public void VerifyRefusesAMissingSignature() {
    // A list signed with another key: CheckRefusesTheStandInsList.
    Assert.False(Updater.Verify(Encoding.UTF8.GetBytes("MRTR-PC 1\nversion 0.4\n"), null));
  }

  [Fact]
  public void CheckStopsWhenTheServerCantBeReached() {
    // Nothing listens on the fresh port, so the connection fails.
    Call(Form(FreePort()), "Work");
    Assert.Contains("STOPPED: Can't reach the game's update server", File.ReadAllText(LogFile));
  }

  [Fact]
  public void CheckRefusesTheStandInsList() {
    File.WriteAllText(Path.Combine(tmp, "a.txt"), "a");
    int port = FreePort();
    using (UpdateServer.Serve(tmp, port, "0.4"))
      Call(Form(port), "Work");
    Assert.Contains("STOPPED: The update list didn't pass the security check", File.ReadAllText(LogFile));
  }

  [Fact]
  public void SyncBringsTheGameUpToDate() {
    // level0 already matches, a.txt differs and sub/b.bin is missing, so one file is kept, one is
    // replaced and one is added.
    Put("src/MatRempit_Data/level0", "level"); Put("src/a.txt", "new"); Put("src/MatRempit_Data/sub/b.bin", "b");
    Put("Game/MatRempit_Data/level0", "level"); Put("Game/a.txt", "old"); string foreign = Put("Game/foreign.txt", "x");
    int port = FreePort();
    using (UpdateServer.Serve(Path.Combine(tmp, "src"), port, "0.4"))
      Call(Form(port), "Sync", new WebClient().DownloadData("http://127.0.0.1:" + port + "/manifest.txt"));
    foreach (string p in new[] { "MatRempit_Data/level0", "a.txt", "MatRempit_Data/sub/b.bin" })
      Assert.Equal(File.ReadAllText(Path.Combine(tmp, "src", p)), File.ReadAllText(Path.Combine(tmp, "Game", p)));
    Assert.False(File.Exists(foreign));
    Assert.Contains("READY 0.4", File.ReadAllText(LogFile));
  }

  [Fact]
  public void DownloadThrowsAwayAFileThatComesOutWrong() {
    string served = Put("src/a.txt", "aaaa"), to = Path.Combine(tmp, "Game", "a.txt");
    Entry e = new Entry { Hash = Updater.HashFile(served), Size = 4, Path = "a.txt" };
    int port = FreePort();
    using (UpdateServer.Serve(Path.Combine(tmp, "src"), port, "0.4")) {
      // Answer reads the file on every request, so the bytes served no longer match the hash taken
      // from "aaaa".
      File.WriteAllText(served, "bbbb"); // the server now sends other bytes under that hash
      Exception x = Assert.Throws<Exception>(() => Call(Form(port), "Download", e, to, (Action<long>)(b => { })));
      Assert.Contains("didn't pass the check", x.Message);
    }
    // Neither the target nor its .part file may be left behind.
    Assert.False(File.Exists(to) || File.Exists(to + ".part"));
  }

  [Fact]
  public void PlayStartsTheGameWithTheTicket() {
    string game = Path.Combine(tmp, "Game"), log = Path.Combine(game, "game.log");
    Directory.CreateDirectory(game);
    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MatRempit.exe"), Path.Combine(game, "MatRempit.exe"));
    Call(Form(FreePort()), "Play");
    // Waits up to 300 × 100 ms = 30 s for the game to finish writing its one line.
    for (int i = 0; i < 300 && !(File.Exists(log) && File.ReadAllText(log).EndsWith("\n")); i++) Thread.Sleep(100);
    string ticket = File.ReadAllText(Path.Combine(Path.GetDirectoryName(LogFile), "launch.ticket")).Split('|')[0];
    Assert.Equal("ticket " + ticket + " matched" + Environment.NewLine, File.ReadAllText(log));
  }
}
