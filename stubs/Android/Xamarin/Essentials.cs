// Stand-in for Xamarin.Essentials: called members only, backed by the stand-in device (its UI thread, folder, browser and intents).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using StandIn;

namespace Xamarin.Essentials
{
    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message) { }
    }

    public static class Platform
    {
        public static void Init(Application application) { }
        public static void Init(Activity activity, global::Android.OS.Bundle bundle) { }
        public static Activity CurrentActivity => Device.Current?.Top;
    }

    public static class MainThread
    {
        public static bool IsMainThread => Device.Current.Ui.IsCurrent;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread) action();
            else Device.Current.Post(action);
        }

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            if (IsMainThread) return funcTask();
            var tcs = new TaskCompletionSource<T>();
            Device.Current.Post(async () =>
            {
                try { tcs.SetResult(await funcTask()); }
                catch (Exception e) { tcs.SetException(e); }
            });
            return tcs.Task;
        }
    }

    public static class AppInfo
    {
        public static string Name => Device.Current.Res.Text(Device.Current.App.GetTypes().Select(t => t.GetCustomAttributes(typeof(ApplicationAttribute), false).OfType<ApplicationAttribute>().FirstOrDefault()?.Label).FirstOrDefault(l => l != null), null) ?? PackageName;
        public static string PackageName => Application.Context.PackageName;
        public static string VersionString => Application.Context.PackageManager.GetPackageInfo(PackageName, 0).VersionName;
    }

    // Kept in <dev>/secure_storage.json.
    public static class SecureStorage
    {
        static readonly object sync = new object();
        static string File => Path.Combine(Device.Current.Folder, "secure_storage.json");

        static Dictionary<string, string> Load() => System.IO.File.Exists(File) ? JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File)) : new Dictionary<string, string>();

        public static Task<string> GetAsync(string key)
        {
            lock (sync) return Task.FromResult(Load().TryGetValue(key, out var v) ? v : null);
        }

        public static Task SetAsync(string key, string value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            lock (sync)
            {
                var d = Load();
                d[key] = value;
                System.IO.File.WriteAllText(File, JsonSerializer.Serialize(d));
            }
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            lock (sync)
            {
                var d = Load();
                if (!d.Remove(key)) return false;
                System.IO.File.WriteAllText(File, JsonSerializer.Serialize(d));
                return true;
            }
        }

        public static void RemoveAll()
        {
            lock (sync) System.IO.File.Delete(File);
        }
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            // As Essentials: started at once, so a missing app throws ActivityNotFoundException to the caller.
            Application.Context.StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(uri)).SetFlags(ActivityFlags.NewTask));
            return Task.CompletedTask;
        }
    }

    public static class Email
    {
        public static Task ComposeAsync(string subject, string body, params string[] to)
        {
            var intent = new Intent(Intent.ActionSendto, global::Android.Net.Uri.Parse("mailto:")).PutExtra(Intent.ExtraEmail, to).PutExtra(Intent.ExtraSubject, subject).PutExtra(Intent.ExtraText, body);
            MainThread.BeginInvokeOnMainThread(() => Application.Context.StartActivity(intent.SetFlags(ActivityFlags.NewTask)));
            return Task.CompletedTask;
        }
    }

    public static class ColorConverters
    {
        public static System.Drawing.Color FromHex(string hex)
        {
            var h = hex.TrimStart('#');
            if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(c => new string(c, 2)));
            var v = Convert.ToUInt32(h, 16);
            return System.Drawing.Color.FromArgb((int)(h.Length == 6 ? 0xff000000 | v : v));
        }
    }

    public static class ColorExtensions
    {
        public static System.Drawing.Color ToSystemColor(this global::Android.Graphics.Color color) => System.Drawing.Color.FromArgb(color.ToArgb());
        public static global::Android.Graphics.Color ToPlatformColor(this System.Drawing.Color color) => new global::Android.Graphics.Color(color.ToArgb());
    }

    public class WebAuthenticatorResult
    {
        public WebAuthenticatorResult(Uri uri)
        {
            foreach (var part in new[] { uri.Query, uri.Fragment })
                foreach (var kv in part.TrimStart('?', '#').Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = kv.Split('=', 2);
                    Properties[Uri.UnescapeDataString(p[0])] = p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "";
                }
        }

        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        public string Get(string key) => Properties.TryGetValue(key, out var v) ? v : null;
        public string AccessToken => Get("access_token");
        public string RefreshToken => Get("refresh_token");
    }
}
