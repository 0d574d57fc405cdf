// Stand-in for APAndroid.ColorWheelLib (ColorWheel, GradientSeekBar): called members only; colours computed, no rendering.
using System;
using Android.Content;
using Android.Util;
using Android.Views;

namespace APAndroid.ColorWheelLib
{
    [Android.Runtime.Register("com.apandroid.colorwheel.ColorWheel")]
    public class ColorWheel : View
    {
        float hue, saturation;
        Action<int> listener;

        public ColorWheel(Context context) : base(context) { }
        public ColorWheel(Context context, IAttributeSet attrs) : base(context, attrs) { }

        // The wheel holds hue and saturation; its colour is always at full brightness.
        public int Rgb
        {
            get => Hsv.ToArgb(hue, saturation, 1f);
            set { (hue, saturation, _) = Hsv.FromArgb(value); listener?.Invoke(Rgb); }
        }

        public void SetColorChangeListener(Action<int> listener) => this.listener = listener;

        // "type <id> #RRGGBB": the finger on the wheel at that colour's hue and saturation.
        internal override bool DoType(string text)
        {
            Rgb = Android.Graphics.Color.ParseColor(text.Trim());
            return true;
        }

        internal override string DescribeSelf() => Label("[colour wheel] #" + Rgb.ToString("X8"));
    }

    static class Hsv
    {
        public static (float h, float s, float v) FromArgb(int c)
        {
            float r = (c >> 16 & 255) / 255f, g = (c >> 8 & 255) / 255f, b = (c & 255) / 255f;
            float max = Math.Max(r, Math.Max(g, b)), d = max - Math.Min(r, Math.Min(g, b));
            float h = d == 0 ? 0 : max == r ? (g - b) / d : max == g ? 2 + (b - r) / d : 4 + (r - g) / d;
            return ((h * 60 + 360) % 360, max == 0 ? 0 : d / max, max);
        }

        public static int ToArgb(float h, float s, float v)
        {
            float f(int n) { float k = (n + h / 60) % 6; return v - v * s * Math.Max(0, Math.Min(k, Math.Min(4 - k, 1))); }
            return unchecked((int)0xFF000000) | (int)Math.Round(f(5) * 255) << 16 | (int)Math.Round(f(3) * 255) << 8 | (int)Math.Round(f(1) * 255);
        }
    }
}

namespace APAndroid.ColorWheelLib.GradientSeekBars
{
    [Android.Runtime.Register("com.apandroid.colorwheel.gradientseekbar.GradientSeekBar")]
    public class GradientSeekBar : View
    {
        int startColor = unchecked((int)0xFF000000), endColor = -1;
        float offset;
        Action<float, int> listener;

        public GradientSeekBar(Context context) : base(context) { }
        public GradientSeekBar(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public float Offset
        {
            get => offset;
            set { offset = Math.Clamp(value, 0f, 1f); listener?.Invoke(offset, Argb); }
        }

        // The colour at the thumb: start and end colours mixed channel by channel.
        public int Argb
        {
            get
            {
                int mix(int shift) => (int)Math.Round((startColor >> shift & 255) + ((endColor >> shift & 255) - (startColor >> shift & 255)) * offset) << shift;
                return mix(24) | mix(16) | mix(8) | mix(0);
            }
        }

        public void SetBlackToColor(int color)
        {
            startColor = unchecked((int)0xFF000000);
            endColor = color;
            listener?.Invoke(offset, Argb);
        }

        public void SetOnColorChangeListener(Action<float, int> listener) => this.listener = listener;

        // "type <id> 0.5": the thumb moved to that offset (0 = start colour, 1 = end colour).
        internal override bool DoType(string text)
        {
            Offset = float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }

        internal override string DescribeSelf() => Label("[bar] " + offset.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " #" + Argb.ToString("X8"));
    }
}
