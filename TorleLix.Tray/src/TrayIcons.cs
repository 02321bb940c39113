/*
 * Maps an agent status snapshot to one of five badges with a tooltip, and draws those badges as
 * small tray icons. Describe tests the snapshot's conditions in a fixed order and returns the
 * first that matches. Get turns a badge and an animation frame into an Icon: the first time, it
 * renders the badge at the system small-icon size, packs the result with ToIcon, and caches it
 * under a lock. Render draws on a 16-unit grid that is scaled to the requested pixel size. Dispose
 * releases every cached icon, so icons already returned by Get must not be used after it.
 */
using TorleLix.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorleLix.Tray
{
    /// <summary>
    /// The tray badges, drawn with GDI+ on a 16-unit grid so they stay sharp at any size, and the
    /// mapping from the agent's status to a badge and tooltip.
    /// </summary>
    internal static class TrayIcons
    {
        /// <summary>
        /// Each member's numeric value is part of Get's cache key, which gives every badge its own
        /// block of BusyFrames keys; Busy, the fifth member, owns keys 48 to 59.
        /// </summary>
        internal enum Badge { Unknown, Offline, Warning, Online, Busy }

        internal sealed class TrayState
        {
            public TrayState(Badge badge, string tooltip)
            {
                Badge = badge;
                Tooltip = tooltip;
            }

            public Badge Badge { get; }

            public string Tooltip { get; }
        }

        /// <summary>
        /// Get wraps any frame counter into this range, so a caller can keep incrementing one
        /// counter. Spinner's step per frame is fixed, so changing this value alone breaks the
        /// seamless loop.
        /// </summary>
        public const int BusyFrames = 12;

        internal const string AgentDownText = "سرویس TorleLix در دسترس نیست";

        /// <summary>
        /// Holds icons keyed by badge and frame, guarded by locking the dictionary itself. Only
        /// Busy keeps its frame, so the cache never holds more than 16 icons: four single-frame
        /// badges plus 12 Busy frames.
        /// </summary>
        private static readonly Dictionary<int, Icon> _cache = new Dictionary<int, Icon>();

        public static Icon Get(Badge badge, int frame = 0)
        {
            // Non-Busy badges always use frame 0, so any counter value maps to the same icon; for
            // Busy, frame 14 becomes 2.
            frame = badge == Badge.Busy ? frame % BusyFrames : 0;
            // For example, Busy at frame 2 gives 4 * 12 + 2 = 50, and Warning gives 2 * 12 = 24.
            var key = (int)badge * BusyFrames + frame;
            lock (_cache)
            {
                if (!_cache.TryGetValue(key, out var icon))
                {
                    // The pixel size is read only when an icon is first built, so a cached icon
                    // keeps that size. The bitmap can be disposed at once because ToIcon copies
                    // its pixels into the icon's own data.
                    using (var bitmap = Render(badge, frame, SystemInformation.SmallIconSize.Width))
                    {
                        icon = ToIcon(bitmap);
                    }
                    _cache[key] = icon;
                }
                return icon;
            }
        }

        /// <summary>
        /// Returns a new bitmap that the caller must dispose. The size is in pixels, while every
        /// shape coordinate below is on the 16-unit grid.
        /// </summary>
        public static Bitmap Render(Badge badge, int frame, int size)
        {
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // At size 32 the factor is 2, so a grid coordinate of 0.6 lands at 1.2 pixels.
                g.ScaleTransform(size / 16f, size / 16f);
                switch (badge)
                {
                    case Badge.Online:
                        Disc(g, Color.FromArgb(46, 160, 67));
                        Stroke(g, Color.White, 2f, new PointF(4.2f, 8.4f), new PointF(7f, 11.1f), new PointF(11.9f, 5.3f));
                        break;
                    case Badge.Offline:
                        Disc(g, Color.FromArgb(207, 48, 48));
                        Stroke(g, Color.White, 2f, new PointF(5.2f, 5.2f), new PointF(10.8f, 10.8f));
                        Stroke(g, Color.White, 2f, new PointF(10.8f, 5.2f), new PointF(5.2f, 10.8f));
                        break;
                    case Badge.Warning:
                        Triangle(g);
                        break;
                    case Badge.Busy:
                        Spinner(g, frame);
                        break;
                    // Unknown, and any value outside the enum, falls through to a grey disc with
                    // three white dots centred on y 8.
                    default:
                        Disc(g, Color.FromArgb(128, 134, 142));
                        using (var dot = new SolidBrush(Color.White))
                        {
                            foreach (var x in new[] { 4.3f, 8f, 11.7f })
                            {
                                g.FillEllipse(dot, x - 1.25f, 6.75f, 2.5f, 2.5f);
                            }
                        }
                        break;
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Precedence: agent unreachable, not paired, access revoked, server unreachable, a failing
        /// company connection, work in progress, all well. No server means no sync, so it is Offline.
        /// </summary>
        public static TrayState Describe(AgentStatusSnapshot? snapshot)
        {
            if (snapshot == null)
            {
                return new TrayState(Badge.Offline, AgentDownText);
            }
            if (!snapshot.paired)
            {
                return new TrayState(Badge.Warning, "این رایانه هنوز به پنل متصل نشده است");
            }
            if (snapshot.accessRevoked)
            {
                return new TrayState(Badge.Warning, "دسترسی این رایانه از پنل لغو شده است");
            }
            // This test comes after the pairing and access checks, so an unpaired machine that
            // also has no server still shows Warning rather than Offline.
            if (!snapshot.serverReachable)
            {
                return new TrayState(Badge.Offline, "ارتباط با سرور TorriTec برقرار نیست");
            }
            // A null company list or null entries count as no failure. Only the first failing
            // company is named, even when several fail.
            var failing = snapshot.companies?.FirstOrDefault(c => c != null && c.connectionOk == false);
            if (failing != null)
            {
                return new TrayState(Badge.Warning, "اتصال پایگاه داده «" + CompanyName(failing) + "» برقرار نیست");
            }
            // The comparison ignores case, so "Working" also counts; a null or any other state
            // falls through to Online.
            if (string.Equals(snapshot.activityState, "working", StringComparison.OrdinalIgnoreCase))
            {
                return new TrayState(
                    Badge.Busy,
                    string.IsNullOrWhiteSpace(snapshot.currentActivity) ? "در حال انجام کار" : snapshot.currentActivity.Trim());
            }
            return new TrayState(Badge.Online, "همه چیز درست کار می‌کند");
        }

        /// <summary>
        /// Uses a non-blank displayName first, then a non-blank companyName, each trimmed.
        /// Otherwise it returns a fixed prefix followed by companyId, so with both names blank and
        /// id 7 the result ends in 7.
        /// </summary>
        internal static string CompanyName(CompanyStatusSnapshot company)
        {
            if (!string.IsNullOrWhiteSpace(company.displayName))
            {
                return company.displayName.Trim();
            }
            return string.IsNullOrWhiteSpace(company.companyName) ? "کسب‌وکار " + company.companyId : company.companyName.Trim();
        }

        /// <summary>
        /// A later Get rebuilds whatever it needs, so only icons that were already handed out
        /// become unusable.
        /// </summary>
        public static void Dispose()
        {
            lock (_cache)
            {
                foreach (var icon in _cache.Values)
                {
                    icon.Dispose();
                }
                _cache.Clear();
            }
        }

        /// <summary>
        /// The disc is inset 0.6 on each side, and the 0.8-wide edge pen straddles its outline. It
        /// therefore reaches at most 0.6 + 14.8 + 0.4 = 15.8 and stays inside the 16-unit grid.
        /// </summary>
        private static void Disc(Graphics g, Color color)
        {
            using (var fill = new SolidBrush(color))
            using (var edge = new Pen(ControlPaint.Dark(color, 0.15f), 0.8f))
            {
                g.FillEllipse(fill, 0.6f, 0.6f, 14.8f, 14.8f);
                g.DrawEllipse(edge, 0.6f, 0.6f, 14.8f, 14.8f);
            }
        }

        /// <summary>
        /// Draws one connected line through the points in order, so three points give a single
        /// check mark with one bend.
        /// </summary>
        private static void Stroke(Graphics g, Color color, float width, params PointF[] points)
        {
            using (var pen = new Pen(color, width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                g.DrawLines(pen, points);
            }
        }

        private static void Triangle(Graphics g)
        {
            var amber = Color.FromArgb(242, 173, 0);
            var corners = new[] { new PointF(8f, 1f), new PointF(15.2f, 14.6f), new PointF(0.8f, 14.6f) };
            using (var fill = new SolidBrush(amber))
            using (var edge = new Pen(Color.FromArgb(176, 118, 0), 0.9f) { LineJoin = LineJoin.Round })
            using (var mark = new SolidBrush(Color.FromArgb(40, 40, 40)))
            {
                g.FillPolygon(fill, corners);
                g.DrawPolygon(edge, corners);
                Stroke(g, Color.FromArgb(40, 40, 40), 2f, new PointF(8f, 5.6f), new PointF(8f, 9.4f));
                g.FillEllipse(mark, 6.85f, 11f, 2.3f, 2.3f);
            }
        }

        // A pale ring with a dark arc that turns 30 degrees per frame, so the 12 frames make one turn.
        private static void Spinner(Graphics g, int frame)
        {
            var ring = new RectangleF(2.4f, 2.4f, 11.2f, 11.2f);
            using (var track = new Pen(Color.FromArgb(186, 212, 244), 2.6f))
            using (var arc = new Pen(Color.FromArgb(24, 104, 204), 2.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var hub = new SolidBrush(Color.FromArgb(24, 104, 204)))
            {
                g.DrawEllipse(track, ring);
                // GDI+ angles run clockwise from the positive x-axis, so -90 starts the arc at the
                // top. Each frame adds 30 and the arc always spans 110 degrees, so frame 3 starts
                // at the right.
                g.DrawArc(arc, ring, -90f + frame * 30f, 110f);
                g.FillEllipse(hub, 6.6f, 6.6f, 2.8f, 2.8f);
            }
        }

        // Writes a one-image 32-bit .ico in memory, so the Icon owns its data (no HICON to free) on
        // Windows and Mono alike.
        private static Icon ToIcon(Bitmap bitmap)
        {
            int w = bitmap.Width, h = bitmap.Height;
            // Holds four bytes per pixel in the B, G, R, A order that a 32bpp ARGB lock gives, so
            // byte 3 of each pixel is alpha.
            var pixels = new byte[w * h * 4];
            var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Icon rows are stored bottom-up.
                for (var y = 0; y < h; y++)
                {
                    // Source row y goes to destination row h - 1 - y, so with h = 16 the top row
                    // is written last, at offset 15 * w * 4.
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, (h - 1 - y) * w * 4, w * 4);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            // The AND mask marks fully transparent pixels for readers that ignore alpha.
            var maskStride = (w + 31) / 32 * 4;
            // The mask has one bit per pixel, with each row padded to whole 32 bits: 4 bytes per
            // row for widths up to 32, and 8 for widths 33 to 64.
            var mask = new byte[maskStride * h];
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    // The pixels array is already bottom-up, so the mask rows come out bottom-up
                    // as well.
                    if (pixels[(y * w + x) * 4 + 3] == 0)
                    {
                        // Bits go most significant first: x = 0 sets 0x80 in the row's first byte,
                        // and x = 9 sets 0x40 in its second.
                        mask[y * maskStride + x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                }
            }

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // The ICONDIR holds reserved 0, type 1 for an icon, and a count of one image.
                writer.Write((short)0);
                writer.Write((short)1);
                writer.Write((short)1);
                // Width and height are single bytes in which 0 means 256, so any size of 256 or
                // more is written as 0.
                writer.Write((byte)(w >= 256 ? 0 : w));
                writer.Write((byte)(h >= 256 ? 0 : h));
                // One short covers both the colour-count byte and the reserved byte.
                writer.Write((short)0);
                writer.Write((short)1);
                writer.Write((short)32);
                // This is the size of the image data; for 16 x 16 it is 40 + 1024 + 64 = 1128
                // bytes.
                writer.Write(40 + pixels.Length + mask.Length);
                // The image data starts after the 6-byte ICONDIR and the 16-byte entry.
                writer.Write(22);
                // BITMAPINFOHEADER: the height counts the colour rows and the mask rows.
                writer.Write(40);
                writer.Write(w);
                writer.Write(h * 2);
                writer.Write((short)1);
                writer.Write((short)32);
                writer.Write(0);
                writer.Write(pixels.Length + mask.Length);
                // The two zero longs fill the header's last 16 bytes, which brings it to 40 bytes.
                writer.Write(0L);
                writer.Write(0L);
                writer.Write(pixels);
                writer.Write(mask);
                writer.Flush();
                stream.Position = 0;
                return new Icon(stream);
            }
        }
    }
}
