/*
 * Checks a remote manifest, downloads and installs the game's zip when its SHA-256 differs from
 * the hash recorded locally, then starts the game and closes the launcher. The form starts Work on
 * a background thread, and all progress and errors go back to the window through SetStatus and
 * Fail, which both route through Ui. The installed state is the hash in the marker file, written
 * only after extraction and the directory swap succeed. Retry reruns the whole pass, and "play
 * anyway" appears only when an executable is already on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program {
    /// <summary>
    /// The environment variable overrides the default; call sites trim a trailing slash before
    /// appending paths.
    /// </summary>
    public static readonly string BaseUrl = Environment.GetEnvironmentVariable("LANCEUR_URL") ?? "https://downloads.example";

    [STAThread]
    static void Main() {
        // Limits the manifest and zip HTTP requests to TLS 1.2 or 1.3.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherForm());
    }
}

internal class LauncherForm : Form {
    private readonly Label status = new Label();
    private readonly Label detail = new Label();
    private readonly ProgressBar bar = new ProgressBar();
    private readonly Button retry = new Button();
    private readonly Button playAnyway = new Button();
    private readonly string root;

    /// <summary>
    /// The game folder, executable and marker all live under root, so one folder holds the whole
    /// install.
    /// </summary>
    private string GameDir { get { return Path.Combine(root, "jeu"); } }
    private string GameExe { get { return Path.Combine(GameDir, "Windows", "PongRoyale.exe"); } }
    private string MarkerFile { get { return Path.Combine(root, "installe.txt"); } }

    public LauncherForm() {
        Text = "Pong Royale";
        ClientSize = new System.Drawing.Size(460, 190);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = System.Drawing.Color.FromArgb(12, 15, 26);
        ForeColor = System.Drawing.Color.FromArgb(238, 242, 251);
        Font = new System.Drawing.Font("Segoe UI", 10f);

        root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PongRoyale");

        Label title = new Label();
        title.Text = "PONG ROYALE";
        title.Font = new System.Drawing.Font("Segoe UI", 20f, System.Drawing.FontStyle.Bold);
        title.ForeColor = System.Drawing.Color.FromArgb(25, 200, 240);
        title.SetBounds(20, 16, 420, 42);

        status.SetBounds(22, 70, 416, 24);
        detail.SetBounds(22, 96, 416, 20);
        detail.ForeColor = System.Drawing.Color.FromArgb(154, 165, 196);
        bar.SetBounds(22, 124, 416, 14);
        retry.Text = "Réessayer";
        retry.SetBounds(22, 148, 130, 30);
        retry.FlatStyle = FlatStyle.Flat;
        retry.Visible = false;
        // StartWork hides both buttons again before starting a fresh pass.
        retry.Click += delegate { StartWork(); };
        playAnyway.Text = "Jouer quand même";
        playAnyway.SetBounds(162, 148, 170, 30);
        playAnyway.FlatStyle = FlatStyle.Flat;
        playAnyway.Visible = false;
        playAnyway.Click += delegate { LaunchGame(); };

        Controls.AddRange(new Control[] { title, status, detail, bar, retry, playAnyway });
        // Starting on Shown rather than in the constructor means the form has a window handle when
        // the worker first calls Invoke.
        Shown += delegate { StartWork(); };
    }

    private void StartWork() {
        retry.Visible = false;
        playAnyway.Visible = false;
        Thread t = new Thread(Work);
        // A background thread does not keep the process alive once the form closes mid-download.
        t.IsBackground = true;
        t.Start();
    }

    // Safe UI update from the worker thread.
    private void Ui(MethodInvoker action) {
        // Invoke blocks the worker until the delegate has run on the UI thread; exceptions raised
        // when the form is closing or disposed are swallowed so a late update is simply dropped.
        if (IsDisposed) return;
        try { Invoke(action); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
    }

    private void SetStatus(string text, string more, int percent) {
        Ui(delegate {
            status.Text = text;
            detail.Text = more;
            if (percent < 0) {
                bar.Style = ProgressBarStyle.Marquee;
            } else {
                bar.Style = ProgressBarStyle.Continuous;
                // Clamped because the computed percent can exceed 100 when more bytes arrive than
                // the expected total.
                bar.Value = Math.Max(0, Math.Min(100, percent));
            }
        });
    }

    private void Fail(string text, string more) {
        Ui(delegate {
            status.Text = text;
            detail.Text = more;
            bar.Style = ProgressBarStyle.Continuous;
            bar.Value = 0;
            retry.Visible = true;
            // Offered only when an older install exists to fall back on.
            playAnyway.Visible = File.Exists(GameExe);
        });
    }

    private void Work() {
        try {
            Directory.CreateDirectory(root);
            SetStatus("Recherche de la dernière version...", "", -1);

            Dictionary<string, object> m;
            try {
                // Any failure here, including bad JSON, takes the offline path below instead of
                // the generic handler.
                m = ReadManifest();
            } catch (Exception) {
                // No connection: launch the installed game if there is one.
                if (File.Exists(GameExe)) { LaunchGame(); return; }
                Fail("Impossible de joindre le serveur de téléchargement.", "Vérifie ta connexion Internet.");
                return;
            }

            // A missing key or wrong shape throws here and reaches the outer catch, which shows
            // the exception message.
            string version = Convert.ToString(m["version"]);
            Dictionary<string, object> win = (Dictionary<string, object>)m["windows"];
            string url = Convert.ToString(win["url"]);
            // Lowercased to match the lowercase hex that Sha256 returns.
            string hash = Convert.ToString(win["sha256"]).ToLowerInvariant();
            long size = Convert.ToInt64(win["size"]);

            // The marker holds the hash of the last installed zip; with no marker the empty string
            // never matches, forcing an install.
            string local = File.Exists(MarkerFile) ? File.ReadAllText(MarkerFile).Trim() : "";
            if (local == hash && File.Exists(GameExe)) { LaunchGame(); return; }

            // The game must be closed before files can be replaced.
            if (Process.GetProcessesByName("PongRoyale").Length > 0) {
                Fail("Une mise à jour est disponible (version " + version + ").", "Ferme le jeu, puis clique sur Réessayer.");
                return;
            }

            // FileMode.Create truncates any leftover partial file from an earlier attempt.
            string zip = Path.Combine(root, "jeu.zip.part");
            DownloadFile(Program.BaseUrl.TrimEnd('/') + "/" + url, zip, size, version);

            SetStatus("Vérification du téléchargement...", "", -1);
            // A corrupt or truncated download is deleted so the next retry starts clean.
            if (Sha256(zip) != hash) {
                File.Delete(zip);
                Fail("Le téléchargement est abîmé.", "Clique sur Réessayer.");
                return;
            }

            SetStatus("Installation de la version " + version + "...", "", -1);
            string fresh = Path.Combine(root, "jeu.nouveau");
            // Clears leftovers of an interrupted extraction, since ExtractToDirectory fails when
            // target files already exist.
            DeleteDir(fresh);
            ZipFile.ExtractToDirectory(zip, fresh);
            // The old install is removed only after the new one extracted fully, and
            // Directory.Move needs the target to be absent.
            DeleteDir(GameDir);
            Directory.Move(fresh, GameDir);
            File.Delete(zip);
            // Written last, so an install interrupted before this point is redone on the next run.
            File.WriteAllText(MarkerFile, hash);

            LaunchGame();
        } catch (Exception ex) {
            Fail("Quelque chose s'est mal passé.", ex.Message);
        }
    }

    private Dictionary<string, object> ReadManifest() {
        // The changing ticks value makes each request URL unique, so caches return a fresh
        // manifest.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Program.BaseUrl.TrimEnd('/') + "/version.json?t=" + DateTime.UtcNow.Ticks);
        req.Timeout = 10000;
        using (WebResponse resp = req.GetResponse()) {
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
            }
        }
    }

    private void DownloadFile(string url, string target, long expectedSize, string version) {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 20000;
        req.ReadWriteTimeout = 30000;
        using (WebResponse resp = req.GetResponse())
        using (Stream input = resp.GetResponseStream())
        using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write)) {
            // Falls back to the manifest size when the server sends no Content-Length.
            long total = resp.ContentLength > 0 ? resp.ContentLength : expectedSize;
            byte[] buffer = new byte[64 * 1024];
            long done = 0;
            int lastPercent = -1;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                output.Write(buffer, 0, read);
                done += read;
                // Example: 32 MiB done of 64 MiB gives 50; the status is pushed only when the
                // integer percent changes, limiting Invoke calls to about 101.
                int percent = total > 0 ? (int)(done * 100 / total) : 0;
                if (percent != lastPercent) {
                    lastPercent = percent;
                    SetStatus("Téléchargement de la version " + version + "...",
                        (done / 1048576) + " Mo sur " + (total / 1048576) + " Mo", percent);
                }
            }
        }
    }

    private static string Sha256(string path) {
        using (SHA256 sha = SHA256.Create()) {
            using (FileStream fs = File.OpenRead(path)) {
                // BitConverter gives dash-separated uppercase pairs like "AB-01"; this turns them
                // into "ab01".
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    private static void DeleteDir(string path) {
        // Recursive, and skipped when the folder is absent, so callers need no existence check.
        if (Directory.Exists(path)) Directory.Delete(path, true);
    }

    private void LaunchGame() {
        try {
            ProcessStartInfo info = new ProcessStartInfo(GameExe);
            // Runs the game from its own folder so paths relative to the executable resolve.
            info.WorkingDirectory = Path.GetDirectoryName(GameExe);
            Process.Start(info);
            // Closes the launcher only after Process.Start returned; a failure keeps the window
            // open with the error shown.
            Ui(delegate { Close(); });
        } catch (Exception ex) {
            Fail("Impossible de lancer le jeu.", ex.Message);
        }
    }
}
