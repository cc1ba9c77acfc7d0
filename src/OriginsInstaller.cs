/*
 * A Windows Forms launcher that checks an update feed, downloads missing game files and starts the
 * client. When the form is shown, and on refresh, Check asks Installation on a worker thread for
 * the latest release and rejects any release that is older than, or conflicts with, the installed
 * one. It then records the missing files in release, needed and installNeeded, which the primary
 * button uses to choose between Install and Play. Install reuses what the last successful Check
 * stored, then copies the launcher into the install root and adds a desktop shortcut. Worker
 * threads report through Report, and the working flag disables the buttons and guards closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class OriginsInstaller : Form
{
    /// <summary>
    /// Default feed address, used only when ORIGINS_FEED is unset.
    /// </summary>
    internal const string Source = "https://downloads.example/windows/v40672";
    /// <summary>
    /// Install root under local app data; it also picks the drive for the free-space check and
    /// holds the launcher copy, the shortcut's working directory and Play's profile folder.
    /// </summary>
    static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WelnoLix", "RaiderZ Origins Public");
    readonly Installation installation;
    readonly Label state, detail;
    readonly Button primary, refresh;
    readonly ProgressBar progress;
    Release release;
    /// <summary>
    /// Set only by a successful Check together with release; Install hands this same list to Update
    /// without checking again.
    /// </summary>
    List<GameFile> needed;
    bool working, installNeeded;
    /// <summary>
    /// Stopwatch timestamp of the last progress update shown, used by Report to throttle.
    /// </summary>
    long lastProgress;

    internal OriginsInstaller()
    {
        // ORIGINS_FEED, when set, points the launcher at another update source than Source.
        installation = new Installation(Root, Environment.GetEnvironmentVariable("ORIGINS_FEED") ?? Source);
        state = new Label();
        detail = new Label();
        primary = new Button();
        refresh = new Button();
        progress = new ProgressBar();
        this.Text = "RaiderZ Origins";
        StartPosition = FormStartPosition.CenterScreen;
        this.AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(540, 282); FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false; this.Font = new Font("Segoe UI", 10f);
        BackColor = Color.FromArgb(21, 25, 31); ForeColor = Color.WhiteSmoke;
        using (var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
            if (icon != null) Icon = (Icon)icon.Clone();
        var title = new Label { Text = "RaiderZ Origins", Font = new Font("Georgia", 29f, FontStyle.Bold),
            ForeColor = Color.FromArgb(226, 201, 156) };
        title.SetBounds(23, 16, 480, 53);
        var platform = new Label { Text = "Windows client   /   v40672", ForeColor = Color.Silver };
        platform.SetBounds(26, 73, 475, 25);
        state.SetBounds(26, 109, 490, 25); detail.SetBounds(26, 139, 487, 40);
        detail.ForeColor = Color.Silver; progress.SetBounds(26, 188, 486, 9);
        primary.SetBounds(26, 218, 230, 40); refresh.SetBounds(269, 218, 243, 40);
        primary.FlatStyle = refresh.FlatStyle = FlatStyle.Flat; primary.Text = "Install"; refresh.Text = "Check for updates";
        Controls.AddRange(new Control[] { title, platform, state, detail, progress, primary, refresh });
        primary.Enabled = false;
        // The first Check runs once the window is visible, so the primary button stays disabled
        // until a release has loaded.
        Shown += async delegate { await Check(); };
        refresh.Click += async delegate { await Check(); };
        primary.Click += async delegate
        {
            // A pending install takes priority, so Play is reached only when the files are current
            // and the realm is open.
            if (installNeeded) await Install();
            else if (release != null && release.RealmOpen) Play();
        };
        FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            // Asks only while work is running and the user is closing the window; other close
            // reasons, such as a Windows shutdown, are never blocked.
            if (working && e.CloseReason == CloseReason.UserClosing &&
                MessageBox.Show(this, "Close the launcher? Completed files will be kept.", "RaiderZ Origins",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                e.Cancel = true;
        };
    }

    void Busy(bool value)
    {
        working = value;
        refresh.Enabled = !working;
        // Enabled only with a loaded release and something to do, so up-to-date files on a closed
        // realm leave "Realm closed" greyed out.
        primary.Enabled = !working && release != null && (installNeeded || release.RealmOpen);
    }

    void Report(string message, int percent)
    {
        long now = Stopwatch.GetTimestamp();
        // Drops any call within 1/12 second of the last one shown, which caps updates at about
        // twelve per second; a dropped message is never shown later.
        if (now - lastProgress < Stopwatch.Frequency / 12) return;
        lastProgress = now;
        // BeginInvoke posts to the UI thread without blocking the worker, and is skipped before
        // the handle exists or after disposal.
        if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate
        {
            detail.Text = message;
            // Clamped to 0..100 because ProgressBar.Value throws outside its Minimum..Maximum.
            progress.Value = Math.Max(0, Math.Min(100, percent));
        }));
    }

    void Ready()
    {
        // Assumes release is non-null, as it is after a successful Check or Install.
        primary.Text = release.RealmOpen ? "Play" : "Realm closed";
        state.Text = release.RealmOpen ? "Ready to play" : "Preload complete";
        detail.Text = release.RealmOpen ?
            "Your installation is up to date." :
            "Your game files are ready. Check for updates when the realm opens.";
        progress.Value = 100;
    }

    async Task Check()
    {
        // Cleared first so that a failed check leaves no stale release and keeps the primary
        // button disabled.
        Busy(true); release = null; installNeeded = false;
        state.Text = "Checking for updates"; detail.Text = ""; progress.Value = 0;
        try
        {
            Release next = await Task.Run(delegate { return installation.Latest(); });
            Release installed = installation.Installed();
            // With the installed release at sequence 7, a feed release at 6 is rejected, a release
            // at 7 with different Envelope bytes is rejected, and a release at 7 with equal bytes
            // continues.
            if (installed != null && (next.Sequence < installed.Sequence ||
                (next.Sequence == installed.Sequence && !next.Envelope.SequenceEqual(installed.Envelope))))
                throw new InvalidDataException("This update conflicts with the installed release.");
            List<GameFile> missing = await Task.Run(delegate
            {
                return installation.Missing(next, Report);
            });
            needed = missing; release = next;
            // An install is needed when nothing is installed, the sequence differs, or any file is
            // missing.
            installNeeded = installed == null || installed.Sequence != release.Sequence || missing.Count > 0;
            if (installNeeded)
            {
                primary.Text = installed == null ? "Install game" : "Update game";
                state.Text = installed == null ? "Ready to install" : "Update available";
                // Divides by 2^30; for example 3221225472 bytes shows as "3.00 GiB".
                detail.Text = string.Format("{0:N2} GiB to download. {1}",
                    missing.Sum(delegate(GameFile file) { return file.Size; }) / 1073741824d,
                    release.RealmOpen ? "" : "The realm is currently closed.");
            }
            else Ready();
        }
        catch (Exception ex) { release = null; state.Text = "Unable to check for updates"; detail.Text = ex.Message; }
        finally { Busy(false); }
    }

    async Task Install()
    {
        // Only shows a message; Busy is not touched, so the buttons stay as they were.
        if (IsGameRunning())
        {
            detail.Text = "Close RaiderZ Origins to update the game.";
            return;
        }
        Busy(true); state.Text = "Installing game files"; progress.Value = 0;
        try
        {
            // Compares the total size of the needed files with the free space on the drive that
            // holds Root.
            var drive = new DriveInfo(Path.GetPathRoot(Root));
            long required = needed.Sum(delegate(GameFile file) { return file.Size; });
            if (drive.AvailableFreeSpace < required)
                throw new IOException("There is not enough free disk space.");
            await Task.Run(delegate { installation.Update(release, needed, Report); });
            string destination = Path.Combine(Root, "RaiderZ Origins.exe");
            // Skipped when the launcher already runs from the destination, since Windows locks a
            // running executable; otherwise it copies to ".next" first and Commit moves it into
            // place.
            if (!string.Equals(Application.ExecutablePath, destination, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(Application.ExecutablePath, destination + ".next", true);
                Installation.Commit(destination + ".next", destination);
            }
            // The shortcut targets the copied launcher, not the game client.
            MakeShortcut(destination); installNeeded = false; Ready();
        }
        catch (Exception ex) { release = null; state.Text = "Installation interrupted"; detail.Text = ex.Message; }
        finally { Busy(false); }
    }

    void MakeShortcut(string file)
    {
        Type shellType;
        // Without the WScript.Shell COM class the shortcut is silently skipped rather than failing
        // the install; Mono, which has no COM, throws here instead of returning null.
        try { shellType = Type.GetTypeFromProgID("WScript.Shell"); } catch (NotImplementedException) { return; }
        if (shellType == null) return;
        dynamic shell = Activator.CreateInstance(shellType);
        dynamic shortcut = shell.CreateShortcut(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RaiderZ Origins (Public).lnk"));
        shortcut.TargetPath = file; shortcut.WorkingDirectory = Root; shortcut.Save();
    }

    /// <summary>
    /// Matches processes by name, then compares each main module path with this installation's
    /// client. A process whose path cannot be read counts as running, which blocks both update and
    /// play. Each Process is disposed after its check.
    /// </summary>
    bool IsGameRunning()
    {
        string expected = Path.Combine(installation.Game, "Raiderz_mc.exe");
        return Process.GetProcessesByName("Raiderz_mc").Any(delegate(Process process)
        {
            using (process)
                try { return string.Equals(expected, process.MainModule.FileName, StringComparison.OrdinalIgnoreCase); }
                catch { return true; }
        });
    }

    void Play()
    {
        // Repeats the button's conditions so that a stale click does nothing.
        if (release == null || !release.RealmOpen || installNeeded || working) return;
        try
        {
            if (IsGameRunning()) { detail.Text = "The client is already running."; return; }
            string profile = Path.Combine(Root, "Profile");
            string save = Path.Combine(profile, "Documents", "Raiderz", "Save");
            Directory.CreateDirectory(save);
            string config = Path.Combine(save, "config.xml");
            // The default config is written only on first launch, and an existing file is left
            // untouched.
            if (!File.Exists(config))
                File.WriteAllText(config,
                    "<CONFIG><LOGIN><REMEMBERID>FALSE</REMEMBERID></LOGIN><VIDEO><FULLSCREEN>FALSE</FULLSCREEN>" +
                    "<SCREENMODE>1</SCREENMODE><WIDTH>1280</WIDTH><HEIGHT>720</HEIGHT></VIDEO></CONFIG>");
            // Server host and port come from the current release.
            var psi = new ProcessStartInfo(Path.Combine(installation.Game, "Raiderz_mc.exe"),
                "-Region west -ingamelogin -server " + release.Host + " -port " + release.Port +
                " -Language en_us -country USA");
            psi.WorkingDirectory = installation.Game; psi.UseShellExecute = false;
            // Redirects the client's user profile into Root\Profile, so its Documents save path
            // lands in the folder created above.
            psi.EnvironmentVariables["USERPROFILE"] = profile;
            // The Windows compatibility variable RunAsInvoker starts the client at the caller's
            // privilege level, without an elevation prompt.
            psi.EnvironmentVariables["__COMPAT_LAYER"] = "RunAsInvoker";
            Process.Start(psi); detail.Text = "Client started.";
        }
        catch (Exception ex) { detail.Text = ex.Message; }
    }

    [STAThread]
    static void Main()
    {
        bool owner;
        // The Local named mutex allows one launcher per user session; owner is false when another
        // instance already holds it.
        using (new System.Threading.Mutex(true, @"Local\WelnoLix_Origins_Public_Windows", out owner))
        {
            if (!owner) { MessageBox.Show("The RaiderZ Origins installer is already open."); return; }
            // Forces TLS 1.2 for the feed and download requests made through ServicePointManager.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new OriginsInstaller());
        }
    }
}
