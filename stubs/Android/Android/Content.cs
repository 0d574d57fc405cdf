// Stand-in for Mono.Android (Android.Content): contexts, intents, shared preferences, content resolver; backed by the device folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using System.Text.Json;
using StandIn;

namespace Android.Content
{
    public enum FileCreationMode { Private = 0, Append = 32768 }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1, GrantWriteUriPermission = 2, GrantPersistableUriPermission = 64, SingleTop = 0x20000000, NewTask = 0x10000000,
        NoHistory = 0x40000000, ClearTop = 0x04000000, ClearTask = 0x00008000, MultipleTask = 0x08000000, NewDocument = 0x00080000
    }

    public abstract class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";
        public const string PowerService = "power";
        public const string NotificationService = "notification";
        public const string JobSchedulerService = "jobscheduler";

        public abstract Resources Resources { get; }
        public virtual AssetManager Assets => Device.Current.Res == null ? null : AssetManager.Instance;
        public virtual string PackageName => PackageManager.Manifest.PackageName;
        public virtual PackageManager PackageManager => PackageManager.Instance;
        public virtual ContentResolver ContentResolver => ContentResolver.Instance;
        public virtual Resources.Theme Theme => Resources.NewTheme();
        public virtual void SetTheme(int resId) { }
        public virtual Java.IO.File CacheDir => Dir("cache");
        public virtual Java.IO.File FilesDir => Dir("files");

        static Java.IO.File Dir(string sub)
        {
            var path = Path.Combine(Device.Current.Folder, sub);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        public string GetString(int resId) => Resources.GetString(resId);
        public string GetString(int resId, params Java.Lang.Object[] formatArgs) => Resources.GetString(resId, formatArgs);

        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Get(name);

        public virtual void StartActivity(Intent intent) => Device.Current.StartActivity(this, intent, null, -1, null);
        public virtual void StartActivity(Type type) => StartActivity(new Intent(this, type));

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            var services = Device.Current.Services;
            if (!services.TryGetValue(name, out var s))
                services[name] = s = name switch
                {
                    InputMethodService => new Android.Views.InputMethods.InputMethodManager(),
                    PowerService => new PowerManager(),
                    NotificationService => new NotificationManager(),
                    JobSchedulerService => new Android.App.Job.JobScheduler(),
                    _ => throw new NotSupportedException("stand-in: no system service " + name)
                };
            return s;
        }

        public virtual Context CreateConfigurationContext(Configuration overrideConfiguration) => new ContextWrapper(this) { resources = new Resources(overrideConfiguration) };

        internal Resources resources;
    }

    public class ContextWrapper : Context
    {
        Context baseContext;

        public ContextWrapper(Context @base) { baseContext = @base; }

        protected virtual void AttachBaseContext(Context @base) => baseContext = @base;

        public override Resources Resources => resources ?? baseContext?.Resources ?? Resources.Default;

        internal static Activity ActivityOf(Context c)
        {
            while (c != null && !(c is Activity)) c = (c as ContextWrapper)?.baseContext;
            return c as Activity;
        }
    }

    public abstract class ContentProvider : Java.Lang.Object { }

    public class ActivityNotFoundException : Java.Lang.RuntimeException
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, Java.Lang.Class cls) { Type = cls.Type; }
        public ComponentName(Context context, Type type) { Type = type; }
        internal Type Type { get; }
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string ActionSendto = "android.intent.action.SENDTO";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraMimeTypes = "android.intent.extra.MIME_TYPES";

        readonly List<string> categories = new List<string>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { ComponentType = type; }
        public Intent(Context packageContext, Java.Lang.Class cls) { ComponentType = cls.Type; }

        internal Type ComponentType { get; private set; }
        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; set; }
        public ActivityFlags Flags { get; set; }
        public Bundle Extras { get; private set; }
        public ICollection<string> Categories => categories;

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent AddCategory(string category) { categories.Add(category); return this; }

        Intent Put(string name, object value)
        {
            (Extras ??= new Bundle()).Put(name, value);
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, string[] value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, long value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, double value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable value) => Put(name, value);

        public string GetStringExtra(string name) => Extras?.GetString(name);
        public int GetIntExtra(string name, int defaultValue) => Extras?.Get(name) is int i ? i : Extras?.Get(name) is string s && int.TryParse(s, out i) ? i : defaultValue;
        public Java.Lang.Object GetParcelableExtra(string name) => Extras?.Get(name) as Java.Lang.Object;

        public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser).PutExtra(ExtraIntent, (IParcelable)target).PutExtra(ExtraTitle, title);

        public ActivityInfo ResolveActivityInfo(PackageManager pm, PackageInfoFlags flags) => null;

        public override string ToString() => "Intent { act=" + Action + (Data != null ? " dat=" + Data : "") + (Type != null ? " typ=" + Type : "") + " }";
    }

    public class ClipData : Java.Lang.Object { }

    public interface ISharedPreferences : IJavaObject
    {
        ISharedPreferencesEditor Edit();
        bool Contains(string key);
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        bool GetBoolean(string key, bool defValue);
        float GetFloat(string key, float defValue);
        ICollection<string> GetStringSet(string key, ICollection<string> defValues);
        IDictionary<string, object> All { get; }
        void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
        void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
    }

    public interface ISharedPreferencesEditor : IJavaObject
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutFloat(string key, float value);
        ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values);
        ISharedPreferencesEditor Remove(string key);
        ISharedPreferencesEditor Clear();
        void Apply();
        bool Commit();
    }

    public interface ISharedPreferencesOnSharedPreferenceChangeListener : IJavaObject
    {
        void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key);
    }

    // Shared preferences kept as JSON in <dev>/shared_prefs/<name>.json. An instance is a handle by name: it reads the
    // current device's store, so app statics that keep it stay right when a test boots another device.
    internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> handles = new Dictionary<string, SharedPreferences>();
        readonly string name;
        SharedPreferences(string name) { this.name = name; }

        internal static ISharedPreferences Get(string name)
        {
            lock (handles)
            {
                if (!handles.TryGetValue(name, out var p)) handles[name] = p = new SharedPreferences(name);
                return p;
            }
        }

        internal sealed class Store
        {
            public readonly string File;
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
            public readonly List<ISharedPreferencesOnSharedPreferenceChangeListener> Listeners = new List<ISharedPreferencesOnSharedPreferenceChangeListener>();

            public Store(string file)
            {
                File = file;
                if (!System.IO.File.Exists(file)) return;
                foreach (var kv in JsonDocument.Parse(System.IO.File.ReadAllText(file)).RootElement.EnumerateObject())
                {
                    var v = kv.Value;
                    Values[kv.Name] = v.ValueKind switch
                    {
                        JsonValueKind.Number => v.TryGetInt64(out long l) ? l : (object)v.GetSingle(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Array => v.EnumerateArray().Select(x => x.GetString()).ToList(),
                        _ => v.GetString()
                    };
                }
            }
        }

        Store S
        {
            get
            {
                var stores = Device.Current.Preferences;
                lock (stores)
                {
                    if (!stores.TryGetValue(name, out var s)) stores[name] = s = new Store(Path.Combine(Device.Current.Folder, "shared_prefs", name + ".json"));
                    return s;
                }
            }
        }

        T Get<T>(string key, T def, Func<object, T> convert)
        {
            var s = S;
            lock (s) return s.Values.TryGetValue(key, out var v) && v != null ? convert(v) : def;
        }

        public bool Contains(string key) { var s = S; lock (s) return s.Values.ContainsKey(key); }
        public string GetString(string key, string defValue) => Get(key, defValue, v => v as string ?? throw new Java.Lang.ClassCastException(key + " is not a String"));
        public int GetInt(string key, int defValue) => Get(key, defValue, v => v is long l ? (int)l : throw new Java.Lang.ClassCastException(key + " is not an Integer"));
        public long GetLong(string key, long defValue) => Get(key, defValue, v => v is long l ? l : throw new Java.Lang.ClassCastException(key + " is not a Long"));
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue, v => v is bool b ? b : throw new Java.Lang.ClassCastException(key + " is not a Boolean"));
        public float GetFloat(string key, float defValue) => Get(key, defValue, v => v is float f ? f : v is long l ? l : throw new Java.Lang.ClassCastException(key + " is not a Float"));
        public ICollection<string> GetStringSet(string key, ICollection<string> defValues) => Get(key, defValues, v => (ICollection<string>)new List<string>((List<string>)v));
        public IDictionary<string, object> All { get { var s = S; lock (s) return new Dictionary<string, object>(s.Values); } }
        public ISharedPreferencesEditor Edit() => new Editor(this);
        public void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener) => S.Listeners.Add(listener);
        public void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener) => S.Listeners.Remove(listener);

        void Write(bool clear, Dictionary<string, object> changes)
        {
            var s = S;
            var changed = new List<string>();
            lock (s)
            {
                if (clear) { changed.AddRange(s.Values.Keys); s.Values.Clear(); }
                foreach (var kv in changes)
                {
                    if (kv.Value == null) s.Values.Remove(kv.Key);
                    else s.Values[kv.Key] = kv.Value;
                    changed.Add(kv.Key);
                }
                File.WriteAllText(s.File, JsonSerializer.Serialize(s.Values, new JsonSerializerOptions { WriteIndented = true }));
            }
            if (s.Listeners.Count == 0) return;
            void Notify() { foreach (var k in changed.Distinct()) foreach (var l in s.Listeners.ToList()) l.OnSharedPreferenceChanged(this, k); }
            if (Device.Current.Ui.IsCurrent) Notify(); else Device.Current.Post(Notify);
        }

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            bool clear;
            public Editor(SharedPreferences prefs) { this.prefs = prefs; }
            ISharedPreferencesEditor Put(string key, object value) { changes[key] = value; return this; }
            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, (long)value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);
            public ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values) => Put(key, values == null ? null : new List<string>(values));
            public ISharedPreferencesEditor Remove(string key) => Put(key, null);
            public ISharedPreferencesEditor Clear() { clear = true; return this; }
            public void Apply() => prefs.Write(clear, changes);
            public bool Commit() { Apply(); return true; }
        }
    }

    // content:// URIs: FileProvider's and the document picker's URIs name a real file as "/root<absolute path>".
    public class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();

        internal static Android.Net.Uri UriFor(string authority, string path) => Android.Net.Uri.Parse("content://" + authority + "/root" + string.Join("/", Path.GetFullPath(path).Split('/').Select(System.Uri.EscapeDataString)));

        internal static string PathOf(Android.Net.Uri uri)
        {
            if (uri == null) return null;
            if (uri.Scheme == "file") return uri.Path;
            if (uri.Scheme == "content" && uri.Path != null && uri.Path.StartsWith("/root/")) return uri.Path.Substring(5);
            return null;
        }

        static string Need(Android.Net.Uri uri) => PathOf(uri) ?? throw new Java.IO.FileNotFoundException("No content provider: " + uri);

        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            var path = Need(uri);
            if (!File.Exists(path)) throw new Java.IO.FileNotFoundException(path + ": open failed: ENOENT (No such file or directory)");
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public Stream OpenOutputStream(Android.Net.Uri uri) => OpenOutputStream(uri, "w");
        public Stream OpenOutputStream(Android.Net.Uri uri, string mode) => new FileStream(Need(uri), mode.Contains("a") ? FileMode.Append : FileMode.Create, FileAccess.Write);

        public AssetFileDescriptor OpenAssetFileDescriptor(Android.Net.Uri uri, string mode)
        {
            var path = Need(uri);
            if (mode.StartsWith("r") && !File.Exists(path)) throw new Java.IO.FileNotFoundException(path + ": open failed: ENOENT (No such file or directory)");
            return new AssetFileDescriptor(path, mode);
        }


        public string GetType(Android.Net.Uri uri)
        {
            var path = PathOf(uri);
            return path == null ? null : Android.Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(Path.GetExtension(path).TrimStart('.').ToLowerInvariant());
        }

        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var path = PathOf(uri);
            if (path == null || !File.Exists(path)) return null;
            var row = new Dictionary<string, object> { ["_display_name"] = Path.GetFileName(path), ["_size"] = new FileInfo(path).Length, ["mime_type"] = GetType(uri) };
            return new Android.Database.RowCursor(projection ?? row.Keys.ToArray(), row);
        }

    }
}
