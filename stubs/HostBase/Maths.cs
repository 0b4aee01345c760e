// Stand-in for the host maths helpers: MathHelpers (Clamp, DegreesToRadians) and BitConverterHalf (IEEE half precision).
using System;

namespace Daldarix.Common.Base.Maths
{
    public static class MathHelpers
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static double Clamp(double value, double min, double max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float DegreesToRadians(float degrees)
        {
            return degrees * (float)Math.PI / 180f;
        }
    }

    public static class BitConverterHalf
    {
        // Two bytes, little endian, rounded to nearest even; overflow gives infinity.
        public static byte[] GetBytes(float value)
        {
            var half = SingleToHalf(value);
            return new[] { (byte)half, (byte)(half >> 8) };
        }

        public static float ToSingle(byte[] value, int startIndex)
        {
            int half = value[startIndex] | (value[startIndex + 1] << 8);
            int exponent = (half >> 10) & 0x1F;
            int mantissa = half & 0x3FF;
            float result;
            if (exponent == 0)
            {
                result = mantissa * (float)Math.Pow(2, -24);
            }
            else if (exponent == 31)
            {
                result = mantissa == 0 ? float.PositiveInfinity : float.NaN;
            }
            else
            {
                result = (1f + mantissa / 1024f) * (float)Math.Pow(2, exponent - 15);
            }
            return (half & 0x8000) != 0 ? -result : result;
        }

        private static ushort SingleToHalf(float value)
        {
            var bits = (uint)BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
            var sign = (bits >> 16) & 0x8000;
            var exponent = (int)((bits >> 23) & 0xFF);
            var mantissa = bits & 0x7FFFFF;
            if (exponent == 0xFF)
            {
                return (ushort)(sign | 0x7C00 | (mantissa != 0 ? 0x200u : 0u));
            }
            var e = exponent - 127 + 15;
            if (e >= 0x1F)
            {
                return (ushort)(sign | 0x7C00);
            }
            if (e <= 0)
            {
                // Subnormal half (or zero): shift the mantissa with its implicit bit into place.
                if (e < -10)
                {
                    return (ushort)sign;
                }
                mantissa |= 0x800000;
                var shift = 14 - e;
                var subnormal = mantissa >> shift;
                var rest = mantissa & ((1u << shift) - 1);
                var halfway = 1u << (shift - 1);
                if (rest > halfway || (rest == halfway && (subnormal & 1) != 0))
                {
                    subnormal++;
                }
                return (ushort)(sign | subnormal);
            }
            var result = ((uint)e << 10) | (mantissa >> 13);
            var remainder = mantissa & 0x1FFF;
            if (remainder > 0x1000 || (remainder == 0x1000 && (result & 1) != 0))
            {
                result++;
            }
            return (ushort)(sign | result);
        }
    }
}
