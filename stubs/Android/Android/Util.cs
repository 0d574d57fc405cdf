// Stand-in for Mono.Android (Android.Util): called members only.
using System;
using System.Linq;
using Android.Runtime;

namespace Android.Util
{
    public interface IAttributeSet : IJavaObject
    {
        int AttributeCount { get; }
        string GetAttributeValue(string namespaceUri, string attribute);
    }

    public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2, Pt = 3 }

    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; } = 2;
        public float ScaledDensity { get; } = 2;
    }

    public class TypedValue : Java.Lang.Object
    {
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics) => unit == ComplexUnitType.Px ? value : unit == ComplexUnitType.Sp ? value * metrics.ScaledDensity : value * metrics.Density;
    }

    public static class Log
    {
        public static int Warn(string tag, string msg) { StandIn.Device.Current?.Log.Add("W/" + tag + ": " + msg); return 0; }
        public static int Error(string tag, string msg) { StandIn.Device.Current?.Log.Add("E/" + tag + ": " + msg); return 0; }
    }
}

namespace Android.Util
{
    [Flags]
    public enum Base64Flags { Default = 0, NoPadding = 1, NoWrap = 2, UrlSafe = 8 }

    public static class Base64
    {
        public static byte[] Decode(string str, Base64Flags flags)
        {
            var s = new string(str.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if ((flags & Base64Flags.UrlSafe) != 0) s = s.Replace('-', '+').Replace('_', '/');
            s = s.TrimEnd('=');
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            try { return Convert.FromBase64String(s); }
            catch (FormatException) { throw new Java.Lang.IllegalArgumentException("bad base-64"); }
        }

        public static string EncodeToString(byte[] input, Base64Flags flags)
        {
            var s = Convert.ToBase64String(input);
            if ((flags & Base64Flags.UrlSafe) != 0) s = s.Replace('+', '-').Replace('/', '_');
            if ((flags & Base64Flags.NoPadding) != 0) s = s.TrimEnd('=');
            return (flags & Base64Flags.NoWrap) != 0 ? s : s + "\n";
        }
    }
}
