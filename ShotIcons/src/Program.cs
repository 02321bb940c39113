/*
 * Loads the tray executable by reflection, finds its nested Badge enum and static Render method,
 * and calls Render with a badge value, a frame index and a pixel size to get each bitmap. Every
 * result goes onto one board of 112-pixel columns: 96px badges on top, the same badges at 16px
 * enlarged below them, then a 12-frame Busy filmstrip. The board is then saved as a PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

/// <summary>
/// Renders every tray badge state (single-frame and the 12-frame Busy spinner) onto a
/// swatch board so the icon constructions can be inspected without running the tray.
/// </summary>
internal static class ShotIcons
{
    [STAThread]
    private static int Main(string[] args)
    {
        // With no argument the board is written as icons.png, relative to the working directory.
        string output = args.Length > 0 ? args[0] : "icons.png";
        System.Reflection.Assembly asm = System.Reflection.Assembly.LoadFrom("TorleLix.Tray.exe");
        // Passing true makes a missing type throw instead of returning null.
        Type trayIconsType = asm.GetType("TorleLix.Tray.TrayIcons", true);
        Type badgeType = trayIconsType.GetNestedType("Badge",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        // The NonPublic flag lets the lookup also find a Render that is not public.
        System.Reflection.MethodInfo render = trayIconsType.GetMethod("Render",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

        string[] single = { "Unknown", "Offline", "Warning", "Online" };
        // The 12-frame filmstrip is wider than the four badges, so it sets the width: 112 * 12 +
        // 20 = 1364.
        int columns = Math.Max(single.Length, 12);
        int totalWidth = 112 * columns + 20;
        using (Bitmap bmp = new Bitmap(totalWidth, 396, PixelFormat.Format32bppArgb))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.FromArgb(240, 242, 245));
            using (Font f = new Font("Segoe UI", 9f))
            {
                for (int i = 0; i < single.Length; i++)
                {
                    // The names must match Badge member names exactly, or Enum.Parse throws.
                    object badge = Enum.Parse(badgeType, single[i]);
                    // The array mixes an object with ints, so it becomes an object[] holding
                    // badge, frame and size in Render's parameter order.
                    using (Bitmap b96 = (Bitmap)render.Invoke(null, new[] { badge, 0, 96 }))
                    {
                        // x is a 10px margin, plus 112 per column, plus an 8px inset; i = 3 gives
                        // 354.
                        g.DrawImage(b96, 10 + i * 112 + 8, 10);
                    }
                    g.DrawString(single[i], f, Brushes.Black, 10 + i * 112 + 8, 108);
                }

                // Small (16px) renders are upscaled to 96px with NearestNeighbor
                // so each logical pixel stays visible as a solid block.
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                for (int i = 0; i < single.Length; i++)
                {
                    object badge = Enum.Parse(badgeType, single[i]);
                    using (Bitmap b16 = (Bitmap)render.Invoke(null, new[] { badge, 0, 16 }))
                    {
                        // Drawing into a 96x96 rectangle scales the 16px image by 6.
                        g.DrawImage(b16, new Rectangle(10 + i * 112 + 8, 132, 96, 96));
                    }
                    g.DrawString(single[i] + " @16", f, Brushes.Black, 10 + i * 112 + 8, 232);
                }

                object busy = Enum.Parse(badgeType, "Busy");
                // All 12 spinner frames at 16px, laid out as a filmstrip.
                for (int frame = 0; frame < 12; frame++)
                {
                    using (Bitmap b16 = (Bitmap)render.Invoke(null, new[] { busy, frame, 16 }))
                    {
                        // This row spans y 254 to 350, which stays inside the 396px board height.
                        g.DrawImage(b16, new Rectangle(10 + frame * 112 + 8, 254, 96, 96));
                    }
                }

                // Two spinner frames at the larger size, next to the single-frame badges.
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Frames 2 and 5 fill top-row columns 4 and 5, just after the four single badges.
                using (Bitmap b96 = (Bitmap)render.Invoke(null, new[] { busy, 2, 96 }))
                {
                    g.DrawImage(b96, 10 + 4 * 112 + 8, 10);
                }
                using (Bitmap b96 = (Bitmap)render.Invoke(null, new[] { busy, 5, 96 }))
                {
                    g.DrawImage(b96, 10 + 5 * 112 + 8, 10);
                }
                // One label sits under column 4 and covers both Busy frames.
                g.DrawString("Busy @96", f, Brushes.Black, 10 + 4 * 112 + 8, 108);
            }
            // The board is saved while it is still inside its using block, after all drawing is
            // done.
            bmp.Save(output, ImageFormat.Png);
        }
        Console.WriteLine("saved " + output);
        return 0;
    }
}
