/*
 * Works out whether the locally installed web build of a client app needs repair, and prepares
 * that repair. VersionDoctorEngine reads version.json and main.dart.js from a web root and parses
 * an online release manifest with regular expressions instead of a JSON parser. Evaluate then
 * compares the running build number with the latest one to produce a RepairDecision.
 * PrepareCleanup moves the existing state folders and marker files into a new backup folder,
 * VerifyFile checks a download by size and MD5, and FindExtractedExe finds the executable in an
 * extracted tree. The data classes, apart from the last two, are read-only after construction and
 * replace null inputs with empty values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RalviDor
{
    /// <summary>
    /// A base version string plus a separate build number, which DisplayVersion joins with "+". For
    /// example "1.2.0" and 57 give "1.2.0+57", "" and 57 give "+57", and "1.2.0" and 0 give just
    /// "1.2.0".
    /// </summary>
    public sealed class VersionMetadata
    {
        public string BaseVersion { get; private set; }
        public int BuildNumber { get; private set; }

        public VersionMetadata(string baseVersion, int buildNumber)
        {
            // Null and whitespace-only input both end up as the empty string, so the IsNullOrEmpty
            // checks in DisplayVersion treat them alike.
            BaseVersion = (baseVersion ?? String.Empty).Trim();
            BuildNumber = buildNumber;
        }

        public string DisplayVersion
        {
            get
            {
                // A build number of zero or less counts as absent, so this placeholder appears
                // only when neither part is usable.
                if (String.IsNullOrEmpty(BaseVersion) && BuildNumber <= 0) return "未检测到";
                if (BuildNumber <= 0) return BaseVersion;
                if (String.IsNullOrEmpty(BaseVersion)) return "+" + BuildNumber.ToString(CultureInfo.InvariantCulture);
                return BaseVersion + "+" + BuildNumber.ToString(CultureInfo.InvariantCulture);
            }
        }

        public override string ToString()
        {
            return DisplayVersion;
        }
    }

    /// <summary>
    /// Describes one installation found on disk: its root, its web folder, the version read there
    /// and whether its web code carries the device ID header.
    /// </summary>
    public sealed class InstallationInfo
    {
        public string RootPath { get; private set; }
        public string WebPath { get; private set; }
        public VersionMetadata Version { get; private set; }
        public bool HasDeviceIdSupport { get; private set; }

        public InstallationInfo(string rootPath, string webPath, VersionMetadata version, bool hasDeviceIdSupport)
        {
            RootPath = rootPath ?? String.Empty;
            WebPath = webPath ?? String.Empty;
            // A null version becomes empty metadata, so callers can read Version.BuildNumber
            // without a null check.
            Version = version ?? new VersionMetadata(String.Empty, 0);
            HasDeviceIdSupport = hasDeviceIdSupport;
        }
    }

    public sealed class LatestRelease
    {
        public VersionMetadata Version { get; private set; }
        public string DownloadUrl { get; private set; }
        public long Size { get; private set; }
        public string Md5 { get; private set; }
        public string PublishedAt { get; private set; }

        public LatestRelease(VersionMetadata version, string downloadUrl, long size, string md5, string publishedAt)
        {
            Version = version ?? new VersionMetadata(String.Empty, 0);
            DownloadUrl = downloadUrl ?? String.Empty;
            Size = size;
            // The checksum is trimmed and lowercased here so it matches the lowercase hex that
            // VerifyFile computes.
            Md5 = (md5 ?? String.Empty).Trim().ToLowerInvariant();
            PublishedAt = publishedAt ?? String.Empty;
        }
    }

    public sealed class RuntimeInfo
    {
        public string RootPath { get; private set; }
        public VersionMetadata Version { get; private set; }
        public bool HasDeviceIdSupport { get; private set; }

        public RuntimeInfo(string rootPath, VersionMetadata version, bool hasDeviceIdSupport)
        {
            RootPath = rootPath ?? String.Empty;
            Version = version ?? new VersionMetadata(String.Empty, 0);
            HasDeviceIdSupport = hasDeviceIdSupport;
        }
    }

    public sealed class RepairDecision
    {
        public bool ShouldRepair { get; private set; }
        public string Reason { get; private set; }

        public RepairDecision(bool shouldRepair, string reason)
        {
            ShouldRepair = shouldRepair;
            Reason = reason ?? String.Empty;
        }
    }

    /// <summary>
    /// MovedPaths records the original source paths, not their new locations under BackupRoot.
    /// </summary>
    public sealed class CleanupResult
    {
        public string BackupRoot { get; private set; }
        public List<string> MovedPaths { get; private set; }

        public CleanupResult(string backupRoot, List<string> movedPaths)
        {
            BackupRoot = backupRoot ?? String.Empty;
            MovedPaths = movedPaths ?? new List<string>();
        }
    }

    public static class VersionDoctorEngine
    {
        /// <summary>
        /// Each pattern finds the first "key": value pair anywhere in the text, whatever its
        /// nesting. The build_number and size patterns accept digits with or without surrounding
        /// quotes.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex("\\\"version\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex BuildPattern = new Regex("\\\"build_number\\\"\\s*:\\s*\\\"?([0-9]+)\\\"?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex UrlPattern = new Regex("\\\"download_url\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex SizePattern = new Regex("\\\"size\\\"\\s*:\\s*\\\"?([0-9]+)\\\"?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Md5Pattern = new Regex("\\\"md5\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex PublishedPattern = new Regex("\\\"published_at\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// A missing file, a read error or a missing field all give empty parts. Fully empty
        /// metadata shows as the placeholder and counts as "no runtime build" in Evaluate.
        /// </summary>
        public static VersionMetadata ReadWebMetadata(string webRoot)
        {
            string versionFile = Path.Combine(webRoot ?? String.Empty, "version.json");
            if (!File.Exists(versionFile)) return new VersionMetadata(String.Empty, 0);

            try
            {
                string content = File.ReadAllText(versionFile, Encoding.UTF8);
                Match versionMatch = VersionPattern.Match(content);
                Match buildMatch = BuildPattern.Match(content);
                string baseVersion = versionMatch.Success ? versionMatch.Groups[1].Value : String.Empty;
                int build = 0;
                // On failure, for example a value too large for Int32, TryParse sets build to 0,
                // so the build is treated as absent.
                if (buildMatch.Success) Int32.TryParse(buildMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out build);
                return new VersionMetadata(baseVersion, build);
            }
            catch
            {
                return new VersionMetadata(String.Empty, 0);
            }
        }

        /// <summary>
        /// Detects support by searching the compiled script for the header name, ignoring case. A
        /// null root, a missing file or a read error all return false.
        /// </summary>
        public static bool ContainsDeviceIdSupport(string webRoot)
        {
            if (String.IsNullOrEmpty(webRoot)) return false;
            string mainJs = Path.Combine(webRoot, "main.dart.js");
            if (!File.Exists(mainJs)) return false;
            try
            {
                string content = File.ReadAllText(mainJs, Encoding.UTF8);
                return content.IndexOf("X-CYSATIX-Device-Id", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// version, build_number and download_url are required, and a missing one throws
        /// FormatException. A version such as "1.4.2+88" is cut to "1.4.2". The build always comes
        /// from build_number, never from the suffix after "+".
        /// </summary>
        public static LatestRelease ParseLatestManifest(string json)
        {
            if (String.IsNullOrEmpty(json)) throw new FormatException("在线版本清单为空");
            Match versionMatch = VersionPattern.Match(json);
            Match buildMatch = BuildPattern.Match(json);
            Match urlMatch = UrlPattern.Match(json);
            if (!versionMatch.Success || !buildMatch.Success || !urlMatch.Success)
                throw new FormatException("在线版本清单格式错误");

            string fullVersion = versionMatch.Groups[1].Value.Trim();
            string baseVersion = fullVersion;
            int plus = baseVersion.IndexOf('+');
            if (plus >= 0) baseVersion = baseVersion.Substring(0, plus);
            int build;
            // Zero or negative builds are rejected because Evaluate uses BuildNumber <= 0 to mean
            // "unknown".
            if (!Int32.TryParse(buildMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out build) || build <= 0)
                throw new FormatException("在线版本构建号无效");

            // A missing or unparseable size stays 0, and VerifyFile then skips the length check.
            long size = 0;
            Match sizeMatch = SizePattern.Match(json);
            if (sizeMatch.Success) Int64.TryParse(sizeMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out size);

            Match md5Match = Md5Pattern.Match(json);
            Match publishedMatch = PublishedPattern.Match(json);
            return new LatestRelease(new VersionMetadata(baseVersion, build), urlMatch.Groups[1].Value.Trim(), size, md5Match.Success ? md5Match.Groups[1].Value : String.Empty, publishedMatch.Success ? publishedMatch.Groups[1].Value : String.Empty);
        }

        /// <summary>
        /// The checks run in order, and the first one that applies decides. No usable latest build
        /// means no repair. A missing runtime build, an older runtime build, or runtime code
        /// without device ID support each mean repair. Only build numbers are compared, so runtime
        /// 57 against latest 58 repairs, while runtime 60 against latest 58 with support does not.
        /// </summary>
        public static RepairDecision Evaluate(VersionMetadata latest, RuntimeInfo runtime, IEnumerable<InstallationInfo> installations)
        {
            if (latest == null || latest.BuildNumber <= 0)
                return new RepairDecision(false, "无法读取在线最新版本");
            if (runtime == null || runtime.Version == null || runtime.Version.BuildNumber <= 0)
                return new RepairDecision(true, "未找到实际运行的 Web 版本，需要重新下载并修复");
            if (runtime.Version.BuildNumber < latest.BuildNumber)
                return new RepairDecision(true, "实际运行版本 " + runtime.Version.DisplayVersion + " 低于最新版本 " + latest.DisplayVersion);
            if (!runtime.HasDeviceIdSupport)
                return new RepairDecision(true, "实际运行的 Web 代码缺少设备 ID 支持，显示版本不可信");
            return new RepairDecision(false, "已运行最新版 " + runtime.Version.DisplayVersion);
        }

        public static CleanupResult PrepareCleanup(string appDataDirectory, string timestamp)
        {
            if (String.IsNullOrEmpty(appDataDirectory)) throw new ArgumentException("appDataDirectory");
            Directory.CreateDirectory(appDataDirectory);
            // With no timestamp given, local time is used in a sortable yyyyMMdd_HHmmss form.
            string safeTimestamp = String.IsNullOrEmpty(timestamp) ? DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) : timestamp;
            string backupRoot = Path.Combine(appDataDirectory, "repair_backup_" + safeTimestamp);
            int suffix = 1;
            // Finds a free name, so an earlier backup is never reused. If repair_backup_T exists,
            // the name tries repair_backup_T_1, then _2, and so on.
            while (Directory.Exists(backupRoot) || File.Exists(backupRoot))
            {
                backupRoot = Path.Combine(appDataDirectory, "repair_backup_" + safeTimestamp + "_" + suffix);
                suffix++;
            }
            Directory.CreateDirectory(backupRoot);

            List<string> moved = new List<string>();
            // Each state directory is moved whole. Move errors are not caught here, so a failure
            // part way leaves the earlier items already moved and throws to the caller.
            foreach (string name in new[] { "current", "pending", "downloading" })
            {
                string src = Path.Combine(appDataDirectory, name);
                if (Directory.Exists(src))
                {
                    string destination = Path.Combine(backupRoot, name);
                    Directory.Move(src, destination);
                    moved.Add(src);
                }
            }

            // Marker files are moved after the directories, into the same backup folder under
            // their own names.
            foreach (string name in new[] { "current_version.txt", "pending_version.txt", "failed_version.txt", "crash_flag" })
            {
                string src = Path.Combine(appDataDirectory, name);
                if (File.Exists(src))
                {
                    string destination = Path.Combine(backupRoot, name);
                    File.Move(src, destination);
                    moved.Add(src);
                }
            }

            return new CleanupResult(backupRoot, moved);
        }

        /// <summary>
        /// Returns false if the file is missing. A size of zero or less skips the length check, and
        /// an empty MD5 makes the check size-only.
        /// </summary>
        public static bool VerifyFile(string path, long expectedSize, string expectedMd5)
        {
            if (!File.Exists(path)) return false;
            FileInfo info = new FileInfo(path);
            if (expectedSize > 0 && info.Length != expectedSize) return false;
            if (String.IsNullOrEmpty(expectedMd5)) return true;
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                // BitConverter gives "AB-CD-..."; removing the dashes and lowercasing gives plain
                // lowercase hex for an ordinal comparison with the trimmed, lowercased expected
                // value.
                string actual = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", String.Empty).ToLowerInvariant();
                return String.Equals(actual, expectedMd5.Trim().ToLowerInvariant(), StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Looks for the executable directly under root first, then searches the whole tree. Among
        /// several matches the shortest full path wins, which favours shallower copies. An empty
        /// string means none was found.
        /// </summary>
        public static string FindExtractedExe(string root)
        {
            if (String.IsNullOrEmpty(root) || !Directory.Exists(root)) return String.Empty;
            string direct = Path.Combine(root, "CYSATIX POS.exe");
            if (File.Exists(direct)) return direct;
            string[] candidates = Directory.GetFiles(root, "CYSATIX POS.exe", SearchOption.AllDirectories).OrderBy(path => path.Length).ToArray();
            return candidates.Length > 0 ? candidates[0] : String.Empty;
        }
    }

    /// <summary>
    /// A mutable bundle of one detection pass: the manifest release, the running build, the
    /// installations found, the decision and a note about the manifest.
    /// </summary>
    internal sealed class DetectionResult
    {
        public LatestRelease Latest { get; set; }
        public RuntimeInfo Runtime { get; set; }
        public List<InstallationInfo> Installations { get; set; }
        public RepairDecision Decision { get; set; }
        public string ManifestNote { get; set; }
    }

    /// <summary>
    /// Progress report with a percentage and a message text.
    /// </summary>
    internal sealed class TransferProgress
    {
        public int Percent { get; set; }
        public string Message { get; set; }
    }
}
