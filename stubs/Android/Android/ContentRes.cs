// Stand-in for Mono.Android (Android.Content.Res, Android.Content.PM): resources from the app's values*/ by locale, assets, package info from AndroidManifest.xml.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using StandIn;

namespace Android.Content.Res
{
    public class Configuration : Java.Lang.Object
    {
        public Configuration() { }
        public Configuration(Configuration o) { Locale = o?.Locale; }
        public Java.Util.Locale Locale { get; set; }
        public void SetLocale(Java.Util.Locale loc) => Locale = loc;
    }

    public class Resources : Java.Lang.Object
    {
        internal static Resources Default => Device.Current.DefaultResources;

        internal Resources(Configuration configuration) { Configuration = configuration; }

        public static Resources System => Default;
        public Configuration Configuration { get; }
        internal string Lang => Configuration?.Locale?.Language;
        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

        static ResourceTable R => Device.Current.Res;
        public string GetString(int id) => R.String(id, Lang);
        public string GetString(int id, params Java.Lang.Object[] formatArgs) => ResourceTable.Format(GetString(id), formatArgs);
        public string[] GetStringArray(int id) => R.StringArray(id, Lang);
        public Color GetColor(int id, Theme theme) => new Color(R.Color(id));
        public ColorStateList GetColorStateList(int id, Theme theme) => ColorStateList.ValueOf(GetColor(id, theme));

        public Drawable GetDrawable(int id, Theme theme)
        {
            var file = R.File(id) ?? throw new NotFoundException("Drawable resource ID #0x" + id.ToString("x"));
            var bitmap = file.EndsWith(".xml") ? null : BitmapFactory.DecodeFile(file);
            return new BitmapDrawable(this, bitmap) { resource = id };
        }

        public Theme NewTheme() => new Theme();

        public class Theme : Java.Lang.Object { }

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message) { }
        }
    }

    public class ColorStateList : Java.Lang.Object
    {
        ColorStateList(Color color) { DefaultColor = color; }
        public Color DefaultColor { get; }
        public static ColorStateList ValueOf(Color color) => new ColorStateList(color);
    }

    // The app's Assets folder (copied beside the app).
    public class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager Instance = new AssetManager();
        static string Dir => Path.Combine(Device.Current.AppDir, "Assets");

        public Stream Open(string fileName)
        {
            var path = Path.Combine(Dir, fileName);
            if (!File.Exists(path)) throw new Java.IO.FileNotFoundException(fileName);
            return File.OpenRead(path);
        }

        public string[] List(string path) => Directory.Exists(Path.Combine(Dir, path)) ? Directory.GetFileSystemEntries(Path.Combine(Dir, path)).Select(Path.GetFileName).ToArray() : new string[0];
    }

    public class AssetFileDescriptor : Java.Lang.Object
    {
        internal AssetFileDescriptor(string path, string mode) { FileDescriptor = new Java.IO.FileDescriptor(path, mode); }
        public Java.IO.FileDescriptor FileDescriptor { get; }
        public long Length => File.Exists(FileDescriptor.Path) ? new FileInfo(FileDescriptor.Path).Length : -1;
        public Stream CreateInputStream() => File.OpenRead(FileDescriptor.Path);
        public void Close() { }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, Sensor = 4, FullSensor = 10 }
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ConfigChanges { Mcc = 1, Mnc = 2, Locale = 4, Touchscreen = 8, Keyboard = 16, KeyboardHidden = 32, Navigation = 64, Orientation = 128, ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048, Density = 4096, LayoutDirection = 8192 }

    [Flags]
    public enum PackageInfoFlags { Activities = 1, MatchDefaultOnly = 65536 }

    public class ActivityInfo : Java.Lang.Object
    {
        public bool Exported { get; set; }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
        public int VersionCode { get; internal set; }
    }

    // Package name and version from Properties/AndroidManifest.xml beside the app.
    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();

        internal static PackageInfo Manifest
        {
            get
            {
                var d = Device.Current;
                if (d.Manifest != null) return d.Manifest;
                var file = Path.Combine(d.AppDir, "Properties", "AndroidManifest.xml");
                XNamespace android = "http://schemas.android.com/apk/res/android";
                var root = File.Exists(file) ? XDocument.Load(file).Root : new XElement("manifest");
                return d.Manifest = new PackageInfo
                {
                    PackageName = (string)root.Attribute("package") ?? d.App.GetName().Name.ToLowerInvariant(),
                    VersionName = (string)root.Attribute(android + "versionName") ?? "1.0",
                    VersionCode = int.TryParse((string)root.Attribute(android + "versionCode"), out int v) ? v : 1
                };
            }
        }

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) =>
            packageName == Manifest.PackageName ? Manifest : throw new NameNotFoundException(packageName);

        public PackageInfo GetPackageInfo(string packageName, int flags) => GetPackageInfo(packageName, (PackageInfoFlags)flags);

        // The stand-in device installed the app itself (no store).
        public string GetInstallerPackageName(string packageName) => null;

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }
}
