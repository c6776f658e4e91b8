// Stand-in for the game itself (a Unity build in reality), to try the
// launcher's PLAY here. Started as `MatRempit.exe -launch <ticket>`, it
// compares the ticket with the one the launcher wrote to
// LocalApplicationData/MatRempit/launch.ticket (`ticket|ticks`) and appends
// one line saying so to game.log beside itself.
using System;
using System.IO;

namespace GameStandIn {
  static class Game {
    static void Main(string[] args) {
      int i = Array.IndexOf(args, "-launch");
      string got = (i >= 0 && i + 1 < args.Length) ? args[i + 1] : "";
      string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MatRempit", "launch.ticket");
      string want = File.Exists(file) ? File.ReadAllText(file).Split('|')[0] : null;
      File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game.log"),
        "ticket " + got + (got == want ? " matched" : " did not match") + Environment.NewLine);
    }
  }
}
