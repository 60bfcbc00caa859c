using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace BaotaLoginPanel
{
    /// <summary>Colours, fonts and shared shapes of both windows.</summary>
    internal static class Theme
    {
        public static readonly Color Bg1 = Color.FromArgb(240, 247, 243);
        public static readonly Color Bg2 = Color.FromArgb(231, 238, 246);
        public static readonly Color Text = Color.FromArgb(31, 41, 51);
        public static readonly Color Text2 = Color.FromArgb(94, 104, 116);
        public static readonly Color Text3 = Color.FromArgb(150, 159, 170);
        public static readonly Color Green = Color.FromArgb(0x20, 0xA5, 0x3A);
        public static readonly Color GreenDark = Color.FromArgb(0x18, 0x86, 0x2E);
        public static readonly Color Danger = Color.FromArgb(0xE0, 0x45, 0x3A);

        // Ui() is called from OnPaint, so each (size, style) font is created once and kept.
        private static readonly Dictionary<(float, FontStyle), Font> fonts = new Dictionary<(float, FontStyle), Font>();
        private static string family;

        public static Font Ui(float size)
        {
            return Ui(size, FontStyle.Regular);
        }

        public static Font Ui(float size, FontStyle style)
        {
            lock (fonts)
            {
                Font font;
                if (!fonts.TryGetValue((size, style), out font))
                {
                    if (family == null)
                    {
                        family = FindFamily();
                    }
                    font = new Font(family, size, style, GraphicsUnit.Point);
                    fonts[(size, style)] = font;
                }
                return font;
            }
        }

        /// <summary>
        /// The first installed face that shows Chinese; on machines without YaHei (e.g. Linux
        /// under Mono) Noto Sans CJK is used, and the default UI font as a last resort.
        /// </summary>
        private static string FindFamily()
        {
            string[] wanted = { "Microsoft YaHei UI", "Microsoft YaHei", "Noto Sans CJK SC" };
            using (InstalledFontCollection installed = new InstalledFontCollection())
            {
                FontFamily[] families = installed.Families;
                foreach (string name in wanted)
                {
                    foreach (FontFamily f in families)
                    {
                        if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return f.Name;
                        }
                    }
                }
            }
            return SystemFonts.DefaultFont.FontFamily.Name;
        }

        /// <summary>A rounded rectangle; the radius is clamped to half the shorter side.</summary>
        public static GraphicsPath RoundRect(Rectangle r, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            if (d <= 0)
            {
                path.AddRectangle(r);
                return path;
            }
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>The logo: a green rounded square with a white three-tier pagoda.</summary>
        public static void DrawPagoda(Graphics g, RectangleF r)
        {
            SmoothingMode oldMode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle box = Rectangle.Round(r);
            using (GraphicsPath path = RoundRect(box, (int)(r.Width * 0.26f)))
            using (LinearGradientBrush back = new LinearGradientBrush(box, Color.FromArgb(52, 196, 94), GreenDark, 90f))
            {
                g.FillPath(back, path);
            }

            float s = r.Width;
            float cx = r.X + s / 2f;
            using (SolidBrush white = new SolidBrush(Color.White))
            using (SolidBrush wall = new SolidBrush(Color.FromArgb(190, 255, 255, 255)))
            {
                // Spire on top.
                g.FillPolygon(white, new[]
                {
                    new PointF(cx, r.Y + s * 0.13f),
                    new PointF(cx + s * 0.04f, r.Y + s * 0.25f),
                    new PointF(cx - s * 0.04f, r.Y + s * 0.25f)
                });
                // Three roofs, each wider than the one above, with a softer wall under each.
                for (int i = 0; i < 3; i++)
                {
                    float top = r.Y + s * (0.24f + i * 0.19f);
                    float topHalf = s * (0.08f + i * 0.05f);
                    float bottomHalf = s * (0.19f + i * 0.06f);
                    float roofHeight = s * 0.08f;
                    g.FillPolygon(white, new[]
                    {
                        new PointF(cx - topHalf, top),
                        new PointF(cx + topHalf, top),
                        new PointF(cx + bottomHalf, top + roofHeight),
                        new PointF(cx - bottomHalf, top + roofHeight)
                    });
                    float wallHalf = topHalf + s * 0.01f;
                    g.FillRectangle(wall, cx - wallHalf, top + roofHeight, wallHalf * 2f, s * 0.11f);
                }
                // Base.
                g.FillRectangle(white, cx - s * 0.27f, r.Y + s * 0.81f, s * 0.54f, s * 0.05f);
            }
            g.SmoothingMode = oldMode;
        }
    }

    /// <summary>Win32 helpers for the borderless windows.</summary>
    internal static class Native
    {
        /// <summary>CS_DROPSHADOW: the system shadow for a window without a frame.</summary>
        public const int DropShadowClassStyle = 0x00020000;

        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 2;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Lets the system move the window as if its caption were dragged. Does nothing where
        /// user32 is missing (Mono on Linux).
        /// </summary>
        public static void DragWindow(IntPtr handle)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }
            try
            {
                ReleaseCapture();
                SendMessage(handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }
}
