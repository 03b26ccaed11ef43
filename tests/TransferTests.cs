/*
 * Checks the segmented download against a local HttpListener that answers byte-range requests with
 * 206 responses. The first request starting at byte 0 is cut off halfway. Start must resume that
 * part. Finish must then rebuild the file when the SHA-256 matches, and move the parts aside when
 * it does not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

// Download parts against a local HTTP listener that drops the first transfer halfway.
public class TransferTests : Sandbox
{
    [Fact]
    public async Task PartsResumeAfterAnInterruptionAndAWrongChecksumSetsThemAside()
    {
        // Fills 4000 bytes as i*7 truncated to a byte, e.g. i = 40 gives 280, stored as 24. A
        // misplaced range would therefore not match.
        byte[] data = Enumerable.Range(0, 4000).Select(i => (byte)(i * 7)).ToArray();
        var listen = new TcpListener(IPAddress.Loopback, 0);
        listen.Start();
        // Port 0 makes the OS pick a free port, and only its number is kept for the HttpListener.
        string url = "http://127.0.0.1:" + ((IPEndPoint)listen.LocalEndpoint).Port + "/archive.zip";
        listen.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url.Substring(0, url.LastIndexOf('/') + 1));
        listener.Start();
        var ranges = new List<string>();
        _ = Task.Run(() =>
        {
            while (true)
            {
                HttpListenerContext context;
                // Closing the listener in the finally block makes GetContext throw, which ends
                // this loop.
                try { context = listener.GetContext(); } catch (Exception) { return; }
                Match range = Regex.Match(context.Request.Headers["Range"] ?? "", @"bytes=(\d+)-(\d+)");
                // Requests must carry a closed range "bytes=a-b". Otherwise int.Parse throws and
                // serving stops.
                int start = int.Parse(range.Groups[1].Value), end = int.Parse(range.Groups[2].Value);
                bool drop;
                // The check runs before the range is recorded, so only the first request starting
                // at 0 is dropped. The lock guards the list, which the test thread also reads.
                lock (ranges) { drop = ranges.Count(r => r.StartsWith("0-")) == 0 && start == 0; ranges.Add(start + "-" + end); }
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + data.Length);
                context.Response.ContentLength64 = end - start + 1;
                // For range 0-999 a dropped response sends (999 - 0 + 1) / 2 = 500 bytes. It then
                // aborts, leaving the body short of its declared length.
                context.Response.OutputStream.Write(data, start, drop ? (end - start + 1) / 2 : end - start + 1);
                if (drop) context.Response.Abort(); else context.Response.Close();
            }
        });
        try
        {
            string file = Path.Combine(Temp, "archive.zip");
            await DravilioTransfer.Start(url, file, data.Length, 4);
            // Four parts of 4000 bytes are 1000 each, so resuming after 500 bytes of part 0-999
            // asks for 500-999.
            Assert.Contains("500-999", ranges);
            string sha256;
            // Lowercase hex without hyphens.
            using (SHA256 sha = SHA256.Create()) sha256 = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            DravilioTransfer.Finish(file, data.Length, 4, sha256);
            Assert.Equal(data, File.ReadAllBytes(file));
            await DravilioTransfer.Start(url, file + "2", data.Length, 4);
            // The four bad files match the part count, and neither part0 nor the target file may
            // remain.
            Assert.Throws<IOException>(() => DravilioTransfer.Finish(file + "2", data.Length, 4, new string('0', 64)));
            Assert.Equal(4, Directory.GetFiles(Temp, "archive.zip2.bad-*").Length);
            Assert.False(File.Exists(file + "2.part0") || File.Exists(file + "2"));
        }
        finally { listener.Close(); }
    }
}
