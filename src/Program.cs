/*
 * Runs a launcher window that picks a game folder, fetches news and a signed release manifest in
 * the background, and then lets the user install, update, play or remove the game. The constructor
 * picks the folder and calls Build, then Check, whose background tasks post results through UI to
 * OnNews and OnVersion; those set remote and call Ready. OnMain sends the main button to Play or
 * Download according to the ready flag, and Download's worker ends in Done, Failed or the cancel
 * branch. The busy flag, applied through Actions, blocks folder changes, removal and a second run
 * while a launch watch or an install is in progress.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Net.Cache;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

public class LauncherForm : Form {
    const string Host = "https://game-site.example";
    const string SelfName = "PiratesLauncher.exe";

    static readonly Color Ink = Color.FromArgb(16, 22, 31);
    static readonly Color Panel = Color.FromArgb(24, 32, 44);
    static readonly Color Gold = Color.FromArgb(216, 180, 90);
    static readonly Color Pale = Color.FromArgb(196, 204, 214);
    static readonly Color Dim = Color.FromArgb(138, 148, 162);
    static readonly Color Warn = Color.FromArgb(214, 122, 96);

    /// <summary>
    /// Target folder of the game; install, launch, removal, the running-game check and every status
    /// line read it.
    /// </summary>
    string gameDir;
    string siteUrl = "https://game-site.example";
    string vkUrl = "https://vk.ru/example-group";
    /// <summary>
    /// Build string found in gameDir; empty when none is found. SetBuildLine and Ready read its
    /// Length, so it has to be non-null before either runs.
    /// </summary>
    string localBuild;
    /// <summary>
    /// Accepted manifest; null until OnVersion accepts one, and Ready does nothing while it is
    /// null.
    /// </summary>
    VersionFile remote;
    string zipPath;
    /// <summary>
    /// busy covers an install and the 15-second launch watch; ready decides whether the main button
    /// plays or downloads.
    /// </summary>
    bool busy, ready;

    Label lblBuild, lblStatus, lblPath;
    Button btnMain, btnSite, btnVk, btnTg, btnPath, btnCancel, btnRemove;
    ProgressBar bar;
    FlowLayoutPanel newsBox;
    CheckBox desktopShortcut;
    /// <summary>
    /// Exists only while Download's worker runs; the completion callback disposes it and sets it to
    /// null, and CancelInstall, ShowDownloadProgress and FormClosing test for that null.
    /// </summary>
    CancellationTokenSource installCancel;
    readonly Stopwatch transferClock = new Stopwatch();
    /// <summary>
    /// Rate sampling state for ShowDownloadProgress: the time and byte count at the last sample,
    /// plus the smoothed speed.
    /// </summary>
    double transferAt, bytesPerSecond;
    long transferBytes;
    /// <summary>
    /// Shared by the news and manifest fetches and cancelled on FormClosed, so pending requests
    /// stop once the window is gone.
    /// </summary>
    readonly CancellationTokenSource checkCancel = new CancellationTokenSource();
    /// <summary>
    /// Set when the user closes the window during an install; the install completion callback then
    /// closes the form after cancellation finishes.
    /// </summary>
    bool closeAfterCancel;

    public LauncherForm(string launcherDir) {
        // Precedence: the folder next to the launcher if it holds an install, otherwise any
        // non-empty remembered folder, installed or not, otherwise a suggested folder.
        string nextToLauncher = Game.Dir(launcherDir);           // Pirates рядом с лаунчером
        string remembered = Game.Remembered();                    // куда раньше ставили
        if (Game.Installed(nextToLauncher)) gameDir = nextToLauncher;
        else if (remembered.Length > 0 && Game.Installed(remembered)) gameDir = remembered;
        else if (remembered.Length > 0) gameDir = remembered;
        else gameDir = Game.Suggest();

        // localBuild is set before Build because Build ends with SetBuildLine, and Check runs last
        // so every control exists before network callbacks arrive.
        localBuild = Game.LocalBuild(gameDir);
        Build();
        Check();
    }

    void Build() {
        Text = "Пираты: Кровь и золото";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // Controls below sit at fixed pixel positions; the right-hand column starts at x=592 and
        // is 264 wide.
        ClientSize = new Size(880, 575);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Ink; ForeColor = Pale;
        Font = new Font("Segoe UI", 9.75f);

        Label head = new Label();
        head.Text = "Пираты"; head.ForeColor = Gold;
        head.Font = new Font("Segoe UI", 22f, FontStyle.Bold);
        head.SetBounds(24, 16, 400, 40); Controls.Add(head);

        Label sub = new Label();
        sub.Text = "Кровь и золото"; sub.ForeColor = Gold;
        sub.Font = new Font("Segoe UI", 12f);
        sub.SetBounds(26, 58, 400, 24); Controls.Add(sub);

        Label news = new Label();
        news.Text = "Новости"; news.ForeColor = Dim;
        news.SetBounds(26, 96, 200, 20); Controls.Add(news);
        newsBox = new FlowLayoutPanel();
        newsBox.SetBounds(24, 118, 540, 430);
        newsBox.BackColor = Panel;
        newsBox.AutoScroll = true;
        newsBox.FlowDirection = FlowDirection.TopDown;
        newsBox.WrapContents = false;
        newsBox.Padding = new Padding(12, 10, 12, 10);
        Controls.Add(newsBox);

        lblBuild = new Label(); lblBuild.ForeColor = Dim;
        lblBuild.SetBounds(592, 118, 264, 60); Controls.Add(lblBuild);

        btnMain = new Button();
        btnMain.SetBounds(592, 190, 264, 52);
        btnMain.FlatStyle = FlatStyle.Flat; btnMain.BackColor = Panel;
        btnMain.ForeColor = Gold; btnMain.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        // Stays disabled until Ready or OnVersionFailed decides what the button does.
        btnMain.Text = "Проверяем…"; btnMain.Enabled = false;
        btnMain.Click += OnMain; Controls.Add(btnMain);

        bar = new ProgressBar(); bar.SetBounds(592, 252, 264, 10);
        // A range of 1000 gives tenths of a percent; ShowDownloadProgress scales its 0..1 fraction
        // by 1000.
        bar.Maximum = 1000; bar.Visible = false; Controls.Add(bar);

        lblStatus = new Label(); lblStatus.ForeColor = Dim;
        lblStatus.SetBounds(592, 268, 264, 80); Controls.Add(lblStatus);

        lblPath = new Label(); lblPath.ForeColor = Dim;
        lblPath.SetBounds(592, 352, 264, 34); Controls.Add(lblPath);
        btnPath = MakeLink("Выбрать папку…", 592, 386);
        btnPath.Click += delegate { PickFolder(); };
        Controls.Add(btnPath);

        desktopShortcut = new CheckBox{Text="Создать ярлык на рабочем столе", Left=592, Top=414,
            Width=274, Height=23, ForeColor=Pale, BackColor=Ink, Checked=false};
        Controls.Add(desktopShortcut);

        btnCancel = new Button{Text="Отмена", Left=592, Top=514, Width=126, Height=32, Enabled=false};
        btnCancel.Click += delegate { CancelInstall(); };
        Controls.Add(btnCancel);
        // Removal is offered only when an install is found in gameDir.
        btnRemove = new Button{Text="Удалить", Left=730, Top=514, Width=126, Height=32, Enabled=Game.Installed(gameDir)};
        btnRemove.Click += delegate { UninstallGame(); };
        Controls.Add(btnRemove);
        FormClosed+=delegate { checkCancel.Cancel(); };
        // While an install runs, closing is refused and turned into a cancellation; the callback
        // at the end of Download closes the form once it is done. During the launch watch
        // installCancel is null, so closing goes ahead.
        FormClosing+=delegate(object sender, FormClosingEventArgs e) {
            if (busy && installCancel != null) {
                e.Cancel = true; closeAfterCancel=true; CancelInstall();
            }
        };

        btnSite = MakeLink("Сайт игры", 592, 441);
        btnSite.Click += delegate { Open(siteUrl); };
        Controls.Add(btnSite);
        btnVk = MakeLink("Группа ВК", 592, 478); btnVk.Width=128;
        btnTg = MakeLink("Группа ТГ", 728, 478); btnTg.Width=128;
        btnTg.Click+=delegate{Open("https://t.me/+exampleInvite");}; Controls.Add(btnTg);
        btnVk.Click += delegate { Open(vkUrl); }; btnVk.Visible = true; Controls.Add(btnVk);

        // ShowPath also calls Actions, so button states match the chosen folder from the start.
        ShowPath();
        SetBuildLine("проверяем…");
    }

    /// <summary>
    /// Flat link-style button at a given position, 264 wide; callers narrow it where two share a
    /// row.
    /// </summary>
    Button MakeLink(string text, int x, int y) {
        Button b = new Button();
        b.SetBounds(x, y, 264, 28);
        b.FlatStyle = FlatStyle.Flat; b.BackColor = Ink; b.ForeColor = Pale;
        b.Text = text; return b;
    }

    /// <summary>
    /// Once the folder holds an install, the folder picker is hidden and the label says where the
    /// game is rather than where it will go.
    /// </summary>
    void ShowPath() {
        bool installed = Game.Installed(gameDir);
        lblPath.Text = (installed ? "Игра стоит в:" : "Поставим в:") + Environment.NewLine + Short(gameDir);
        btnPath.Visible = !installed;
        Actions();
    }

    /// <summary>
    /// Paths up to 40 characters stay whole; a 60-character path becomes its first 18 characters,
    /// an ellipsis and its last 20, 39 characters in all.
    /// </summary>
    static string Short(string path) {
        if (path == null) return "";
        return path.Length <= 40 ? path : path.Substring(0, 18) + "…" + path.Substring(path.Length - 20);
    }

    void PickFolder() {
        // Ignored during an install or launch so gameDir can't change under a running worker.
        if (busy) return;
        using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
            dlg.Description = "Куда поставить игру";
            dlg.ShowNewFolderButton = true;
            string start = gameDir;
            // Opens the dialog at gameDir, or at its parent when gameDir doesn't exist yet; an
            // invalid path makes GetDirectoryName throw, and the dialog then opens at its default
            // place.
            try { if (!Directory.Exists(start)) start = Path.GetDirectoryName(start); }
            catch { start = null; }
            if (!string.IsNullOrEmpty(start) && Directory.Exists(start)) dlg.SelectedPath = start;
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            string chosen = dlg.SelectedPath;
            // выбрали не пустую папку и не папку уже с игрой — ставим внутрь новой подпапкой
            bool empty = true;
            // A folder that can't be listed counts as non-empty, so a subfolder is used.
            try { empty = Directory.GetFileSystemEntries(chosen).Length == 0; }
            catch { empty = false; }
            // Choosing a non-empty folder without an install, such as a general games folder,
            // installs into its Pirates subfolder; an empty folder or one with an install is used
            // as is.
            if (!empty && !Game.Installed(chosen)) chosen = Path.Combine(chosen, "Pirates");

            gameDir = chosen;
            localBuild = Game.LocalBuild(gameDir);
            ShowPath();
            // When a manifest is already known, Ready runs again so the button reflects the build
            // in the new folder.
            SetBuildLine(remote != null ? remote.build : "проверяем…");
            if (remote != null) Ready();
        }
    }

    void SetBuildLine(string remoteText) {
        lblBuild.Text = "Ваша сборка: " + (localBuild.Length > 0 ? localBuild : "игра не установлена")
                      + Environment.NewLine + "На сайте: " + remoteText;
    }

    // The site's build as the build line shows it, with the manifest's date when it has one.
    string SiteBuild() {
        // For example build 1.2 with a date D reads "1.2  (D)"; a missing or empty date adds
        // nothing.
        return remote.build + (string.IsNullOrEmpty(remote.date) ? "" : "  (" + remote.date + ")");
    }

    void Status(string s, Color c) { lblStatus.ForeColor = c; lblStatus.Text = s; }

    /// <summary>
    /// Rebuilds the news panel from scratch; a null or empty list shows a single placeholder label.
    /// </summary>
    void ShowNews(NewsItem[] items) {
        newsBox.Controls.Clear();
        if (items == null || items.Length == 0) {
            Label none = new Label(); none.Text = "Новостей нет."; none.ForeColor = Dim;
            none.AutoSize = true;
            newsBox.Controls.Add(none);
            return;
        }
        foreach (NewsItem n in items) {
            Label title = new Label();
            // дата обычно уже написана в заголовке — повторно не дублируем
            string date = (n.date == null || (n.title ?? "").IndexOf(n.date, StringComparison.Ordinal) >= 0) ? "" : n.date + "  ";
            title.Text = date + (n.title ?? "");
            title.ForeColor = Gold;
            title.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            title.AutoSize = true;
            // A width limit with height 0 makes AutoSize wrap the text at 490 pixels, inside the
            // 540-wide panel minus its padding.
            title.MaximumSize = new Size(490, 0);
            title.Margin = new Padding(0, 6, 0, 2);
            newsBox.Controls.Add(title);
            Label text = new Label();
            text.Text = n.text ?? "";
            text.ForeColor = Pale;
            text.AutoSize = true;
            text.MaximumSize = new Size(490, 0);
            text.Margin = new Padding(0, 0, 0, 10);
            newsBox.Controls.Add(text);
        }
    }

    void Check() {
        // TLS is initialised before any request; news is fetched on its own task, so a news
        // failure doesn't hold up the version check.
        NetworkProxy.InitializeTls();
        FetchText(new Uri(Host + "/news.json"), OnNews);
        Task.Factory.StartNew(delegate {
            VersionFile verified = null;
            // Both manifest names are tried in turn; an envelope whose signed payload decodes and
            // passes the checks becomes a candidate, and the highest sequence wins.
            string[] names = { "version.json", "version-windows.json" };
            foreach (string name in names) try {
                // The tick count makes each request URL unique, so no cached copy of the manifest
                // is returned.
                Uri uri = new Uri("https://storage.example/download/" + name + "?t=" + DateTime.UtcNow.Ticks);
                VersionFile envelope = Json.Parse<VersionFile>(DownloadTransport.ReadText(uri, checkCancel.Token, 8000));
                VersionFile candidate = Json.Parse<VersionFile>(ReleaseTrust.Decode(envelope.signedPayload, envelope.signature));
                // Here the sequence is checked only against 0; the stored floor is applied later
                // in OnVersion. Because the comparison is strict, on equal sequences the first
                // name, version.json, is kept.
                if (candidate != null && candidate.pc != null && ReleaseTrust.SequenceValid(candidate.sequence, 0) &&
                    ReleaseTrust.FileValid(candidate.pc.file, candidate.pc.size, candidate.pc.sha256, ".zip") &&
                    (verified == null || candidate.sequence > verified.sequence)) verified = candidate;
            } catch (Exception) { if (checkCancel.IsCancellationRequested) return; }
            // A null result, when no name gave a valid manifest, leads OnVersion to
            // OnVersionFailed.
            UI(delegate { OnVersion(verified); });
        });
    }

    /// <summary>
    /// Any failure, cancellation included, yields null, and the callback still runs on the UI
    /// thread unless the form is gone.
    /// </summary>
    void FetchText(Uri uri, Action<string> completed) {
        Task.Factory.StartNew(delegate {
            string result = null;
            try { result = DownloadTransport.ReadText(uri, checkCancel.Token, 8000); }
            catch { }
            UI(delegate { completed(result); });
        });
    }

    /// <summary>
    /// Links from the news file replace the default site and group addresses; unreadable JSON falls
    /// back to the empty-news placeholder.
    /// </summary>
    void OnNews(string result) {
        if (result == null) { ShowNews(null); return; }
        NewsFile news = null;
        try { news = Json.Parse<NewsFile>(result); } catch { news = null; }
        if (news != null && news.links != null) {
            if (!string.IsNullOrEmpty(news.links.site)) siteUrl = news.links.site;
            if (!string.IsNullOrEmpty(news.links.vk)) { vkUrl = news.links.vk; btnVk.Visible = true; }
        }
        ShowNews(news == null ? null : news.news);
    }

    void OnVersion(VersionFile verified) {
        if (verified == null) { OnVersionFailed(); return; }
        try {
            // The last accepted sequence lives in trusted-release.txt under local application
            // data; a missing or unparsable file leaves the floor at 0.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pirates");
            string seqPath = Path.Combine(root, "trusted-release.txt");
            long last = 0; if (File.Exists(seqPath)) long.TryParse(File.ReadAllText(seqPath), out last);
            // The manifest is checked again, this time against the stored floor, and a rejection
            // throws into the catch below.
            if (verified == null || !ReleaseTrust.SequenceValid(verified.sequence, last) || verified.pc == null ||
                !ReleaseTrust.FileValid(verified.pc.file, verified.pc.size, verified.pc.sha256, ".zip")) {
                throw new InvalidDataException("Update manifest rejected");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(seqPath));
            // The accepted sequence is written before remote is set, so the floor only moves with
            // an accepted manifest; a failed write also leaves remote null.
            File.WriteAllText(seqPath, verified.sequence.ToString());
            remote = verified;
        } catch { remote = null; }
        // Any failure above ends in the same offline path as a missing manifest.
        if (remote == null || remote.pc == null || string.IsNullOrEmpty(remote.pc.file)) { OnVersionFailed(); return; }
        SetBuildLine(SiteBuild());
        Ready();
    }

    // Актуальна ли сборка и что делает главная кнопка.
    void Ready() {
        // Does nothing until a manifest is accepted, and nothing during an install or launch
        // watch.
        if (remote == null || busy) return;
        bool installed = Game.Installed(gameDir);
        // Up to date only when an install is found, the local build is non-empty and equals the
        // site's build exactly; any other string counts as an update.
        bool current = installed && localBuild.Length > 0 && localBuild == remote.build;
        ready = current;
        btnMain.Enabled = true;
        btnMain.Text = current ? "Играть" : (installed ? "Обновить" : "Установить игру");
        // A manifest with a per-file list means the incremental path, so no total size is shown;
        // otherwise the zip size is shown in megabytes.
        Status(current ? "Установлена последняя версия." :
            remote.pcFiles != null ? "Проверим файлы и загрузим только изменённые." :
            "Загрузка игры: " + Mb(remote.pc.size) + " МБ.", Dim);
    }

    /// <summary>
    /// Without a manifest an existing install can still be played, but nothing can be downloaded.
    /// </summary>
    void OnVersionFailed() {
        SetBuildLine("проверить не удалось");
        bool installed = Game.Installed(gameDir);
        ready = installed;
        btnMain.Enabled = installed;
        btnMain.Text = installed ? "Играть" : "Нет связи";
        Status(installed ? "Не удалось проверить обновление — играем на том, что есть."
                         : "Нет связи с сайтом, а игра ещё не установлена. Попробуйте позже.", Warn);
    }

    void OnMain(object sender, EventArgs e) {
        if (busy) return;
        // The ready flag, set by Ready, OnVersionFailed, Done, Failed or the cancel branch, picks
        // the action.
        if (ready) Play(); else Download();
    }

    void Play() {
        // Validate returns null when the folder can be launched, otherwise a message that is both
        // shown in the status and in a dialog.
        string problem = GameLaunch.Validate(gameDir);
        if (problem != null) {
            Status(problem, Warn);
            MessageBox.Show(this, problem, "Запуск игры", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        string logs = GameLaunch.LogDirectory;
        Directory.CreateDirectory(logs);
        // A new log file per launch, named by the local time to the second.
        string log = Path.Combine(logs, "Player-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        try {
            // Screenshot preparation is optional; file-system and access errors don't stop the
            // launch.
            try { Game.PrepareScreenshots(gameDir); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            var info = new ProcessStartInfo(Path.Combine(gameDir, "Pirates.exe"));
            info.WorkingDirectory = gameDir;
            info.UseShellExecute = false;
            // The log path is quoted so a folder with spaces stays a single argument.
            info.Arguments = "-force-d3d11 -logFile \"" + log + "\"";
            Process process = Process.Start(info);
            if (process == null) throw new InvalidOperationException("Windows не создала процесс игры");
            // busy is set only after the process exists, so a failed start leaves the controls
            // untouched.
            busy = true;
            btnMain.Enabled = false;
            Actions();
            Status("Игра запускается. Проверяем запуск…", Dim);
            Task.Factory.StartNew(delegate {
                            bool exited=false; int code=0; string failure=null;
                            // Watches the game for 15 seconds; if it is still running then, the
                            // launcher closes.
                            try { exited = process.WaitForExit(15000); if (exited) code = process.ExitCode; }
                            catch (Exception x) { failure = x.Message; }
                            finally { process.Dispose(); }
                            UI(delegate {
                                busy = false;
                                btnMain.Enabled = true;
                                Actions();
                                if (!exited && failure == null) { Close(); return; }
                                // An early exit is reported with its code as 8 hex digits; exit
                                // code -1, for example, is shown as 0xFFFFFFFF.
                                string message = failure ?? "Игра завершилась при запуске. Код Windows: 0x" + ((uint)code).ToString("X8") + ".\n" + GameLaunch.Explain(code);
                                Status("Игра завершилась. Журнал запуска сохранён в папке диагностики.", Warn);
                                // A summary with the game path, log path and OS is written next to
                                // the logs; an IOException while writing is ignored.
                                try { File.WriteAllText(Path.Combine(logs, "Last-launch.txt"), message + "\r\nGame: " + gameDir + "\r\nLog: " + log + "\r\nOS: " + Environment.OSVersion + "\r\n64-bit OS: " + Environment.Is64BitOperatingSystem, Encoding.UTF8); }
                                catch (IOException) { }
                                if (MessageBox.Show(this, message + "\n\nОткрыть папку с журналом, чтобы передать его разработчику?", "Диагностика запуска", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                                    Process.Start(logs);
                            });
                        });
        }
        catch (Exception ex) {
            // Any failure to start restores the controls so the user can try again.
            busy=false; btnMain.Enabled=true; Actions();
            Status("Игра не запустилась: " + ex.Message, Warn);
            MessageBox.Show(this, ex.Message, "Запуск игры", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Applies busy and the install state to the cancel, remove, folder and shortcut controls.
    /// </summary>
    void Actions(){btnCancel.Enabled=busy; btnRemove.Enabled=!busy&&Game.Installed(gameDir); btnPath.Enabled=!busy; desktopShortcut.Enabled=!busy;}
    /// <summary>
    /// Only requests cancellation; the install worker notices the token and its completion callback
    /// restores the controls.
    /// </summary>
    void CancelInstall(){if(installCancel==null)return;btnCancel.Enabled=false;Status("Отменяем установку и восстанавливаем прежние файлы…",Dim);installCancel.Cancel();}

    /// <summary>
    /// Posts the action to the UI thread without waiting; it is dropped when the form is disposed
    /// or has no handle, and an InvalidOperationException from a form closing meanwhile is ignored.
    /// </summary>
    void UI(MethodInvoker action) {
        if (!IsDisposed && IsHandleCreated) try { BeginInvoke(action); } catch (InvalidOperationException) { }
    }

    // Скачать и распаковать.
    void Download() {
        // Installing over a running copy is refused before any state changes.
        if (GameRunning()) { Status("Закройте игру перед обновлением", Warn); return; }
        busy = true;
        btnMain.Enabled = false;
        bar.Visible = true;
        bar.Value = 0;
        installCancel = new CancellationTokenSource();
        Actions();
        Status("Загружаем…", Dim);
        // Resets the rate sampler so the first speed reading starts from this download.
        transferClock.Restart(); transferAt=bytesPerSecond=0; transferBytes=0;

        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pirates", "Downloads");
        Directory.CreateDirectory(dir);
        // The cached zip name starts with its SHA-256, so a download for another release never
        // shares its file name.
        zipPath = Path.Combine(dir, remote.pc.sha256 + "-" + remote.pc.file);
        // Values the worker needs are copied into locals before it starts.
        string zip=zipPath, destination=gameDir;
        CancellationToken token=installCancel.Token;
        long size=remote.pc.size; string sha=remote.pc.sha256;
        Uri uri = new Uri("https://storage.example/download/" + Uri.EscapeDataString(remote.pc.file));

        Task.Factory.StartNew(delegate {
            string problem = null;
            int files = 0;                 // сколько файлов встало
            bool cancelled=false;
            try {
                // A per-file list selects the incremental install; otherwise the full zip is
                // downloaded, verified and then extracted. The last callback throws when the game
                // is running, which aborts the apply step.
                if (remote.pcFiles != null) {
                    files = IncrementalInstall.Run(remote, destination, dir,
                        Application.ExecutablePath, token, delegate(string message) {
                            UI(delegate { Status(message, Dim); });
                        }, delegate(long bytes, long total) {
                            UI(delegate { ShowDownloadProgress(bytes, total); });
                        }, delegate {
                            if (GameRunning()) throw new IOException("Закройте игру перед применением обновления");
                        });
                } else {
                    FastDownload.Run(uri, zip, size, token, delegate(long bytes, long total) {
                        UI(delegate { ShowDownloadProgress(bytes, total); });
                    });
                    UI(delegate { Status("Проверяем загруженное…", Dim); });
                    // Verify returns null on success or a message; a zip that fails is deleted.
                    problem = SafeInstall.Verify(zip, size, sha, token);
                    if (problem == null) {
                        UI(delegate { Status("Устанавливаем файлы…", Dim); });
                        files = SafeInstall.Extract(zip,destination,
                            SelfName,Application.ExecutablePath,token,null);
                    } else DownloadTransport.Clear(zip);
                }
            } catch (OperationCanceledException) { cancelled = true; }
            catch (Exception x) { problem = x.Message; }
            UI(delegate {
                // The token source is disposed and cleared first, so later CancelInstall and
                // progress calls do nothing.
                if (installCancel != null) { installCancel.Dispose(); installCancel=null; }
                if (cancelled) {
                    busy=false; bar.Visible=false; ready=Game.Installed(gameDir);
                    btnMain.Enabled=true; btnMain.Text=ready?"Играть":"Установить игру"; Actions();
                    Status(ready ? "Установка отменена. Прежняя версия сохранена." : "Установка отменена.", Dim);
                } else Done(problem, files);
                // By now busy is false, so this Close passes FormClosing without being turned into
                // another cancellation.
                if (closeAfterCancel) Close();
            });
        });
    }

    void ShowDownloadProgress(long bytes, long total){
        // Progress arriving after cancellation or after the install has finished is ignored.
        if(installCancel==null||installCancel.IsCancellationRequested)return;
        double now=transferClock.Elapsed.TotalSeconds,interval=now-transferAt;
        // Speed is resampled at most every 0.4 seconds and smoothed as 0.55 old plus 0.45 new; 10
        // MB/s followed by a 20 MB/s sample gives 14.5 MB/s.
        if(interval>=.4){double current=Math.Max(0,bytes-transferBytes)/interval;bytesPerSecond=bytesPerSecond<=0?current:bytesPerSecond*.55+current*.45;transferAt=now;transferBytes=bytes;}
        // The fraction is clamped to 0..1 and an unknown total of 0 shows an empty bar.
        bar.Value=(int)(Math.Max(0,Math.Min(1,total>0?bytes/(double)total:0))*1000);
        Status("Загружаем: "+Mb(bytes)+" из "+Mb(total)+" МБ"+Environment.NewLine+TransferRate.Format(bytesPerSecond),Dim);
    }

    /// <summary>
    /// Only a Pirates process whose executable is gameDir's Pirates.exe counts; a process whose
    /// path can't be read is treated as running.
    /// </summary>
    bool GameRunning() {
        foreach (Process p in Process.GetProcessesByName("Pirates")) using (p) {
            try { if (string.Equals(p.MainModule.FileName, Path.Combine(gameDir, "Pirates.exe"), StringComparison.OrdinalIgnoreCase)) return true; }
            catch { return true; }
        }
        return false;
    }

    void UninstallGame() {
        if (busy) return;
        if (GameRunning()) { MessageBox.Show(this, "Закройте игру перед удалением.", "Удаление игры"); return; }
        // Nothing is removed unless the user confirms; the message lists the folder.
        if (MessageBox.Show(this, "Удалить игру, её локальные настройки, кэш и ярлык?\n"+
            "Ваш капитан и прогресс на сервере сохранятся.\n\n" + gameDir,
            "Удаление игры", MessageBoxButtons.YesNo, MessageBoxIcon.Question)!=DialogResult.Yes)return;
        try{
            string launcher=Application.ExecutablePath;
            // Order: game files, then the desktop shortcut, local data and registry settings, then
            // the running launcher, and finally the window closes; any exception stops the
            // sequence and is reported in the status.
            SafeInstall.RemoveOwned(gameDir,launcher);
            string link=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Пираты — Кровь и золото.lnk");
            if(File.Exists(link))File.Delete(link);
            RemoveLocalGameData();SafeInstall.RemoveRunningLauncher(gameDir,launcher);Close();
        }
        catch(Exception x){Status("Удаление не завершено: "+x.Message,Warn);}
    }
    static void RemoveLocalGameData(){
        // LocalLow is derived as the sibling of the local application data folder.
        string lowRoot=Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"..","LocalLow"));
        string[] names={"Пираты Кровь и золото","Пираты_ Кровь и золото","Пираты Кровь и золото"};
        foreach(string name in names){
            string companyRoot=Path.Combine(lowRoot,"Drateren Studio");
            // Each data folder is resolved through SafeInstall.Child under the studio folder
            // before it is deleted.
            string data=SafeInstall.Child(companyRoot,name);
            if(Directory.Exists(data))DeleteLocalTree(data);
        }
        using(Microsoft.Win32.RegistryKey root=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Drateren Studio",true))
            if(root!=null)root.DeleteSubKeyTree("Пираты: Кровь и золото",false);
        string startPath=SafeInstall.Child(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),@"PiratesSeaDog\path.txt");
        if(File.Exists(startPath))File.Delete(startPath);
    }
    /// <summary>
    /// Deletes depth-first and refuses any link in place of a folder or file, throwing so the
    /// uninstall stops and reports it.
    /// </summary>
    static void DeleteLocalTree(string path){
        if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Ссылка вместо папки данных игры");
        foreach(string directory in Directory.GetDirectories(path))DeleteLocalTree(directory);
        foreach(string file in Directory.GetFiles(path)){
            if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new IOException("Ссылка вместо файла игры");
            File.Delete(file);
        }
        Directory.Delete(path);
    }

    // ---------- хвост установки ----------

    void Done(string problem, int files) {
        // The cached zip is cleared only after success; a failure to clear it is ignored.
        if (problem == null) try { DownloadTransport.Clear(zipPath); } catch { }
        if (problem != null) { Failed(problem); return; }

        busy = false;
        Actions();
        bar.Visible = false;
        ready = true;
        btnMain.Enabled = true;
        btnMain.Text = "Играть";
        // The build is re-read from disk and the folder remembered only after a successful
        // install.
        localBuild = Game.LocalBuild(gameDir);
        Game.Remember(gameDir);
        desktopShortcut.Enabled = true;
        if (desktopShortcut.Checked) {
            try { DesktopLink.Create(gameDir, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); }
            catch (Exception x) { MessageBox.Show(this, "Игра установлена, но ярлык создать не удалось: " + x.Message, "Ярлык", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
        ShowPath();
        SetBuildLine(SiteBuild());
        Status("Готово: файлов " + files + ". Сборка " + localBuild + ".", Dim);
        // сперва поставили игру, потом обновляем сам лаунчер
        if(App.SelfUpdate(gameDir)) Close();
    }

    void Failed(string why) {
        desktopShortcut.Enabled = true;
        busy = false;
        Actions();
        bar.Visible = false;
        btnMain.Enabled = true;
        // ready false keeps the button on Download, so Retry starts the install again.
        ready = false;
        btnMain.Text = "Повторить";
        Status("Обновление не удалось: " + why, Warn);
    }

    // ---------- мелочи ----------

    static string Mb(long bytes) {
        // Binary megabytes with one decimal in the user's culture; 157286400 bytes gives 150.0, or
        // 150,0 where a comma is the decimal separator.
        return (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture);
    }

    void Open(string url) {
        if (string.IsNullOrEmpty(url)) return;
        Uri link;
        // Only absolute http or https addresses are opened, so a link taken from the news file
        // can't start any other program.
        if (!Uri.TryCreate(url, UriKind.Absolute, out link) ||
            (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps)) return;
        try { Process.Start(url); }
        catch (Exception x) { Status("Не вышло открыть ссылку: " + x.Message, Warn); }
    }
}
