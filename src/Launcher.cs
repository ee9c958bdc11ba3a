/*
 * Runs a single-instance tray launcher that serves resources embedded in the assembly over HTTP on
 * the loopback address and opens them in a browser. A session-local mutex decides which process
 * owns the server. Any later launch only probes the health path and, if the marker header matches,
 * opens another window. The owning process accepts each connection on a thread-pool thread and
 * answers one request with a fixed set of headers. The tray menu's Quit stops the listener, which
 * ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher {
  private const int Port = 17843;
  /// <summary>
  /// This URL repeats Port, so changing one needs the other changed too.
  /// </summary>
  private const string Origin = "http://127.0.0.1:17843/";
  /// <summary>
  /// Sent in every response header and as the health body, and IsOurs compares against it.
  /// </summary>
  private const string Marker = "EmberBudgetDesktop/1";

  private static readonly Dictionary<string, string> Assets = BuildAssetMap();
  private static readonly Dictionary<string, string> Types =
    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
      { ".html", "text/html; charset=utf-8" },
      { ".mjs", "text/javascript; charset=utf-8" },
      { ".css", "text/css; charset=utf-8" },
      { ".json", "application/json; charset=utf-8" },
      { ".webmanifest", "application/manifest+json" },
      { ".png", "image/png" }
    };

  private static Dictionary<string, string> BuildAssetMap() {
    Dictionary<string, string> assets = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (string name in Assembly.GetExecutingAssembly().GetManifestResourceNames()) {
      if (name.StartsWith("EmberBudget.assets/", StringComparison.Ordinal)) {
        // For example, "EmberBudget.assets/app.mjs" becomes the key "/app.mjs".
        assets["/" + name.Substring("EmberBudget.assets/".Length)] = name;
      }
    }
    // The indexer throws if no index.html resource exists, and that fails the type initializer.
    assets["/"] = assets["/index.html"];
    return assets;
  }

  [STAThread]
  private static void Main(string[] args) {
    bool owner;
    // The Local\ prefix scopes the mutex to this logon session. A second process that does not get
    // ownership never binds the port.
    using (new Mutex(true, "Local\\EmberBudgetDesktop", out owner)) {
      if (!owner) {
        if (IsOurs()) OpenApp();
        return;
      }
      TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
      try {
        // Exclusive use makes the bind fail if the address is already held, so the catch below
        // reports it. Under --verify the report is exit code 1.
        listener.Server.ExclusiveAddressUse = true;
        listener.Start(16);
      } catch (SocketException) {
        if (Array.IndexOf(args, "--verify") >= 0) {
          Environment.ExitCode = 1;
          return;
        }
        MessageBox.Show("The local budget address is in use. Quit the other Ember instance and retry.", "Ember Budget");
        return;
      }
      // --verify skips the browser but still runs the tray and server.
      if (Array.IndexOf(args, "--verify") < 0) OpenApp();
      NotifyIcon tray = new NotifyIcon {
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
        Text = "Ember Budget",
        Visible = true
      };
      ContextMenuStrip menu = new ContextMenuStrip();
      menu.Items.Add("Open Ember Budget", null, delegate { OpenApp(); });
      // Stopping the listener makes the pending AcceptTcpClient throw, which breaks the accept
      // loop.
      menu.Items.Add("Quit Ember Budget", null, delegate { listener.Stop(); tray.Visible = false; Application.ExitThread(); });
      tray.ContextMenuStrip = menu;
      tray.DoubleClick += delegate { OpenApp(); };
      ThreadPool.QueueUserWorkItem(delegate {
        while (true) {
          TcpClient client;
          try {
            client = listener.AcceptTcpClient();
          } catch (SocketException) {
            break;
          } catch (ObjectDisposedException) {
            break;
          }
          // Each connection gets its own work item, so one slow client does not block accepting.
          // Network failures are swallowed and the client is still disposed.
          ThreadPool.QueueUserWorkItem(delegate {
            using (client) {
              try { Serve(client); } catch (IOException) {} catch (SocketException) {}
            }
          });
        }
      });
      // Runs without a form until ExitThread is called from the Quit item.
      Application.Run();
      tray.Dispose();
      listener.Stop();
    }
  }

  private static bool IsOurs() {
    try {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Origin + "__ember_desktop_health");
      // Any failure, including timeout or a foreign server lacking the header, returns false, and
      // the second launch then just exits.
      request.Timeout = 900;
      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
        return response.Headers["X-Ember-Budget"] == Marker;
      }
    } catch { return false; }
  }

  private static void OpenApp() {
    string[] browsers = new[] {
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\Application\msedge.exe")
    };
    foreach (string browser in browsers) {
      if (File.Exists(browser)) {
        // The first existing Edge path opens an app window. Without one, the shell hands the URL
        // to the default browser.
        Process.Start(new ProcessStartInfo { FileName = browser, Arguments = "--app=" + Origin, UseShellExecute = false });
        return;
      }
    }
    Process.Start(new ProcessStartInfo { FileName = Origin, UseShellExecute = true });
  }

  private static void Serve(TcpClient client) {
    client.ReceiveTimeout = 3000;
    client.SendTimeout = 5000;
    using (NetworkStream stream = client.GetStream()) {
      List<byte> raw = new List<byte>();
      int value;
      // Reads byte by byte until the blank line ending the headers, end of stream or 16384 bytes.
      // Any request body is never read.
      while (raw.Count < 16384 && (value = stream.ReadByte()) >= 0) {
        raw.Add((byte)value);
        int count = raw.Count;
        if (count >= 4 && raw[count - 4] == 13 && raw[count - 3] == 10 && raw[count - 2] == 13 && raw[count - 1] == 10) break;
      }
      string[] lines = Encoding.ASCII.GetString(raw.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
      string[] request = lines[0].Split(' ');
      // "GET /app.mjs?v=2 HTTP/1.1" splits into three parts, and the path is "/app.mjs". Hitting
      // the size cap closes the connection without a reply.
      if (request.Length != 3 || raw.Count >= 16384) return;
      string path = request[1].Split('?')[0];
      bool head = request[0] == "HEAD";
      string status = "200 OK";
      string type = "text/plain; charset=utf-8";
      byte[] body = new byte[0];
      if (!head && request[0] != "GET") {
        status = "405 Method Not Allowed";
      } else if (path == "/__ember_desktop_health") {
        body = Encoding.UTF8.GetBytes(Marker);
      } else {
        string resourceName;
        // Only keys from the embedded map are served, and nothing is read from disk.
        if (!Assets.TryGetValue(path, out resourceName)) {
          status = "404 Not Found";
        } else {
          using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
          using (MemoryStream output = new MemoryStream()) {
            input.CopyTo(output);
            body = output.ToArray();
          }
          // "/" has no extension, so index.html stands in. An unknown extension falls back to
          // octet-stream.
          string extension = Path.GetExtension(path == "/" ? "index.html" : path);
          if (!Types.TryGetValue(extension, out type)) type = "application/octet-stream";
        }
      }
      // HEAD still reports the full body length. Connection: close matches one request per
      // connection.
      string headerText = "HTTP/1.1 " + status + "\r\nContent-Type: " + type +
        "\r\nContent-Length: " + body.Length +
        "\r\nX-Content-Type-Options: nosniff\r\nCache-Control: no-store\r\nX-Ember-Budget: " + Marker +
        "\r\nConnection: close\r\n\r\n";
      byte[] headerBytes = Encoding.ASCII.GetBytes(headerText);
      stream.Write(headerBytes, 0, headerBytes.Length);
      if (!head) stream.Write(body, 0, body.Length);
    }
  }
}
