/*
 * Checks VersionDoctorEngine and VersionDoctorForm against files written under a private temp
 * folder that each test instance creates and deletes. Helpers write version.json and main.dart.js
 * into a "current" web folder. They read these back through ReadWebMetadata and
 * ContainsDeviceIdSupport, so Evaluate works on data parsed from disk. Manifest parsing, repair
 * decisions, backup cleanup, size and MD5 checks, exe lookup in an extracted zip and version
 * display text are each checked by value. One test drives the real form on its own STA thread and
 * reads the text of every control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RalviDor.Tests
{
    public sealed class VersionDoctorEngineTests : IDisposable
    {
        /// <summary>
        /// Manifest in the shape ParseLatestManifest accepts. Its md5 is uppercase here, and the
        /// first test expects it back lowercase. Its build_number is a JSON number, while
        /// ReadRuntime writes the runtime build as a quoted string.
        /// </summary>
        private const string Manifest = "{\n  \"version\": \"1.3.0+42\",\n  \"build_number\": 42,\n  \"download_url\": \"http://127.0.0.1:8765/CYSATIX-POS-1.3.0+42-full.zip\",\n  \"size\": 2010,\n  \"md5\": \"0081DD431B718C7298181657281AF5FE\",\n  \"published_at\": \"2026-12-13T20:25:30+00:00\"\n}";

        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID name keeps tests from sharing
        /// files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ralvidor-tests-" + Guid.NewGuid().ToString("N"));

        public VersionDoctorEngineTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            // The recursive delete removes everything a test wrote, including backup folders and
            // zips.
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Creates any missing parent folders first, so a nested relative path such as
        /// "CYSATIX-POS/current/version.json" can be written in one call. Returns the full path.
        /// </summary>
        private string Write(string relativePath, string content)
        {
            string path = Path.Combine(_root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Builds a RuntimeInfo from disk. The mainJs text decides HasDeviceIdSupport: a script
        /// containing "X-CYSATIX-Device-Id" counts as support, while "main();" leads to the
        /// device-id repair in EvaluateOtherOutcomes.
        /// </summary>
        private RuntimeInfo ReadRuntime(string version, string build, string mainJs)
        {
            string web = Path.Combine(_root, "current");
            Write("current/version.json", "{\"app_name\":\"cysatix_pos\",\"version\":\"" + version + "\",\"build_number\":\"" + build + "\"}");
            Write("current/main.dart.js", mainJs);
            return new RuntimeInfo(web, VersionDoctorEngine.ReadWebMetadata(web), VersionDoctorEngine.ContainsDeviceIdSupport(web));
        }

        private static string Md5Of(string path)
        {
            // Produces the digest as 32 uppercase hex characters with the dashes removed. This is
            // the form passed to VerifyFile as the expected hash.
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", String.Empty);
        }

        [Fact]
        public void DetectReportsOlderRuntimeAgainstManifest()
        {
            LatestRelease latest = VersionDoctorEngine.ParseLatestManifest(Manifest);
            Assert.Equal("1.3.0", latest.Version.BaseVersion);
            Assert.Equal(42, latest.Version.BuildNumber);
            Assert.Equal("http://127.0.0.1:8765/CYSATIX-POS-1.3.0+42-full.zip", latest.DownloadUrl);
            Assert.Equal(2010, latest.Size);
            Assert.Equal("0081dd431b718c7298181657281af5fe", latest.Md5);

            RuntimeInfo runtime = ReadRuntime("1.2.0", "40", "headers[\"X-CYSATIX-Device-Id\"] = id;");
            Assert.True(runtime.HasDeviceIdSupport);

            // The installation list is empty, so only the runtime and the manifest version decide.
            // 1.2.0+40 is older than 1.3.0+42, and both strings appear in the reason.
            RepairDecision decision = VersionDoctorEngine.Evaluate(latest.Version, runtime, new List<InstallationInfo>());
            Assert.True(decision.ShouldRepair);
            Assert.Contains("1.2.0+40", decision.Reason);
            Assert.Contains("1.3.0+42", decision.Reason);
        }

        [Fact]
        public void DetectWithoutManifestShowsLatestVersionUnconfirmed()
        {
            // Points the manifest address at a loopback port where nothing normally listens, so
            // the latest version cannot be read.
            Environment.SetEnvironmentVariable("RALVIDOR_MANIFEST_URL", "http://127.0.0.1:1/repair-latest.json");
            var texts = new List<string>();
            // Windows Forms needs a single-threaded apartment thread that pumps its own messages,
            // so the form runs on a dedicated thread.
            var thread = new Thread(() =>
            {
                // The form type is looked up by name in the engine's assembly and created by
                // reflection.
                using (var form = (Form)Activator.CreateInstance(typeof(VersionDoctorEngine).Assembly.GetType("RalviDor.VersionDoctorForm")))
                {
                    form.Show();
                    // Polls for up to 30 seconds until some control's text contains the conclusion
                    // marker "结论：". DoEvents pumps messages in between, so the form's work can
                    // keep running.
                    DateTime end = DateTime.Now.AddSeconds(30);
                    while (DateTime.Now < end && !Texts(form).Any(text => text.Contains("结论：")))
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                    // The texts are gathered before the form is disposed. The list is read only
                    // after Join, so it needs no locking.
                    texts.AddRange(Texts(form));
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            // Contains on a list needs one control whose whole text equals the message. The
            // up-to-date message must be absent when the latest version is unknown.
            Assert.Contains("无法确认最新版本", texts);
            Assert.DoesNotContain("已是最新版本", texts);
        }

        private static IEnumerable<string> Texts(Control control)
        {
            // Walks depth-first: the control's own text first, then every child's texts
            // recursively, so nested containers are covered.
            return new[] { control.Text }.Concat(control.Controls.Cast<Control>().SelectMany(Texts));
        }

        [Fact]
        public void RepairBacksUpRuntimeVerifiesZipAndFindsExe()
        {
            string appData = Path.Combine(_root, "CYSATIX-POS");
            string[] folders = { "current", "pending", "downloading" };
            string[] files = { "current_version.txt", "pending_version.txt", "failed_version.txt", "crash_flag" };
            foreach (string name in folders) Write("CYSATIX-POS/" + name + "/version.json", "{}");
            foreach (string name in files) Write("CYSATIX-POS/" + name, "x");

            // The stamp string becomes the backup folder's suffix. Each listed folder and file is
            // moved into that folder, leaving none behind in appData.
            CleanupResult cleanup = VersionDoctorEngine.PrepareCleanup(appData, "20261213_120000");

            Assert.Equal(Path.Combine(appData, "repair_backup_20261213_120000"), cleanup.BackupRoot);
            // MovedPaths keeps the order folders first, then files, each in the order listed
            // above.
            Assert.Equal(folders.Concat(files).Select(name => Path.Combine(appData, name)), cleanup.MovedPaths);
            foreach (string name in folders) Assert.True(Directory.Exists(Path.Combine(cleanup.BackupRoot, name)) && !Directory.Exists(Path.Combine(appData, name)));
            foreach (string name in files) Assert.True(File.Exists(Path.Combine(cleanup.BackupRoot, name)) && !File.Exists(Path.Combine(appData, name)));

            Write("release/CYSATIX POS/CYSATIX POS.exe", "exe");
            string zip = Path.Combine(_root, "release.zip");
            ZipFile.CreateFromDirectory(Path.Combine(_root, "release"), zip);
            // The expected size and MD5 are taken from the zip itself, so a correct file must
            // pass.
            Assert.True(VersionDoctorEngine.VerifyFile(zip, new FileInfo(zip).Length, Md5Of(zip)));

            string extracted = Path.Combine(_root, "extracted");
            ZipFile.ExtractToDirectory(zip, extracted);
            // CreateFromDirectory stores entries relative to "release", so the exe is found inside
            // the nested "CYSATIX POS" folder.
            Assert.Equal(Path.Combine(extracted, "CYSATIX POS", "CYSATIX POS.exe"), VersionDoctorEngine.FindExtractedExe(extracted));
        }

        [Fact]
        public void EvaluateOtherOutcomes()
        {
            var none = new List<InstallationInfo>();
            var latest = new VersionMetadata("1.3.0", 42);

            // A latest build of 0 counts as unreadable, so no repair is advised even though the
            // runtime matches.
            RepairDecision noLatest = VersionDoctorEngine.Evaluate(new VersionMetadata("1.3.0", 0), ReadRuntime("1.3.0", "42", "X-CYSATIX-Device-Id"), none);
            Assert.False(noLatest.ShouldRepair);
            Assert.Equal("无法读取在线最新版本", noLatest.Reason);

            RepairDecision upToDate = VersionDoctorEngine.Evaluate(latest, ReadRuntime("1.3.0", "42", "X-CYSATIX-Device-Id"), none);
            Assert.False(upToDate.ShouldRepair);
            Assert.Equal("已运行最新版 1.3.0+42", upToDate.Reason);

            // The version matches, but the script lacks the device-id header, and that alone calls
            // for repair.
            RepairDecision noDeviceId = VersionDoctorEngine.Evaluate(latest, ReadRuntime("1.3.0", "42", "main();"), none);
            Assert.True(noDeviceId.ShouldRepair);
            Assert.Contains("缺少设备 ID 支持", noDeviceId.Reason);

            File.Delete(Path.Combine(_root, "current", "version.json"));
            // Device-id support is passed as true, so only the missing version.json drives the
            // decision.
            RuntimeInfo missing = new RuntimeInfo(Path.Combine(_root, "current"), VersionDoctorEngine.ReadWebMetadata(Path.Combine(_root, "current")), true);
            RepairDecision noRuntime = VersionDoctorEngine.Evaluate(latest, missing, none);
            Assert.True(noRuntime.ShouldRepair);
            Assert.Contains("未找到实际运行的 Web 版本", noRuntime.Reason);
        }

        [Fact]
        public void ParseLatestManifestRejectsBadManifests()
        {
            Assert.Equal("在线版本清单为空", Assert.Throws<FormatException>(() => VersionDoctorEngine.ParseLatestManifest(String.Empty)).Message);
            // Renaming the download_url key counts as a format error. A build_number of 0 is
            // rejected with its own message.
            Assert.Equal("在线版本清单格式错误", Assert.Throws<FormatException>(() => VersionDoctorEngine.ParseLatestManifest(Manifest.Replace("download_url", "url"))).Message);
            Assert.Equal("在线版本构建号无效", Assert.Throws<FormatException>(() => VersionDoctorEngine.ParseLatestManifest(Manifest.Replace("\"build_number\": 42", "\"build_number\": 0"))).Message);
        }

        [Fact]
        public void ReadWebMetadataGivesNothingForMissingOrUnreadableVersionFile()
        {
            Assert.Equal("未检测到", VersionDoctorEngine.ReadWebMetadata(Path.Combine(_root, "absent")).DisplayVersion);

            string path = Write("locked/version.json", "{\"version\":\"1.3.0\",\"build_number\":\"42\"}");
            // FileShare.None blocks the engine's read. The result is the not-detected text rather
            // than an exception.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Equal("未检测到", VersionDoctorEngine.ReadWebMetadata(Path.Combine(_root, "locked")).DisplayVersion);
        }

        [Fact]
        public void PrepareCleanupAddsSuffixWhenBackupExists()
        {
            string appData = Path.Combine(_root, "CYSATIX-POS");
            // The plain backup name is created first, so PrepareCleanup must pick the next name
            // with a _1 suffix. It creates that folder even when nothing is moved.
            Directory.CreateDirectory(Path.Combine(appData, "repair_backup_20261213_120000"));

            CleanupResult cleanup = VersionDoctorEngine.PrepareCleanup(appData, "20261213_120000");

            Assert.Equal(Path.Combine(appData, "repair_backup_20261213_120000_1"), cleanup.BackupRoot);
            Assert.True(Directory.Exists(cleanup.BackupRoot));
        }

        [Fact]
        public void VerifyFileRejectsWrongSizeWrongMd5AndMissingFile()
        {
            string path = Write("package.zip", "zip bytes");
            string md5 = Md5Of(path);

            // "zip bytes" writes 9 bytes. Size 10 fails with the right hash, size 9 fails with a
            // wrong hash, and a missing file fails too.
            Assert.False(VersionDoctorEngine.VerifyFile(path, 10, md5));
            Assert.False(VersionDoctorEngine.VerifyFile(path, 9, "00000000000000000000000000000000"));
            Assert.False(VersionDoctorEngine.VerifyFile(Path.Combine(_root, "absent.zip"), 9, md5));
        }

        [Fact]
        public void DisplayVersionForms()
        {
            // A null base with build 0 shows the not-detected text. The base is trimmed, build 0
            // is left off, and an empty base with build 42 still gives "+42".
            Assert.Equal("未检测到", new VersionMetadata(null, 0).DisplayVersion);
            Assert.Equal("1.3.0", new VersionMetadata(" 1.3.0 ", 0).DisplayVersion);
            Assert.Equal("+42", new VersionMetadata(String.Empty, 42).DisplayVersion);
            Assert.Equal("1.3.0+42", new VersionMetadata("1.3.0", 42).DisplayVersion);
        }
    }
}
