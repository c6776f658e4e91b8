/*
 * Runs the launcher window on an STA thread, and a named mutex lets only the first launcher under
 * that name continue.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace MatRempitLauncher {
  internal static class Program {
    [STAThread]
    static void Main(string[] args) {
      bool first;
      using (new Mutex(true, "MatRempitTheRiseLauncher", out first)) {
        // A later instance exits at once; the first holds the mutex until Application.Run returns.
        if (!first) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherForm(args));
      }
    }
  }
}
