/*
 * Colour helpers for building cutout masks: clamping to byte range, RGB/HSL conversion,
 * compositing over white, and two ways of turning a bitmap into a black-and-white mask. RgbToHsl
 * and HslToRgb keep hue, saturation and lightness in 0..1, with HueToRgb computing one channel at
 * a time. SaveCutout thresholds inverse luminance and writes the PNG itself, while
 * ColorToWhiteTransparentToBlack returns a new bitmap for the caller to save and dispose.
 */
using System;
using System.Drawing;

namespace InstantSKP
{
    internal static class MaterialUtils
    {
        /// <summary>
        /// Keeps a computed channel within 0..255, e.g. -3 gives 0 and 300 gives 255.
        /// </summary>
        public static int ClampColor(int v)
        {
            if (v < 0) return 0;
            if (v > 255) return 255;
            return v;
        }

        // Simple RGB <-> HSL helpers
        public static void RgbToHsl(int r, int g, int b, out float h, out float s, out float l)
        {
            float rf = r / 255f, gf = g / 255f, bf = b / 255f;
            float max = Math.Max(rf, Math.Max(gf, bf));
            float min = Math.Min(rf, Math.Min(gf, bf));
            l = (max + min) / 2f;
            // Near-grey colours, with channels within 1e-4 of each other, get zero saturation and
            // hue 0, which also keeps d below from being zero.
            if (Math.Abs(max - min) < 1e-4f) { s = 0f; h = 0f; return; }
            float d = max - min;
            s = l > 0.5f ? d / (2f - max - min) : d / (max + min);
            // Hue is computed in sixths of the circle and divided by 6 below; adding 6 when red is
            // largest keeps it non-negative. E.g. pure red gives 0, pure green 2 (1/3) and pure
            // blue 4 (2/3).
            if (max == rf) h = (gf - bf) / d + (gf < bf ? 6f : 0f);
            else if (max == gf) h = (bf - rf) / d + 2f;
            else h = (rf - gf) / d + 4f;
            h = h / 6f;
        }

        public static Color HslToRgb(float h, float s, float l)
        {
            if (s == 0)
            {
                // Grey output truncates rather than rounds, e.g. l = 0.5 gives 127.
                int v = ClampColor((int)(l * 255f));
                return Color.FromArgb(v, v, v);
            }

            // q and p are the upper and lower channel levels; red, green and blue sample the hue
            // shifted by +1/3, 0 and -1/3.
            float q = l < 0.5f ? l * (1 + s) : l + s - l * s;
            float p = 2 * l - q;
            float tr = HueToRgb(p, q, h + 1f / 3f);
            float tg = HueToRgb(p, q, h);
            float tb = HueToRgb(p, q, h - 1f / 3f);

            int R = ClampColor((int)(tr * 255f));
            int G = ClampColor((int)(tg * 255f));
            int B = ClampColor((int)(tb * 255f));
            return Color.FromArgb(R, G, B);
        }

        private static float HueToRgb(float p, float q, float t)
        {
            // A single wrap into 0..1 is enough for a hue in 0..1 shifted by at most 1/3.
            if (t < 0) t += 1f;
            if (t > 1) t -= 1f;
            if (t < 1f / 6f) return p + (q - p) * 6f * t;
            if (t < 1f / 2f) return q;
            if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6f;
            return p;
        }

        // Composite a color over white using A channel
        public static Color CompositeOverWhite(Color c)
        {
            // Opaque colours pass through unchanged. Otherwise each channel is blended toward
            // white by alpha, so alpha 0 gives white whatever the colour, and the result is always
            // fully opaque.
            if (c.A >= 255) return Color.FromArgb(c.R, c.G, c.B);
            float a = (c.A) / 255f;
            int r = (int)(255 + (c.R - 255) * a);
            int g = (int)(255 + (c.G - 255) * a);
            int b = (int)(255 + (c.B - 255) * a);
            return Color.FromArgb(ClampColor(r), ClampColor(g), ClampColor(b));
        }

        // Save a cutout bitmap (black cutouts, white background)
        public static void SaveCutout(Bitmap source, string outputPath, float threshold)
        {
            int w = source.Width, h = source.Height;
            using (var outBmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        var c = source.GetPixel(x, y);
                        // Uses the Rec. 709 luma weights. A pixel is cut (black) when 1 -
                        // luminance exceeds threshold, e.g. at 0.9 black (alpha 1) is cut and mid
                        // grey 128 (alpha about 0.5) stays white.
                        float luminance = (0.2126f * c.R + 0.7152f * c.G + 0.0722f * c.B) / 255f;
                        float alpha = 1f - luminance;
                        bool isCut = alpha > threshold;
                        outBmp.SetPixel(x, y, isCut ? Color.Black : Color.White);
                    }
                }
                // Writes PNG data whatever extension outputPath carries.
                outBmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        // Convert a bitmap: set color for pixels with A==0 to Black, others to White
        public static Bitmap ColorToWhiteTransparentToBlack(Bitmap source)
        {
            // Returns a new bitmap owned by the caller; a null source gives null.
            if (source == null) return null;
            int w = source.Width, h = source.Height;
            var outBmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Composite source over white first
            using (var g = Graphics.FromImage(outBmp))
            {
                g.Clear(Color.White);
                g.DrawImage(source, 0, 0, w, h);
            }
            // Alpha is read from source, not from the composite, and only exactly 0 counts as
            // transparent, so alpha 1 already gives white.
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    var px = source.GetPixel(x, y);
                    // Mask should be black where the image is transparent, white for visible/opaque areas
                    if (px.A == 0)
                        outBmp.SetPixel(x, y, Color.Black);
                    else
                        outBmp.SetPixel(x, y, Color.White);
                }
            }
            return outBmp;
        }
    }
}
