/*
 * Decrypts the request file with the current user's Windows data protection and reads it as JSON
 * credentials. It then writes their XML form to mdm.xml through a temporary file, followed by a
 * lowercase SHA-256 hex digest of those exact bytes. It returns 0 on success and 1 on any
 * exception. The finally block wipes the decrypted buffer and the credentials on every exit path,
 * including return 12.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

// The elevated helper that PrivateDownloads.ConfigureEnrollment runs with the quoted path of its
// protected enrollment request: writes the Cloudflare client's mdm.xml and the marker that
// PrivateDownloads.CanConfigureExisting trusts. Exit 12: existing settings belong to another setup.
internal static class DravilioConnectionSetup
{
    public static int Main(string[] args)
    {
        byte[] plain = null;
        EnrollmentCredentials credentials = null;
        try
        {
            if (args.Length != 1) throw new ArgumentException("Pass the protected enrollment request as the only argument.");
            // CurrentUser scope means only the user account that protected the file can decrypt
            // it; a file protected by another account throws and exits with 1.
            plain = ProtectedData.Unprotect(File.ReadAllBytes(args[0]), null, DataProtectionScope.CurrentUser);
            credentials = new JavaScriptSerializer().Deserialize<EnrollmentCredentials>(Encoding.UTF8.GetString(plain));
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cloudflare");
            string mdm = Path.Combine(root, "mdm.xml");
            // This check runs before any directory or file is created, so a refused setup leaves
            // the Cloudflare folder exactly as it was.
            if (File.Exists(mdm) && !PrivateDownloads.CanConfigureExisting()) return 12;
            byte[] xml = Encoding.UTF8.GetBytes(credentials.ToXml());
            Directory.CreateDirectory(root);
            string temporary = mdm + ".tmp";
            // Writing to mdm.xml.tmp first means a failed write leaves any existing mdm.xml
            // intact; File.Replace swaps it in, and File.Move covers the first install.
            File.WriteAllBytes(temporary, xml);
            if (File.Exists(mdm)) File.Replace(temporary, mdm, null);
            else File.Move(temporary, mdm);
            // The digest covers the same xml bytes just written, so the marker matches the file's
            // contents. For example, hash bytes 0xAB 0x01 become "AB-01" and then "ab01".
            using (SHA256 sha = SHA256.Create())
                File.WriteAllText(Path.Combine(root, "dravilio-enrollment.sha256"), BitConverter.ToString(sha.ComputeHash(xml)).Replace("-", "").ToLowerInvariant());
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
        finally
        {
            if (plain != null) Array.Clear(plain, 0, plain.Length);
            if (credentials != null) credentials.Clear();
        }
    }
}
