/*
 * A Windows Forms window that checks whether the POS application's installed and running web
 * bundles match the newest release, and can repair the runtime when they don't. On first show, a
 * detection worker fetches a JSON manifest, scans the candidate install directories and the
 * per-user runtime folder, and asks VersionDoctorEngine for a repair decision. The completion
 * handler stores _detection and _latestRelease on the UI thread. It can also queue a repair
 * automatically. The repair worker takes that release and downloads or reuses a zip verified by
 * size and MD5. It then closes the running processes, has the engine back up and clean the runtime
 * folder, clears renderer caches, and extracts and launches the new executable. Each entry point
 * returns early while either worker is busy, so detection and repair never run at the same time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RalviDor
{
    internal sealed class VersionDoctorForm : Form
    {
        /// <summary>
        /// Read once, when the type is initialised: the environment variable overrides the built-in
        /// manifest address only when it is set. The value is also the download link's text until a
        /// detection finishes.
        /// </summary>
        private static readonly string ManifestUrl = Environment.GetEnvironmentVariable("RALVIDOR_MANIFEST_URL") ?? "https://dl.pos-vendor.example/pos-updates/repair-latest.json";
        /// <summary>
        /// Used as the link target and text whenever no manifest could be parsed, so the user still
        /// has somewhere to go.
        /// </summary>
        private const string FallbackUrl = "https://pos-vendor.example/";

        private readonly Color _blue = Color.FromArgb(21, 101, 192);
        private readonly Color _red = Color.FromArgb(198, 40, 40);
        private readonly Label _latestValue;
        private readonly Label _runtimeValue;
        private readonly Label _decisionValue;
        private readonly TextBox _details;
        private readonly LinkLabel _downloadLink;
        private readonly Button _repairButton;
        private readonly Button _detectButton;
        private readonly CheckBox _autoRepair;
        private readonly ProgressBar _progress;
        private readonly BackgroundWorker _detectWorker;
        private readonly BackgroundWorker _repairWorker;
        /// <summary>
        /// Null until a detection parses the manifest. BeginRepair refuses to run without it, and
        /// OpenLatestDownload falls back to FallbackUrl while it is null.
        /// </summary>
        private LatestRelease _latestRelease;
        /// <summary>
        /// Holds the result of the last detection that completed without an error. SetBusy reads it
        /// to decide whether the repair button may come back on.
        /// </summary>
        private DetectionResult _detection;
        /// <summary>
        /// Reset at the start of every detection, so a single detection result can queue at most
        /// one automatic repair.
        /// </summary>
        private bool _autoRepairStarted;
        /// <summary>
        /// Assigned on the repair worker thread and read later by the open-folder button. It stays
        /// null until a repair reaches the download step.
        /// </summary>
        private string _downloadDirectory;

        /// <summary>
        /// Builds a fixed-position layout and wires both workers. Detection is started from Shown,
        /// not from here, so the window exists and is visible before the first results are posted
        /// back to it.
        /// </summary>
        public VersionDoctorForm()
        {
            Text = "CYSATIX POS 版本检测与修复工具";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(840, 620);
            Size = new Size(920, 680);
            BackColor = Color.FromArgb(242, 246, 252);
            Font = new Font("Microsoft YaHei UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            // The window reuses the icon associated with the running executable itself.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            var header = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = _blue };
            Controls.Add(header);
            var title = new Label
            {
                Text = "CYSATIX POS 版本检测与修复",
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 18F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(24, 14)
            };
            header.Controls.Add(title);
            var subtitle = new Label
            {
                Text = "检查实际运行版本，不只看右下角显示数字",
                ForeColor = Color.FromArgb(222, 235, 255),
                AutoSize = true,
                Location = new Point(27, 51)
            };
            header.Controls.Add(subtitle);

            // Two columns and three rows: a fixed 150-pixel key column and a value column that
            // takes the rest. The row heights 36 + 36 + 40 add up to the panel's 112-pixel height.
            var infoPanel = new TableLayoutPanel
            {
                Location = new Point(24, 102),
                Size = new Size(850, 112),
                ColumnCount = 2,
                RowCount = 3,
                ColumnStyles = { new ColumnStyle(SizeType.Absolute, 150F), new ColumnStyle(SizeType.Percent, 100F) },
                RowStyles = { new RowStyle(SizeType.Absolute, 36F), new RowStyle(SizeType.Absolute, 36F), new RowStyle(SizeType.Absolute, 40F) },
                BackColor = Color.White,
                CellBorderStyle = TableLayoutPanelCellBorderStyle.Single
            };
            Controls.Add(infoPanel);
            infoPanel.Controls.Add(MakeKeyLabel("在线最新版本"), 0, 0);
            _latestValue = MakeValueLabel("正在获取…");
            infoPanel.Controls.Add(_latestValue, 1, 0);
            infoPanel.Controls.Add(MakeKeyLabel("实际运行版本"), 0, 1);
            _runtimeValue = MakeValueLabel("正在检测…");
            infoPanel.Controls.Add(_runtimeValue, 1, 1);
            infoPanel.Controls.Add(MakeKeyLabel("检测结论"), 0, 2);
            _decisionValue = MakeValueLabel("正在检测…");
            _decisionValue.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            infoPanel.Controls.Add(_decisionValue, 1, 2);

            // The text starts as the manifest address and is replaced after detection. A click
            // does not use this text, because OpenLatestDownload picks the URL itself.
            _downloadLink = new LinkLabel
            {
                Text = ManifestUrl,
                Location = new Point(24, 226),
                Size = new Size(850, 24),
                ForeColor = _blue,
                LinkColor = _blue,
                ActiveLinkColor = Color.FromArgb(13, 71, 161)
            };
            _downloadLink.LinkClicked += delegate { OpenLatestDownload(); };
            Controls.Add(_downloadLink);

            var buttons = new Panel { Location = new Point(24, 258), Size = new Size(850, 56) };
            Controls.Add(buttons);
            // The third argument is the left offset inside the button panel. With 126-pixel
            // buttons at 0, 132, 296 and 446, the buttons sit side by side with gaps between them.
            _detectButton = MakeButton("重新检测", _blue, 0);
            _detectButton.Click += delegate { BeginDetection(); };
            buttons.Controls.Add(_detectButton);
            _repairButton = MakeButton("立即清理并修复", _red, 132);
            // Stays disabled until a detection decides that a repair is needed.
            _repairButton.Enabled = false;
            _repairButton.Click += delegate { BeginRepair(); };
            buttons.Controls.Add(_repairButton);
            var downloadButton = MakeButton("打开下载链接", Color.FromArgb(69, 90, 120), 296);
            downloadButton.Click += delegate { OpenLatestDownload(); };
            buttons.Controls.Add(downloadButton);
            var folderButton = MakeButton("打开下载目录", Color.FromArgb(69, 90, 120), 446);
            folderButton.Click += delegate { OpenDownloadFolder(); };
            buttons.Controls.Add(folderButton);

            // Checked by default, so a detection that calls for repair starts the repair with no
            // click.
            _autoRepair = new CheckBox
            {
                Text = "检测到旧版或异常运行时，自动清理并下载最新版",
                Checked = true,
                AutoSize = true,
                ForeColor = Color.FromArgb(35, 55, 75),
                Location = new Point(26, 318)
            };
            Controls.Add(_autoRepair);

            _progress = new ProgressBar { Location = new Point(24, 348), Size = new Size(850, 18), Style = ProgressBarStyle.Continuous };
            Controls.Add(_progress);

            var logTitle = new Label
            {
                Text = "检测与修复日志",
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 50, 70),
                Location = new Point(24, 380),
                AutoSize = true
            };
            Controls.Add(logTitle);
            _details = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(24, 408),
                Size = new Size(850, 210),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(25, 35, 45),
                Font = new Font("Consolas", 9F)
            };
            Controls.Add(_details);

            // The detection worker reports no progress, so the bar runs as a marquee. Only the
            // repair worker reports percentages.
            _detectWorker = new BackgroundWorker();
            _detectWorker.DoWork += DetectWorkerDoWork;
            _detectWorker.RunWorkerCompleted += DetectWorkerCompleted;
            _repairWorker = new BackgroundWorker { WorkerReportsProgress = true };
            _repairWorker.DoWork += RepairWorkerDoWork;
            _repairWorker.ProgressChanged += RepairWorkerProgressChanged;
            _repairWorker.RunWorkerCompleted += RepairWorkerCompleted;
            Shown += delegate { BeginDetection(); };
        }

        private Label MakeKeyLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0),
                BackColor = Color.FromArgb(232, 240, 250),
                ForeColor = Color.FromArgb(28, 52, 78),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold)
            };
        }

        private Label MakeValueLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(28, 38, 48)
            };
        }

        private Button MakeButton(string text, Color color, int left)
        {
            return new Button
            {
                Text = text,
                Left = left,
                Top = 6,
                Width = 126,
                Height = 42,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold)
            };
        }

        /// <summary>
        /// While busy, both action buttons and the auto-repair box are locked. When work ends, the
        /// repair button returns only if the last stored detection says a repair is needed.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _detectButton.Enabled = !busy;
            _repairButton.Enabled = !busy && _detection != null && _detection.Decision.ShouldRepair;
            _autoRepair.Enabled = !busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        private void BeginDetection()
        {
            // RunWorkerAsync throws if a worker is already running. This guard also keeps
            // detection from starting while a repair is in progress.
            if (_detectWorker.IsBusy || _repairWorker.IsBusy) return;
            _autoRepairStarted = false;
            SetBusy(true);
            _progress.Style = ProgressBarStyle.Marquee;
            _latestValue.Text = "正在获取…";
            _runtimeValue.Text = "正在检测…";
            _decisionValue.Text = "正在检测…";
            _decisionValue.ForeColor = Color.FromArgb(28, 38, 48);
            _details.Clear();
            AppendLog("开始检查 CYSATIX POS 安装目录和实际运行目录…");
            _detectWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread and touches no controls. A manifest failure is caught and
        /// turned into a no-repair decision, so the installation and runtime scans still run. Any
        /// other exception surfaces as e.Error in the completion handler.
        /// </summary>
        private void DetectWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            string manifestNote = string.Empty;
            LatestRelease latest;
            try
            {
                // The 8000 ms limit applies both to getting the response and to reading it.
                string json = FetchText(ManifestUrl, 8000);
                latest = VersionDoctorEngine.ParseLatestManifest(json);
                manifestNote = "在线版本清单读取成功";
            }
            catch (Exception ex)
            {
                latest = null;
                manifestNote = "在线清单读取失败，无法确认最新版：" + ex.Message;
            }
            var installations = FindInstallations();
            var runtime = ReadRuntime();
            // Without a manifest there is nothing to compare against, so the decision is never to
            // repair. Otherwise the engine compares the manifest version with the runtime and the
            // installations.
            var decision = latest == null
                ? new RepairDecision(false, "无法读取在线最新版本，请检查网络后重新检测")
                : VersionDoctorEngine.Evaluate(latest.Version, runtime, installations);
            e.Result = new DetectionResult { Latest = latest, Runtime = runtime, Installations = installations, Decision = decision, ManifestNote = manifestNote };
        }

        /// <summary>
        /// Runs on the UI thread once the detection worker finishes, whether it succeeded or threw.
        /// </summary>
        private void DetectWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SetBusy(false);
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = 0;
            // On failure, _detection and _latestRelease keep the values from the previous
            // successful run.
            if (e.Error != null)
            {
                _decisionValue.Text = "检测失败";
                _decisionValue.ForeColor = _red;
                AppendLog("检测失败：" + e.Error.Message);
                MessageBox.Show(this, e.Error.Message, "检测失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            _detection = (DetectionResult)e.Result;
            _latestRelease = _detection.Latest;
            // Each value label shows a fallback text when its part of the result is null.
            _latestValue.Text = _detection.Latest == null ? "读取失败" : _detection.Latest.Version.DisplayVersion;
            _runtimeValue.Text = _detection.Runtime == null ? "未检测到" : _detection.Runtime.Version.DisplayVersion + (_detection.Runtime.HasDeviceIdSupport ? "（支持设备 ID）" : "（缺少设备 ID 支持）");
            _decisionValue.Text = _detection.Decision.ShouldRepair ? "需要修复" : _detection.Latest == null ? "无法确认最新版本" : "已是最新版本";
            // Red when a repair is needed or the latest version is unknown, green only when the
            // engine found nothing to repair against a known release.
            _decisionValue.ForeColor = _detection.Decision.ShouldRepair || _detection.Latest == null ? _red : Color.FromArgb(46, 125, 50);
            _downloadLink.Text = _detection.Latest == null ? FallbackUrl : _detection.Latest.DownloadUrl;
            _repairButton.Enabled = _detection.Decision.ShouldRepair;
            AppendLog(_detection.ManifestNote);
            if (_detection.Installations.Count == 0)
            {
                AppendLog("未在常见安装目录中找到 CYSATIX POS 安装包。");
            }
            else
            {
                foreach (var item in _detection.Installations)
                    AppendLog("安装目录：" + item.RootPath + " | 内置 Web 版本：" + item.Version.DisplayVersion + (item.HasDeviceIdSupport ? " | 支持设备 ID" : " | 缺少设备 ID"));
            }
            AppendLog("实际运行目录：" + (_detection.Runtime == null ? "未检测到" : _detection.Runtime.RootPath));
            AppendLog("结论：" + _detection.Decision.Reason);
            // Auto-repair needs a positive decision, the box ticked, and no auto-repair already
            // queued for this detection.
            if (_detection.Decision.ShouldRepair && _autoRepair.Checked && !_autoRepairStarted)
            {
                _autoRepairStarted = true;
                AppendLog("已启用自动修复，即将关闭 POS、清理旧运行目录并下载最新版。");
                // Posted to the message queue, not called directly, so BeginRepair runs after this
                // handler has returned.
                BeginInvoke(new MethodInvoker(BeginRepair));
            }
        }

        /// <summary>
        /// Collects candidate roots: the tool's own folder, the per-user programs folder, both
        /// Program Files folders, and the folder of every running process with the POS process
        /// name. A process whose main module path can't be read is skipped, and so is a failed
        /// process listing.
        /// </summary>
        private List<InstallationInfo> FindInstallations()
        {
            var roots = new List<string>();
            AddRoot(roots, Path.GetDirectoryName(Application.ExecutablePath));
            AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CYSATIX POS"));
            AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CYSATIX POS"));
            AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "CYSATIX POS"));
            try
            {
                foreach (var process in Process.GetProcessesByName("CYSATIX POS"))
                {
                    try { AddRoot(roots, Path.GetDirectoryName(process.MainModule.FileName)); }
                    catch { }
                    finally { process.Dispose(); }
                }
            }
            catch { }

            var installations = new List<InstallationInfo>();
            // AddRoot normalises each path with GetFullPath, so comparing case-insensitively here
            // removes repeats. For example, the tool running from an install folder that is also a
            // standard location is counted once.
            var seenRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in roots)
            {
                if (!seenRoots.Add(root)) continue;
                string web = FindPackagedWeb(root);
                if (string.IsNullOrEmpty(web)) continue;
                var version = VersionDoctorEngine.ReadWebMetadata(web);
                // Metadata whose BuildNumber is zero or negative is not counted as an
                // installation.
                if (version.BuildNumber <= 0) continue;
                installations.Add(new InstallationInfo(root, web, version, VersionDoctorEngine.ContainsDeviceIdSupport(web)));
            }
            return installations;
        }

        /// <summary>
        /// Null or empty values, paths GetFullPath rejects, and folders that don't exist are
        /// dropped silently. Duplicates are still added here and removed by the caller.
        /// </summary>
        private static void AddRoot(List<string> roots, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            try { value = Path.GetFullPath(value); }
            catch { return; }
            if (Directory.Exists(value)) roots.Add(value);
        }

        /// <summary>
        /// The first candidate that contains version.json wins. The order runs from the nested
        /// packaged layout down to a plain web folder, and an empty string means none matched.
        /// </summary>
        private static string FindPackagedWeb(string root)
        {
            string[] candidates = {
                Path.Combine(root, "resources", "app", "build", "web"),
                Path.Combine(root, "build", "web"),
                Path.Combine(root, "web")
            };
            foreach (var candidate in candidates)
                if (File.Exists(Path.Combine(candidate, "version.json"))) return candidate;
            return string.Empty;
        }

        /// <summary>
        /// Always returns an object for the per-user "current" folder. Its version and device-ID
        /// flag come from what the engine reads in that folder.
        /// </summary>
        private static RuntimeInfo ReadRuntime()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string root = Path.Combine(appData, "CYSATIX-POS", "current");
            var version = VersionDoctorEngine.ReadWebMetadata(root);
            return new RuntimeInfo(root, version, VersionDoctorEngine.ContainsDeviceIdSupport(root));
        }

        /// <summary>
        /// Shared by the repair button and the automatic path queued after detection.
        /// </summary>
        private void BeginRepair()
        {
            if (_repairWorker.IsBusy || _detectWorker.IsBusy) return;
            if (_latestRelease == null)
            {
                MessageBox.Show(this, "尚未取得最新版本信息，请先重新检测。", "无法修复", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SetBusy(true);
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = 0;
            _repairButton.Enabled = false;
            AppendLog("开始自动修复。登录数据和设备 ID 不会被删除。");
            // The release is passed as the worker argument, so the worker reads it from
            // e.Argument, not from the field.
            _repairWorker.RunWorkerAsync(_latestRelease);
        }

        /// <summary>
        /// Any exception ends the run at that step and reaches RepairWorkerCompleted as e.Error.
        /// The order is therefore significant: the package is downloaded and verified before any
        /// process is stopped or any runtime file is touched.
        /// </summary>
        private void RepairWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            var latest = (LatestRelease)e.Argument;
            var worker = (BackgroundWorker)sender;
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);
            _downloadDirectory = downloads;
            // A "+" in the display version would end up in file and folder names. For example, a
            // display version of 1.2.3+45 gives the slug 1.2.3_45.
            string versionSlug = latest.Version.DisplayVersion.Replace("+", "_");
            string zipName = "CYSATIX-POS-" + versionSlug + "-full.zip";
            string zipPath = Path.Combine(downloads, zipName);

            // A zip already in Downloads is reused only if its size and MD5 match the manifest.
            // Otherwise any stale file is deleted before a fresh download.
            if (!VersionDoctorEngine.VerifyFile(zipPath, latest.Size, latest.Md5))
            {
                if (File.Exists(zipPath)) File.Delete(zipPath);
                Report(worker, 8, "正在下载最新版…");
                DownloadFile(latest.DownloadUrl, zipPath, latest.Size, worker);
            }
            else
            {
                Report(worker, 72, "下载目录已有正确的最新版安装包，跳过下载");
            }

            // Checked again on both paths, so the extraction below only ever sees a package that
            // matches the manifest.
            Report(worker, 80, "正在校验下载文件…");
            if (!VersionDoctorEngine.VerifyFile(zipPath, latest.Size, latest.Md5))
                throw new InvalidDataException("下载文件校验失败，请重新运行本工具。");

            Report(worker, 83, "正在关闭 CYSATIX POS…");
            StopPosProcesses();
            // A short pause after stopping the processes, before their runtime folder is cleaned.
            Thread.Sleep(600);

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string runtimeRoot = Path.Combine(appData, "CYSATIX-POS");
            Report(worker, 86, "正在备份并清理旧运行目录…");
            // The local time in yyyyMMdd_HHmmss form is passed to the engine as the label for this
            // backup.
            var cleanup = VersionDoctorEngine.PrepareCleanup(runtimeRoot, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            AppendLog("旧运行文件已备份到：" + cleanup.BackupRoot);
            // Runs after the POS processes have been stopped, since it deletes their cache
            // folders.
            ClearRendererCaches();

            string extractRoot = Path.Combine(downloads, "CYSATIX-POS-v" + versionSlug);
            Report(worker, 90, "正在解压最新版…");
            // ZipFile.ExtractToDirectory throws if a target file already exists, so any earlier
            // extraction of the same version is removed first.
            if (Directory.Exists(extractRoot)) Directory.Delete(extractRoot, true);
            Directory.CreateDirectory(extractRoot);
            ZipFile.ExtractToDirectory(zipPath, extractRoot);
            // An empty result means the package has no recognisable executable, which fails the
            // repair after the old runtime has already been backed up.
            string exePath = VersionDoctorEngine.FindExtractedExe(extractRoot);
            if (string.IsNullOrEmpty(exePath)) throw new FileNotFoundException("安装包中未找到 CYSATIX POS.exe", extractRoot);

            Report(worker, 98, "正在启动最新版…");
            // Started through the shell with its own folder as the working directory.
            Process.Start(new ProcessStartInfo { FileName = exePath, WorkingDirectory = Path.GetDirectoryName(exePath), UseShellExecute = true });
            Report(worker, 100, "修复完成");
            e.Result = exePath;
        }

        private void RepairWorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ProgressBar.Value throws outside its range, so the reported percentage is clamped to
            // 0..100.
            _progress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            // Every call to Report attaches a TransferProgress, so each progress step also writes
            // a log line.
            var info = e.UserState as TransferProgress;
            if (info != null) AppendLog(info.Message);
        }

        /// <summary>
        /// Runs on the UI thread. On success, the repair button stays off until the next detection
        /// re-enables it.
        /// </summary>
        private void RepairWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SetBusy(false);
            if (e.Error != null)
            {
                _decisionValue.Text = "修复失败";
                _decisionValue.ForeColor = _red;
                AppendLog("修复失败：" + e.Error.Message);
                MessageBox.Show(this, e.Error.Message, "修复失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            _decisionValue.Text = "修复完成，最新版已启动";
            _decisionValue.ForeColor = Color.FromArgb(46, 125, 50);
            _repairButton.Enabled = false;
            AppendLog("最新版程序：" + Convert.ToString(e.Result));
            MessageBox.Show(this, "旧运行文件已清理并备份，最新版已下载、校验、解压并启动。", "修复完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Two passes: every process is first asked to close its main window, then each is given up
        /// to 2500 ms before being killed. The waits start only after all close requests are sent,
        /// so processes shut down in parallel.
        /// </summary>
        private static void StopPosProcesses()
        {
            var processes = Process.GetProcessesByName("CYSATIX POS");
            foreach (var process in processes)
            {
                try { process.CloseMainWindow(); } catch { }
            }
            foreach (var process in processes)
            {
                try { if (!process.WaitForExit(2500)) process.Kill(); }
                catch { }
                finally { process.Dispose(); }
            }
        }

        /// <summary>
        /// Deletes only the listed cache subfolders of the user-data folder and leaves everything
        /// else there. A folder that can't be deleted is skipped.
        /// </summary>
        private static void ClearRendererCaches()
        {
            string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "cysatix-pos-desktop");
            string[] cacheNames = { "Cache", "Code Cache", "GPUCache", "Service Worker", "CacheStorage", "DawnCache", "ShaderCache" };
            foreach (var name in cacheNames)
            {
                string path = Path.Combine(userData, name);
                try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
            }
        }

        /// <summary>
        /// Writes to a ".part" file that is renamed only after the stream ends, so the destination
        /// name never holds a partial download.
        /// </summary>
        private static void DownloadFile(string url, string destination, long expectedSize, BackgroundWorker worker)
        {
            string temp = destination + ".part";
            if (File.Exists(temp)) File.Delete(temp);
            // Sets TLS 1.2 for the whole process before the request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = "RalviDor/1.0";
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var input = response.GetResponseStream())
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                if (input == null) throw new IOException("下载响应为空");
                // The manifest size is preferred. ContentLength is used only when no size was
                // given, and it may be -1, which makes total unknown.
                long total = expectedSize > 0 ? expectedSize : response.ContentLength;
                var buffer = new byte[128 * 1024];
                long done = 0;
                int lastPercent = -1;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    done += read;
                    // Maps download progress into the 8..80 band of the overall bar: 50 MB of 100
                    // MB gives 8 + 50·72/100 = 44. An unknown total pins the bar at 40.
                    int percent = total > 0 ? (int)Math.Min(80, 8 + done * 72 / total) : 40;
                    // Reports only when the integer percentage changes, which limits the messages
                    // posted to the UI during the download.
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        Report(worker, percent, string.Format("下载中：{0:N1} / {1:N1} MB（{2}%）", done / 1048576.0, total / 1048576.0, total > 0 ? done * 100 / total : 0));
                    }
                }
            }
            // File.Move throws if the target exists, so an existing file with the final name is
            // removed first.
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(temp, destination);
        }

        private static void Report(BackgroundWorker worker, int percent, string message)
        {
            // The percentage drives the bar, and the TransferProgress carries the message that the
            // progress handler logs.
            worker.ReportProgress(percent, new TransferProgress { Percent = percent, Message = message });
        }

        private static string FetchText(string url, int timeoutMs)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.UserAgent = "RalviDor/1.0";
            // The response is decoded as UTF-8 unless a byte-order mark says otherwise.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var input = response.GetResponseStream())
            using (var reader = new StreamReader(input, Encoding.UTF8, true))
                return reader.ReadToEnd();
        }

        private void OpenLatestDownload()
        {
            // Uses the manifest's download URL once a detection has parsed it, and the fallback
            // address otherwise.
            string url = _latestRelease == null ? FallbackUrl : _latestRelease.DownloadUrl;
            try { Process.Start(url); }
            catch (Exception ex) { MessageBox.Show(this, url + Environment.NewLine + Environment.NewLine + ex.Message, "下载地址", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        private void OpenDownloadFolder()
        {
            string folder = _downloadDirectory;
            // Until a repair has reached its download step, the button opens the user's Downloads
            // folder.
            if (string.IsNullOrEmpty(folder)) folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(folder);
            // The path is quoted so Explorer treats a folder name with spaces as a single
            // argument.
            Process.Start("explorer.exe", "\"" + folder + "\"");
        }

        /// <summary>
        /// Can be called from either thread. Calls from a worker thread are posted to the UI thread
        /// without waiting, and the timestamp is taken when the line is actually appended there.
        /// </summary>
        private void AppendLog(string message)
        {
            if (_details.InvokeRequired)
            {
                _details.BeginInvoke(new MethodInvoker(delegate { AppendLog(message); }));
                return;
            }
            _details.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + Environment.NewLine);
        }
    }
}
