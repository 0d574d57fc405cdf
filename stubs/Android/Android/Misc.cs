// Stand-in for Mono.Android (Android.Net, Android.Database, Android.Webkit, Android.Provider, Android.Media, Android, and namespaces src names in using lines): called members only.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Runtime;

namespace Android
{
    // Android's framework resources (android.R) that src names.
    public static class Resource
    {
        public static class Id
        {
            public const int Content = 0x01020002;
            public const int Text1 = 0x01020014;
            public const int Text2 = 0x01020015;
            public const int Home = 0x0102002c;
        }

        public static class Drawable
        {
            public const int IcDialogAlert = 0x01080027;
        }

        public static class Layout
        {
            public const int SimpleListItem1 = 0x01090003;
        }
    }
}

namespace Android.Views
{
    public class InflateException : Java.Lang.RuntimeException
    {
        public InflateException(string message) : base(message) { }
        public InflateException(string message, System.Exception inner) : base(message) { }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object, Android.OS.IParcelable
    {
        readonly string text;
        Uri(string text) { this.text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString);

        int SchemeEnd => text.IndexOf(':');
        public string Scheme => SchemeEnd > 0 && !text.Substring(0, SchemeEnd).Contains('/') ? text.Substring(0, SchemeEnd) : null;
        string Rest => Scheme == null ? text : text.Substring(SchemeEnd + 1);
        string Hier { get { var r = Rest; int i = r.IndexOfAny(new[] { '?', '#' }); return i < 0 ? r : r.Substring(0, i); } }
        public string Authority { get { var h = Hier; if (!h.StartsWith("//")) return null; var a = h.Substring(2); int i = a.IndexOf('/'); return i < 0 ? a : a.Substring(0, i); } }
        public string Host { get { var a = Authority; if (a == null) return null; a = a.Substring(a.IndexOf('@') + 1); int i = a.LastIndexOf(':'); return i < 0 ? a : a.Substring(0, i); } }
        public string EncodedPath { get { var h = Hier; if (!h.StartsWith("//")) return Scheme == null || h.StartsWith("/") ? h : null; var a = h.Substring(2); int i = a.IndexOf('/'); return i < 0 ? "" : a.Substring(i); } }
        public string Path => EncodedPath == null ? null : System.Uri.UnescapeDataString(EncodedPath);
        public IList<string> PathSegments => (Path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
        public string LastPathSegment => PathSegments.LastOrDefault();

        public override string ToString() => text;
        public override bool Equals(object obj) => obj is Uri u && u.text == text;
        public override int GetHashCode() => text.GetHashCode();
    }
}

namespace Android.Database
{
    public interface ICursor : IJavaObject, IDisposable
    {
        int Count { get; }
        bool MoveToFirst();
        bool MoveToNext();
        int GetColumnIndex(string columnName);
        int GetColumnIndexOrThrow(string columnName);
        string GetString(int columnIndex);
        long GetLong(int columnIndex);
        void Close();
    }

    // One row of a content provider's answer.
    internal sealed class RowCursor : Java.Lang.Object, ICursor
    {
        readonly string[] columns;
        readonly Dictionary<string, object> row;
        int position = -1;
        public RowCursor(string[] columns, Dictionary<string, object> row) { this.columns = columns; this.row = row; }
        public int Count => 1;
        public bool MoveToFirst() { position = 0; return true; }
        public bool MoveToNext() => ++position == 0;
        public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
        public int GetColumnIndexOrThrow(string columnName) => GetColumnIndex(columnName) is int i && i >= 0 ? i : throw new Java.Lang.IllegalArgumentException("column '" + columnName + "' does not exist");
        public string GetString(int columnIndex) => row.TryGetValue(columns[columnIndex], out var v) ? v?.ToString() : null;
        public long GetLong(int columnIndex) => row.TryGetValue(columns[columnIndex], out var v) && v is long l ? l : 0;
        public void Close() { }
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public static class MediaColumns
        {
            public const string DisplayName = "_display_name";
            public const string Size = "_size";
            public const string MimeType = "mime_type";
        }
    }
}

namespace Android.Webkit
{
    public class MimeTypeMap : Java.Lang.Object
    {
        static readonly Dictionary<string, string> types = new Dictionary<string, string>
        {
            ["pdf"] = "application/pdf", ["png"] = "image/png", ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["gif"] = "image/gif", ["webp"] = "image/webp",
            ["txt"] = "text/plain", ["json"] = "application/json", ["html"] = "text/html", ["xml"] = "text/xml", ["zip"] = "application/zip", ["csv"] = "text/comma-separated-values"
        };
        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();
        public string GetMimeTypeFromExtension(string extension) => extension != null && types.TryGetValue(extension, out var t) ? t : null;
        public static string GetFileExtensionFromUrl(string url)
        {
            var name = (url ?? "").Split('#', '?')[0];
            name = name.Substring(name.LastIndexOf('/') + 1);
            int dot = name.LastIndexOf('.');
            return dot >= 0 && System.Text.RegularExpressions.Regex.IsMatch(name, "^[a-zA-Z_0-9.\\-()%]+$") ? name.Substring(dot + 1) : "";
        }
    }
}

namespace Android.Media
{
    public class AudioAttributes : Java.Lang.Object { }
}

// Namespaces src names in using lines without using a type of them.
namespace Android.Accounts { public class AccountManager : Java.Lang.Object { } }
namespace Android.Locations { public class Geocoder : Java.Lang.Object { } }
namespace Android.Print { public class PrintAttributes : Java.Lang.Object { } }
namespace Android.Icu.Util { public class ULocale : Java.Lang.Object { } }
