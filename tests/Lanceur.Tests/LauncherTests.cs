/*
 * Tests the launcher form against a local HTTP server that serves the manifest and archive held in
 * static fields, with LANCEUR_URL pointing the launcher at it. Each test gets its own temporary
 * data folder through XDG_DATA_HOME and resets what is served. It then publishes a manifest, may
 * lay down an earlier install, and pumps the form until it closes or shows Retry. A disposed form
 * counts as a successful start, and the status text and visible buttons are checked otherwise.
 */
using System;
using System.Diagnostics;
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
    /// <summary>
    /// Incremented with Interlocked because the server thread counts, while tests read it to prove
    /// no download took place.
    /// </summary>
    static int archiveRequests;
    // The game stand-in, built beside the tests.
    static readonly string StandIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PongRoyale.exe");

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own random folder.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string root;

    /// <summary>
    /// Where the archive's Windows/PongRoyale.exe entry is expected to land, under the jeu folder.
    /// </summary>
    string Exe { get { return Path.Combine(root, "jeu", "Windows", "PongRoyale.exe"); } }
    /// <summary>
    /// Holds the hash of the installed archive; a matching hash means no download.
    /// </summary>
    string Marker { get { return Path.Combine(root, "installe.txt"); } }

    static LauncherTests() {
        // Port 0 lets the system pick a free port, which is released so HttpListener can bind it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        HttpListener server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        // Set before Program is first touched, as Program.BaseUrl reads it once.
        Environment.SetEnvironmentVariable("LANCEUR_URL", url);
        // Handles one request at a time; a background thread so it never keeps the test run alive.
        new Thread(delegate () {
            while (true) {
                HttpListenerContext c = server.GetContext();
                byte[] body = null;
                // With no manifest set, /version.json answers 404, which the offline test relies
                // on.
                if (c.Request.Url.AbsolutePath == "/version.json" && manifest != null) body = Encoding.UTF8.GetBytes(manifest);
                // Counted even when no archive is set.
                if (c.Request.Url.AbsolutePath == "/jeu.zip") { Interlocked.Increment(ref archiveRequests); body = archive; }
                c.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public LauncherTests() {
        // The paths below sit under this folder, so the tests expect the launcher to install
        // beneath XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        root = Path.Combine(data, "PongRoyale");
        manifest = null;
        archive = null;
        archiveRequests = 0;
    }

    public void Dispose() {
        Directory.Delete(data, true);
    }

    // The game stand-in packed as the server publishes it.
    static byte[] Zip() {
        // Disposing the ZipArchive writes the zip's closing records and closes the stream; ToArray
        // still works on a closed MemoryStream.
        MemoryStream ms = new MemoryStream();
        using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Create)) {
            z.CreateEntryFromFile(StandIn, "Windows/PongRoyale.exe");
        }
        return ms.ToArray();
    }

    static string Hash(byte[] bytes) {
        // Lowercase hex without dashes, the form expected in the marker file.
        return BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    // Serves the archive under a manifest that gives its hash (by default the archive's) in
    // upper case, as a server may.
    static void Publish(string version, byte[] zip, string hash = null) {
        archive = zip;
        // Upper-cased while the marker is checked in lower case, so the launcher must compare
        // hashes ignoring case.
        manifest = "{\"version\": \"" + version + "\", \"windows\": {\"url\": \"jeu.zip\", \"sha256\": \""
            + (hash ?? Hash(zip)).ToUpperInvariant() + "\", \"size\": " + zip.Length + "}}";
    }

    // An install as an earlier run leaves it, with a file that only this install has.
    void Install(string marker) {
        // ancien.txt shows whether the old jeu folder was replaced, and a marker that is not the
        // archive's hash makes the install out of date.
        Directory.CreateDirectory(Path.GetDirectoryName(Exe));
        File.Copy(StandIn, Exe);
        File.WriteAllText(Path.Combine(root, "jeu", "ancien.txt"), "");
        File.WriteAllText(Marker, marker);
    }

    /// <summary>
    /// Control 1 carries the status text, 4 is the Retry button Show waits for, and 5 the
    /// play-anyway button.
    /// </summary>
    static void AssertFailed(LauncherForm form, string status, bool playAnyway) {
        Assert.False(form.IsDisposed);
        Assert.Equal(status, form.Controls[1].Text);
        Assert.True(form.Controls[4].Visible);
        Assert.Equal(playAnyway, form.Controls[5].Visible);
        form.Dispose();
    }

    // Shows the form as Main does and pumps messages until it closes or Retry shows.
    static LauncherForm Show(LauncherForm form = null) {
        // Passing an existing form lets a test keep pumping it after clicking Retry.
        if (form == null) { form = new LauncherForm(); form.Show(); }
        // After 30 seconds the form comes back still open, so the caller's asserts fail.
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
        Assert.True(Show().IsDisposed);
        Assert.True(File.Exists(Exe));
        Assert.Equal(Hash(zip), File.ReadAllText(Marker));
        // No partial download or staging folder may remain after success.
        Assert.False(File.Exists(Path.Combine(root, "jeu.zip.part")));
        Assert.False(Directory.Exists(Path.Combine(root, "jeu.nouveau")));
    }

    [Fact]
    public void UpToDateStartsWithoutDownloading() {
        byte[] zip = Zip();
        Install(Hash(zip));
        Publish("1.0", zip);
        Assert.True(Show().IsDisposed);
        Assert.Equal(0, archiveRequests);
    }

    [Fact]
    public void UpdateReplacesTheOldInstall() {
        byte[] zip = Zip();
        Install("ancien");
        Publish("2.0", zip);
        Assert.True(Show().IsDisposed);
        Assert.False(File.Exists(Path.Combine(root, "jeu", "ancien.txt")));
        Assert.True(File.Exists(Exe));
        Assert.Equal(Hash(zip), File.ReadAllText(Marker));
    }

    [Fact]
    public void OfflineStartsTheInstalledGameElseFails() {
        // Nothing published, so the manifest is a 404; with nothing installed there is no
        // play-anyway.
        AssertFailed(Show(), "Impossible de joindre le serveur de téléchargement.", false);
        Install("ancien");
        Assert.True(Show().IsDisposed);
    }

    [Fact]
    public void DamagedDownloadLeavesTheInstall() {
        Install("ancien");
        // The hash of empty input cannot match the zip, so the download is rejected.
        Publish("2.0", Zip(), Hash(new byte[0]));
        AssertFailed(Show(), "Le téléchargement est abîmé.", true);
        Assert.False(File.Exists(Path.Combine(root, "jeu.zip.part")));
        Assert.True(File.Exists(Path.Combine(root, "jeu", "ancien.txt")));
        Assert.Equal("ancien", File.ReadAllText(Marker));
    }

    [Fact]
    public void RunningGameHoldsTheUpdate() {
        // Under Mono a managed process is named mono-sgen, so a native program runs under the
        // game's name.
        string copy = Path.Combine(data, "natif", "PongRoyale");
        Directory.CreateDirectory(Path.GetDirectoryName(copy));
        // A copy of sleep running under the game's name for 60 seconds.
        File.Copy("/bin/sleep", copy);
        using (Process game = Process.Start(copy, "60")) {
            try {
                Publish("2.0", Zip());
                AssertFailed(Show(), "Une mise à jour est disponible (version 2.0).", false);
                Assert.Equal(0, archiveRequests);
            } finally {
                // Killed even when an assert fails, so the process does not outlive the test.
                game.Kill();
            }
        }
    }

    [Fact]
    public void RetryAndPlayAnyway() {
        // Fails first since nothing is published; Retry then runs against the newly published
        // archive.
        LauncherForm form = Show();
        Publish("1.0", Zip());
        ((Button)form.Controls[4]).PerformClick();
        Assert.True(Show(form).IsDisposed);
        Assert.True(File.Exists(Exe));

        // The game installed above stays usable, so play-anyway closes the form at once.
        Publish("2.0", Zip(), Hash(new byte[0]));
        form = Show();
        ((Button)form.Controls[5]).PerformClick();
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void ErrorsAreShownNotThrown() {
        Install("ancien");
        // Not a zip, so extraction fails and the old install must stay.
        Publish("2.0", Encoding.UTF8.GetBytes("pas un zip"));
        AssertFailed(Show(), "Quelque chose s'est mal passé.", true);
        Assert.True(File.Exists(Path.Combine(root, "jeu", "ancien.txt")));
        Assert.Equal("ancien", File.ReadAllText(Marker));

        File.WriteAllText(Exe, "pas un programme");
        // A matching hash makes the launcher skip the download and try to run the broken file.
        File.WriteAllText(Marker, Hash(archive));
        AssertFailed(Show(), "Impossible de lancer le jeu.", true);
    }
}
