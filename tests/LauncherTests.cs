using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MatRempitLauncher;
using UpdateServerStandIn;
using Xunit;

// The launcher's jobs, through its own code. Form tests need an X display
// (xvfb-run); the form's private members are reached by reflection.
public class LauncherTests : IDisposable {
  const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
  static readonly string LogFile = Path.Combine(Environment.GetFolderPath(
    Environment.SpecialFolder.LocalApplicationData), "MatRempit", "launcher.log");
  readonly string tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
  public void Dispose() { Directory.Delete(tmp, true); }

  static object Call(object o, string name, params object[] a) {
    try { return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, a); }
    catch (TargetInvocationException e) { throw e.InnerException; }
  }

  static int FreePort() {
    TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start();
    int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
  }

  [Fact]
  public void ParseReadsTheList() {
    Manifest m = Manifest.Parse("MRTR-PC 1\r\nversion 0.4\nlauncher 2 " + Hash + " 10\nfile " + Hash + " 5 MatRempit_Data/level 0\n");
    Assert.Equal("0.4", m.Version);
    Assert.Equal(2, m.LauncherVersion);
    Assert.Equal(Updater.LauncherExe, m.Launcher.Path);
    Assert.Equal(10, m.Launcher.Size);
    Assert.Equal("MatRempit_Data/level 0", Assert.Single(m.Files).Path);
    Assert.Equal(5, m.Files[0].Size);
  }

  [Fact]
  public void ParseRefusesBadLists() {
    Assert.Throws<Exception>(() => Manifest.Parse("MRTR-PC 2\nversion 0.4\n"));
    foreach (string path in new[] { "../x", "/etc/x", "a\\x", "C:x", "a//x" })
      Assert.Throws<Exception>(() => Manifest.Parse("MRTR-PC 1\nfile " + Hash + " 1 " + path));
    Assert.Throws<Exception>(() => Manifest.Parse("MRTR-PC 1\nfile abc 1 x"));
  }

  [Fact]
  public void VerifyRefusesListsNotSignedByTheMakers() {
    byte[] data = Encoding.UTF8.GetBytes("MRTR-PC 1\nversion 0.4\n");
    using (RSACryptoServiceProvider k = new RSACryptoServiceProvider(2048))
      Assert.False(Updater.Verify(data, k.SignData(data, "SHA256")));
    Assert.False(Updater.Verify(data, null));
  }

  [Fact]
  public void CheckStopsWhenTheServerCantBeReached() {
    LauncherForm f = new LauncherForm(new[] { "--updates", "http://127.0.0.1:" + FreePort() + "/" });
    Call(f, "Work");
    Assert.Contains("STOPPED: Can't reach the game's update server", File.ReadAllText(LogFile));
  }

  [Fact]
  public void CheckRefusesTheStandInsList() {
    File.WriteAllText(Path.Combine(tmp, "a.txt"), "a");
    int port = FreePort();
    using (UpdateServer.Serve(tmp, port, "0.4"))
      Call(new LauncherForm(new[] { "--updates", "http://127.0.0.1:" + port + "/" }), "Work");
    string log = File.ReadAllText(LogFile);
    Assert.Contains("STOPPED: The update list didn't pass the security check", log);
  }
}
