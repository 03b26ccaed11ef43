/*
 * Supplies the launcher's themed visuals: a form that paints a picture filling its whole
 * background, a translucent dark panel, and a flat button with custom focus and disabled colours.
 * ScenicForm loads cutscreen.png from the program folder once. If the file is missing, it paints a
 * solid green instead.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal class ScenicForm : Form
{
    private readonly Image scene;
    public ScenicForm()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cutscreen.png");
        if (File.Exists(path))
        {
            // Copying into a new Bitmap and disposing the loaded image releases the file lock that
            // Image.FromFile holds.
            using (Image loaded = Image.FromFile(path))
            {
                scene = new Bitmap(loaded);
            }
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (scene == null)
        {
            e.Graphics.Clear(Color.FromArgb(20, 44, 35));
            return;
        }
        // The larger ratio scales the image to cover the window and crops the overflow. For a
        // 800x600 window and a 1600x900 image, the scale is 0.667 and the image is drawn 1067x600
        // at x = -133.
        float scale = Math.Max((float)ClientSize.Width / scene.Width,
                               (float)ClientSize.Height / scene.Height);
        float w = scene.Width * scale, h = scene.Height * scale;
        e.Graphics.DrawImage(scene, (ClientSize.Width - w) / 2f, (ClientSize.Height - h) / 2f, w, h);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && scene != null)
        {
            scene.Dispose();
        }
        base.Dispose(disposing);
    }
}

internal sealed class GlassPanel : Panel
{
    public GlassPanel()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.FromArgb(168, 20, 40, 32);
    }
}

internal sealed class ThemedButton : Button
{
    protected override void OnPaint(PaintEventArgs e)
    {
        using (var fill = new SolidBrush(BackColor))
            e.Graphics.FillRectangle(fill, ClientRectangle);
        // Only a focused, enabled button gets the gold border; otherwise the flat-style border
        // colour is used.
        Color border = Focused && Enabled ? Color.FromArgb(226, 218, 139)
            : FlatAppearance.BorderColor;
        using (var pen = new Pen(border))
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        // Disabled text picks a dark or light grey by the background's red channel, so it stays
        // readable on light or dark fills.
        Color text = Enabled ? ForeColor : (BackColor.R > 180
            ? Color.FromArgb(83, 99, 74) : Color.FromArgb(156, 175, 163));
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
            text, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
}
