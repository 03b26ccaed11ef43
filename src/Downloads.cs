/*
 * Sets up and checks a private download path through a team-enrolled Cloudflare client. Public
 * download addresses are mapped onto one fixed private origin, and HEAD probes with a pinned
 * certificate test that origin. For automatic setup, StageAutomaticClient downloads and verifies
 * the installer into a per-run folder and returns an IEnrollmentClientStage.
 * ConfigureBeforeFirstStart then runs the caller's commit step before Install, while InstallClient
 * covers manual setup. ConfigureEnrollment hands DPAPI-encrypted credentials to an elevated
 * helper. ObserveConnection runs client CLI queries plus the health probe, and
 * EnrollmentObservation turns the results into user text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
/// <summary>
/// Field names are snake_case and public because JavaScriptSerializer in ConfigureEnrollment
/// serializes these fields by name.
/// </summary>
public sealed class EnrollmentCredentials
{
    public string team_name;
    public string auth_client_id;
    public string auth_client_secret;
    /// <summary>
    /// Unix seconds; Validate compares it against the current UTC time.
    /// </summary>
    public long expires_utc;

    /// <summary>
    /// Only the id and secret are nulled; team and expiry stay, so Validate fails afterwards.
    /// </summary>
    public void Clear() { auth_client_id = null; auth_client_secret = null; }

    public void Validate()
    {
        // Null values become empty strings and fail the patterns. Expiry must be more than 300
        // seconds ahead: now+300 is rejected, now+301 passes. The id needs 16–128 URL-safe
        // characters followed by ".access", and the secret needs 32–512 URL-safe characters.
        if (team_name != "sampleteam" || expires_utc <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300 ||
            !Regex.IsMatch(auth_client_id ?? "", @"\A[A-Za-z0-9_-]{16,128}\.access\z") ||
            !Regex.IsMatch(auth_client_secret ?? "", @"\A[A-Za-z0-9_-]{32,512}\z"))
            throw new IOException("Automatic enrollment credentials are missing, invalid or expired.");
    }

    /// <summary>
    /// Validating first means invalid or expired credentials are never serialized.
    /// </summary>
    public string ToXml()
    {
        Validate();
        var output = new StringBuilder();
        // XmlWriter escapes the values, so a secret cannot inject elements.
        using (var writer = System.Xml.XmlWriter.Create(output, new System.Xml.XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
        {
            writer.WriteStartElement("dict");
            Pair(writer, "organization", team_name);
            Pair(writer, "auth_client_id", auth_client_id);
            Pair(writer, "auth_client_secret", auth_client_secret);
            Pair(writer, "service_mode", "warp");
            // The onboarding value is written as an empty false element, and auto_connect as
            // integer 1.
            writer.WriteElementString("key", "onboarding"); writer.WriteStartElement("false"); writer.WriteEndElement();
            writer.WriteElementString("key", "auto_connect"); writer.WriteElementString("integer", "1");
            writer.WriteEndElement();
        }
        // Runs after the using block, so the writer has already flushed into the builder.
        return output.ToString();
    }

    /// <summary>
    /// Each entry is a key element immediately followed by its value element, matching the pairing
    /// that IsUnconfiguredDravilioXml reads back.
    /// </summary>
    static void Pair(System.Xml.XmlWriter w, string key, string value)
    { w.WriteElementString("key", key); w.WriteElementString("string", value); }

    /// <summary>
    /// Returns true only for a dict whose children are key/value pairs with exactly one
    /// organization string equal to the expected team, plus optional onboarding keys. Any other
    /// key, such as the auth_client_id that ToXml writes, gives false, and so does any parse error
    /// or null input.
    /// </summary>
    public static bool IsUnconfiguredDravilioXml(string xml)
    {
        try
        {
            // Exceeding 65536 characters or meeting a DTD throws, which the catch turns into
            // false.
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 };
            var document = new System.Xml.XmlDocument { XmlResolver = null };
            using (var reader = System.Xml.XmlReader.Create(new StringReader(xml), settings)) document.Load(reader);
            if (document.DocumentElement == null || document.DocumentElement.Name != "dict") return false;
            bool hasTeam = false;
            var nodes = document.DocumentElement.ChildNodes;
            // Steps by two over key/value pairs; an odd child count fails at the next check.
            for (int i = 0; i < nodes.Count; i += 2)
            {
                if (i + 1 >= nodes.Count || nodes[i].Name != "key") return false;
                string key = nodes[i].InnerText;
                if (key == "organization")
                {
                    // A second organization entry is rejected through hasTeam.
                    if (hasTeam || nodes[i + 1].Name != "string" || nodes[i + 1].InnerText != "sampleteam") return false;
                    hasTeam = true;
                }
                else if (key != "onboarding") return false;
            }
            // A dict holding only onboarding entries, or empty, gives false.
            return hasTeam;
        }
        catch { return false; }
    }
}

/// <summary>
/// Dispose removes whatever the stage downloaded; Install runs the staged installer.
/// </summary>
public interface IEnrollmentClientStage : IDisposable
{
    Task Install(System.Threading.CancellationToken cancel);
}

public static class EnrollmentLifecycle
{
    /// <summary>
    /// The only digest and size that automatic setup accepts, compared exactly and
    /// case-sensitively.
    /// </summary>
    public const string ReviewedMsiSha256 = "f4668340028aa209a148b5d0a15846434e2c90ae2596841e9c75fd607cf045a5";
    public const long ReviewedMsiBytes = 60100608;
    public static void RequireReviewedInstaller(string sha256, long bytes)
    {
        if (sha256 != ReviewedMsiSha256 || bytes != ReviewedMsiBytes)
            throw new IOException("Automatic first-start setup requires the reviewed Cloudflare installer. Use VPS only while the new installer is reviewed.");
    }

    public static string InstallerArguments(string file, bool automatic, string team)
    {
        // The path is embedded in double quotes on a command line, so quotes and NUL characters
        // are rejected.
        if (string.IsNullOrEmpty(file) || file.IndexOf('"') >= 0 || file.IndexOf('\0') >= 0) throw new ArgumentException("Invalid staged installer path.");
        string args = "/i \"" + file + "\" /passive /norestart";
        // Automatic mode adds no ORGANIZATION property. Manual mode requires 2–63 lowercase
        // letters, digits or hyphens, not starting or ending with a hyphen. For example, "my-team"
        // appends ORGANIZATION="my-team", while "a" is rejected.
        if (!automatic)
        {
            if (!Regex.IsMatch(team ?? "", @"\A[a-z0-9][a-z0-9-]{0,61}[a-z0-9]\z")) throw new ArgumentException("Invalid team.");
            args += " ORGANIZATION=\"" + team + "\"";
        }
        return args;
    }

    // Stages the client, commits the protected MDM enrollment, then installs.
    public static async Task ConfigureBeforeFirstStart(Func<Task<IEnrollmentClientStage>> stage, Func<Task> commitProtectedMdm, System.Threading.CancellationToken cancel)
    {
        // Cancellation is checked between every step, so a cancel after the commit stops before
        // Install. The using block disposes the staged client even when the commit or install
        // throws.
        cancel.ThrowIfCancellationRequested();
        using (IEnrollmentClientStage client = await stage().ConfigureAwait(false))
        {
            cancel.ThrowIfCancellationRequested();
            await commitProtectedMdm().ConfigureAwait(false);
            cancel.ThrowIfCancellationRequested();
            await client.Install(cancel).ConfigureAwait(false);
            cancel.ThrowIfCancellationRequested();
        }
    }
}


public sealed class EnrollmentObservation
{
    public bool RegistrationProbeSucceeded;
    public bool ExpectedTeamConfirmed;
    public bool ClientConnected;
    public bool PrivateHealth;
    /// <summary>
    /// The probe counts as successful on exit code zero alone. Output over 16384 characters is not
    /// parsed, leaving the flags false. Two matching team lines, even identical ones, leave
    /// ExpectedTeamConfirmed false.
    /// </summary>
    public static EnrollmentObservation Parse(string registration, int registrationExit, string status, int statusExit, bool health)
    {
        var observed = new EnrollmentObservation { RegistrationProbeSucceeded = registrationExit == 0, PrivateHealth = health };
        if (registrationExit == 0 && registration != null && registration.Length <= 16384)
        {
            // Require exactly one organization/team line naming the expected team.
            var values = Regex.Matches(registration, @"(?im)^\s*(?:organization|team(?: name)?)\s*:\s*(\S+)\s*$");
            observed.ExpectedTeamConfirmed = values.Count == 1 && values[0].Groups[1].Value == "sampleteam";
        }
        if (statusExit == 0 && status != null && status.Length <= 16384)
            observed.ClientConnected = Regex.IsMatch(status, @"(?im)^\s*(?:(?:status(?: update)?)\s*:\s*)?Connected\s*$");
        return observed;
    }

    /// <summary>
    /// Health alone selects the ready message; the team and client flags appear only in the
    /// not-ready text.
    /// </summary>
    public string Summary()
    {
        if (PrivateHealth)
            return "Private server reached and certificate verified. Choose private downloads to use it.\nYou can close the Cloudflare sign-in browser tab. We'll ask before switching to VPS.";
        return "Private connection is not ready. Finish setup or retry Check connection. You can select Use VPS only.\n" +
            "Expected team registration: " + (ExpectedTeamConfirmed ? "confirmed." : "unverified.") +
            " Cloudflare client: " + (ClientConnected ? "Connected." : "unverified.") +
            "\nBrowser sign-in is separate from downloads; automatic setup does not require it.";
    }
}

public class PrivateNetworkConfig
{
    /// <summary>
    /// When false, Validate accepts the config and the mirror and health checks return null or
    /// false.
    /// </summary>
    public bool enabled;
    public string origin;
    public string certificate_sha256;
    public string team_name;
    public string warp_msi_url;
    public string warp_msi_sha256;
    public long warp_msi_bytes;
    public bool automatic_enrollment;
}

public static class PrivateDownloads
{
    public const string Origin = "https://private-downloads.gamestudio.example:18782";
    /// <summary>
    /// Null or disabled configs pass silently. An enabled config must name exactly Origin and carry
    /// a 64-character lowercase hex certificate fingerprint.
    /// </summary>
    public static void Validate(PrivateNetworkConfig cfg)
    {
        if (cfg == null || !cfg.enabled) return;
        if (cfg.origin != Origin || !Regex.IsMatch(cfg.certificate_sha256 ?? "", "^[a-f0-9]{64}$"))
            throw new IOException("Private download configuration failed validation.");
    }

    /// <summary>
    /// Returns null when disabled. Otherwise the public address must be absolute https on the
    /// expected host at port 443, with no user info or fragment.
    /// </summary>
    public static string MirrorUrl(string publicUrl, PrivateNetworkConfig cfg)
    {
        Validate(cfg);
        if (cfg == null || !cfg.enabled) return null;
        Uri uri;
        // && binds tighter than ||, so the last clause fails only when the path starts with
        // neither prefix.
        if (!Uri.TryCreate(publicUrl, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
            uri.Host != "downloads.devportal.example" || uri.Port != 443 || uri.UserInfo != "" || uri.Fragment != "" ||
            !uri.AbsolutePath.StartsWith("/download/Dravilio-") && !uri.AbsolutePath.StartsWith("/engine-download/UnrealEngine-"))
            throw new IOException("Invalid backup download address.");
        // Keeps path and query. For example, "/download/Dravilio-1.zip?v=2" becomes Origin plus
        // "/download/Dravilio-1.zip?v=2".
        return Origin + uri.PathAndQuery;
    }

    /// <summary>
    /// Returns the mirror address only when a HEAD reply is 200, its length equals file.bytes and
    /// its digest header equals file.sha256 exactly. Otherwise it returns null, and the caller
    /// falls back to the public address.
    /// </summary>
    public static string Available(ReleaseFile file, System.Threading.CancellationToken cancel)
    {
        string url = MirrorUrl(file.url, file.network);
        if (url == null) return null;
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = "HEAD"; request.AllowAutoRedirect = false;
        request.Timeout = 4000; request.ReadWriteTimeout = 4000;
        DravilioTransfer.PinCertificate(request, file.network.certificate_sha256);
        // Cancelling aborts the request; the catch rethrows that as cancellation instead of
        // returning null.
        using (cancel.Register(() => request.Abort()))
        {
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return response.StatusCode == HttpStatusCode.OK && response.ContentLength == file.bytes &&
                        response.Headers["X-Dravilio-SHA256"] == file.sha256 ? url : null;
            }
            catch (WebException) { cancel.ThrowIfCancellationRequested(); return null; }
        }
    }

    /// <summary>
    /// HEAD request to the health path; true only for status 200, false on network errors or a
    /// disabled config.
    /// </summary>
    public static bool CheckConnection(PrivateNetworkConfig cfg, System.Threading.CancellationToken cancel)
    {
        Validate(cfg);
        if (cfg == null || !cfg.enabled) return false;
        const string url = Origin + "/health";
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = "HEAD"; request.AllowAutoRedirect = false;
        request.Timeout = 4000;
        DravilioTransfer.PinCertificate(request, cfg.certificate_sha256);
        using (cancel.Register(() => request.Abort()))
        {
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return response.StatusCode == HttpStatusCode.OK;
            }
            catch (WebException) { cancel.ThrowIfCancellationRequested(); return false; }
        }
    }

    /// <summary>
    /// A fixed path under Program Files; StageClient treats its presence as "already installed".
    /// </summary>
    public static string WarpExecutable()
    {
        string path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Cloudflare", "Cloudflare WARP"), "Cloudflare WARP.exe");
        return File.Exists(path) ? path : null;
    }

    public static void OpenClient()
    {
        string path = WarpExecutable();
        if (path == null) throw new IOException("Cloudflare One Client was not found. Complete its installation first.");
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
    /// <summary>
    /// Unlike Validate, a null config throws here. A disabled config still has its team, installer
    /// address, digest and size checked.
    /// </summary>
    public static void ValidateSetup(PrivateNetworkConfig cfg)
    {
        Validate(cfg);
        if (cfg == null || !Regex.IsMatch(cfg.team_name ?? "", "^[a-z0-9][a-z0-9-]{0,61}[a-z0-9]$"))
            throw new IOException("The owner has not configured the Cloudflare team yet. VPS downloads remain available.");
        Uri uri;
        // The size must lie between 1 byte and 512 MiB (536,870,912 bytes).
        if (!Uri.TryCreate(cfg.warp_msi_url, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
            uri.Host != "downloads.cloudflareclient.com" || uri.Port != 443 || uri.UserInfo != "" || uri.Fragment != "" ||
            !Regex.IsMatch(cfg.warp_msi_sha256 ?? "", "^[a-f0-9]{64}$") || cfg.warp_msi_bytes < 1 || cfg.warp_msi_bytes > 512L * 1024 * 1024)
            throw new IOException("A verified Cloudflare installer has not been configured yet.");
    }

    // True when existing Cloudflare settings were written by this setup or
    // only name the expected team.
    public static bool CanConfigureExisting()
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cloudflare");
        // The marker file alone returns true, without mdm.xml being read.
        if (File.Exists(Path.Combine(root, "dravilio-enrollment.sha256"))) return true;
        string path = Path.Combine(root, "mdm.xml");
        try
        {
            // A missing or oversized file, or a read or permission failure, gives false.
            return File.Exists(path) && new FileInfo(path).Length <= 65536 &&
                EnrollmentCredentials.IsUnconfiguredDravilioXml(File.ReadAllText(path));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Validates the credentials and checks that the helper sits beside the program. It writes the
    /// credentials encrypted into a fresh private folder, runs the helper elevated on that file,
    /// then clears the secrets and deletes the folder whatever the outcome.
    /// </summary>
    public static async Task ConfigureEnrollment(EnrollmentCredentials credentials, Action<string> report, System.Threading.CancellationToken cancel)
    {
        credentials.Validate();
        string helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DravilioConnectionSetup.exe");
        if (!File.Exists(helper)) throw new IOException("Connection setup helper is missing. Reinstall the Sydalio.");

        // Staging folder accessible only to the current user and SYSTEM.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravilio", "NetworkSetup", Guid.NewGuid().ToString("N"));
        var directoryAccess = new System.Security.AccessControl.DirectorySecurity();
        // Turns off inheritance and drops inherited rules, so only the two rules added below
        // apply.
        directoryAccess.SetAccessRuleProtection(true, false);
        // Grants full control, inherited by subfolders and files, to the current user and
        // LocalSystem.
        foreach (var sid in new[]{System.Security.Principal.WindowsIdentity.GetCurrent().User,
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null)})
            directoryAccess.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid,
                System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        // The access rules are applied when the folder is created, not afterwards.
        Directory.CreateDirectory(folder, directoryAccess);
        string request = Path.Combine(folder, "enrollment.dpapi");
        byte[] plain = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(credentials));
        try
        {
            // CurrentUser scope means only the same Windows user can decrypt it, which is why a
            // different approving account makes the helper fail.
            File.WriteAllBytes(request, System.Security.Cryptography.ProtectedData.Protect(plain, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            // Cleared right after writing; the finally block repeats this in case the write threw
            // first.
            Array.Clear(plain, 0, plain.Length); credentials.Clear();
            cancel.ThrowIfCancellationRequested();
            report("Approve Windows permission to configure the Dravilio download connection…");
            await Task.Run(() =>
            {
                // UseShellExecute with the runas verb triggers the elevation prompt. Declining it
                // makes Process.Start throw.
                var info = new ProcessStartInfo(helper, "\"" + request + "\"") { UseShellExecute = true, Verb = "runas" };
                using (var process = Process.Start(info))
                {
                    // Blocks a pool thread until the helper exits; cancellation is not observed
                    // during this wait.
                    process.WaitForExit();
                    // Exit code 12 gets its own message; any other nonzero code gets the generic
                    // one.
                    if (process.ExitCode == 12) throw new IOException("Existing Cloudflare settings belong to another setup. Ask your administrator; VPS downloads remain available.");
                    if (process.ExitCode != 0) throw new IOException("Connection configuration failed. Use the same Windows account for administrator approval, or use the VPS download.");
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            Array.Clear(plain, 0, plain.Length); credentials.Clear();
            // Deletion errors are swallowed so cleanup cannot hide the original exception.
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }


    /// <summary>
    /// Lowercase hex without dashes, the same format as the configured and reviewed digests.
    /// </summary>
    static string DigestFile(string path)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
        using (var rd = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(rd)).Replace("-", "").ToLowerInvariant();
    }

    // Download and verify only. No MDM/service/server change happens in this
    // step, so a bad download cannot leave partial client authentication.
    public static Task<IEnrollmentClientStage> StageAutomaticClient(PrivateNetworkConfig cfg, Action<string> report, System.Threading.CancellationToken cancel)
    { return StageClient(cfg, report, cancel, true); }

    static async Task<IEnrollmentClientStage> StageClient(PrivateNetworkConfig cfg, Action<string> report, System.Threading.CancellationToken cancel, bool automatic)
    {
        ValidateSetup(cfg);
        cancel.ThrowIfCancellationRequested();
        string mdm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cloudflare", "mdm.xml");
        // Automatic mode refuses an existing mdm.xml that CanConfigureExisting does not accept; a
        // missing file passes.
        if (automatic && File.Exists(mdm) && !CanConfigureExisting()) throw new IOException("Existing Cloudflare settings need administrator review. VPS downloads remain available.");
        // Already installed: the stage has no file, so Install does nothing. No download happens,
        // and the reviewed-installer check is skipped.
        if (WarpExecutable() != null) return new PreparedClient(null, null, cfg.team_name, automatic, report);

        // Checks the configured digest and size against the reviewed values before any download.
        if (automatic) EnrollmentLifecycle.RequireReviewedInstaller(cfg.warp_msi_sha256, cfg.warp_msi_bytes);
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravilio", "NetworkSetup", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); string file = Path.Combine(folder, "Cloudflare-One.msi");
        try
        {
            await Task.Run(() =>
            {
                report("Downloading the verified Cloudflare installer; connection settings are not changed yet…");
                var request = (HttpWebRequest)WebRequest.Create(cfg.warp_msi_url);
                // Redirects are refused, so the response must come from the configured address
                // itself.
                request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
                request.UserAgent = "Dravilio-Development-Launcher/14";
                // The registration covers the whole try block, so cancelling aborts a transfer in
                // progress.
                using (cancel.Register(() => request.Abort()))
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // An unknown length (-1) also fails, because it never equals the
                        // configured size.
                        if (response.StatusCode != HttpStatusCode.OK || response.ContentLength != cfg.warp_msi_bytes)
                            throw new IOException("Cloudflare installer metadata changed. Ask the owner to refresh it.");
                        using (Stream input = response.GetResponseStream()) using (FileStream output = File.Create(file))
                        {
                            // Each read asks for at most the remaining bytes, so the file never
                            // grows past the expected size. For example, 2.5 MiB takes reads of 1
                            // MiB, 1 MiB and 0.5 MiB. A zero-byte read before the end throws.
                            byte[] block = new byte[1048576]; long remaining = cfg.warp_msi_bytes;
                            while (remaining > 0) { cancel.ThrowIfCancellationRequested(); int read = input.Read(block, 0, (int)Math.Min(remaining, block.Length)); if (read == 0) throw new IOException("Installer download interrupted."); output.Write(block, 0, read); remaining -= read; }
                        }
                    }
                }
                catch (WebException) { cancel.ThrowIfCancellationRequested(); throw new IOException("Could not download Cloudflare setup. Retry or use the official download page."); }
                // Runs after both streams are closed, so the whole written file is hashed.
                if (DigestFile(file) != cfg.warp_msi_sha256) throw new IOException("Cloudflare installer checksum failed. Nothing was installed.");
                cancel.ThrowIfCancellationRequested();
            }).ConfigureAwait(false);
            // On success the folder belongs to the returned stage. On any failure the catch below
            // deletes it and rethrows.
            return new PreparedClient(folder, file, cfg.team_name, automatic, report);
        }
        catch { try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } throw; }
    }

    // Manual setup only; automatic setup goes through ConfigureBeforeFirstStart.
    public static async Task InstallClient(PrivateNetworkConfig cfg, Action<string> report, System.Threading.CancellationToken cancel, bool automatic = false)
    {
        // Rejected because this path installs before any enrollment commit.
        if (automatic) throw new InvalidOperationException("Automatic setup must commit protected enrollment before first client start.");
        // Disposal deletes the staged folder before OpenClient runs; OpenClient throws if the
        // executable still does not exist.
        using (IEnrollmentClientStage client = await StageClient(cfg, report, cancel, false).ConfigureAwait(false)) await client.Install(cancel).ConfigureAwait(false);
        OpenClient();
    }

    // Runs a client query with a four-second limit and returns its output,
    // capped at 16 KB.
    internal static string ReadClientQuery(string executable, string arguments, System.Threading.CancellationToken cancel, out int exit)
    {
        // Stays -1 on timeout or when the process cannot start.
        exit = -1;
        string result = "";
        var output = new StringBuilder();
        // Output and error handlers can fire on different threads, so the builder is locked.
        object gate = new object();
        try
        {
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(executable, arguments)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                DataReceivedEventHandler read = delegate(object sender, DataReceivedEventArgs e)
                {
                    // Appending stops once the length reaches 16384 characters; the last line
                    // added may run past that.
                    if (e.Data != null) lock (gate) { if (output.Length < 16384) output.AppendLine(e.Data); }
                };
                process.OutputDataReceived += read; process.ErrorDataReceived += read;
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                // Checked every 100 ms, so cancellation or timeout is noticed within about that
                // interval.
                DateTime deadline = DateTime.UtcNow.AddSeconds(4);
                while (!process.WaitForExit(100))
                {
                    if (cancel.IsCancellationRequested || DateTime.UtcNow >= deadline)
                    { process.Kill(); process.WaitForExit(1000); cancel.ThrowIfCancellationRequested(); return ""; }
                }
                // The parameterless wait also waits for the redirected streams to finish, so no
                // output arrives after the copy below.
                process.WaitForExit(); exit = process.ExitCode;
                lock (gate) { result = output.ToString(); }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (System.ComponentModel.Win32Exception) { }
        catch (IOException) { }
        catch (InvalidOperationException) { }
        // Start failures leave an empty result and exit -1, which Parse reads as unverified.
        return result;
    }

    /// <summary>
    /// Without the CLI both exit codes stay -1, so only health can be positive. The health probe
    /// always runs, and each query can take up to four seconds.
    /// </summary>
    public static EnrollmentObservation ObserveConnection(PrivateNetworkConfig cfg, System.Threading.CancellationToken cancel)
    {
        string cli = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Cloudflare", "Cloudflare WARP", "warp-cli.exe");
        string registration = "", status = ""; int registrationExit = -1, statusExit = -1;
        if (File.Exists(cli))
        {
            registration = ReadClientQuery(cli, "registration show", cancel, out registrationExit);
            status = ReadClientQuery(cli, "status", cancel, out statusExit);
        }
        bool health = CheckConnection(cfg, cancel);
        return EnrollmentObservation.Parse(registration, registrationExit, status, statusExit, health);
    }

    /// <summary>
    /// Owns the staging folder it is given; folder and file are null when the client was already
    /// installed.
    /// </summary>
    private sealed class PreparedClient : IEnrollmentClientStage
    {
        private readonly string folder, file, team;
        private readonly bool automatic;
        private readonly Action<string> report;
        public PreparedClient(string folder, string file, string team, bool automatic, Action<string> report)
        { this.folder = folder; this.file = file; this.team = team; this.automatic = automatic; this.report = report; }
        public async Task Install(System.Threading.CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (file == null) return;
            // Re-hashes the staged file right before running it, in addition to the download
            // check.
            if (automatic && (new FileInfo(file).Length != EnrollmentLifecycle.ReviewedMsiBytes || PrivateDownloads.DigestFile(file) != EnrollmentLifecycle.ReviewedMsiSha256))
                throw new IOException("Reviewed Cloudflare installer changed; nothing was started.");
            report(automatic ? "Approve Windows permission to install the preconfigured download connection…" : "Approve Windows setup. Then sign in to Cloudflare team: " + team);
            string args = EnrollmentLifecycle.InstallerArguments(file, automatic, team);
            await Task.Run(() =>
            {
                cancel.ThrowIfCancellationRequested();
                // Runs msiexec by full path from the System folder, elevated through the runas
                // verb.
                var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"), args) { UseShellExecute = true, Verb = "runas" };
                using (var process = Process.Start(info))
                {
                    // Cancellation is only checked after msiexec exits, so an installation in
                    // progress runs to completion.
                    process.WaitForExit(); cancel.ThrowIfCancellationRequested();
                    // 3010 is msiexec's "success, restart required" code and counts as success.
                    if (process.ExitCode != 0 && process.ExitCode != 3010) throw new IOException("Cloudflare setup was cancelled or failed. The protected Dravilio enrollment settings are retained for retry.");
                }
            }).ConfigureAwait(false);
        }
        /// <summary>
        /// Deletion errors are ignored so disposal never throws.
        /// </summary>
        public void Dispose() { if (folder != null) try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
