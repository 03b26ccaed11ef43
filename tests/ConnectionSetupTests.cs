/*
 * Runs the DravilioConnectionSetup.exe helper under mono with DPAPI-protected enrollment requests
 * and checks what it does to mdm.xml in the folder held in cloudflare. The test borrows that
 * folder by moving any existing one aside and moving it back afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class ConnectionSetupTests : Sandbox
{
    readonly string cloudflare = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cloudflare");

    int Helper(byte[] request)
    {
        string file = Path.Combine(Temp, "enrollment.dpapi");
        File.WriteAllBytes(file, request);
        var info = new ProcessStartInfo("mono", LauncherActions.Quote(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DravilioConnectionSetup.exe")) + " \"" + file + "\"") { UseShellExecute = false, RedirectStandardError = true };
        // Standard error is read to the end before WaitForExit, so a child that writes a lot to
        // the redirected pipe cannot block on it; only the exit code is returned.
        using (var process = Process.Start(info)) { process.StandardError.ReadToEnd(); process.WaitForExit(); return process.ExitCode; }
    }

    [Fact]
    public void HelperWritesMdmAndMarkerButLeavesForeignSettings()
    {
        string saved = Path.Combine(Temp, "saved");
        if (Directory.Exists(cloudflare)) Directory.Move(cloudflare, saved);
        try
        {
            var credentials = new EnrollmentCredentials { team_name = "sampleteam", auth_client_id = "0123456789abcdef.access", auth_client_secret = new string('s', 40), expires_utc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600 };
            // CurrentUser scope ties the request to this user's keys, and the helper runs as the
            // same user.
            byte[] request = ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(credentials)), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(cloudflare);
            string mdm = Path.Combine(cloudflare, "mdm.xml");
            File.WriteAllText(mdm, "<dict><key>organization</key><string>otherteam</string></dict>");
            // An mdm.xml that belongs to another team makes the helper exit 12 and leave the file
            // as it was; with the file gone, the helper exits 0 and writes this team's settings.
            Assert.Equal(12, Helper(request));
            Assert.Contains("otherteam", File.ReadAllText(mdm));
            File.Delete(mdm);
            Assert.Equal(0, Helper(request));
            string xml = File.ReadAllText(mdm);
            Assert.Contains("<string>sampleteam</string>", xml);
            Assert.Contains("<string>0123456789abcdef.access</string>", xml);
            using (SHA256 sha = SHA256.Create())
                Assert.Equal(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(mdm))).Replace("-", "").ToLowerInvariant(), File.ReadAllText(Path.Combine(cloudflare, "dravilio-enrollment.sha256")));
            Assert.True(PrivateDownloads.CanConfigureExisting());
            // Bytes that were never protected make the helper exit 1.
            Assert.Equal(1, Helper(Encoding.UTF8.GetBytes("not protected")));
        }
        finally
        {
            Directory.Delete(cloudflare, true);
            if (Directory.Exists(saved)) Directory.Move(saved, cloudflare);
        }
    }
}
