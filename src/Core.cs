/*
 * Downloads, verifies and installs an engine build and a development workspace, fetches a separate
 * asset repair file, and runs two self-tests that write JSON reports. Install, InstallEngine and
 * PrepareAssetSupport first take the cache lock from AcquireCache. They then sign in and read a
 * release description through Request, check free space with CacheGrowth and fetch archives with
 * Download. Archives are unpacked by Expand into a temporary folder beside the target, checked,
 * and only then moved into place by PromoteDirectory. Every archive entry name goes through
 * SafePath and FileSystemPath, so long Windows paths stay usable. Progress reaches the caller
 * through the delegate given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// One instance is bound to one cache folder and one settings file. Methods that write into the
/// cache hold the lock file from AcquireCache for their whole run.
/// </summary>
public sealed class LauncherCore
{
    /// <summary>
    /// Read by Download when a transfer starts. It is set to true once the user approves the
    /// fallback server, so a later download in the same instance, such as the update archive after
    /// the workspace archive in Install, goes straight there.
    /// </summary>
    public bool UseVpsOnly;
    /// <summary>
    /// Called by the transfer when the fallback server is needed. When it is null, the fallback
    /// counts as refused.
    /// </summary>
    public Func<CancellationToken, Task<bool>> ApproveVpsBackup;
    /// <summary>
    /// Folder that holds downloads named by their SHA-256 digest, their numbered part files and the
    /// lock file.
    /// </summary>
    public readonly string Cache;
    /// <summary>
    /// JSON file that records the installed workspace root. SaveRoot writes it and LoadRoot reads
    /// it.
    /// </summary>
    public readonly string Settings;
    /// <summary>
    /// Lowercase hex SHA-256 that the asset repair file must match. It is compared against the
    /// output of Digest.
    /// </summary>
    public const string AssetSupportHash = "02ce842aac8e76f6aaeaa7e979816858625070d2db97a3d632ef63e709f5caf0";
    /// <summary>
    /// Exact length of the asset repair file. It is checked before hashing and also used as a cap
    /// while extracting.
    /// </summary>
    public const long AssetSupportBytes = 95450493L;
    /// <summary>
    /// Gets every progress update on whatever thread is running the operation, which after a
    /// ConfigureAwait(false) await can be a pool thread.
    /// </summary>
    readonly Action<InstallProgress> report;
    /// <summary>
    /// Set only by the path self-test. While it is null, TraceExtraction does nothing, so normal
    /// installs pay no tracing cost.
    /// </summary>
    ExtractionDiagnosticTrace extractionDiagnostic;
    void TraceExtraction(string operation, string path) {
        if (extractionDiagnostic != null) extractionDiagnostic.Begin(operation, path);
    }
    /// <summary>
    /// Raised length limit so large release and manifest JSON bodies can be parsed. Longer input
    /// makes the serializer throw.
    /// </summary>
    readonly JavaScriptSerializer json = new JavaScriptSerializer
    {
        MaxJsonLength = 32 * 1024 * 1024
    };

    public LauncherCore(string cache, string settings, Action<InstallProgress> progress)
    {
        Cache = cache;
        Settings = settings;
        report = progress;
    }

    void Report(string stage, string detail, long done = 0, long total = 0)
    {
        report(new InstallProgress(stage, detail, done, total));
    }

    /// <summary>
    /// Turns a path into the Windows extended-length form so long paths can be used. Non-Windows
    /// separators return the input unchanged, and an already extended path is kept as it is. For
    /// example, C:\a\b becomes \\?\C:\a\b and \\srv\share\x becomes \\?\UNC\srv\share\x.
    /// </summary>
    public static string FileSystemPath(string path)
    {
        if (Path.DirectorySeparatorChar != '\\') return path;
        string full = Path.GetFullPath(path);
        if (full.StartsWith(@"\\?\", StringComparison.Ordinal)) return full;
        if (!full.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\?\" + full;
        return @"\\?\UNC\" + full.Substring(2);
    }

    /// <summary>
    /// Moves a whole folder in one step after both paths are converted to extended form.
    /// Directory.Move needs source and destination on the same volume, which is why callers stage
    /// next to the target. The optional trace records each step so a failing one can be named.
    /// </summary>
    public static void PromoteDirectory(string source, string destination, ExtractionDiagnosticTrace trace = null)
    {
        if (trace != null) trace.Begin("promotion.normalize_source", source);
        source = FileSystemPath(source);
        if (trace != null) trace.Begin("promotion.normalize_destination", destination);
        destination = FileSystemPath(destination);
        if (trace != null) trace.Begin("promotion.move_engine", source, destination);
        Directory.Move(source, destination);
        if (trace != null) trace.Complete();
    }

    /// <summary>
    /// Resolves an archive entry name under root or throws. Backslashes, colons, leading slashes,
    /// empty segments, dot segments, names ending in a space or dot, characters that Windows
    /// forbids and reserved device names are all rejected. So "a/../b" and "aux.txt/x" fail, while
    /// a trailing slash, as on "Engine/Bin/", is only trimmed for the checks.
    /// </summary>
    public static string SafePath(string root, string name)
    {
        if (string.IsNullOrEmpty(name) || name.Contains("\\") || name.Contains(":") ||
            name.StartsWith("/") || name.Split('/').Length == 0)
            throw new IOException("Invalid archive path.");
        foreach (string part in name.TrimEnd('/').Split('/'))
            if (part == ".." || part == "." || part == "" || part.EndsWith(" ") ||
                part.EndsWith(".") || part.IndexOfAny("<>\"|?*\0".ToCharArray()) >= 0 ||
                Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase))
                throw new IOException("Invalid archive path.");
        // The added separator stops a sibling such as C:\stage2 from passing a prefix check
        // against C:\stage. The comparison ignores case, as Windows paths do.
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, name));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Archive path escapes the installation folder.");
        return FileSystemPath(full);
    }

    /// <summary>
    /// Removes a staging folder on a best-effort basis. IO and access errors only raise a progress
    /// notice, so the result or exception of the install it guards is never replaced by a cleanup
    /// failure.
    /// </summary>
    void CleanupStage(string stage)
    {
        try
        {
            string path = FileSystemPath(stage);
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch (IOException) { Report("Cleanup pending", "Temporary extraction files could not be removed. The original setup result is preserved.", 0, 0); }
        catch (UnauthorizedAccessException) { Report("Cleanup pending", "Temporary extraction files could not be removed. The original setup result is preserved.", 0, 0); }
    }

    /// <summary>
    /// Self-test for long-path extraction. It builds a small zip whose single entry lands deep
    /// inside a padded stage folder, then runs the real Expand, SafePath and PromoteDirectory code
    /// on it and checks the content after each step. Every result key is preset to false, so a
    /// failed run still reports which steps passed. The trace names the operation that failed, and
    /// path-probe.json is written whatever happens.
    /// </summary>
    public static bool DiagnoseExtractionPaths()
    {
        string diagnosticsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravilio", "Diagnostics");
        Directory.CreateDirectory(diagnosticsRoot);
        string probe = Path.Combine(diagnosticsRoot, "path-probe-" + Guid.NewGuid().ToString("N"));
        var trace = new ExtractionDiagnosticTrace(probe);
        var result = new Dictionary<string, object>();
        bool passed = false;
        result["schema"] = 2;
        result["operations"] = trace.Operations;
        result["utc"] = DateTime.UtcNow.ToString("o");
        result["runtime"] = Environment.Version.ToString();
        result["platform"] = Environment.OSVersion.Platform.ToString();
        bool legacyPathHandling;
        // A switch that is not set leaves the out value false.
        AppContext.TryGetSwitch("Switch.System.IO.UseLegacyPathHandling", out legacyPathHandling);
        bool longPathsBlocked;
        AppContext.TryGetSwitch("Switch.System.IO.BlockLongPaths", out longPathsBlocked);
        result["legacy_path_handling"] = legacyPathHandling;
        result["block_long_paths"] = longPathsBlocked;
        // Hashes the running launcher file, so a report can be matched to the exact build that
        // produced it.
        result["launcher_sha256"] = Digest(typeof(LauncherCore).Assembly.Location, CancellationToken.None);
        result["runtime_config_present"] = File.Exists(typeof(LauncherCore).Assembly.Location + ".config");
        result["extraction"] = false;
        result["staged_content_verified"] = false;
        result["promotion"] = false;
        result["promoted_content_verified"] = false;
        try
        {
            trace.Begin("probe.create_root", probe);
            Directory.CreateDirectory(probe);
            string archive = Path.Combine(probe, "probe.zip");
            string stage = Path.Combine(probe, "stage");
            string relativeEntry = @"UE_5.7/Engine/Plugins/VirtualProduction/VirtualScouting/" +
                @"Intermediate/Build/Win64/x64/UnrealEditor/Development/" +
                @"VirtualScoutingOpenXR/UnrealEditor-VirtualScoutingOpenXR.lib";
            // Keeps appending a nested folder until stage plus entry is at least 330 characters.
            // This makes the extracted path long whatever the local application data folder's
            // length is.
            for (; stage.Length + relativeEntry.Length < 330; stage = Path.Combine(stage, "nested-probe-directory")) { }
            trace.Begin("probe.create_stage", stage);
            Directory.CreateDirectory(FileSystemPath(stage));
            trace.Begin("probe.create_fixture_zip", archive);
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry(relativeEntry).Open()))
                    writer.Write("Dravilio path diagnostic");
            trace.Begin("probe.resolve_ordinary_path", stage, relativeEntry);
            string ordinaryPath = Path.GetFullPath(Path.Combine(stage, relativeEntry));
            result["path_characters"] = ordinaryPath.Length;
            // The parent is created through the extended form first, so the ordinary write below
            // tests only file creation at the long path.
            trace.Begin("probe.create_extended_parent", FileSystemPath(Path.GetDirectoryName(ordinaryPath)));
            Directory.CreateDirectory(FileSystemPath(Path.GetDirectoryName(ordinaryPath)));
            // A failure here is recorded but does not end the probe. It shows whether plain paths
            // work at this length, while the extraction below uses extended paths.
            try
            {
                trace.Begin("ordinary.write_file", ordinaryPath);
                File.WriteAllText(ordinaryPath, "ordinary path probe");
                trace.Complete();
                result["ordinary_path_write"] = true;
            }
            catch (Exception ordinaryError)
            {
                trace.Fail(ordinaryError);
                result["ordinary_path_write"] = false;
                result["ordinary_error"] = trace.ExceptionDetails(ordinaryError);
            }
            // A throwaway instance with a no-op progress delegate and the trace attached, so
            // Expand can run unchanged and report each step. Its cache and settings paths are
            // never used by Expand.
            new LauncherCore(probe, Path.Combine(probe, "unused.json"),
                delegate {}) { extractionDiagnostic = trace }.Expand(archive, stage, CancellationToken.None);
            trace.Complete();
            result["extraction"] = true;
            trace.Begin("verification.resolve_staged_path", stage, relativeEntry);
            string stagedPath = SafePath(stage, relativeEntry);
            trace.Begin("verification.read_staged_file", stagedPath);
            string stagedContent = File.ReadAllText(stagedPath);
            trace.Begin("verification.compare_staged_content");
            if (stagedContent != "Dravilio path diagnostic")
                throw new IOException("Probe content mismatch.");
            trace.Complete();
            result["staged_content_verified"] = true;
            string destination = Path.Combine(probe, "promoted");
            trace.Begin("promotion.resolve_source", stage);
            // Promotes the archive's top folder, as InstallEngine does with the archive root,
            // rather than the stage itself.
            PromoteDirectory(SafePath(stage, "UE_5.7"), destination, trace);
            result["promotion"] = true;
            const string EngineRoot = "UE_5.7";
            trace.Begin("verification.resolve_promoted_path", destination, relativeEntry.Substring(EngineRoot.Length + 1));
            // Drops the top folder name and its slash. After the move that folder's contents sit
            // directly under destination.
            stagedPath = SafePath(destination, relativeEntry.Substring(EngineRoot.Length + 1));
            trace.Begin("verification.read_promoted_file", stagedPath);
            stagedContent = File.ReadAllText(stagedPath);
            trace.Begin("verification.compare_promoted_content");
            if (stagedContent != "Dravilio path diagnostic")
                throw new IOException("Probe promotion mismatch.");
            trace.Complete();
            result["promoted_content_verified"] = true;
            passed = true;
            result["extended_extraction_and_promotion"] = true;
        }
        catch (Exception error)
        {
            trace.Fail(error);
            result["extended_extraction_and_promotion"] = false;
            result["failed_operation"] = trace.Operation;
            result["error"] = trace.ExceptionDetails(error);
        }
        finally
        {
            // Runs after both success and failure. A cleanup failure turns a passing run into a
            // failed one and records its own operation and error under separate keys.
            try
            {
                trace.Begin("cleanup.resolve_probe_path", probe);
                string cleanupPath = FileSystemPath(probe);
                trace.Begin("cleanup.check_probe_directory", cleanupPath);
                if (Directory.Exists(cleanupPath))
                {
                    trace.Begin("cleanup.delete_probe_directory", cleanupPath);
                    Directory.Delete(cleanupPath, true);
                }
                trace.Complete();
                result["cleanup"] = true;
            }
            catch (Exception cleanupError)
            {
                trace.Fail(cleanupError);
                passed = false;
                result["cleanup"] = false;
                result["cleanup_failed_operation"] = trace.Operation;
                result["cleanup_error"] = trace.ExceptionDetails(cleanupError);
            }
            result["passed"] = passed;
            // The report file is overwritten on each run, so only the latest probe is kept.
            File.WriteAllText(Path.Combine(diagnosticsRoot, "path-probe.json"),
                new JavaScriptSerializer().Serialize(result));
        }
        return passed;
    }

    /// <summary>
    /// Streams the file through SHA-256 in 1 MiB blocks and returns lowercase hex without
    /// separators, the same form that release manifests are matched against. Cancellation is
    /// checked once per block, and progress receives the running byte count.
    /// </summary>
    static string Digest(string path, CancellationToken cancel, Action<long> progress = null)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream file = File.OpenRead(path))
        {
            byte[] buffer = new byte[1024 * 1024];
            int read;
            long done = 0;
            while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancel.ThrowIfCancellationRequested();
                sha.TransformBlock(buffer, 0, read, buffer, 0);
                done += read;
                if (progress != null) progress(done);
            }
            // An empty final block completes the hash. The data was already fed through
            // TransformBlock.
            sha.TransformFinalBlock(new byte[0], 0, 0);
            return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Sends one GET, or a POST when body is set, and returns the response text. The cookie
    /// container carries the sign-in session between calls. Server status codes are mapped to
    /// messages the user can act on, and every other failure becomes a generic connection message.
    /// </summary>
    internal static string Request(string url, CookieContainer cookies, string body, string type,
        CancellationToken cancel)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.CookieContainer = cookies;
        // Redirects are not followed, so a 3xx reply reaches the non-200 check below and is
        // reported as needing a new sign-in.
        request.AllowAutoRedirect = false;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        request.UserAgent = "Dravilio-Development-Launcher/3";
        // Cancelling aborts the request, which unblocks a pending GetResponse or stream read with
        // a WebException.
        using (cancel.Register(delegate { request.Abort(); }))
        {
            try
            {
                if (body != null)
                {
                    request.Method = "POST";
                    request.ContentType = type;
                    request.Headers["Origin"] = "https://devportal.example";
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    request.ContentLength = data.Length;
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(data, 0, data.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new IOException("Please sign in again to continue.");
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        return reader.ReadToEnd();
                }
            }
            catch (WebException error)
            {
                // A cancelled request surfaces as OperationCanceledException rather than as a
                // connection error message.
                cancel.ThrowIfCancellationRequested();
                var response = error.Response as HttpWebResponse;
                // When there is no response, for example on a DNS failure or timeout, status is 0
                // and falls through to the generic message.
                HttpStatusCode status = response == null ? 0 : response.StatusCode;
                if (response != null) response.Dispose();
                if (status == HttpStatusCode.Unauthorized)
                    throw new IOException("That developer password is incorrect.");
                if (status == (HttpStatusCode)429)
                    throw new IOException("Too many sign-in attempts. Please wait five minutes.");
                // A 503 from the enrollment endpoint has its own message. Any other 503 means the
                // release is still being prepared.
                if (status == HttpStatusCode.ServiceUnavailable && url.EndsWith("?format=enrollment"))
                    throw new IOException("Automatic connection setup is unavailable or its token has expired. Ask the owner to refresh it; VPS downloads remain available.");
                if (status == HttpStatusCode.ServiceUnavailable)
                    throw new IOException("Development files for Unreal 5.7.4 are not ready yet. Migration and validation are in progress; your existing files are safe. Check again later.");
                throw new IOException("Could not reach the release server. Check your connection and retry.");
            }
        }
    }

    /// <summary>
    /// Signs in with the password form, then reads the network settings in the same cookie session.
    /// A wrong password already throws during the sign-in call, because Request rejects every
    /// non-200 outcome.
    /// </summary>
    public PrivateNetworkConfig GetNetworkConfig(string password, CancellationToken cancel)
    {
        if (string.IsNullOrWhiteSpace(password)) throw new IOException("Enter your developer password.");
        var cookies = new CookieContainer();
        Request("https://devportal.example/development/", cookies,
            "password=" + Uri.EscapeDataString(password), "application/x-www-form-urlencoded", cancel);
        var network = json.Deserialize<PrivateNetworkConfig>(Request("https://devportal.example/development/?format=network", cookies, null, null, cancel));
        PrivateDownloads.Validate(network);
        return network;
    }

    /// <summary>
    /// Same sign-in flow as GetNetworkConfig. A body that cannot be parsed and a null result both
    /// turn into IOExceptions with their own messages, and the result must pass its own Validate.
    /// </summary>
    public EnrollmentCredentials GetEnrollment(string password, CancellationToken cancel)
    {
        if (string.IsNullOrWhiteSpace(password)) throw new IOException("Enter your developer password.");
        var cookies = new CookieContainer();
        Request("https://devportal.example/development/", cookies,
            "password=" + Uri.EscapeDataString(password), "application/x-www-form-urlencoded", cancel);
        var response = Request("https://devportal.example/development/?format=enrollment", cookies, null, null, cancel);
        EnrollmentCredentials enrollment;
        try { enrollment = json.Deserialize<EnrollmentCredentials>(response); }
        catch { throw new IOException("Automatic enrollment response could not be read. Retry or use the VPS download."); }
        finally { response = null; }
        if (enrollment == null) throw new IOException("Automatic enrollment is not available.");
        enrollment.Validate();
        return enrollment;
    }

    /// <summary>
    /// Signs in, reports progress, and reads the launcher release. It rejects a release whose
    /// engine version differs from the one this launcher needs, and validates both the workspace
    /// and the update file descriptions.
    /// </summary>
    public ReleaseInfo GetRelease(string password, CancellationToken cancel)
    {
        if (string.IsNullOrWhiteSpace(password)) throw new IOException("Enter your developer password.");
        Report("Connecting", "Checking the latest verified development files…", 0, 0);
        var cookies = new CookieContainer();
        Request("https://devportal.example/development/", cookies,
            "password=" + Uri.EscapeDataString(password), "application/x-www-form-urlencoded", cancel);
        var release = json.Deserialize<ReleaseInfo>(
            Request("https://devportal.example/development/?format=launcher", cookies, null, null, cancel));
        if (release == null || release.workspace == null || release.update == null)
            throw new IOException("The development release is not ready yet.");
        if (release.engine_version != UnrealInstallation.RequiredVersion)
            throw new IOException("This release requires a different engine. Download the current launcher from devportal.example.");
        Validate(release.workspace);
        Validate(release.update);
        return release;
    }

    /// <summary>
    /// Signs in and reads the engine release description, which must pass ValidateEngineRelease
    /// before it is returned.
    /// </summary>
    public EngineRelease GetEngineRelease(string password, CancellationToken cancel)
    {
        if (string.IsNullOrWhiteSpace(password)) throw new IOException("Enter your developer password before downloading Unreal.");
        Report("Connecting", "Authorizing your private Unreal download…", 0, 0);
        var cookies = new CookieContainer();
        Request("https://devportal.example/development/", cookies,
            "password=" + Uri.EscapeDataString(password), "application/x-www-form-urlencoded", cancel);
        EngineRelease engine = json.Deserialize<EngineRelease>(
            Request("https://devportal.example/development/?format=engine", cookies, null, null, cancel));
        ValidateEngineRelease(engine);
        return engine;
    }

    /// <summary>
    /// Accepts only the exact engine archive name, a 64-character lowercase hex digest, a download
    /// size above 0 and at most 1 TiB, and an unpacked size above 0 and at most 2 TiB. The archive
    /// root must be one path segment that does not start with a dot.
    /// </summary>
    public static void ValidateEngineRelease(EngineRelease info)
    {
        // A null info is passed on as a null network and then rejected again by the checks below.
        PrivateDownloads.Validate(info == null ? null : info.network);
        if (info == null || info.engine_version != UnrealInstallation.RequiredVersion ||
            info.archive != "UnrealEngine-5.7.4-Windows.zip" ||
            !Regex.IsMatch(info.sha256 ?? "", "^[a-f0-9]{64}$") ||
            info.bytes <= 0 || info.bytes > 1099511627776L ||
            info.source_bytes <= 0 || info.source_bytes > 2199023255552L ||
            !Regex.IsMatch(info.archive_root ?? "", "^[A-Za-z0-9_-][A-Za-z0-9_.-]*$"))
            throw new IOException("The server has not verified the required Windows Unreal bundle.");
        // The URL must be https on the expected host at port 443, with no user info or fragment,
        // and its path must name exactly the validated archive.
        Uri uri;
        if (!Uri.TryCreate(info.url, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
            uri.Host != "downloads.devportal.example" || uri.Port != 443 || uri.UserInfo != "" ||
            uri.Fragment != "" || uri.AbsolutePath != "/engine-download/" + info.archive)
            throw new IOException("Unexpected engine download server.");
    }

    /// <summary>
    /// Installs the engine into a folder that must not exist yet. It downloads and verifies the
    /// archive, checks its layout and unpacked size against the manifest, extracts into a sibling
    /// stage, checks the installation, then moves it into place and remembers it. The downloaded
    /// archive stays in the cache for a reinstall.
    /// </summary>
    public async Task<string> InstallEngine(string target, string password, CancellationToken cancel)
    {
        target = Path.GetFullPath(target.Trim());
        // Network paths and existing files or folders are refused, so an installation is never
        // overwritten.
        if (target.StartsWith(@"\\") || Directory.Exists(target) || File.Exists(target))
            throw new IOException("Choose a new local engine folder. Existing installations are never overwritten.");
        // The lock stream is disposed on leaving this block, which frees the cache for another
        // instance.
        using (AcquireCache())
        {
            EngineRelease info = GetEngineRelease(password, cancel);
            password = null;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            var targetDrive = new DriveInfo(Path.GetPathRoot(target));
            var cacheDrive = new DriveInfo(Path.GetPathRoot(Cache));
            // The target needs the unpacked size plus 20 GiB of headroom.
            long required = info.source_bytes + 20L * 1024 * 1024 * 1024;
            long cacheRequired = CacheGrowth(info);
            // When the cache and target share a drive, both needs are added together and checked
            // against that one drive.
            if (string.Equals(targetDrive.Name, cacheDrive.Name, StringComparison.OrdinalIgnoreCase))
                cacheRequired += required;
            if (targetDrive.AvailableFreeSpace < required || cacheDrive.AvailableFreeSpace < cacheRequired)
                throw new IOException("Not enough free space for the engine, verified download and 20 GiB headroom. Choose another drive or free space first.");
            string archive = await Download(info, cancel).ConfigureAwait(false);
            report(new InstallProgress("Downloaded", "Unreal download verified. Preparing installation.", 1, 1) { downloadedStep = 0 });
            // The stage is a sibling of the target, so the final Directory.Move stays on one
            // volume.
            string stage = Path.Combine(Path.GetDirectoryName(target), ".dravilio-engine-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(archive))
                {
                    long uncompressed = 0;
                    // Every entry is checked before anything is written. Each name must be safe
                    // and lie under the archive root, and the summed lengths must equal
                    // source_bytes exactly.
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        SafePath(stage, entry.FullName);
                        if (!entry.FullName.StartsWith(info.archive_root + "/", StringComparison.Ordinal))
                            throw new IOException("Unexpected engine archive layout.");
                        // Overflow throws instead of wrapping, so a forged huge size cannot come
                        // out as a smaller matching total.
                        checked { uncompressed += entry.Length; }
                    }
                    if (uncompressed != info.source_bytes)
                        throw new IOException("Engine archive size does not match its verified manifest.");
                }
                // Expand runs the path checks again and also rejects duplicate entries.
                Expand(archive, stage, cancel);
                string installed = SafePath(stage, info.archive_root);
                if (!UnrealInstallation.IsCompatible(installed))
                    throw new IOException("Downloaded engine is not the exact required Windows version.");
                cancel.ThrowIfCancellationRequested();
                // The last cancellation check comes first, because once the move is done the
                // installed folder is kept.
                PromoteDirectory(installed, target);
                UnrealInstallation.Remember(target);
                Report("Ready", "Unreal 5.7.4 installed and verified. Download retained for reinstall.", 1, 1);
                return target;
            }
            finally { CleanupStage(stage); }
        }
    }

    /// <summary>
    /// Same checks as for the engine, with two differences: the archive name must match a launcher
    /// pattern, and an unpacked size of zero is allowed.
    /// </summary>
    static void Validate(ReleaseFile file)
    {
        PrivateDownloads.Validate(file.network);
        if (!Regex.IsMatch(file.archive ?? "", @"^Dravilio-[A-Za-z0-9_-]+\.zip$") ||
            !Regex.IsMatch(file.sha256 ?? "", "^[a-f0-9]{64}$") || file.bytes <= 0 ||
            file.bytes > 1099511627776L || file.source_bytes < 0)
            throw new IOException("Invalid release information.");
        Uri uri;
        if (!Uri.TryCreate(file.url, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
            uri.Host != "downloads.devportal.example" || uri.Port != 443 || uri.UserInfo != "" || uri.Fragment != "" ||
            uri.AbsolutePath != "/download/" + file.archive)
            throw new IOException("Unexpected download server.");
    }

    /// <summary>
    /// Looks for a running shell process whose command line contains the old launcher script path
    /// in this folder. If one is found it throws, so the two downloaders do not write the same part
    /// files. When WMI is unavailable or access is denied, the check is silently skipped.
    /// </summary>
    public static void CheckLegacyDownloader(string launcherFolder)
    {
        string script = Path.Combine(launcherFolder, "Launcher.ps1");
        try
        {
            using (var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE Name = 'powershell.exe' OR Name = 'pwsh.exe'"))
            using (ManagementObjectCollection processes = searcher.Get())
            foreach (ManagementBaseObject process in processes)
            {
                string command = process["CommandLine"] as string;
                if (command != null && command.IndexOf(script, StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new IOException("Close the old Dravilio PowerShell download window first. This launcher will reuse its completed download parts.");
            }
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns the lock file opened with no sharing. A second instance fails to open it and gets
    /// the message below. The caller must dispose the stream to release the lock.
    /// </summary>
    public FileStream AcquireCache()
    {
        Directory.CreateDirectory(Cache);
        try
        {
            return new FileStream(Path.Combine(Cache, "launcher.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) { throw new IOException("Another Sydalio is downloading. Close it before continuing here."); }
    }

    /// <summary>
    /// Returns the path of a verified archive in the cache, named by its digest. A cached copy is
    /// reused only if its size and digest match. Otherwise the transfer writes four part files,
    /// progress is polled from them, and Finish assembles and verifies the result.
    /// </summary>
    async Task<string> Download(ReleaseFile release, CancellationToken cancel)
    {
        ProductRemoval.RememberDownload(Cache, release.sha256, release is EngineRelease ? "engine" : "workspace");
        string file = Path.Combine(Cache, release.sha256 + ".zip");
        // A complete file that fails the check is renamed with a unique suffix and the call
        // throws. A retry then finds no file and downloads a fresh copy.
        if (File.Exists(file))
        {
            Report("Verifying", "Checking the cached download…", 0, release.bytes);
            if (new FileInfo(file).Length == release.bytes && Digest(file, cancel,
                n => Report("Verifying", "Checking the cached download…", n, release.bytes)) == release.sha256)
                return file;
            File.Move(file, file + ".bad-" + Guid.NewGuid().ToString("N"));
            throw new IOException("A cached archive failed verification and was set aside. Retry to download a clean copy.");
        }
        // Any existing part that cannot be opened exclusively is held by another process, most
        // likely the old script downloader. Free parts are left as they are.
        for (int n = 0; n < 4; n++)
        {
            string part = file + ".part" + n;
            if (File.Exists(part))
            {
                try { using (File.Open(part, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) continue; }
                catch (IOException) { throw new IOException("The previous download is still running. Close its PowerShell window, then click Resume download."); }
            }
        }
        // Shared with the transfer's status callback. It is written through Interlocked.Exchange
        // and read with Volatile.Read in the polling loop.
        string source = UseVpsOnly ? "VPS" : "Checking private server";
        Task transfer = DravilioTransfer.StartSelected(UseVpsOnly, () => PrivateDownloads.Available(release, cancel),
            release.url, release.network == null ? null : release.network.certificate_sha256, file, release.bytes,
            4, cancel, async token =>
            {
                // Approval switches this instance to the fallback server for the rest of its use.
                bool approved = ApproveVpsBackup != null && await ApproveVpsBackup(token).ConfigureAwait(false);
                if (approved) UseVpsOnly = true;
                return approved;
            }, value => Interlocked.Exchange(ref source, value));
        // Polls every 250 ms and maps the status text to a progress stage. The byte count comes
        // from the bytes already written to the four parts.
        while (!transfer.IsCompleted)
        {
            string transport = Volatile.Read(ref source);
            Report(transport == "Waiting for VPS approval" ? "Waiting" : transport == "Checking private server" ? "Connecting" : "Downloading",
                transport + " · " + release.archive,
                DravilioTransfer.Completed(file, 4), release.bytes);
            await Task.Delay(250).ConfigureAwait(false);
        }
        // Awaiting the finished task rethrows any transfer failure or cancellation.
        await transfer.ConfigureAwait(false);
        // The reported total is twice the archive size, since Finish reports progress over both
        // assembling and verifying.
        Report("Verifying", "Assembling and checking the download…", 0, release.bytes * 2);
        DravilioTransfer.Finish(file, release.bytes, 4, release.sha256, cancel,
            n => Report("Verifying", "Assembling and checking the download…", n, release.bytes * 2));
        return file;
    }

    /// <summary>
    /// Unpacks every entry under destination. Entries ending in a slash become folders and all
    /// others are copied in 1 MiB blocks, with progress measured against the summed uncompressed
    /// length. Two entries that resolve to the same path, ignoring case, throw. The set is per
    /// call, so a second archive expanded into the same folder overwrites earlier files.
    /// </summary>
    void Expand(string archive, string destination, CancellationToken cancel)
    {
        TraceExtraction("extraction.open_zip", archive);
        using (ZipArchive zip = ZipFile.OpenRead(archive))
        {
            TraceExtraction("extraction.read_zip_directory", archive);
            long done = 0, total = 0;
            foreach (ZipArchiveEntry entry in zip.Entries) total += entry.Length;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                cancel.ThrowIfCancellationRequested();
                TraceExtraction("extraction.validate_entry_path", entry.FullName);
                string path = SafePath(destination, entry.FullName);
                TraceExtraction("extraction.check_duplicate_path", path);
                if (!seen.Add(path)) throw new IOException("Duplicate file in installation archive.");
                // Directory entries carry no data. Their folder is created and the loop moves on.
                if (entry.FullName.EndsWith("/"))
                {
                    TraceExtraction("extraction.create_directory", path);
                    Directory.CreateDirectory(path);
                    continue;
                }
                TraceExtraction("extraction.resolve_parent_directory", path);
                string directory = Path.GetDirectoryName(path);
                TraceExtraction("extraction.create_parent_directory", directory);
                Directory.CreateDirectory(directory);
                TraceExtraction("extraction.open_entry", entry.FullName);
                using (Stream input = entry.Open())
                {
                    TraceExtraction("extraction.open_output_file", path);
                    // FileMode.Create truncates an existing file, which is how an update archive
                    // replaces workspace files.
                    using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[1024 * 1024];
                        while (true)
                        {
                            TraceExtraction("extraction.read_entry", entry.FullName);
                            int read = input.Read(buffer, 0, buffer.Length);
                            if (read == 0) break;
                            cancel.ThrowIfCancellationRequested();
                            TraceExtraction("extraction.write_output_file", path);
                            output.Write(buffer, 0, read);
                            done += read;
                            Report("Installing", "Unpacking project files…", done, total);
                        }
                        TraceExtraction("extraction.close_output_file", path);
                    }
                    TraceExtraction("extraction.close_entry", entry.FullName);
                }
            }
            TraceExtraction("extraction.close_zip", archive);
        }
    }

    /// <summary>
    /// The size check runs first, so a file of the wrong length is rejected without hashing it.
    /// </summary>
    public static bool ValidAssetSupport(string path, string hash, long bytes, CancellationToken cancel)
    {
        return File.Exists(path) && new FileInfo(path).Length == bytes && Digest(path, cancel, n => { }) == hash;
    }

    /// <summary>
    /// Copies the single asset repair entry from a workspace archive into a temporary file beside
    /// destination. It checks the digest, then swaps the file in with Replace or Move. The
    /// temporary file is deleted in every case, so a failed run leaves an existing destination
    /// untouched.
    /// </summary>
    public static void ExtractAssetSupport(string archive, string destination, string hash, long bytes, CancellationToken cancel)
    {
        string stage = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                ZipArchiveEntry entry = null;
                // Exactly one entry must match the fixed inner path. A second match throws instead
                // of silently picking one.
                foreach (ZipArchiveEntry candidate in zip.Entries)
                    if (candidate.FullName == "Dravilio/Installer/asset-cache-fixes.zip") { if (entry != null) throw new IOException("Duplicate asset update in workspace download."); entry = candidate; }
                if (entry == null || entry.Length != bytes) throw new IOException("The workspace update does not contain the required asset repair. Retry after checking the release.");
                using (Stream input = entry.Open()) using (var output = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[1024 * 1024]; int read; long done = 0;
                    // The running count stops the copy once the real data exceeds the expected
                    // size, whatever length the entry header claims.
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); done += read; if (done > bytes) throw new IOException("Asset update exceeds its verified size."); output.Write(buffer, 0, read); }
                }
            }
            if (!ValidAssetSupport(stage, hash, bytes, cancel)) throw new IOException("Asset update checksum mismatch; existing files were kept.");
            cancel.ThrowIfCancellationRequested();
            if (File.Exists(destination)) File.Replace(stage, destination, null); else File.Move(stage, destination);
        }
        finally { if (File.Exists(stage)) File.Delete(stage); }
    }

    /// <summary>
    /// Returns a verified asset repair file. It checks the cache copy, then the launcher folder,
    /// then the workspace's Installer folder. Only when none of them is valid does it download the
    /// update archive and extract the file into the cache.
    /// </summary>
    public async Task<string> PrepareAssetSupport(string root, string password, CancellationToken cancel)
    {
        using (AcquireCache())
        {
            string cached = Path.Combine(Cache, AssetSupportHash + ".zip");
            string[] candidates = { cached, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "asset-cache-fixes.zip"), Path.Combine(root, "Installer", "asset-cache-fixes.zip") };
            foreach (string candidate in candidates) if (ValidAssetSupport(candidate, AssetSupportHash, AssetSupportBytes, cancel)) { Report("Downloaded", "Verified asset update reused.", 1, 1); return candidate; }
            ReleaseInfo info = GetRelease(password, cancel);
            // The cache drive must hold the update download plus the extracted repair file, and
            // the sum is checked for overflow.
            long required = checked(CacheGrowth(info.update) + AssetSupportBytes);
            if (new DriveInfo(Path.GetPathRoot(Cache)).AvailableFreeSpace < required) throw new IOException("Free disk space for the workspace asset update, then retry.");
            string archive = await Download(info.update, cancel).ConfigureAwait(false);
            Report("Installing", "Preparing verified workspace asset update…", 0, 0);
            ExtractAssetSupport(archive, cached, AssetSupportHash, AssetSupportBytes, cancel);
            return cached;
        }
    }

    /// <summary>
    /// Estimates how many more bytes a download will add to the cache. A complete cached file
    /// counts as zero. Otherwise it budgets two archive-sized copies, minus what the part files and
    /// a partial assembly already hold. Each part's share comes from integer division. For 10 bytes
    /// the parts are 2, 3, 2 and 3 bytes, so a full 3-byte part 1 alone gives 20 - 3 = 17.
    /// </summary>
    public long CacheGrowth(ReleaseFile release)
    {
        string file = Path.Combine(Cache, release.sha256 + ".zip");
        if (File.Exists(file) && new FileInfo(file).Length == release.bytes) return 0;
        long reusable = 0;
        for (int n = 0; n < 4; n++)
        {
            string part = file + ".part" + n;
            long expected = release.bytes * (n + 1) / 4 - release.bytes * n / 4;
            if (File.Exists(part)) reusable += Math.Min(expected, new FileInfo(part).Length);
        }
        string assembling = file + ".assembling";
        // An assembly file counts for at most one archive size, even if it is larger.
        long partialAssembly = File.Exists(assembling) ? Math.Min(release.bytes, new FileInfo(assembling).Length) : 0;
        return release.bytes * 2 - reusable - partialAssembly;
    }

    /// <summary>
    /// Returns the bytes needed per drive root for the planned setup. The workspace counts its two
    /// unpacked sizes and the cache counts the growth of every download, and
    /// DevelopmentInstall.SpacePlan combines these with the tools drive. The target is checked only
    /// when a workspace is part of the plan.
    /// </summary>
    public Dictionary<string, long> SetupSpaceNeeds(string target, ReleaseInfo workspace,
        string engineTarget, EngineRelease engine, string toolsDirectory = null)
    {
        target = Path.GetFullPath(target.Trim());
        // The target path must be at most 80 characters, local, and new.
        if (workspace != null && (target.StartsWith(@"\\") || target.Length > 80 ||
            Directory.Exists(target) || File.Exists(target)))
            throw new IOException("Choose a new, short local workspace folder before starting setup. Existing workspaces are never overwritten.");
        long workspaceBytes = workspace == null ? 0 : workspace.workspace.source_bytes + workspace.update.source_bytes;
        long downloadBytes = workspace == null ? 0 : CacheGrowth(workspace.workspace) + CacheGrowth(workspace.update);
        long engineBytes = engine == null ? 0 : CacheGrowth(engine);
        // Tools go to the system drive; Mono has no System folder, so there it is the root.
        string system = toolsDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.System);
        return DevelopmentInstall.SpacePlan(Path.GetPathRoot(target), workspaceBytes,
            Path.GetPathRoot(engineTarget), engine == null ? 0 : engine.source_bytes,
            Path.GetPathRoot(Cache), checked(downloadBytes + engineBytes),
            Path.GetPathRoot(system == "" ? Path.DirectorySeparatorChar.ToString() : system));
    }

    /// <summary>
    /// Compares each drive's free space with its need and throws on the first shortfall. The
    /// message rounds up to whole GiB, so 20 GiB plus one byte is shown as 21.
    /// </summary>
    public void CheckSetupSpace(string target, ReleaseInfo workspace, string engineTarget, EngineRelease engine)
    {
        Dictionary<string, long> needs = SetupSpaceNeeds(target, workspace, engineTarget, engine, null);
        foreach (KeyValuePair<string, long> need in needs)
            if (new DriveInfo(need.Key).AvailableFreeSpace < need.Value)
                throw new IOException(string.Format("Setup needs about {0:N0} GiB free on {1} for its downloads, installed files and build/tools reserve. Free space or choose another folder before starting.",
                    Math.Ceiling(need.Value / 1073741824.0), need.Key));
    }

    /// <summary>
    /// Installs the workspace. It downloads the base and update archives, unpacks both into one
    /// stage, deletes the files the update lists as removed, and checks every file in the transfer
    /// manifest by size and digest. Only then does it move the workspace folder into place and save
    /// its root.
    /// </summary>
    public async Task<string> Install(string target, string password, CancellationToken cancel)
    {
        target = Path.GetFullPath(target.Trim());
        if (target.StartsWith(@"\\") || target.Length > 80 ||
            Directory.Exists(target) || File.Exists(target))
            throw new IOException(
                "Choose a new, short local folder. Existing workspaces are never overwritten.");
        // The parent folder is created before the lock is taken, because the drive checks and the
        // stage depend on it.
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        using (AcquireCache())
        {
            ReleaseInfo info = GetRelease(password, cancel);
            password = null;
            // The target needs both unpacked sizes plus 40 GiB of build headroom.
            long needed = info.workspace.source_bytes + info.update.source_bytes + 40L * 1024 * 1024 * 1024;
            var targetDrive = new DriveInfo(Path.GetPathRoot(target));
            var cacheDrive = new DriveInfo(Path.GetPathRoot(Cache));
            long cacheNeeded = CacheGrowth(info.workspace) + CacheGrowth(info.update);
            if (string.Equals(targetDrive.Name, cacheDrive.Name, StringComparison.OrdinalIgnoreCase))
                cacheNeeded += needed;
            if (targetDrive.AvailableFreeSpace < needed || cacheDrive.AvailableFreeSpace < cacheNeeded)
                throw new IOException(
                    "Not enough free disk space for the downloads, workspace and build headroom. Choose a drive with more free space or free space on the Windows drive.");
            string archive = await Download(info.workspace, cancel).ConfigureAwait(false);
            string patch = await Download(info.update, cancel).ConfigureAwait(false);
            report(new InstallProgress("Downloaded", "Dravilio workspace and update downloads verified.", 1, 1) { downloadedStep = 1 });
            string stage = Path.Combine(Path.GetDirectoryName(target),
                ".dravilio-install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            try
            {
                // Order matters: the update is unpacked after the base archive so its files
                // overwrite the base files.
                Expand(archive, stage, cancel);
                Expand(patch, stage, cancel);
                string workspace = Path.Combine(stage, "Dravilio");
                UpdateManifest update = json.Deserialize<UpdateManifest>(
                    File.ReadAllText(Path.Combine(stage, "UPDATE-MANIFEST.json")));
                // Removal paths are resolved under the workspace folder. A listed file that is
                // already missing does not throw, because File.Delete ignores missing files.
                foreach (string removed in update.removed ?? new List<string>())
                    File.Delete(SafePath(workspace, removed));
                SourceManifest manifest = json.Deserialize<SourceManifest>(
                    File.ReadAllText(Path.Combine(workspace, "TRANSFER-MANIFEST.json")));
                if (manifest == null || manifest.files == null || manifest.files.Count == 0)
                    throw new IOException("Missing source verification manifest.");
                long total = 0, done = 0;
                foreach (SourceFile file in manifest.files) total += file.bytes;
                // Each file is hashed with progress offset by the bytes already verified, so one
                // bar covers the whole manifest.
                foreach (SourceFile file in manifest.files)
                {
                    cancel.ThrowIfCancellationRequested();
                    string path = SafePath(workspace, file.path);
                    long offset = done;
                    if (!File.Exists(path) || new FileInfo(path).Length != file.bytes ||
                        Digest(path, cancel, n =>
                            Report("Verifying", "Checking installed files…", offset + n, total)) != file.sha256)
                        throw new IOException("Installed file failed verification: " + file.path);
                    done += file.bytes;
                }
                cancel.ThrowIfCancellationRequested();
                // Only the workspace folder is moved. The update manifest and anything else at the
                // stage root are deleted with the stage.
                PromoteDirectory(workspace, target);
                SaveRoot(target);
                Report("Ready", "Your development workspace is installed. Downloads retained for reinstall.", 1, 1);
                return target;
            }
            finally { CleanupStage(stage); }
        }
    }

    /// <summary>
    /// Reads the workspace's engine version file and returns only if major.minor.patch equals the
    /// required version. A missing file or folder, unreadable JSON or a missing key all end at the
    /// same throw.
    /// </summary>
    public static void RequireWorkspaceEngine(string root)
    {
        try
        {
            var engine = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                File.ReadAllText(Path.Combine(root, "Config", "engine-version.json")));
            // For example, values 5, 7 and 4 form the string 5.7.4.
            string version = Convert.ToString(engine["major"]) + "." + Convert.ToString(engine["minor"]) + "." + Convert.ToString(engine["patch"]);
            if (version == UnrealInstallation.RequiredVersion) return;
        }
        catch (IOException) { }
        catch (ArgumentException) { }
        catch (KeyNotFoundException) { }
        throw new IOException("This workspace belongs to an older development release. Use Check updates for the Unreal 5.7.4 release when migration is complete. Your existing work stays intact.");
    }

    /// <summary>
    /// Writes the settings to a temporary file first, then replaces or moves it into place, so
    /// readers never see a half-written file. The text is UTF-8 without a byte order mark.
    /// </summary>
    public void SaveRoot(string root)
    {
        string temporary = Settings + ".tmp";
        File.WriteAllText(temporary, json.Serialize(new InstalledWorkspace
        {
            root = root,
            installed_utc = DateTime.UtcNow.ToString("o")
        }), new UTF8Encoding(false));
        if (File.Exists(Settings)) File.Replace(temporary, Settings, null);
        else File.Move(temporary, Settings);
    }

    /// <summary>
    /// Returns the saved root only while it still contains the project file. Any read or parse
    /// failure yields null.
    /// </summary>
    public string LoadRoot()
    {
        try
        {
            InstalledWorkspace loaded = json.Deserialize<InstalledWorkspace>(File.ReadAllText(Settings));
            return File.Exists(Path.Combine(loaded.root, "Dravilio.uproject")) ? loaded.root : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Registers this machine with the download server and stores the returned token in the
    /// workspace's local config. An existing id and token are sent back, so the same machine keeps
    /// its identity.
    /// </summary>
    public void Enroll(string root, string password, CancellationToken cancel)
    {
        string path = Path.Combine(root, "Config", "DevelopmentSync.local.json");
        string id = Guid.NewGuid().ToString("N");
        string existingToken = "";
        if (File.Exists(path))
        {
            var existing = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            if (existing.ContainsKey("id")) id = Convert.ToString(existing["id"]);
            if (existing.ContainsKey("token")) existingToken = Convert.ToString(existing["token"]);
        }
        string body = json.Serialize(new { id = id, name = Environment.MachineName,
            platform = "Windows", password = password, token = existingToken });
        string tokenText = Convert.ToString(json.Deserialize<Dictionary<string, object>>(
            Request("https://downloads.devportal.example/api/v1/enroll",
                new CookieContainer(), body, "application/json", cancel))["token"]);
        // The token must be 64 lowercase hex characters before anything is written.
        if (!Regex.IsMatch(tokenText, "^[a-f0-9]{64}$")) throw new IOException("Invalid enrollment response.");
        var identity = WindowsIdentity.GetCurrent().User;
        var securitySettings = new FileSecurity();
        securitySettings.SetOwner(identity);
        // Inheritance is turned off without copying inherited rules, so the only access rule is
        // full control for the current user.
        securitySettings.SetAccessRuleProtection(true, false);
        securitySettings.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl, AccessControlType.Allow));
        string replacement = path + ".new";
        using (var stream = new FileStream(replacement, FileMode.Create, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None, securitySettings))
        using (var writer = new StreamWriter(stream))
            writer.Write(json.Serialize(new { id = id, token = tokenText,
                name = Environment.MachineName, server_sync = false }));
        // The new file is fully written before the old one is removed.
        if (File.Exists(path)) File.Delete(path);
        File.Move(replacement, path);
    }
}

/// <summary>
/// Holds the advertised download sizes for the engine and the workspace and formats them for the
/// user.
/// </summary>
public sealed class DevelopmentDownloadSize
{
    /// <summary>
    /// Both sizes start at -1, so a field missing from the JSON fails the check in Fetch.
    /// </summary>
    public long engine_bytes = -1;
    public long workspace_bytes = -1;

    /// <summary>
    /// Reads the sizes without signing in and rejects a null result or any negative size.
    /// </summary>
    public static DevelopmentDownloadSize Fetch()
    {
        var size = new JavaScriptSerializer().Deserialize<DevelopmentDownloadSize>(LauncherCore.Request(
            "https://devportal.example/development/?format=size", new CookieContainer(), null, null, CancellationToken.None));
        if (size == null || size.engine_bytes < 0 || size.workspace_bytes < 0)
            throw new IOException("The development pack size could not be read. Setup shows it before downloading.");
        return size;
    }

    public string Message
    {
        get
        {
            return "The development pack downloads " + Gigabytes(engine_bytes + workspace_bytes) + ": Unreal Engine 5.7.4 " + Gigabytes(engine_bytes) +
                " and the Dravilio workspace " + Gigabytes(workspace_bytes) + ".\n\nVerified downloads are reused. Missing development tools download extra. VPS downloads may take a long time.";
        }
    }

    public string Summary
    {
        get { return "The development pack downloads " + Gigabytes(engine_bytes + workspace_bytes) + "."; }
    }

    /// <summary>
    /// Divides by 2^30 and shows one decimal place in the current culture. For example, 5368709120
    /// bytes gives "5.0 GB".
    /// </summary>
    public static string Gigabytes(long bytes)
    {
        return (bytes / 1073741824d).ToString("N1") + " GB";
    }
}

/// <summary>
/// Checks that the launcher can create, write, read back and delete a file in each folder it uses.
/// Each folder is tried in turn and a failure does not stop the rest. The trace entries are saved
/// to permission-probe.json, and the result is true only when every folder passed.
/// </summary>
public static class PrerequisiteSession
{
    public static bool Diagnose()
    {
        string appRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravilio");
        string diagnosticsRoot = Path.Combine(appRoot, "Diagnostics");
        Directory.CreateDirectory(diagnosticsRoot);
        var trace = new ExtractionDiagnosticTrace(null);
        var result = new Dictionary<string, object>();
        bool passed = true;
        result["schema"] = 1;
        result["checks"] = trace.Operations;
        result["utc"] = DateTime.UtcNow.ToString("o");
        result["runtime"] = Environment.Version.ToString();
        // The four folders are the launcher folder, the downloads folder, the engines folder and
        // the temporary folder.
        foreach (string folder in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.Combine(appRoot, "Downloads"), Path.Combine(appRoot, "Engines"), Path.GetTempPath() })
        {
            string probe = Path.Combine(folder, "permission-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                trace.Begin("permission.create_folder", folder);
                Directory.CreateDirectory(folder);
                trace.Begin("permission.write_file", probe);
                File.WriteAllText(probe, "Dravilio permission diagnostic");
                trace.Begin("permission.read_file", probe);
                if (File.ReadAllText(probe) != "Dravilio permission diagnostic")
                    throw new IOException("Probe content mismatch.");
                trace.Begin("permission.delete_file", probe);
                File.Delete(probe);
                trace.Complete();
            }
            catch (Exception error)
            {
                // A failure is recorded in the trace for that folder only, and the loop goes on to
                // the next folder.
                trace.Fail(error);
                passed = false;
            }
        }
        result["passed"] = passed;
        File.WriteAllText(Path.Combine(diagnosticsRoot, "permission-probe.json"), new JavaScriptSerializer().Serialize(result));
        return passed;
    }
}
