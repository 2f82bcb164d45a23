/*
 * Converts WPF colors to and from hue, saturation, lightness and alpha so tints can be adjusted
 * and measured. The RGB constructor sets H in degrees from 0 up to below 360 and sets S, L and A
 * in 0–1. ToRgb runs the inverse and clamps each channel into 0–255. Instances are immutable, and
 * Lighten returns a new one.
 */
using System;

namespace PelveRio.TabTinter.Core
{
    internal sealed class HSLColor
    {
        public readonly double H;
        public readonly double S;
        public readonly double L;
        public readonly double A;

        public HSLColor(System.Windows.Media.Color rgb)
        {
            RgbToHls(rgb.R, rgb.G, rgb.B, out H, out L, out S);
            A = rgb.A / 255.0;
        }

        public HSLColor(double h, double s, double l, double a = 1.0)
        {
            H = h; S = s; L = l; A = a;
        }

        public System.Windows.Media.Color ToRgb()
        {
            HlsToRgb(H, L, S, out int r, out int g, out int b);
            return System.Windows.Media.Color.FromArgb(
                (byte)Clamp(A * 255.0, 0, 255),
                (byte)r, (byte)g, (byte)b);
        }

        /// <summary>
        /// Multiplies lightness rather than adding to it, and clamps the result to 0–1. With L 0.5,
        /// amount 1.2 gives 0.6 and amount 0.8 gives 0.4, while black (L 0) stays black for any
        /// amount.
        /// </summary>
        public HSLColor Lighten(double amount)
        {
            double newL = Clamp(L * amount, 0.0, 1.0);
            return new HSLColor(H, S, newL, A);
        }

        /// <summary>
        /// Applies Rec. 709 luma weights to the byte channels of the round-tripped color; the
        /// weights sum to 1, so the result runs from 0 for black to about 255 for white.
        /// </summary>
        public float Luminance
        {
            get
            {
                var rgb = ToRgb();
                return (0.2126f * rgb.R + 0.7152f * rgb.G + 0.0722f * rgb.B);
            }
        }

        private static void RgbToHls(byte r, byte g, byte b, out double h, out double l, out double s)
        {
            double rn = r / 255.0, gn = g / 255.0, bn = b / 255.0;
            double max = Math.Max(rn, Math.Max(gn, bn));
            double min = Math.Min(rn, Math.Min(gn, bn));
            l = (max + min) / 2.0;

            // For grays max equals min and hue is undefined, so hue and saturation are both set to
            // zero, which also avoids dividing by a zero delta.
            if (Math.Abs(max - min) < 1e-9)
            {
                h = 0.0; s = 0.0;
                return;
            }

            double delta = max - min;
            s = l > 0.5 ? delta / (2.0 - max - min) : delta / (max + min);

            double hueProxy;
            // The hue sector follows the largest channel, and adding 6 keeps red-dominant hues
            // positive. For magenta (255,0,255) max is red, (0−1)/1+6 = 5, and 5 × 60 = 300
            // degrees.
            if (max == rn) hueProxy = (gn - bn) / delta + (gn < bn ? 6.0 : 0.0);
            else if (max == gn) hueProxy = (bn - rn) / delta + 2.0;
            else hueProxy = (rn - gn) / delta + 4.0;
            h = hueProxy * 60.0;
        }

        private static void HlsToRgb(double h, double l, double s, out int r, out int g, out int b)
        {
            double rn, gn, bn;

            if (s <= 0.0)
            {
                rn = gn = bn = l;
            }
            else
            {
                // t2 and t1 are the upper and lower channel bounds for this lightness and
                // saturation; the three channels are sampled a third of the hue circle apart.
                double t2 = l < 0.5 ? l * (1.0 + s) : l + s - l * s;
                double t1 = 2.0 * l - t2;
                double hk = h / 360.0;
                rn = QqhToRgb(t1, t2, hk + 1.0 / 3.0);
                gn = QqhToRgb(t1, t2, hk);
                bn = QqhToRgb(t1, t2, hk - 1.0 / 3.0);
            }

            r = (int)Math.Round(Clamp(rn, 0.0, 1.0) * 255.0);
            g = (int)Math.Round(Clamp(gn, 0.0, 1.0) * 255.0);
            b = (int)Math.Round(Clamp(bn, 0.0, 1.0) * 255.0);
        }

        /// <summary>
        /// A piecewise ramp over the wrapped hue fraction t: it rises from p to q in the first
        /// sixth, stays at q until one half, falls back to p by two thirds, then stays at p.
        /// </summary>
        private static double QqhToRgb(double p, double q, double t)
        {
            if (t < 0.0) t += 1.0;
            if (t > 1.0) t -= 1.0;
            if (t < 1.0 / 6.0) return p + (q - p) * 6.0 * t;
            if (t < 0.5)       return q;
            if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6.0;
            return p;
        }

        private static double Clamp(double v, double lo, double hi)
            => v < lo ? lo : (v > hi ? hi : v);
    }
}
