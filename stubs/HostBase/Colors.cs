// Stand-in for the host base types: the float colours Color4 and Color3F and the colour helpers (FloatToByte, WithAlpha, ToColor4, ToInt).
using System;

namespace Daldarix.Common.Base.Types
{
    public struct Color4
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color4(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color4 Black
        {
            get { return new Color4(0f, 0f, 0f, 1f); }
        }

        // Packed as 0xAARRGGBB.
        public int ToInt()
        {
            return (Colors.FloatToByte(a) << 24) | (Colors.FloatToByte(r) << 16) | (Colors.FloatToByte(g) << 8) | Colors.FloatToByte(b);
        }

        public override string ToString()
        {
            return "(" + r + ", " + g + ", " + b + ", " + a + ")";
        }
    }

    public struct Color3F
    {
        public float r;
        public float g;
        public float b;

        public Color3F(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static Color3F White
        {
            get { return new Color3F(1f, 1f, 1f); }
        }

        // The largest channel.
        public float Max()
        {
            return Math.Max(r, Math.Max(g, b));
        }

        public static Color3F operator *(Color3F color, float scale)
        {
            return new Color3F(color.r * scale, color.g * scale, color.b * scale);
        }

        public override string ToString()
        {
            return "(" + r + ", " + g + ", " + b + ")";
        }
    }

    public static class Colors
    {
        // Clamps to 0..1 and scales to 0..255 (truncating).
        public static byte FloatToByte(float value)
        {
            if (!(value > 0f))
            {
                return 0;
            }
            if (value >= 1f)
            {
                return 255;
            }
            return (byte)(value * 255f);
        }
    }

    public static class ColorExtensions
    {
        public static System.Drawing.Color WithAlpha(this System.Drawing.Color color, int alpha)
        {
            return System.Drawing.Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), color.R, color.G, color.B);
        }

        public static Color4 ToColor4(this System.Drawing.Color color)
        {
            return new Color4(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
        }
    }
}
