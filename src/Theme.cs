using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace DorteLor
{
    // Fonts, colours and the drawing shared by the window, its controls and the tray icon.
    internal static class Theme
    {
        private const string Family = "Microsoft YaHei UI";

        internal static readonly Font Ui = new Font(Family, 9F, FontStyle.Regular, GraphicsUnit.Point);
        internal static readonly Font Caption = new Font(Family, 8.25F, FontStyle.Regular, GraphicsUnit.Point);
        internal static readonly Font Heading = new Font(Family, 10.5F, FontStyle.Bold, GraphicsUnit.Point);
        internal static readonly Font Metric = new Font(Family, 12F, FontStyle.Bold, GraphicsUnit.Point);
        internal static readonly Font Number = new Font(Family, 24F, FontStyle.Bold, GraphicsUnit.Point);

        /// <summary>
        /// Purple sits beside ActionButton's hover (104, 31, 224) and pressed (87, 24, 190)
        /// purples.
        /// </summary>
        internal static readonly Color Purple = Color.FromArgb(118, 46, 240);
        internal static readonly Color Coral = Color.FromArgb(255, 112, 128);
        internal static readonly Color CoralText = Color.FromArgb(64, 12, 24);
        internal static readonly Color Surface = Color.White;
        internal static readonly Color Text = Color.FromArgb(31, 27, 45);
        internal static readonly Color Background = Color.FromArgb(246, 244, 251);
        internal static readonly Color Muted = Color.FromArgb(104, 98, 119);
        internal static readonly Color Red = Color.FromArgb(196, 30, 58);
        internal static readonly Color RedSoft = Color.FromArgb(253, 236, 239);
        internal static readonly Color Amber = Color.FromArgb(161, 98, 7);
        internal static readonly Color AmberSoft = Color.FromArgb(254, 245, 222);
        internal static readonly Color Cyan = Color.FromArgb(8, 132, 170);
        internal static readonly Color Green = Color.FromArgb(22, 140, 76);

        internal static Label Label(string text) { return Label(text, false); }

        internal static Label Label(string text, bool strong)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Text,
                Font = strong ? new Font(Ui, FontStyle.Bold) : Ui
            };
        }

        internal static GraphicsPath RoundRectangle(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// The lock mark: a white padlock on a purple rounded square. LockMark and the icon both
        /// draw it here.
        /// </summary>
        internal static void DrawLockMark(Graphics graphics, Rectangle bounds)
        {
            float size = Math.Min(bounds.Width, bounds.Height);
            if (size < 4) return;
            float left = bounds.Left + (bounds.Width - size) / 2, top = bounds.Top + (bounds.Height - size) / 2;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath square = RoundRectangle(new Rectangle((int)left, (int)top, (int)size - 1, (int)size - 1), Math.Max(1, (int)(size / 4))))
            using (SolidBrush purple = new SolidBrush(Purple))
            using (SolidBrush white = new SolidBrush(Color.White))
            using (Pen shackle = new Pen(Color.White, Math.Max(1.5F, size / 10)))
            {
                graphics.FillPath(purple, square);
                graphics.DrawArc(shackle, left + size * 0.33F, top + size * 0.2F, size * 0.34F, size * 0.34F, 180, 180);
                graphics.DrawLine(shackle, left + size * 0.33F, top + size * 0.37F, left + size * 0.33F, top + size * 0.48F);
                graphics.DrawLine(shackle, left + size * 0.67F, top + size * 0.37F, left + size * 0.67F, top + size * 0.48F);
                graphics.FillRectangle(white, left + size * 0.24F, top + size * 0.46F, size * 0.52F, size * 0.34F);
                graphics.FillEllipse(purple, left + size * 0.45F, top + size * 0.56F, size * 0.1F, size * 0.1F);
            }
        }

        /// <summary>
        /// A new 32-pixel icon of the lock mark, built as a one-image .ico in memory so the Icon
        /// owns its image; the caller disposes it.
        /// </summary>
        internal static Icon CreateIcon()
        {
            const int side = 32;
            using (Bitmap bitmap = new Bitmap(side, side))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Transparent);
                    DrawLockMark(graphics, new Rectangle(0, 0, side, side));
                }
                BinaryWriter writer = new BinaryWriter(stream);
                int pixels = side * side * 4, mask = side * 4;
                // ICONDIR, one ICONDIRENTRY, then the 32-bit image: BITMAPINFOHEADER (double
                // height for the mask), bottom-up BGRA rows and an all-zero AND mask.
                writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
                writer.Write((byte)side); writer.Write((byte)side); writer.Write((short)0);
                writer.Write((short)1); writer.Write((short)32); writer.Write(40 + pixels + mask); writer.Write(22);
                writer.Write(40); writer.Write(side); writer.Write(side * 2); writer.Write((short)1); writer.Write((short)32);
                writer.Write(0); writer.Write(pixels + mask); writer.Write(0L); writer.Write(0L);
                for (int y = side - 1; y >= 0; y--)
                    for (int x = 0; x < side; x++) writer.Write(bitmap.GetPixel(x, y).ToArgb());
                writer.Write(new byte[mask]);
                writer.Flush();
                stream.Position = 0;
                return new Icon(stream);
            }
        }
    }
}
