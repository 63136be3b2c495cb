using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class LauncherTests : IDisposable {
    // What the test's download server hands out: the manifest (404 when null) and the archive.
    static string manifest;
    static byte[] archive;
    static int archiveRequests;

    readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string root;

    static LauncherTests() {
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        HttpListener server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        // Set before Program is first touched, as Program.BaseUrl reads it once.
        Environment.SetEnvironmentVariable("LANCEUR_URL", url);
        new Thread(delegate () {
            while (true) {
                HttpListenerContext c = server.GetContext();
                byte[] body = null;
                if (c.Request.Url.AbsolutePath == "/version.json" && manifest != null) body = Encoding.UTF8.GetBytes(manifest);
                if (c.Request.Url.AbsolutePath == "/jeu.zip") { Interlocked.Increment(ref archiveRequests); body = archive; }
                c.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public LauncherTests() {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        root = Path.Combine(data, "PongRoyale");
        manifest = null;
        archive = null;
        archiveRequests = 0;
    }

    public void Dispose() {
        Directory.Delete(data, true);
    }

    // A zip of the game stand-in as the server publishes it, plus the named extra files.
    static byte[] Zip(params string[] extra) {
        MemoryStream ms = new MemoryStream();
        using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Create)) {
            z.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PongRoyale.exe"), "Windows/PongRoyale.exe");
            foreach (string name in extra) z.CreateEntry(name);
        }
        return ms.ToArray();
    }

    static string Hash(byte[] bytes) {
        return BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    // Serves the archive under a manifest that gives its hash (by default the archive's) in
    // upper case, as a server may.
    static void Publish(string version, byte[] zip, string hash = null) {
        archive = zip;
        manifest = "{\"version\": \"" + version + "\", \"windows\": {\"url\": \"jeu.zip\", \"sha256\": \""
            + (hash ?? Hash(zip)).ToUpperInvariant() + "\", \"size\": " + zip.Length + "}}";
    }

    // Shows the form as Main does and pumps messages until it closes or Retry shows.
    static LauncherForm Show(LauncherForm form = null) {
        if (form == null) { form = new LauncherForm(); form.Show(); }
        DateTime end = DateTime.Now.AddSeconds(30);
        while (!form.IsDisposed && !form.Controls[4].Visible && DateTime.Now < end) {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return form;
    }

    [Fact]
    public void FreshInstall() {
        byte[] zip = Zip();
        Publish("1.0", zip);
        LauncherForm form = Show();
        Assert.True(form.IsDisposed);
        Assert.True(File.Exists(Path.Combine(root, "jeu", "Windows", "PongRoyale.exe")));
        Assert.Equal(Hash(zip), File.ReadAllText(Path.Combine(root, "installe.txt")));
        Assert.False(File.Exists(Path.Combine(root, "jeu.zip.part")));
        Assert.False(Directory.Exists(Path.Combine(root, "jeu.nouveau")));
    }
}
