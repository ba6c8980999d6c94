/*
 * Launcher window that checks a remote feed for the newest game package, installs it into a
 * per-user cache and starts the game at a chosen resolution. Check runs ApplyRelease on a worker
 * thread each time the form is shown or retry is clicked. ApplyRelease reads latest.xml, compares
 * its sha256 id with current.txt and bundled.txt, and otherwise downloads, hashes, extracts and
 * moves the package into a folder named by that id. Fetch reports zip download percent through an
 * IProgress back to the UI thread. Afterwards Installed picks the executable, and StartGame saves
 * the display choice and passes it to the game as switches.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

sealed class Launcher : Form
{
    /// <summary>
    /// The launcher's own folder, which holds bundled.txt and the Game folder used when no cached
    /// install is selected.
    /// </summary>
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Per-user folder holding current.txt, display.txt, update.lock, temporary stage-* folders and
    /// one folder per installed patch id.
    /// </summary>
    private static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JianghuStory", "Windows");
    // LAUNCHER_FEED points the launcher at another feed, such as the stand-in in stubs/.
    private static readonly string Feed = Environment.GetEnvironmentVariable("LAUNCHER_FEED") ?? "https://updates.game.example/windows/";
    private const string GameExe = "JianghuStory.exe";
    private readonly ComboBox sizes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
    private readonly CheckBox full = new CheckBox { Text = "เต็มจอ", AutoSize = true };
    private readonly Label status = new Label { Width = 365, Height = 55 };
    private readonly Button play = new Button { Text = "เล่นเกม", Width = 150, Height = 36 };
    private readonly Panel progress = new Panel { BackColor = Color.FromArgb(42, 56, 47) };
    /// <summary>
    /// Read by the progress panel's Paint handler to size the green fill, kept between 0 and 100 by
    /// its callers.
    /// </summary>
    private int percentComplete;
    private readonly Button retry = new Button { Text = "ตรวจแพตช์อีกครั้ง", AutoSize = true };
    /// <summary>
    /// Set at the end of every Check; play is enabled only when this file exists, so StartGame can
    /// rely on it.
    /// </summary>
    private string executable;
    private readonly Label percent = new Label();

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the lowercase hex form of a SHA-256 digest; \z
    /// also rejects a trailing newline, and null is treated as empty and fails. Because ids become
    /// folder names, no separator or dot can get through.
    /// </summary>
    private static bool IsPatchId(string id) { return Regex.IsMatch(id ?? "", "\\A[a-f0-9]{64}\\z"); }
    private static string Installed()
    {
        // The cached executable is chosen only when current.txt holds a valid id and that folder
        // still has the game; any other case falls back to Root\Game.
        string pointer = Path.Combine(Cache, "current.txt");
        if (File.Exists(pointer)) {
            string id = File.ReadAllText(pointer).Trim();
            if (IsPatchId(id)) {
                string installed = Path.Combine(Cache, id, GameExe);
                if (File.Exists(installed)) return installed;
            }
        }
        return Path.Combine(Root, "Game", GameExe);
    }

    private Launcher()
    {
        Text = "Jianghu Story"; AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 11F);
        StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(720, 444);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        BackColor = Color.FromArgb(22, 25, 26); ForeColor = Color.Ivory;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        PictureBox banner = new PictureBox { Image = Artwork("banner"), SizeMode = PictureBoxSizeMode.StretchImage };
        banner.SetBounds(0, 0, ClientSize.Width, 145); Controls.Add(banner);
        Panel stone = new Panel { BackgroundImage = Artwork("panel"), BackgroundImageLayout = ImageLayout.Stretch };
        stone.SetBounds(0, 145, ClientSize.Width, 299); Controls.Add(stone);
        Label selectLabel = new Label { Text = "ความละเอียดหน้าจอ", AutoSize = true, BackColor = Color.Transparent };
        selectLabel.Location = new Point(48, 22); stone.Controls.Add(selectLabel);
        // The screen size is added last so it is always offered; the filter drops presets wider or
        // taller than the screen, and the Contains check avoids listing 1920 × 1080 twice on a
        // 1920×1080 screen.
        Size current = Screen.FromControl(this).Bounds.Size;
        foreach (Size size in new[] { new Size(1024, 576), new Size(1280, 720), new Size(1366, 768), new Size(1600, 900), new Size(1920, 1080), new Size(2560, 1440), new Size(3840, 2160), current }) {
            string option = size.Width + " × " + size.Height;
            if (size.Width <= current.Width && size.Height <= current.Height && !sizes.Items.Contains(option)) sizes.Items.Add(option);
        }
        // Defaults to native resolution in fullscreen unless display.txt overrides it below.
        sizes.SelectedItem = current.Width + " × " + current.Height; full.Checked = true;
        string display = Path.Combine(Cache, "display.txt");
        // A saved choice is used only if the file has exactly two lines and the size is still
        // offered, so a saved 2560 × 1440 is ignored on a smaller screen.
        if (File.Exists(display)) { string[] value = File.ReadAllLines(display); if (value.Length == 2 && sizes.Items.Contains(value[0])) { sizes.SelectedItem = value[0]; full.Checked = value[1] == "1"; } }
        sizes.SetBounds(48, 54, 306, 32); stone.Controls.Add(sizes);
        full.BackColor = Color.Transparent; full.Location = new Point(382, 56); stone.Controls.Add(full);
        status.BackColor = Color.Transparent; status.SetBounds(48, 111, 531, 52); stone.Controls.Add(status);
        percent.BackColor = Color.Transparent; percent.TextAlign = ContentAlignment.TopRight; percent.SetBounds(586, 111, 85, 32); stone.Controls.Add(percent);
        progress.Paint += delegate(object sender, PaintEventArgs e) {
            // The fill is inset 2 px inside the border, so at 50% a 624-wide panel gets 620 × 50 /
            // 100 = 310 px.
            Rectangle fill = progress.ClientRectangle; fill.Inflate(-2, -2); fill.Width = fill.Width * percentComplete / 100;
            e.Graphics.FillRectangle(Brushes.MediumSeaGreen, fill);
            ControlPaint.DrawBorder(e.Graphics, progress.ClientRectangle, Color.DarkSeaGreen, ButtonBorderStyle.Solid);
        };
        progress.SetBounds(48, 164, 624, 12); stone.Controls.Add(progress);
        StyleButton(retry, "retry", 48, 202, 268, 60);
        StyleButton(play, "play", 338, 198, 334, 68); retry.Text = "↻  ตรวจแพตช์อีกครั้ง";
        // When disabled, the handler paints over the button's artwork with flat grey and draws the
        // text itself.
        play.Paint += delegate(object sender, PaintEventArgs e) {
            if (play.Enabled) return;
            e.Graphics.Clear(Color.FromArgb(55, 57, 59));
            ControlPaint.DrawBorder(e.Graphics, play.ClientRectangle, Color.DimGray, ButtonBorderStyle.Solid);
            TextRenderer.DrawText(e.Graphics, play.Text, play.Font, play.ClientRectangle, Color.Gainsboro, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        // Invalidating here makes the grey disabled look appear or disappear as soon as Enabled
        // changes.
        play.EnabledChanged += delegate {
            play.Cursor = play.Enabled ? Cursors.Hand : Cursors.Default;
            play.Invalidate();
        }; play.ForeColor = Color.FromArgb(35, 21, 10);
        stone.Controls.Add(play); stone.Controls.Add(retry);
        sizes.TabIndex = 0; full.TabIndex = 1; retry.TabIndex = 2; play.TabIndex = 3;
        // Play stays disabled until the first Check has found an executable.
        AcceptButton = play; play.Enabled = false;
        play.Click += delegate { StartGame(); };
        // Running Check from Shown lets the window appear before any network work begins.
        Shown += async delegate { await Check(); };
        retry.Click += async delegate { await Check(); };
    }

    /// <summary>
    /// Loads the embedded PNG "Art.&lt;name&gt;.png" and copies it into a new Bitmap, because an
    /// image from Image.FromStream needs its stream open; the copy lets both be disposed.
    /// </summary>
    private static Bitmap Artwork(string name)
    {
        using (Stream stream = typeof(Launcher).Assembly.GetManifestResourceStream("Art." + name + ".png"))
        using (Image image = Image.FromStream(stream)) return new Bitmap(image);
    }

    private static void StyleButton(Button button, string art, int x, int y, int width, int height)
    {
        button.AutoSize = false; button.SetBounds(x, y, width, height); button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0;
        button.BackColor = Color.FromArgb(20, 23, 22); button.ForeColor = Color.Ivory;
        button.BackgroundImage = Artwork(art); button.BackgroundImageLayout = ImageLayout.Stretch;
        button.Font = new Font("Segoe UI", art == "play" ? 18F : 12F, FontStyle.Bold);
        button.Cursor = Cursors.Hand; button.UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// Must run on the UI thread; Progress&lt;int&gt; posts its callback to the context captured
    /// when Check created it.
    /// </summary>
    private void SetProgress(int value) { percentComplete = value; progress.Invalidate(); percent.Text = value + "%"; }

    /// <summary>
    /// Downloads Feed + leaf into file. With redirects off, a returned 3xx response fails the OK
    /// check and becomes an IOException.
    /// </summary>
    private static void Fetch(string leaf, string file, IProgress<int> progress)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Feed + leaf);
        request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 60000;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        {
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException("HTTP " + response.StatusCode);
            using (Stream input = response.GetResponseStream()) using (FileStream output = File.Create(file))
            {
                byte[] buffer = new byte[1 << 17]; long downloaded = 0; int read; int lastPercent = -1;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read); downloaded += read;
                    // Only .zip downloads with a known length move the bar, so fetching latest.xml
                    // leaves it alone; 50 MB of 200 MB reports 25, and only changed values are
                    // posted.
                    if (leaf.EndsWith(".zip") && response.ContentLength > 0)
                    {
                        // Math.Min caps the value at 100 if more bytes arrive than were declared.
                        int current = (int)Math.Min(100, 100 * downloaded / response.ContentLength);
                        if (lastPercent != current) { progress.Report(current); lastPercent = current; }
                    }
                }
                // ContentLength is -1 when the server sends none, which skips this check;
                // otherwise a short stream throws instead of leaving a truncated file.
                if (response.ContentLength >= 0 && downloaded != response.ContentLength) throw new EndOfStreamException("Incomplete download");
            }
        }
    }

    /// <summary>
    /// Returns "" for a missing or malformed file, which never equals a valid id.
    /// </summary>
    private static string ReadId(string path)
    {
        if (!File.Exists(path)) return "";
        string id = File.ReadAllText(path).Trim(); return IsPatchId(id) ? id : "";
    }

    /// <summary>
    /// Returns a status message or throws, and on failure current.txt keeps its old contents. The
    /// fetch delegate does all network access, so it can be replaced with a local copier.
    /// </summary>
    internal static string ApplyRelease(string root, string cache, Action<string, string> fetch)
    {
        Directory.CreateDirectory(cache);
        // The lock file stays open with FileShare.None for the whole update, so two launchers
        // cannot stage or switch installs at once.
        using (FileStream held = new FileStream(Path.Combine(cache, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // Mono enforces FileShare only within one process, so a byte-range lock also keeps a
            // second launcher out.
            held.Lock(0, 1);
            // A unique staging folder per run; the finally block deletes it whether the update
            // succeeds, returns early or throws.
            string work = Directory.CreateDirectory(Path.Combine(cache, "stage-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                string metadata = Path.Combine(work, "latest.xml"); fetch("latest.xml", metadata);
                // A missing attribute casts to null, which IsPatchId rejects.
                string id = (string)XElement.Load(metadata).Attribute("sha256");
                if (!IsPatchId(id)) throw new InvalidDataException("Invalid patch ID");
                string pointer = Path.Combine(cache, "current.txt");
                if (id == ReadId(pointer) && File.Exists(Path.Combine(cache, id, GameExe))) return "ตัวเกมเป็นเวอร์ชันล่าสุด";
                // The release matches the copy shipped beside the launcher, so removing
                // current.txt makes Installed fall back to Root\Game.
                if (id == ReadId(Path.Combine(root, "bundled.txt")) && File.Exists(Path.Combine(root, "Game", GameExe)))
                {
                    if (File.Exists(pointer)) File.Delete(pointer);
                    return "ตัวเกมเป็นเวอร์ชันล่าสุด";
                }
                string destination = Path.Combine(cache, id);
                // A folder that already holds the executable, such as a previously installed id,
                // skips the download; only the pointer is rewritten.
                if (!File.Exists(Path.Combine(destination, GameExe)))
                {
                    string package = Path.Combine(work, "game.zip"); fetch(id + ".zip", package);
                    // BitConverter gives "AB-CD-…", so dashes are removed and letters lowercased
                    // to compare with the id.
                    using (SHA256 hash = SHA256.Create()) using (FileStream stream = File.OpenRead(package))
                        if (BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != id)
                            throw new InvalidDataException("Patch checksum mismatch");
                    string extracted = Path.Combine(work, "Game"); ZipFile.ExtractToDirectory(package, extracted);
                    if (!File.Exists(Path.Combine(extracted, GameExe)) || !File.Exists(Path.Combine(extracted, "UnityPlayer.dll")))
                        throw new InvalidDataException("Incomplete game package");
                    // The package is extracted and checked in the staging folder first. The
                    // destination folder only appears once it holds the required files; one left
                    // without its executable is removed first, as Move will not overwrite it.
                    if (Directory.Exists(destination)) Directory.Delete(destination, true);
                    Directory.Move(extracted, destination);
                }
                // The new pointer is written in staging and then swapped in, so current.txt holds
                // either the old id or the new one. File.Replace needs an existing target, hence
                // Move when there is none.
                string pending = Path.Combine(work, "current.txt"); File.WriteAllText(pending, id);
                if (File.Exists(pointer)) File.Replace(pending, pointer, null); else File.Move(pending, pointer);
                return "อัปเดตเกมเรียบร้อย";
            }
            finally { Directory.Delete(work, true); }
        }
    }

    private async Task Check()
    {
        // Both buttons stay disabled while the update runs, so Check cannot start twice.
        play.Enabled = retry.Enabled = false; status.Text = "กำลังตรวจสอบและดาวน์โหลดแพตช์…"; SetProgress(0);
        IProgress<int> updates = new Progress<int>(value => { SetProgress(value); status.Text = value == 100 ? "กำลังตรวจไฟล์และติดตั้งแพตช์…" : "กำลังดาวน์โหลดแพตช์ " + value + "%"; });
        // Setting 100 after success fills the bar even when nothing was downloaded.
        try { status.Text = await Task.Run(() => ApplyRelease(Root, Cache, (leaf, file) => Fetch(leaf, file, updates))); SetProgress(100); }
        catch (Exception ex) { status.Text = "ตรวจแพตช์ไม่สำเร็จ (" + ex.Message + ")"; }
        // This runs after a failure too, so an earlier install or the bundled game can still be
        // launched.
        executable = Installed(); play.Enabled = File.Exists(executable); retry.Enabled = true;
        if (!play.Enabled) status.Text += " — ไม่พบไฟล์เกม";
    }

    private void StartGame()
    {
        try
        {
            // Splitting "1920 × 1080" on × gives "1920 " and " 1080", trimmed below.
            string[] size = ((string)sizes.SelectedItem).Split('×'); string fullscreen = full.Checked ? "1" : "0";
            Directory.CreateDirectory(Cache); File.WriteAllLines(Path.Combine(Cache, "display.txt"), new[] { (string)sizes.SelectedItem, fullscreen });
            // The working directory is the executable's folder, and the launcher closes only after
            // Process.Start succeeds; any error stays in the status label.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable, "-screen-width " + size[0].Trim() + " -screen-height " + size[1].Trim() + " -screen-fullscreen " + fullscreen + " -window-mode borderless") { WorkingDirectory = Path.GetDirectoryName(executable) });
            Close();
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    [STAThread]
    private static void Main()
    {
        // Requests to the HTTPS feed use TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles(); Application.Run(new Launcher());
    }
}
