// Stand-in for Mono.Android (Android.App): activities, application, dialogs, services, notifications; driven by StandIn.Device.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using StandIn;

namespace Android.App
{
    public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public bool Exported { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Permission { get; set; }
        public bool Exported { get; set; }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string[] DataSchemes { get; set; }
        public string DataHost { get; set; }
        public string[] DataHosts { get; set; }
        public string DataPathPrefix { get; set; }
        public string Label { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name) { Name = name; }
        public string Name { get; }
        public string Value { get; set; }
        public string Resource { get; set; }
    }

    public class Application : ContextWrapper
    {
        readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

        public Application() : base(null) { }
        public Application(IntPtr handle, JniHandleOwnership transfer) : base(null) { }

        public static Context Context => Device.Current?.Application;

        public virtual void OnCreate() { }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Add(callback);

        internal void Dispatch(Action<IActivityLifecycleCallbacks> call)
        {
            foreach (var c in callbacks.ToList()) call(c);
        }

        public interface IActivityLifecycleCallbacks : IJavaObject
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }
    }

    public class Activity : ContextThemeWrapper
    {
        internal Lifecycle state = Lifecycle.Destroyed;
        internal bool isFinishing, started;
        internal Result resultCode = Result.Canceled;
        internal Intent resultData;
        internal Action<Result, Intent> ResultCallback;
        internal FrameLayout DecorView;
        IMenu optionsMenu;
        bool menuDirty = true;
        string title;

        public Activity() : base(null) { }
        public Activity(IntPtr handle, JniHandleOwnership transfer) : base(null) { }

        internal void Attach(Context app, Intent intent, Activity caller, int requestCode, Action<Result, Intent> callback)
        {
            AttachBaseContext(app);
            Intent = intent;
            ResultCallback = callback;
            DecorView = new FrameLayout(this) { Id = Android.Resource.Id.Content };
            DecorView.window = Window = new Window(this, DecorView);
            title = GetType().GetCustomAttributes(typeof(ActivityAttribute), false).OfType<ActivityAttribute>().FirstOrDefault()?.Label ?? Xamarin.Essentials.AppInfo.Name;
            if (title != null && title.StartsWith("@")) title = Device.Current.Res.Text(title, null);
        }

        public Intent Intent { get; set; }
        public Window Window { get; private set; }
        public Application Application => Device.Current.Application;
        public bool IsFinishing => isFinishing;
        public bool IsDestroyed => state == Lifecycle.Destroyed && started;
        public View CurrentFocus => Window?.focus;
        public virtual MenuInflater MenuInflater => new MenuInflater(this);
        public LayoutInflater LayoutInflater => LayoutInflater.From(this);
        public string Title { get => title; set { title = value; OnTitleChanged(value); } }
        public void SetTitle(int resId) => Title = GetString(resId);
        internal virtual void OnTitleChanged(string value) { }

        public virtual void SetContentView(int layoutResId)
        {
            DecorView.RemoveAllViews();
            LayoutInflater.From(this).Inflate(layoutResId, DecorView, true);
        }

        public virtual void SetContentView(View view)
        {
            DecorView.RemoveAllViews();
            DecorView.AddView(view);
        }

        public T FindViewById<T>(int id) where T : View => DecorView.FindViewById<T>(id);
        public View FindViewById(int id) => DecorView.FindViewById(id);

        public override void StartActivity(Intent intent) => Device.Current.StartActivity(this, intent, this, -1, null);
        public override void StartActivity(Type type) => StartActivity(new Intent(this, type));
        public virtual void StartActivityForResult(Intent intent, int requestCode) => Device.Current.StartActivity(this, intent, this, requestCode, null);
        internal void StartForResult(Intent intent, Action<Result, Intent> callback) => Device.Current.StartActivity(this, intent, this, -1, callback);

        public void SetResult(Result resultCode) => SetResult(resultCode, null);
        public void SetResult(Result resultCode, Intent data)
        {
            this.resultCode = resultCode;
            resultData = data;
        }

        public virtual void Finish() => Device.Current.Finish(this);

        public void RunOnUiThread(Action action)
        {
            if (Device.Current.Ui.IsCurrent) action();
            else Device.Current.Post(action);
        }

        public void InvalidateOptionsMenu() => menuDirty = true;

        internal IMenu OptionsMenu
        {
            get
            {
                if (menuDirty && state == Lifecycle.Resumed)
                {
                    menuDirty = false;
                    optionsMenu = new StandIn.Menu(this);
                    if (!CreateOptionsMenu(optionsMenu) || !OnPrepareOptionsMenu(optionsMenu)) optionsMenu = new StandIn.Menu(this);
                }
                return optionsMenu;
            }
        }

        internal virtual bool CreateOptionsMenu(IMenu menu) => OnCreateOptionsMenu(menu);
        internal virtual bool PerformOptionsItemSelected(IMenuItem item) => ((StandIn.MenuItem)item).Invoke() || OnOptionsItemSelected(item);

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnBackPressed() => Finish();

        protected virtual void OnCreate(Bundle savedInstanceState) => Application?.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
        protected virtual void OnStart() => Application?.Dispatch(c => c.OnActivityStarted(this));
        protected virtual void OnRestart() { }
        protected virtual void OnResume() => Application?.Dispatch(c => c.OnActivityResumed(this));
        protected virtual void OnPause() => Application?.Dispatch(c => c.OnActivityPaused(this));
        protected virtual void OnStop() => Application?.Dispatch(c => c.OnActivityStopped(this));
        protected virtual void OnDestroy() => Application?.Dispatch(c => c.OnActivityDestroyed(this));
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }

        // Called by the device after each lifecycle method: FragmentActivity moves its fragments along here.
        internal virtual void OnLifecycle(Lifecycle state) { }

        void To(Lifecycle s, Action call)
        {
            state = s;
            call();
            OnLifecycle(s);
        }

        internal void PerformCreate(Bundle b) { started = true; To(Lifecycle.Created, () => OnCreate(b)); }
        internal void PerformStart() => To(Lifecycle.Started, OnStart);
        internal void PerformRestart() => OnRestart();
        internal void PerformResume() { To(Lifecycle.Resumed, OnResume); menuDirty = true; }
        internal void PerformPause() => To(Lifecycle.Paused, OnPause);
        internal void PerformStop() => To(Lifecycle.Stopped, OnStop);
        internal void PerformDestroy() => To(Lifecycle.Destroyed, OnDestroy);
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        internal void DispatchActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    public interface IDialogInterface : IJavaObject
    {
        void Cancel();
        void Dismiss();
    }

    public interface IDialogInterfaceOnClickListener : IJavaObject
    {
        void OnClick(IDialogInterface dialog, int which);
    }

    public interface IDialogInterfaceOnDismissListener : IJavaObject
    {
        void OnDismiss(IDialogInterface dialog);
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public class Dialog : Java.Lang.Object, IDialogInterface, IOverlay
    {
        internal readonly FrameLayout content;
        internal string title;
        bool created, cancelable = true;
        IDialogInterfaceOnDismissListener dismissListener;

        public Dialog(Context context) : this(context, 0) { }
        public Dialog(Context context, int themeResId)
        {
            Context = context;
            content = new FrameLayout(context);
            Window = content.window = new Window(context, content);
        }

        public Context Context { get; }
        public Window Window { get; }
        public bool IsShowing { get; private set; }
        public event EventHandler DismissEvent, CancelEvent, ShowEvent;

        public virtual void SetContentView(View view)
        {
            content.RemoveAllViews();
            content.AddView(view);
        }

        public void SetContentView(int layoutResId)
        {
            content.RemoveAllViews();
            LayoutInflater.From(Context).Inflate(layoutResId, content, true);
        }

        public T FindViewById<T>(int id) where T : View
        {
            EnsureCreated();
            return content.FindViewById<T>(id);
        }

        public virtual void SetTitle(int titleId) => title = Context.GetString(titleId);
        public virtual void SetTitle(Java.Lang.ICharSequence text) => title = text?.ToString();
        public void SetTitle(string text) => title = text;
        public void SetCancelable(bool flag) => cancelable = flag;

        internal void EnsureCreated()
        {
            if (created) return;
            created = true;
            OnCreate(null);
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnStop() { }

        public virtual void Show()
        {
            EnsureCreated();
            if (IsShowing) return;
            IsShowing = true;
            OnStart();
            Device.Current.ShowOverlay(this);
            ShowEvent?.Invoke(this, EventArgs.Empty);
        }

        public virtual void Dismiss()
        {
            if (!IsShowing) return;
            IsShowing = false;
            Device.Current.HideOverlay(this);
            OnStop();
            Device.Current.Post(() =>
            {
                DismissEvent?.Invoke(this, EventArgs.Empty);
                dismissListener?.OnDismiss(this);
                OnDismissed();
            });
        }

        public virtual void Cancel()
        {
            CancelEvent?.Invoke(this, EventArgs.Empty);
            OnCanceled();
            Dismiss();
        }


        // Hooks for DialogFragment (AndroidX): called after a cancel / after the dismiss listeners ran.
        internal virtual void OnCanceled() { }
        internal virtual void OnDismissed() { }

        // Screen and command hooks (AlertDialog and the date picker override them).
        internal virtual void DescribeDialog(Screen s)
        {
            s.Line("-- dialog" + (title != null ? ": " + title : "") + " --");
            s.Nested(() => s.View(content));
        }

        internal virtual bool DoButton(string which) => false;
        internal virtual bool DoItem(int index) => false;
        internal virtual bool DoMenu(string idOrTitle) => false;
        internal virtual bool DoDate(DateTime date) => false;
        internal virtual void DoBack() { if (cancelable) Cancel(); }

        Activity IOverlay.Owner => ContextWrapper.ActivityOf(Context);
        View IOverlay.Root => content;
        void IOverlay.Describe(Screen s) => DescribeDialog(s);
        bool IOverlay.DoButton(string which) => DoButton(which);
        bool IOverlay.DoItem(int index) => DoItem(index);
        bool IOverlay.DoMenu(string idOrTitle) => DoMenu(idOrTitle);
        bool IOverlay.DoDate(DateTime date) => DoDate(date);
        void IOverlay.DoBack() => DoBack();
    }

    public class Service : ContextWrapper
    {
        public Service() : base(null) { }
        internal void Attach(Context app) => AttachBaseContext(app);
        public virtual void OnCreate() { }
        public virtual void OnDestroy() { }
    }

    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }

    public class Notification : Java.Lang.Object
    {
        internal string Title, Text;
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; }
        public string Id { get; }
        public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes) { }
    }

    public class NotificationManager : Java.Lang.Object
    {
        readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();
        public NotificationChannel GetNotificationChannel(string channelId) => channels.TryGetValue(channelId, out var c) ? c : null;
        public void CreateNotificationChannel(NotificationChannel channel) => channels[channel.Id] = channel;
        public void Notify(int id, Notification notification) => Device.Current.Notice("notification: " + (notification.Title != null ? notification.Title + ": " : "") + notification.Text);
    }
}
