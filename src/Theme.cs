/*
 * Supplies the shared palette, font families and text metrics used for drawing. Init must run once
 * at startup: it loads an optional embedded logo, then picks font families, by installed name on
 * Mono and otherwise from embedded font resources. If any of the three families is missing, it
 * falls back to one system family. Font hands out cached Font objects and records their line
 * metrics, which Metrics returns later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace BraroTo
{
    // single source of truth for colours + fonts
    internal static class Theme
    {
        public static readonly Color Bg = Hex(0x121A23), Surface = Hex(0x18222D), Inset = Hex(0x0E151C),
            Line = Hex(0x263342), Line2 = Hex(0x3A4A5C), CellOff = Hex(0x1F2B38);
        public static readonly Color Text = Hex(0xE8EDF2), Muted = Hex(0x8D9BAA);
        public static readonly Color Accent = Hex(0x5BB0EE), OnAccent = Hex(0x0B1622);
        public static readonly Color Good = Hex(0x4BD49B), Warn = Hex(0xF0B44C), Bad = Hex(0xEF6A5E);

        /// <summary>
        /// Stays null when the resource is absent or fails to load.
        /// </summary>
        public static Image Logo;

        /// <summary>
        /// Splits a 0xRRGGBB value into opaque channels, e.g. 0xFF8000 gives R 255, G 128, B 0.
        /// </summary>
        public static Color Hex(int rgb) { return Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255); }
        public static Color A(Color c, int a) { return Color.FromArgb(a, c.R, c.G, c.B); }
        /// <summary>
        /// Blends each channel linearly and truncates toward zero; black and white at t 0.5 give
        /// 127 per channel.
        /// </summary>
        public static Color Mix(Color a, Color b, float t)
        {
            return Color.FromArgb(255, (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }
        public static Color Of(Level l)
        {
            // Any Level other than Good, Warn or Bad maps to Muted.
            return l == Level.Good ? Good : l == Level.Warn ? Warn : l == Level.Bad ? Bad : Muted;
        }

        private static readonly PrivateFontCollection pfc = new PrivateFontCollection();
        /// <summary>
        /// Unmanaged copies of each embedded font's bytes, kept here so the data behind the memory
        /// fonts stays allocated.
        /// </summary>
        private static readonly List<IntPtr> pinned = new List<IntPtr>();
        private static FontFamily famR, famM, famB;
        private static bool fallback;

        public static void Init()
        {
            // brand logo (optional)
            try
            {
                // The bytes are copied out because the using closes the resource stream, while an
                // Image keeps reading its source stream.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
                    if (s != null) { MemoryStream ms = new MemoryStream(); s.CopyTo(ms); ms.Position = 0; Logo = Image.FromStream(ms); }
            }
            catch { }

            // The FontFamily constructor throws when a name isn't installed, so all three are
            // reset and loading continues from embedded resources.
            if (Type.GetType("Mono.Runtime") != null)
            {
                try { famR = new FontFamily("TORRAVIO Rubik R"); famM = new FontFamily("TORRAVIO Rubik M"); famB = new FontFamily("TORRAVIO Rubik B"); return; }
                catch { famR = famM = famB = null; }
            }

            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string[] names = { "font.R", "font.M", "font.B" };
                foreach (string n in names)
                {
                    using (Stream s = asm.GetManifestResourceStream(n))
                    {
                        if (s == null) continue;
                        MemoryStream ms = new MemoryStream(); s.CopyTo(ms); byte[] d = ms.ToArray();
                        IntPtr p = Marshal.AllocCoTaskMem(d.Length);
                        Marshal.Copy(d, 0, p, d.Length);
                        pfc.AddMemoryFont(p, d.Length);
                        pinned.Add(p);
                    }
                }
                foreach (FontFamily f in pfc.Families)
                {
                    // Families are matched by their font names, not resource names, so a font with
                    // another name loads but stays unused.
                    if (f.Name == "TORRAVIO Rubik R") famR = f;
                    else if (f.Name == "TORRAVIO Rubik M") famM = f;
                    else if (f.Name == "TORRAVIO Rubik B") famB = f;
                }
            }
            catch { }
            // If any one family is missing, all three switch to a single system family, so weights
            // never come from mixed sources.
            if (famR == null || famM == null || famB == null)
            {
                fallback = true;
                try { famR = new FontFamily("Segoe UI"); } catch { famR = FontFamily.GenericSansSerif; }
                famM = famR; famB = famR;
            }
        }

        // cache so identical sizes reuse one GDI font (leak-safe over long uptimes)
        private static readonly Dictionary<string, Font> cache = new Dictionary<string, Font>();
        /// <summary>
        /// The families are only set once Init has run. Any kind other than "B" or "M" uses the
        /// regular family.
        /// </summary>
        public static Font Font(string kind, float pt)
        {
            // Invariant culture keeps keys the same across locales, e.g. kind "B" at 10.5 pt gives
            // "B10.5".
            string key = kind + pt.ToString(CultureInfo.InvariantCulture);
            Font f;
            if (cache.TryGetValue(key, out f)) return f;
            FontFamily fam = kind == "B" ? famB : (kind == "M" ? famM : famR);
            // Bold is only synthesised for the fallback family; the embedded "B" family is drawn
            // with Regular style.
            FontStyle st = (fallback && kind == "B") ? FontStyle.Bold : FontStyle.Regular;
            f = new Font(fam, pt, st, GraphicsUnit.Point);
            cache[key] = f;
            float lh = 1.185f, asc = 0.935f;
            try
            {
                // line spacing and ascent as fractions of the em height
                float em = fam.GetEmHeight(st);
                // For example, an em height of 2048 with line spacing 2400 gives lh ≈ 1.172.
                lh = fam.GetLineSpacing(st) / em;
                asc = fam.GetCellAscent(st) / em;
            }
            catch { }
            // Keyed by the cached Font instance, so Metrics only finds fonts created by Font.
            metrics[f] = new float[] { lh, asc };
            return f;
        }

        // true em metrics for a Font: [lineHeight/em, ascent/em], from the same family/style.
        private static readonly Dictionary<Font, float[]> metrics = new Dictionary<Font, float[]>();
        public static float[] Metrics(Font f)
        {
            float[] m;
            // Other fonts get the default ratios, as a new array on each call.
            return metrics.TryGetValue(f, out m) ? m : new float[] { 1.185f, 0.935f };
        }

        public static string Debug()
        {
            // Lists only the collection's families, so none appear when Mono's installed fonts
            // were used.
            StringBuilder sb = new StringBuilder("fallback=" + fallback + " families:");
            foreach (FontFamily f in pfc.Families) sb.Append(" [" + f.Name + "]");
            return sb.ToString();
        }
    }
}
