// Stand-in for the game's update server, to try the launcher here. It serves
// a folder of game files on http://127.0.0.1:PORT/ the way the launcher asks
// for them: manifest.txt, manifest.sig and blobs/<sha256>.bin (gzip). It
// can't hold the makers' private key, so it signs the list with a key it
// makes at start, and the launcher refuses that list, as it should.
//   UpdateServer.exe <folder> <port> <version>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UpdateServerStandIn {
  public static class UpdateServer {
    static void Main(string[] args) {
      Serve(args[0], int.Parse(args[1]), args[2]);
      Console.WriteLine("Serving " + args[0] + " on http://127.0.0.1:" + args[1] + "/");
      Thread.Sleep(Timeout.Infinite);
    }

    // Starts serving the folder as it is now; Close() the listener to stop.
    public static HttpListener Serve(string folder, int port, string version) {
      folder = Path.GetFullPath(folder).TrimEnd('/', '\\');
      Dictionary<string, string> blobs = new Dictionary<string, string>();
      StringBuilder list = new StringBuilder("MRTR-PC 1\nversion " + version + "\n");
      foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) {
        string hash; using (SHA256 sha = SHA256.Create()) hash = Hex(sha.ComputeHash(File.ReadAllBytes(f)));
        blobs[hash] = f;
        list.Append("file " + hash + " " + new FileInfo(f).Length + " " + f.Substring(folder.Length + 1).Replace('\\', '/') + "\n");
      }
      byte[] manifest = Encoding.UTF8.GetBytes(list.ToString()), sig;
      using (RSACryptoServiceProvider k = new RSACryptoServiceProvider(2048)) sig = k.SignData(manifest, "SHA256");
      HttpListener l = new HttpListener();
      l.Prefixes.Add("http://127.0.0.1:" + port + "/"); l.Start();
      Thread t = new Thread(() => { while (l.IsListening) try { Answer(l.GetContext(), manifest, sig, blobs); } catch { } });
      t.IsBackground = true; t.Start();
      return l;
    }

    static void Answer(HttpListenerContext c, byte[] manifest, byte[] sig, Dictionary<string, string> blobs) {
      string p = c.Request.HttpMethod == "GET" ? c.Request.Url.AbsolutePath : "", file; // the query is ignored
      byte[] body = p == "/manifest.txt" ? manifest : p == "/manifest.sig" ? sig : null;
      if (p.StartsWith("/blobs/") && p.EndsWith(".bin") && blobs.TryGetValue(p.Substring(7, p.Length - 11), out file)) {
        MemoryStream ms = new MemoryStream(); byte[] b = File.ReadAllBytes(file);
        using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(b, 0, b.Length);
        body = ms.ToArray();
      }
      if (body == null) c.Response.StatusCode = 404;
      else c.Response.OutputStream.Write(body, 0, body.Length);
      c.Response.Close();
    }

    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
  }
}
