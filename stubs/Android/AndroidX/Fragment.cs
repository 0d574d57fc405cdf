// Stand-in for AndroidX.Fragment and AndroidX.Activity (fragments, their manager and transactions, dialog fragments, activity results): called members only; no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using AndroidX.Activity.Result;
using AndroidX.Activity.Result.Contract;

namespace AndroidX.Fragment.App
{
    public class Fragment : Java.Lang.Object
    {
        internal const int Initial = 0, Created = 1, ViewCreated = 2, Started = 3, Resumed = 4;
        internal int State, MaxState = Resumed;
        internal FragmentManager Manager;
        internal ViewGroup Container;
        FragmentManager child;

        public FragmentActivity Activity { get; private set; }
        public Context Context => Activity;
        public Bundle Arguments { get; set; }
        public string Tag { get; internal set; }
        public int Id { get; internal set; }
        public View View { get; private set; }
        public bool IsAdded => Manager != null && State > Initial;
        public Resources Resources => RequireContext().Resources;
        public FragmentManager ChildFragmentManager => child ??= new FragmentManager(null, this);

        public FragmentActivity RequireActivity() => Activity ?? throw new Java.Lang.IllegalStateException("Fragment " + this + " not attached to an activity.");
        public Context RequireContext() => RequireActivity();
        public string GetString(int resId) => RequireContext().GetString(resId);
        public void StartActivity(Intent intent) => RequireActivity().StartActivity(intent);

        public ActivityResultLauncher RegisterForActivityResult(ActivityResultContract contract, IActivityResultCallback callback)
        {
            if (State > Created)
            {
                throw new Java.Lang.IllegalStateException("Fragment " + this + " is attempting to registerForActivityResult after being created. Fragments must call registerForActivityResult() before they are created (i.e. initialization, onAttach(), or onCreate()).");
            }
            return new ActivityResultLauncher(() => RequireActivity(), contract, callback);
        }

        public virtual void OnAttach(Context context) { }
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
        public virtual void OnStart() { }
        public virtual void OnResume() { }
        public virtual void OnPause() { }
        public virtual void OnStop() { }
        public virtual void OnDestroyView() { }
        public virtual void OnDestroy() { }

        // Steps the fragment up or down its lifecycle to the target state.
        internal void MoveTo(int target)
        {
            while (State < target)
            {
                switch (State)
                {
                    case Initial:
                        Activity = Manager.Host;
                        OnAttach(Activity);
                        OnCreate(null);
                        break;
                    case Created:
                        CreateView();
                        break;
                    case ViewCreated:
                        OnStart();
                        break;
                    case Started:
                        OnResume();
                        break;
                }
                State++;
                child?.Dispatch();
            }
            while (State > target)
            {
                State--;
                child?.Dispatch();
                switch (State)
                {
                    case Started:
                        OnPause();
                        break;
                    case ViewCreated:
                        OnStop();
                        break;
                    case Created:
                        DestroyView();
                        break;
                    case Initial:
                        OnDestroy();
                        Activity = null;
                        break;
                }
            }
        }

        internal virtual void CreateView()
        {
            View = OnCreateView(LayoutInflater.From(Activity), Container, null);
            if (View != null)
            {
                Container?.AddView(View);
                OnViewCreated(View, null);
            }
        }

        internal virtual void DestroyView()
        {
            OnDestroyView();
            if (View != null)
            {
                (View.Parent as ViewGroup)?.RemoveView(View);
            }
            View = null;
        }
    }

    public class FragmentActivity : Android.App.Activity
    {
        internal int HostState = Fragment.Created;
        FragmentManager manager;

        public FragmentManager SupportFragmentManager => manager ??= new FragmentManager(this, null);

        public ActivityResultLauncher RegisterForActivityResult(ActivityResultContract contract, IActivityResultCallback callback)
            => new ActivityResultLauncher(() => this, contract, callback);

        // The device calls this after each lifecycle method; the fragments follow their activity.
        internal override void OnLifecycle(StandIn.Lifecycle state)
        {
            HostState = state switch
            {
                StandIn.Lifecycle.Created => Fragment.Created,
                StandIn.Lifecycle.Started or StandIn.Lifecycle.Paused => Fragment.Started,
                StandIn.Lifecycle.Resumed => Fragment.Resumed,
                StandIn.Lifecycle.Stopped => Fragment.ViewCreated,
                _ => Fragment.Initial,
            };
            SupportFragmentManager.Dispatch();
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        readonly FragmentActivity host;
        readonly Fragment parent;
        readonly List<Fragment> added = new List<Fragment>();

        internal FragmentManager(FragmentActivity host, Fragment parent)
        {
            this.host = host;
            this.parent = parent;
        }

        internal FragmentActivity Host => parent?.Activity ?? host;

        public IList<Fragment> Fragments => added.ToList();

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        int Target => parent?.State ?? host.HostState;

        // Moves every added fragment to the state its host allows.
        internal void Dispatch()
        {
            foreach (var f in added.ToList())
            {
                f.MoveTo(Math.Min(Target, f.MaxState));
            }
        }

        // commit() runs after the current UI work, like Android's posted transactions; commitNow() at once.
        internal void Enqueue(List<(bool add, Fragment fragment, bool replace)> ops, bool now)
        {
            var ui = SynchronizationContext.Current;
            if (now || ui == null)
            {
                Run(ops);
            }
            else
            {
                ui.Post(_ => Run(ops), null);
            }
        }

        void Run(List<(bool add, Fragment fragment, bool replace)> ops)
        {
            foreach (var (add, f, replace) in ops)
            {
                if (replace)
                {
                    added.Where(x => x.Id == f.Id).ToList().ForEach(Remove);
                }
                if (add)
                {
                    Add(f);
                }
                else
                {
                    Remove(f);
                }
            }
        }

        internal void Add(Fragment f)
        {
            if (added.Contains(f))
            {
                throw new Java.Lang.IllegalStateException("Fragment already added: " + f);
            }
            if (f.Id != 0)
            {
                f.Container = (parent == null ? Host.FindViewById(f.Id) : parent.View?.FindViewById(f.Id)) as ViewGroup
                    ?? throw new Java.Lang.IllegalArgumentException("No view found for id 0x" + f.Id.ToString("x") + " for fragment " + f);
            }
            f.Manager = this;
            added.Add(f);
            f.MoveTo(Math.Min(Target, f.MaxState));
        }

        void Remove(Fragment f)
        {
            if (added.Remove(f))
            {
                f.MoveTo(Fragment.Initial);
                f.Manager = null;
                f.Container = null;
            }
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager manager;
        readonly List<(bool add, Fragment fragment, bool replace)> ops = new List<(bool, Fragment, bool)>();
        bool committed;

        internal FragmentTransaction(FragmentManager manager)
        {
            this.manager = manager;
        }

        FragmentTransaction Op(bool add, Fragment f, int containerId, string tag, bool replace = false)
        {
            if (add)
            {
                f.Id = containerId;
                f.Tag = tag;
            }
            ops.Add((add, f, replace));
            return this;
        }

        public FragmentTransaction Add(Fragment fragment, string tag) => Op(true, fragment, 0, tag);
        public FragmentTransaction Add(int containerViewId, Fragment fragment) => Op(true, fragment, containerViewId, null);
        public FragmentTransaction Remove(Fragment fragment) => Op(false, fragment, 0, null);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Op(true, fragment, containerViewId, null, true);

        void Commit(bool now)
        {
            if (committed)
            {
                throw new Java.Lang.IllegalStateException("commit already called");
            }
            committed = true;
            manager.Enqueue(ops, now);
        }

        public int Commit()
        {
            Commit(false);
            return 0;
        }

        public int CommitAllowingStateLoss() => Commit();
        public void CommitNowAllowingStateLoss() => Commit(true);
    }

    public class DialogFragment : Fragment
    {
        bool cancelable = true, dismissed;

        public Dialog Dialog { get; private set; }

        public bool Cancelable
        {
            get => cancelable;
            set
            {
                cancelable = value;
                Dialog?.SetCancelable(value);
            }
        }

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(RequireContext());
        public virtual void SetupDialog(Dialog dialog, int style) { }

        public void Show(FragmentManager manager, string tag) => manager.BeginTransaction().Add(this, tag).Commit();
        public void Dismiss() => DismissInternal(false);
        public void DismissAllowingStateLoss() => DismissInternal(false);

        // Closing the dialog (a button, back, Dismiss) removes the fragment, as Android's DialogFragment does.
        void DismissInternal(bool fromDialog)
        {
            if (dismissed)
            {
                return;
            }
            dismissed = true;
            if (!fromDialog)
            {
                Dialog?.Dismiss();
            }
            Manager?.BeginTransaction().Remove(this).CommitAllowingStateLoss();
        }

        void OnDialogDismissed(object sender, EventArgs e) => DismissInternal(true);

        internal override void CreateView()
        {
            dismissed = false;
            Dialog = OnCreateDialog(null);
            SetupDialog(Dialog, 0);
            Dialog.SetCancelable(cancelable);
            Dialog.DismissEvent += OnDialogDismissed;
            base.CreateView();
            if (View != null)
            {
                Dialog.SetContentView(View);
            }
        }

        internal override void DestroyView()
        {
            if (Dialog != null)
            {
                Dialog.DismissEvent -= OnDialogDismissed;
                Dialog.Dismiss();
            }
            base.DestroyView();
            Dialog = null;
        }

        public override void OnStart()
        {
            base.OnStart();
            Dialog?.Show();
        }
    }
}

namespace AndroidX.Activity.Result
{
    public interface IActivityResultCallback : Android.Runtime.IJavaObject
    {
        void OnActivityResult(Java.Lang.Object result);
    }

    public class ActivityResult : Java.Lang.Object
    {
        public ActivityResult(int resultCode, Intent data)
        {
            ResultCode = resultCode;
            Data = data;
        }

        public int ResultCode { get; }
        public Intent Data { get; }
    }

    public class ActivityResultLauncher : Java.Lang.Object
    {
        readonly Func<AndroidX.Fragment.App.FragmentActivity> activity;
        readonly ActivityResultContract contract;
        readonly IActivityResultCallback callback;

        internal ActivityResultLauncher(Func<AndroidX.Fragment.App.FragmentActivity> activity, ActivityResultContract contract, IActivityResultCallback callback)
        {
            this.activity = activity;
            this.contract = contract;
            this.callback = callback;
        }

        public void Launch(Java.Lang.Object input)
        {
            var host = activity();
            host.StartForResult(contract.CreateIntent(host, input), (code, data) => callback.OnActivityResult(contract.ParseResult((int)code, data)));
        }
    }
}

namespace AndroidX.Activity.Result.Contract
{
    public abstract class ActivityResultContract : Java.Lang.Object
    {
        public abstract Intent CreateIntent(Context context, Java.Lang.Object input);
        public abstract Java.Lang.Object ParseResult(int resultCode, Intent intent);
    }

    public sealed class ActivityResultContracts
    {
        public class StartActivityForResult : ActivityResultContract
        {
            public override Intent CreateIntent(Context context, Java.Lang.Object input) => (Intent)input;
            public override Java.Lang.Object ParseResult(int resultCode, Intent intent) => new ActivityResult(resultCode, intent);
        }
    }
}
