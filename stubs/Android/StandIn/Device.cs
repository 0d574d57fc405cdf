// Stand-in device (no Android counterpart): boots the app, keeps its activities, windows and UI thread, runs typed commands, prints the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Views;

namespace StandIn
{
    public sealed class CommandException : Exception
    {
        public CommandException(string message) : base(message) { }
    }

    public enum Lifecycle { Created, Started, Resumed, Paused, Stopped, Destroyed }

    public sealed class Device
    {
        public static Device Current { get; private set; }
        static readonly string HostTemp = Path.GetTempPath(); // restored at Shutdown, so host paths do not nest in device caches
        public List<string> Log { get; } = new List<string>();
        public string Folder { get; }
        public Assembly App { get; }
        public string BrowserUrl { get; private set; }
        internal readonly string AppDir;
        internal readonly ResourceTable Res;
        internal readonly UiThread Ui;
        internal Application Application;
        internal readonly List<Activity> Stack = new List<Activity>();
        internal readonly List<IOverlay> Overlays = new List<IOverlay>();
        internal readonly Dictionary<int, Android.App.Job.JobInfo> Jobs = new Dictionary<int, Android.App.Job.JobInfo>();
        internal readonly Dictionary<string, Java.Lang.Object> Services = new Dictionary<string, Java.Lang.Object>();
        internal readonly Dictionary<string, SharedPreferences.Store> Preferences = new Dictionary<string, SharedPreferences.Store>();
        internal readonly Android.Content.Res.Resources DefaultResources = new Android.Content.Res.Resources(new Android.Content.Res.Configuration());
        internal Android.Content.PM.PackageInfo Manifest;
        readonly List<string> notices = new List<string>();
        External external;

        // An activity of another app that the user has in front (browser, document picker) until result/open/back.
        sealed class External
        {
            public string Text;
            public Intent Intent;
            public Action<Result, Intent> Callback;
        }

        Device(string folder, Assembly app)
        {
            Folder = Path.GetFullPath(folder);
            App = app;
            AppDir = Path.GetDirectoryName(app.Location);
            foreach (var d in new[] { "files", "cache", "shared_prefs", "external" }) Directory.CreateDirectory(Path.Combine(Folder, d));
            Activate();
            Res = new ResourceTable(app, AppDir);
            Ui = new UiThread(Crash);
        }

        // The phone's language: LANG when it names one (de_DE.UTF-8), else en-US (a device never runs in the invariant culture).
        static readonly CultureInfo Locale = CultureFrom(System.Environment.GetEnvironmentVariable("LANG"));

        static CultureInfo CultureFrom(string lang)
        {
            try
            {
                var name = (lang ?? "").Split('.')[0].Replace('_', '-');
                if (name.Contains('-')) return CultureInfo.GetCultureInfo(name);
            }
            catch (CultureNotFoundException) { }
            return CultureInfo.GetCultureInfo("en-US");
        }

        void Activate()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = Locale;
            Current = this;
            // HOME and, for .NET's SpecialFolder.Personal on Linux, XDG_DOCUMENTS_DIR: the app's files dir, as on Android.
            System.Environment.SetEnvironmentVariable("HOME", Path.Combine(Folder, "files"));
            System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Path.Combine(Folder, "files"));
            System.Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Folder, "cache"));
        }

        public static Device Boot(string deviceFolder, Assembly app)
        {
            app = new AppProcess(Path.GetDirectoryName(app.Location)).LoadFromAssemblyPath(app.Location);
            var device = new Device(deviceFolder, app);
            int baseline = UiThread.Baseline();
            device.Ui.Send(_ =>
            {
                var appType = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null && typeof(Application).IsAssignableFrom(t)) ?? typeof(Application);
                var ctor = appType.GetConstructor(new[] { typeof(IntPtr), typeof(Android.Runtime.JniHandleOwnership) });
                device.Application = (Application)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer }) : Activator.CreateInstance(appType));
                device.Application.OnCreate();
                var main = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                    ?? throw new InvalidOperationException("no [Activity(MainLauncher = true)] in " + app.GetName().Name);
                device.StartActivity(device.Application, new Intent(device.Application, main).SetAction(Intent.ActionMain).AddCategory(Intent.CategoryLauncher), null, -1, null);
            }, null);
            device.Ui.WaitIdle(baseline);
            return device;
        }

        public void Shutdown()
        {
            Activate();
            int baseline = UiThread.Baseline();
            Ui.Send(_ =>
            {
                Overlays.Clear();
                foreach (var a in Stack.AsEnumerable().Reverse().ToList()) Teardown(a);
                lock (Stack) Stack.Clear();
            }, null);
            Ui.WaitIdle(baseline, 10000);
            Ui.Stop();
            if (Current == this) Current = null;
            System.Environment.SetEnvironmentVariable("TMPDIR", HostTemp);
        }

        // Runs one typed command on the UI thread, waits until the app is idle, returns the printed screen.
        public string Run(string command)
        {
            Activate();
            Log.Add("> " + command);
            string error = null;
            try
            {
                Execute(command.Trim());
            }
            catch (Exception e)
            {
                var inner = e is InvalidOperationException && e.InnerException != null ? e.InnerException : e;
                if (inner is TargetInvocationException && inner.InnerException != null) inner = inner.InnerException;
                error = inner is CommandException ? "error: " + inner.Message : "crash: " + inner.GetType().Name + ": " + inner.Message;
                if (!(inner is CommandException)) Log.Add(inner.ToString());
            }
            string screen = null;
            try { Ui.Send(_ => screen = Print(), null); }
            catch (CommandException e) { screen = e.Message + "\n"; }
            if (error != null) screen = error + "\n" + screen;
            return screen;
        }

        void Step(Action action)
        {
            int baseline = UiThread.Baseline();
            try { Ui.Send(_ => action(), null); }
            finally { Ui.WaitIdle(baseline); }
        }

        void Execute(string line)
        {
            var parts = line.Split(' ', 2);
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "": case "screen": Step(() => { }); break;
                case "tap": case "long": Step(() => Tap(rest, parts[0] == "long")); break;
                case "type":
                    {
                        var p = rest.Split(' ', 2);
                        Step(() => { if (!Need(p[0]).DoType(p.Length > 1 ? p[1] : "")) throw new CommandException(p[0] + " takes no text"); });
                        break;
                    }
                case "pick":
                    {
                        var p = rest.Split(' ');
                        Step(() => { if (!Need(p[0]).DoPick(Int(p.Last()))) throw new CommandException(p[0] + " has no item " + p.Last()); });
                        break;
                    }
                case "drag":
                    {
                        var p = rest.Split(' ');
                        Step(() => { if (!(Need(p[0]) is AndroidX.RecyclerView.Widget.RecyclerView list && p.Length == 3 && list.DoDrag(Int(p[1]), Int(p[2])))) throw new CommandException("no list " + p[0] + " with drag"); });
                        break;
                    }
                case "menu": Step(() => Menu(rest)); break;
                case "dialog":
                    Step(() =>
                    {
                        var o = TopOverlay ?? throw new CommandException("no dialog open");
                        if (!(int.TryParse(rest, out int i) ? o.DoItem(i) : o.DoButton(rest))) throw new CommandException("dialog has no " + rest);
                    });
                    break;
                case "pref": Step(() => { if (!Walk(v => v.DoPref(rest))) throw new CommandException("no preference " + rest); }); break;
                case "tab": Step(() => { if (!Walk(v => v.DoTab(Int(rest)))) throw new CommandException("no tab " + rest); }); break;
                case "date": Date(rest); break;
                case "result": Step(() => Result(rest)); break;
                case "open": Step(() => Open(rest)); break;
                case "intent": Step(() => IntentCommand(rest)); break;
                case "jobs": Step(RunJobs); break;
                case "back": Step(Back); break;
                case "quit": Step(() => { Overlays.Clear(); foreach (var a in Stack.ToList()) Finish(a); }); break;
                default: throw new CommandException("unknown command " + parts[0] + " (screen, tap, long, type, pick, menu, dialog, pref, tab, date, result, open, intent, jobs, back, quit)");
            }
        }

        static int Int(string s) => int.TryParse(s, out int i) ? i : throw new CommandException("not a number: " + s);

        // ---- activities ----

        internal Activity Top { get { lock (Stack) return Stack.LastOrDefault(a => !a.isFinishing); } }

        internal IOverlay TopOverlay => Overlays.LastOrDefault(o => o.Owner == null || o.Owner == Top);

        internal void Post(Action action) => Ui.Post(_ => action(), null);

        internal void StartActivity(Context from, Intent intent, Activity caller, int requestCode, Action<Result, Intent> callback)
        {
            var type = intent.ComponentType ?? Resolve(intent);
            if (type != null)
            {
                Post(() => Launch(type, intent, caller, requestCode, callback));
                return;
            }
            var chooser = intent.Action == Intent.ActionChooser;
            var target = chooser ? intent.GetParcelableExtra(Intent.ExtraIntent) as Intent ?? intent : intent;
            var action = target.Action;
            if (action == Intent.ActionOpenDocument || action == Intent.ActionGetContent || action == Intent.ActionCreateDocument)
            {
                var what = action == Intent.ActionCreateDocument ? "save document " + Screen.Q(target.GetStringExtra(Intent.ExtraTitle)) : "pick document";
                ShowExternal(new External { Text = what + " (" + (target.Type ?? "*/*") + ")  -> result ok <path> | result cancel", Intent = target, Callback = callback ?? ResultTo(caller, requestCode) });
                return;
            }
            var data = target.Data?.ToString();
            if (data != null && data.StartsWith("market:")) // no store app on the device
                throw new ActivityNotFoundException("No Activity found to handle " + target);
            if (action == Intent.ActionView && data != null && (data.StartsWith("http://") || data.StartsWith("https://")))
            {
                OpenBrowser(data, from as Activity);
                return;
            }
            if (action == Intent.ActionView || action == Intent.ActionSend || action == Intent.ActionSendto || action == Intent.ActionSendMultiple)
            {
                Notice("intent: " + Describe(target) + (chooser ? " (chooser " + Screen.Q(intent.GetStringExtra(Intent.ExtraTitle)) + ")" : ""));
                return;
            }
            throw new ActivityNotFoundException("No Activity found to handle " + target);
        }

        static Action<Result, Intent> ResultTo(Activity caller, int requestCode) =>
            caller == null || requestCode < 0 ? null : (r, d) => caller.DispatchActivityResult(requestCode, r, d);

        internal string Describe(Intent i)
        {
            var s = i.Action == Intent.ActionView ? "view" : i.Action == Intent.ActionSend ? "send" : i.Action == Intent.ActionSendMultiple ? "send" : i.Action == Intent.ActionSendto ? "mail" : i.Action;
            if (i.Data != null) s += " " + (ContentResolver.PathOf(i.Data) ?? i.Data.ToString());
            if (i.Type != null) s += " type=" + i.Type;
            foreach (var key in i.Extras?.KeySet() ?? new List<string>())
            {
                var v = i.Extras.Get(key);
                var text = v is Android.Net.Uri u ? ContentResolver.PathOf(u) ?? u.ToString() : v is string[] a ? string.Join(",", a) : v is System.Collections.IEnumerable e && !(v is string) ? string.Join(",", e.Cast<object>().Select(x => x is Android.Net.Uri xu ? ContentResolver.PathOf(xu) ?? xu.ToString() : x?.ToString())) : v?.ToString();
                s += " " + key.Replace("android.intent.extra.", "").ToLowerInvariant() + "=" + (text != null && (text.Contains(' ') || text.Contains('\n')) ? Screen.Q(text) : text);
            }
            return s;
        }

        Type Resolve(Intent intent)
        {
            if (intent.Action == null) return null;
            foreach (var t in App.GetTypes().Where(t => typeof(Activity).IsAssignableFrom(t)))
                foreach (var f in t.GetCustomAttributes<IntentFilterAttribute>())
                    if (f.Actions.Contains(intent.Action) && Matches(f, intent.Data) && (intent.Data != null || f.DataScheme == null && f.DataSchemes == null))
                        return t;
            return null;
        }

        static bool Matches(IntentFilterAttribute f, Android.Net.Uri data)
        {
            if (data == null) return true;
            var schemes = (f.DataSchemes ?? new string[0]).Concat(f.DataScheme != null ? new[] { f.DataScheme } : new string[0]).ToList();
            var hosts = (f.DataHosts ?? new string[0]).Concat(f.DataHost != null ? new[] { f.DataHost } : new string[0]).ToList();
            return schemes.Count > 0 && schemes.Contains(data.Scheme) && (hosts.Count == 0 || hosts.Contains(data.Host))
                && (f.DataPathPrefix == null || (data.Path ?? "").StartsWith(f.DataPathPrefix));
        }

        void Launch(Type type, Intent intent, Activity caller, int requestCode, Action<Result, Intent> callback)
        {
            var flags = intent.Flags;
            var attr = type.GetCustomAttribute<ActivityAttribute>();
            var prev = Top;
            var existing = Stack.LastOrDefault(a => a.GetType() == type && !a.isFinishing);
            bool singleTop = attr != null && attr.LaunchMode != Android.Content.PM.LaunchMode.Multiple || (flags & ActivityFlags.SingleTop) != 0;
            if (existing != null && (existing == prev && singleTop || (flags & ActivityFlags.ClearTop) != 0 && singleTop))
            {
                foreach (var a in Stack.SkipWhile(a => a != existing).Skip(1).ToList()) Finish(a);
                var resumed = Stack.LastOrDefault(a => a.state == Lifecycle.Resumed);
                if (resumed != null && resumed != existing) resumed.PerformPause();
                if (existing.state == Lifecycle.Resumed) existing.PerformPause();
                existing.PerformNewIntent(intent);
                Resume(existing);
                return;
            }
            var doomed = (flags & ActivityFlags.ClearTask) != 0 ? Stack.ToList() : (flags & ActivityFlags.ClearTop) != 0 && existing != null ? Stack.SkipWhile(a => a != existing).ToList() : new List<Activity>();
            foreach (var a in doomed) a.isFinishing = true;
            if (prev != null && prev.state == Lifecycle.Resumed) prev.PerformPause();
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Attach(Application, intent, caller, requestCode, callback ?? ResultTo(caller, requestCode));
            lock (Stack) Stack.Add(activity);
            activity.PerformCreate(null);
            if (activity.isFinishing) return;
            activity.PerformStart();
            activity.PerformResume();
            foreach (var a in doomed) Teardown(a);
            if (prev != null && !doomed.Contains(prev) && Stack.Contains(prev))
            {
                if (prev.state == Lifecycle.Paused) prev.PerformStop();
                if (prev.isFinishing || prev.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true) { prev.isFinishing = true; Teardown(prev); }
            }
        }

        // Activity.Finish: posted like Android, the caller below resumes and gets the result.
        internal void Finish(Activity activity)
        {
            if (activity.isFinishing && !Stack.Contains(activity)) return;
            activity.isFinishing = true;
            Post(() =>
            {
                if (!Stack.Contains(activity)) return;
                bool wasTop = Stack.LastOrDefault(a => a.state != Lifecycle.Destroyed && (a == activity || !a.isFinishing)) == activity;
                if (activity.state == Lifecycle.Resumed) activity.PerformPause();
                lock (Stack) Stack.Remove(activity);
                Overlays.RemoveAll(o => o.Owner == activity);
                activity.ResultCallback?.Invoke(activity.resultCode, activity.resultData);
                activity.ResultCallback = null;
                if (wasTop) Resume(Top);
                Teardown(activity);
            });
        }

        void Teardown(Activity a)
        {
            lock (Stack) Stack.Remove(a);
            Overlays.RemoveAll(o => o.Owner == a);
            if (a.state == Lifecycle.Resumed) a.PerformPause();
            if (a.state == Lifecycle.Paused || a.state == Lifecycle.Started) a.PerformStop();
            if (a.state != Lifecycle.Destroyed) a.PerformDestroy();
        }

        void Resume(Activity a)
        {
            if (a == null || external != null) return;
            if (a.state == Lifecycle.Stopped) { a.PerformRestart(); a.PerformStart(); }
            else if (a.state == Lifecycle.Created) a.PerformStart();
            if (a.state != Lifecycle.Resumed) a.PerformResume();
        }

        void ShowExternal(External e)
        {
            external = e;
            Post(() =>
            {
                var top = Top;
                if (top?.state == Lifecycle.Resumed) top.PerformPause();
                if (top?.state == Lifecycle.Paused) top.PerformStop();
            });
        }

        void CloseExternal()
        {
            external = null;
            BrowserUrl = null;
            Resume(Top);
        }

        internal void OpenBrowser(string url, Activity from)
        {
            Notice("browser: " + url);
            BrowserUrl = url;
            if (external == null) ShowExternal(new External { Text = "browser " + url + "  -> open <redirect uri> | back" });
            else external.Text = "browser " + url + "  -> open <redirect uri> | back";
        }

        internal void Notice(string line)
        {
            lock (notices) notices.Add(line);
            Log.Add(line);
        }

        internal void ShowOverlay(IOverlay o)
        {
            Overlays.Remove(o);
            Overlays.Add(o);
        }

        internal void HideOverlay(IOverlay o) => Overlays.Remove(o);

        void Crash(Exception e)
        {
            Log.Add("crash: " + e);
            Notice("crash: " + e.GetType().Name + ": " + e.Message);
        }

        // ---- commands ----

        IEnumerable<View> Roots()
        {
            var o = TopOverlay;
            if (o?.Root != null) yield return o.Root;
            if (o != null && o.Root == null) yield break;
            if (Top?.DecorView != null && o == null) yield return Top.DecorView;
        }

        internal static IEnumerable<View> Visible(View root)
        {
            if (root == null || root.Visibility != ViewStates.Visible) yield break;
            yield return root;
            if (root is ViewGroup g)
                foreach (var c in g.Children.ToList())
                    foreach (var v in Visible(c)) yield return v;
        }

        bool Walk(Func<View, bool> action) => Roots().SelectMany(Visible).Any(action);

        View Find(string key, IEnumerable<View> roots = null)
        {
            var views = (roots ?? Roots()).SelectMany(Visible).ToList();
            return views.FirstOrDefault(v => v.Id != 0 && v.Id != -1 && Res.Name(v.Id) == key)
                ?? views.FirstOrDefault(v => string.Equals(v.ScreenText, key, StringComparison.OrdinalIgnoreCase))
                ?? views.FirstOrDefault(v => v.ScreenText != null && v.ScreenText.StartsWith(key, StringComparison.OrdinalIgnoreCase));
        }

        View Need(string key) => Find(key) ?? throw new CommandException("no view " + key + " on the screen");

        void Tap(string rest, bool longPress)
        {
            View target = null;
            var words = rest.Split(' ');
            if (words.Length > 1 && int.TryParse(words.Last(), out int row))
            {
                var key = string.Join(" ", words.Take(words.Length - 1));
                var list = Find(key);
                if (list != null && list.RowCount >= 0)
                    target = list.RowView(row) ?? throw new CommandException(key + " has no row " + row);
                else
                    foreach (var l in Roots().SelectMany(Visible).Where(v => v.RowCount > row))
                        if ((target = Find(key, new[] { l.RowView(row) })) != null) break;
            }
            target ??= Need(rest);
            for (var v = target; v != null; v = v.Parent as View)
                if (longPress ? v.HasLongClick : v.HasClick)
                {
                    if (!v.Enabled) throw new CommandException(rest + " is disabled");
                    if (longPress) v.PerformLongClick(); else v.PerformClick();
                    return;
                }
            throw new CommandException(rest + " does not react to " + (longPress ? "a long press" : "a tap"));
        }

        void Menu(string key)
        {
            if (TopOverlay != null)
            {
                if (!TopOverlay.DoMenu(key)) throw new CommandException("no menu item " + key);
                return;
            }
            var top = Top ?? throw new CommandException("no activity");
            var item = MenuPopup.Find(top.OptionsMenu, key);
            if (item != null)
            {
                if (!item.IsEnabled) throw new CommandException(key + " is disabled");
                if (item.HasSubMenu) ShowOverlay(new MenuPopup(top, item.SubMenu, i => top.PerformOptionsItemSelected(i)));
                else top.PerformOptionsItemSelected(item);
                return;
            }
            if (!Walk(v => v.DoMenu(key))) throw new CommandException("no menu item " + key);
        }

        void Date(string rest)
        {
            var p = rest.Split(' ');
            if (!DateTime.TryParseExact(p.Last(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw new CommandException("date: yyyy-mm-dd");
            bool done = false;
            Step(() =>
            {
                if (TopOverlay != null && TopOverlay.DoDate(date)) { done = true; return; }
                if (p.Length < 2) throw new CommandException("no date picker open");
                var v = Need(p[0]);
                if (v.DoDate(date)) { done = true; return; }
                Tap(p[0], false);
            });
            if (!done) Step(() => { if (!(TopOverlay?.DoDate(date) ?? false)) throw new CommandException(p[0] + " opened no date picker"); });
        }

        void Result(string rest)
        {
            var e = external ?? throw new CommandException("no picker is waiting for a result");
            if (e.Intent == null) throw new CommandException("the browser is open: open <uri> or back");
            var p = rest.Split(' ', 2);
            Intent data = null;
            var result = Android.App.Result.Canceled;
            if (p[0] == "ok")
            {
                if (p.Length < 2) throw new CommandException("result ok <path>");
                var path = Path.GetFullPath(p[1]);
                if (e.Intent.Action == Intent.ActionCreateDocument)
                {
                    if (Directory.Exists(path)) path = Path.Combine(path, e.Intent.GetStringExtra(Intent.ExtraTitle) ?? "document");
                    File.WriteAllBytes(path, new byte[0]);
                }
                else if (!File.Exists(path)) throw new CommandException("no file " + path);
                data = new Intent().SetData(ContentResolver.UriFor("com.android.externalstorage.documents", path));
                result = Android.App.Result.Ok;
            }
            else if (p[0] != "cancel") throw new CommandException("result ok <path> | result cancel");
            CloseExternalFor(e, result, data);
        }

        void CloseExternalFor(External e, Result result, Intent data)
        {
            var caller = Top;
            if (caller != null && caller.state == Lifecycle.Stopped) { caller.PerformRestart(); caller.PerformStart(); }
            external = null;
            BrowserUrl = null;
            e.Callback?.Invoke(result, data);
            if (caller != null && caller.state != Lifecycle.Resumed) caller.PerformResume();
        }

        void Open(string uri)
        {
            var data = Android.Net.Uri.Parse(uri);
            var intent = new Intent(Intent.ActionView, data).AddCategory(Intent.CategoryBrowsable);
            var type = Resolve(intent);
            if (type == null)
            {
                if (uri.StartsWith("http")) { OpenBrowser(uri, Top); return; }
                throw new CommandException("no activity handles " + uri);
            }
            external = null;
            BrowserUrl = null;
            Launch(type, intent, null, -1, null);
        }

        // intent <action> key=value key2=value with spaces ...: a value runs until the next " key=" (JSON may contain spaces); quotes around it go.
        void IntentCommand(string rest)
        {
            var p = System.Text.RegularExpressions.Regex.Split(rest, @"\s+(?=[A-Za-z_][A-Za-z0-9_.]*=)");
            var action = p[0].Trim();
            var intent = new Intent(action);
            foreach (var kv in p.Skip(1))
            {
                var i = kv.IndexOf('=');
                var v = kv.Substring(i + 1).Trim();
                if (v.Length > 1 && v[0] == '\'' && v[v.Length - 1] == '\'') v = v.Substring(1, v.Length - 2);
                intent.PutExtra(kv.Substring(0, i), v);
            }
            var type = Resolve(intent) ?? throw new CommandException("no activity handles " + action);
            if (type.GetCustomAttribute<ActivityAttribute>()?.Exported == false) throw new CommandException(type.Name + " is not exported");
            external = null;
            BrowserUrl = null;
            Launch(type, intent, null, -1, null);
        }

        void RunJobs()
        {
            if (Jobs.Count == 0) { Notice("jobs: none scheduled"); return; }
            foreach (var job in Jobs.Values.ToList())
            {
                var service = (Android.App.Job.JobService)Activator.CreateInstance(job.Service.Type);
                service.Attach(Application);
                service.OnCreate();
                Notice("job " + job.Id + ": " + job.Service.Type.Name + " started");
                service.OnStartJob(new Android.App.Job.JobParameters(job));
            }
        }

        void Back()
        {
            if (TopOverlay != null) { TopOverlay.DoBack(); return; }
            if (external != null)
            {
                var e = external;
                if (e.Intent != null) CloseExternalFor(e, Android.App.Result.Canceled, null);
                else CloseExternal();
                return;
            }
            (Top ?? throw new CommandException("no activity")).OnBackPressed();
        }

        // ---- screen ----

        string Print()
        {
            var s = new Screen();
            var top = Top;
            if (top == null) s.Line("(no activity: the app is closed)");
            else
            {
                s.Line("== " + top.GetType().Name + (string.IsNullOrEmpty(top.Title) ? "" : ": " + top.Title) + " ==");
                var menu = MenuPopup.Items(top.OptionsMenu);
                if (menu.Length > 0) s.Line("menu: " + menu);
                s.View(top.DecorView);
            }
            foreach (var o in Overlays.Where(o => o.Owner == null || o.Owner == top)) o.Describe(s);
            lock (notices)
            {
                foreach (var n in notices) s.Line(n);
                notices.Clear();
            }
            if (external != null) s.Line("(outside the app: " + external.Text + ")");
            return s.ToString();
        }
    }

    // Each boot is a new app process: the app and its libraries are loaded afresh, so their statics start anew; the device is shared.
    sealed class AppProcess : System.Runtime.Loader.AssemblyLoadContext
    {
        readonly string dir;

        public AppProcess(string dir) : base("app")
        {
            this.dir = dir;
        }

        protected override Assembly Load(AssemblyName name)
        {
            string path = Path.Combine(dir, name.Name + ".dll");
            return name.Name != typeof(AppProcess).Assembly.GetName().Name && File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }
}
