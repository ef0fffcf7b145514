using System.Drawing;
using System.Drawing.Drawing2D;

namespace TalbeRa
{
    /// <summary>Paints the tray icon: a filled dot of the state colour.</summary>
    internal static class IconPainter
    {
        private const int Size = 16;

        /// <summary>A tray-size bitmap of a dot in that colour; the caller disposes it.</summary>
        public static Bitmap CreateBitmap(Color color)
        {
            Bitmap bitmap = new Bitmap(Size, Size);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (SolidBrush brush = new SolidBrush(color))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                g.FillEllipse(brush, 1, 1, Size - 2, Size - 2);
            }
            return bitmap;
        }
    }
}
