/*
 * Shows a fixed-size modal dialog of storage figures. Once the window is shown, Measure runs on a
 * worker thread, and its text replaces the "Measuring…" placeholder only if the window is still
 * open. Measure reports three locations: the workspace passed in, the Dravilio download cache and
 * the UE_5.7.4 engine folder under local application data. The cache size comes from
 * ProductRemoval.DownloadBytes, while the other two sum every file length recursively. Each entry
 * also shows the free space on its drive.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class StorageWindow : Form
{
    private readonly TextBox figures = new TextBox();
    public StorageWindow(string folder)
    {
        Text = "Dravilio • Storage"; ClientSize = new Size(610, 390);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(24, 44, 35); ForeColor = Color.WhiteSmoke;
        Controls.Add(new Label { Text = "Storage", Font = new Font(Font, FontStyle.Bold), Location = new Point(22, 20), Size = new Size(566, 26) });
        figures.SetBounds(22, 56, 566, 262); figures.Multiline = true; figures.ReadOnly = true; figures.Text = "Measuring…";
        figures.BackColor = Color.FromArgb(16, 32, 25); figures.ForeColor = Color.WhiteSmoke; Controls.Add(figures);
        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, BackColor = Color.FromArgb(226, 218, 139), ForeColor = Color.Black };
        close.SetBounds(458, 334, 130, 36); Controls.Add(close); CancelButton = close;
        // Task.Run keeps the recursive file enumeration off the UI thread. The await resumes on
        // the UI thread, so setting figures.Text is allowed there. The IsDisposed check covers the
        // user closing the dialog before measuring finishes.
        Shown += async (s, e) => { string text = await Task.Run(() => Measure(folder)); if (!IsDisposed) figures.Text = text; };
    }
    public static string Measure(string workspace)
    {
        string appRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravilio");
        string cache = Path.Combine(appRoot, "Downloads");
        var text = new StringBuilder();
        foreach (var place in new[] { Tuple.Create("Dravilio workspace", workspace), Tuple.Create("Download cache", cache), Tuple.Create("Unreal Engine 5.7.4", Path.Combine(appRoot, "Engines", "UE_5.7.4")) })
        {
            // Full paths make a relative workspace resolve to an absolute path, so GetPathRoot
            // yields a drive root for DriveInfo.
            string path = Path.GetFullPath(place.Item2);
            // A missing folder reads "not present", yet its drive's free space is still reported.
            // The cache is recognised by comparing the unnormalised Item2 with the same cache
            // string.
            string used = !Directory.Exists(path) ? "not present" : DevelopmentDownloadSize.Gigabytes(place.Item2 == cache
                ? new ProductRemoval(appRoot, AppDomain.CurrentDomain.BaseDirectory, cache).DownloadBytes()
                : new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length));
            // Each entry produces three lines, "name: size", then the indented path, then the
            // indented free space. AppendLine's extra newline leaves a blank line between entries.
            text.AppendLine(place.Item1 + ": " + used + Environment.NewLine + "  " + path + Environment.NewLine + "  " +
                DevelopmentDownloadSize.Gigabytes(new DriveInfo(Path.GetPathRoot(path)).AvailableFreeSpace) + " free on this drive" + Environment.NewLine);
        }
        return text.ToString();
    }
}
