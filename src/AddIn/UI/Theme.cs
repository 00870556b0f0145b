/*
 * The dialogs' shared look: Palette holds the colours, UiFonts hands out fonts in a family with
 * Persian glyphs that this machine has, and Draw writes Persian digits and paints right-to-left
 * text into a rectangle.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using TaldaLor.Core;

namespace TaldaLor.AddIn.UI
{
    internal static class Palette
    {
        public static readonly Color Primary = Color.FromArgb(0x0E, 0x6E, 0x8C);      // buttons, group titles, success text
        public static readonly Color HeaderTop = Color.FromArgb(0x1B, 0x8B, 0xAE);    // header gradient, top
        public static readonly Color HeaderBottom = Color.FromArgb(0x0A, 0x55, 0x6D); // header gradient, bottom; primary hover
        public static readonly Color Accent = Color.FromArgb(0xF2, 0xB1, 0x34);       // strip under the title
        public static readonly Color Text = Color.FromArgb(0x1F, 0x29, 0x33);
        public static readonly Color Muted = Color.FromArgb(0x6B, 0x77, 0x85);
        public static readonly Color Friday = Color.FromArgb(0xC6, 0x28, 0x28);       // Fridays, holidays, errors
        public static readonly Color Custom = Color.FromArgb(0x8E, 0x44, 0xAD);       // company holidays
        public static readonly Color Hover = Color.FromArgb(0xE1, 0xF1, 0xF6);
        public static readonly Color Border = Color.FromArgb(0xC5, 0xCE, 0xD6);
        public static readonly Color Line = Color.FromArgb(0xE3, 0xE7, 0xEB);
        public static readonly Color Footer = Color.FromArgb(0xF4, 0xF6, 0xF8);
    }

    internal static class UiFonts
    {
        // The first of these the machine has wins; all carry Persian glyphs.
        static readonly string[] Families = { "Tahoma", "Segoe UI", "Vazirmatn", "Noto Sans Arabic UI", "DejaVu Sans", "Noto Sans" };
        static string family;

        static string Family
        {
            get
            {
                if (family != null) return family;
                string found = null;
                try
                {
                    using (var installed = new InstalledFontCollection())
                    {
                        var names = installed.Families.Select(f => f.Name).ToList();
                        found = Families.FirstOrDefault(n => names.Contains(n, StringComparer.OrdinalIgnoreCase));
                    }
                }
                catch { }
                return family = found ?? SystemFonts.DefaultFont.FontFamily.Name;
            }
        }

        /// <summary>A new Font on every call; the caller owns and disposes it.</summary>
        public static Font Fa(float size, bool bold = false)
        {
            return new Font(Family, size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        }
    }

    internal static class Draw
    {
        public static string Fa(int n) { return Fa(n.ToString(CultureInfo.InvariantCulture)); }

        /// <summary>Digits become Persian digits (U+06F0–U+06F9); everything else stays.</summary>
        public static string Fa(string s) { return s == null ? null : TextCleaner.DigitsTo(s, DigitTarget.Persian); }

        /// <summary>
        /// One line of text in rect, vertically centred, cut with an ellipsis. align -1 puts it at
        /// the right edge, 0 in the middle, 1 at the left; rtl sets the reading direction.
        /// </summary>
        public static void Text(Graphics g, string text, Font font, Color color, RectangleF rect, int align, bool rtl)
        {
            if (string.IsNullOrEmpty(text)) return;
            using (var sf = new StringFormat(StringFormatFlags.NoWrap))
            using (var br = new SolidBrush(color))
            {
                if (rtl) sf.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
                // Under right-to-left, Near is the right edge.
                var right = rtl ? StringAlignment.Near : StringAlignment.Far;
                var left = rtl ? StringAlignment.Far : StringAlignment.Near;
                sf.Alignment = align < 0 ? right : align > 0 ? left : StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                sf.Trimming = StringTrimming.EllipsisCharacter;
                g.DrawString(text, font, br, rect, sf);
            }
        }
    }
}
