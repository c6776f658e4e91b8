/*
 * Parses the update list and provides the signature and hashing helpers the launcher relies on.
 * Updater.Verify checks the raw list against an RSA signature using the key in Keys before
 * anything is parsed. Manifest.Parse then turns the text into a version, an optional launcher
 * entry and file entries, refusing unsafe paths. HashFile and Hex produce the lowercase hex
 * SHA-256 strings that entries are compared with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MatRempitLauncher {
  // The list of what the game is made of. Tiny on purpose.
  //   MRTR-PC 1
  //   version 0.4
  //   launcher 2 <sha256> <size>
  //   file <sha256> <size> <path relative to Game folder>
  // Every path must stay inside the Game folder; anything else is refused.
  class Entry { public string Hash; public long Size; public string Path; }

  class Manifest {
    public string Version = "";
    public int LauncherVersion;
    public Entry Launcher;
    public readonly List<Entry> Files = new List<Entry>();

    public static Manifest Parse(string text) {
      Manifest m = new Manifest();
      string[] lines = text.Replace("\r", "").Split('\n');
      // The first line must be exactly the header; other lines are matched by prefix, unknown
      // lines are ignored, and a later version or launcher line overwrites an earlier one.
      if (lines.Length == 0 || lines[0].Trim() != "MRTR-PC 1") throw new Exception("unknown update list");
      foreach (string raw in lines) {
        string l = raw.Trim();
        if (l.StartsWith("version ")) m.Version = l.Substring(8).Trim();
        else if (l.StartsWith("launcher ")) {
          string[] t = l.Split(' ');
          // A missing field or bad number throws from indexing or parsing, which the launcher
          // reports as a failure.
          m.LauncherVersion = int.Parse(t[1]);
          // The path is fixed to the launcher's file name rather than taken from the list.
          m.Launcher = new Entry { Hash = t[2], Size = long.Parse(t[3]), Path = Updater.LauncherExe };
        } else if (l.StartsWith("file ")) {
          // Split into at most four parts so a path with spaces stays whole: "file <hash> 120
          // Data/My Level.dat" gives path "Data/My Level.dat".
          string[] t = l.Split(new[] { ' ' }, 4);
          Entry e = new Entry { Hash = t[1], Size = long.Parse(t[2]), Path = t[3] };
          // 64 is the hex length of a SHA-256 hash; only the length is checked here.
          if (!SafePath(e.Path) || e.Hash.Length != 64) throw new Exception("bad entry in the update list");
          m.Files.Add(e);
        }
      }
      return m;
    }

    /// <summary>
    /// Accepts only relative forward-slash paths without empty, "." or ".." segments, so Local
    /// can't leave the Game folder: "a/../b", "/a", "a//b" and "C:x" are all refused.
    /// </summary>
    static bool SafePath(string p) {
      if (p.Length == 0 || p.StartsWith("/") || p.Contains("\\") || p.Contains(":")) return false;
      foreach (string seg in p.Split('/'))
        if (seg == "" || seg == "." || seg == "..") return false;
      return true;
    }
  }

  static class Updater {
    public const int LauncherVersion = 1;
    public const string LauncherExe = "MatRempitLauncher.exe";
    public const string DefaultUrl = "https://updates.example/pc/";

    /// <summary>
    /// A missing input, unreadable key or malformed signature counts as failure instead of
    /// throwing.
    /// </summary>
    public static bool Verify(byte[] data, byte[] sig) {
      if (data == null || sig == null) return false;
      try {
        using (RSACryptoServiceProvider k = new RSACryptoServiceProvider(
            new CspParameters(24 /* PROV_RSA_AES */))) {
          k.PersistKeyInCsp = false; // only check; never write a key into the computer
          k.FromXmlString(Keys.PublicXml);
          // Hashes data with SHA-256 and checks sig against it with the public key.
          return k.VerifyData(data, "SHA256", sig);
        }
      } catch { return false; }
    }

    public static string HashFile(string file) {
      using (SHA256 sha = SHA256.Create())
      using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
        return Hex(sha.ComputeHash(fs));
    }

    public static string Hex(byte[] b) {
      StringBuilder sb = new StringBuilder(b.Length * 2);
      // Two lowercase digits per byte, so byte 10 becomes "0a".
      foreach (byte x in b) sb.Append(x.ToString("x2"));
      return sb.ToString();
    }
  }

  static class Keys {
    // The public key that proves an update really came from the game's makers.
    public const string PublicXml = @"<RSAKeyValue><Modulus>qb9uXG6Cev5crnMDU/g4mrU3lmJVv09IMPAj8vFBxoEWYf5CmqxdZIwK/j06S3AmEacQpMcNFCjzjP4sEXx+jfMP2J6xU+IQPoPaRh6gR4GNXkUONMwVeqP/KNjwTSxtPYerTs6TMJSoE3AAWtFDC1TdzeQcix1LjlqWaz/z+pjyh5npHEaBmhenZGingIBvjmdiNcSP7TzxmSvY1mAAdVTGkFzDKO44FhA7NieZJJmKMVLTDWlmjcz6J/mNEjwQTDtt3968+5l79XR3kjXgv4ZU83Hwu37zD4q3DzvkoYKNx3GinnLrSDjI3elFrWCjKARCISTHxu5M+VxpB/KJh4u2e4Ha9np82SXlujMM6l/xkIAXk1yFHl0nQjUeuIdhlmaCNf3JqrS7RDFROL4q4V6MXO+rN3ymWzMr9WprcL7wbZv01MRn/ZmghsT5q1FKFsLx5XpDp8Y02KbbSQlGgYs2+TAuuf1+y4mEyoIlkYp6IuoHfKJt0BkvyUeBBk+9</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  }
}
