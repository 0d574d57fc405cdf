// Stand-in for AndroidX.Preference (PreferenceFragmentCompat, Preference, ListPreference, PreferenceScreen, PreferenceManager): called members only; preference xml inflated, preferences listed on the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using AndroidX.AppCompat.App;
using StandIn;

namespace AndroidX.Preference
{
    public class PreferenceManager : Java.Lang.Object
    {
        internal PreferenceManager(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public PreferenceScreen PreferenceScreen { get; internal set; }
        public ISharedPreferences SharedPreferences => GetDefaultSharedPreferences(Context);

        public static ISharedPreferences GetDefaultSharedPreferences(Context context) => context.GetSharedPreferences(context.PackageName + "_preferences", FileCreationMode.Private);

        // preference xml: PreferenceScreen, Preference, ListPreference (or an app class by its full name).
        internal Preference Inflate(XElement e, PreferenceGroup into)
        {
            var name = e.Name.LocalName.Replace("androidx.preference.", "");
            var type = typeof(Preference).Assembly.GetType("AndroidX.Preference." + name) ?? Device.Current.App.GetType(e.Name.LocalName)
                ?? throw new InflateException("Binary XML file: Error inflating class " + e.Name.LocalName);
            var p = into ?? (Preference)Activator.CreateInstance(type, Context, new Attrs(e, Context));
            if (p is PreferenceGroup g)
            {
                foreach (var child in e.Elements())
                {
                    g.AddPreference(Inflate(child, null));
                }
            }
            return p;
        }
    }

    public class Preference : Java.Lang.Object
    {
        internal const int DefaultOrder = int.MaxValue;
        internal int Order = DefaultOrder;
        internal string DefaultValue;
        string summary;
        ISummaryProvider summaryProvider;

        public Preference(Context context, IAttributeSet attrs)
        {
            Context = context;
            if (attrs is Attrs a)
            {
                Key = a.Get("key");
                Title = a.Text("title");
                summary = a.Text("summary");
                Enabled = a.Bool("enabled", true);
                Visible = a.Bool("isPreferenceVisible", true);
                Persistent = a.Bool("persistent", true);
                DefaultValue = a.Get("defaultValue");
            }
        }

        public Context Context { get; }
        public string Key { get; set; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public bool Persistent { get; set; } = true;
        public PreferenceManager PreferenceManager { get; internal set; }
        public PreferenceGroup Parent { get; internal set; }
        public ISharedPreferences SharedPreferences => PreferenceManager?.SharedPreferences;

        public string Summary
        {
            get => summaryProvider != null ? summaryProvider.ProvideSummary(this) : summary;
            set
            {
                if (summaryProvider != null)
                {
                    throw new Java.Lang.IllegalStateException("Preference already has a SummaryProvider set.");
                }
                summary = value;
            }
        }

        public ISummaryProvider SummaryProvider { get => summaryProvider; set => summaryProvider = value; }

        public event EventHandler<PreferenceClickEventArgs> PreferenceClick;
        public event EventHandler<PreferenceChangeEventArgs> PreferenceChange;

        public bool CallChangeListener(Java.Lang.Object newValue)
        {
            var e = new PreferenceChangeEventArgs(true, this, newValue);
            PreferenceChange?.Invoke(this, e);
            return e.Handled;
        }

        protected virtual void OnClick() { }

        internal virtual void OnAttached() { }

        internal bool ShouldPersist => PreferenceManager != null && Persistent && Key != null;

        internal void PerformClick()
        {
            if (!Enabled)
            {
                throw new CommandException(Key + " is disabled");
            }
            OnClick();
            PreferenceClick?.Invoke(this, new PreferenceClickEventArgs(true, this));
        }

        internal virtual void Describe(Screen s) => s.Line("pref " + Key + ": " + Screen.Q(Title) + (string.IsNullOrEmpty(Summary) ? "" : " - " + Screen.Q(Summary)) + (Enabled ? "" : " (disabled)"));

        public interface ISummaryProvider : IJavaObject
        {
            string ProvideSummary(Preference preference);
        }

        public class PreferenceClickEventArgs : EventArgs
        {
            public PreferenceClickEventArgs(bool handled, Preference preference)
            {
                Handled = handled;
                Preference = preference;
            }

            public bool Handled { get; set; }
            public Preference Preference { get; }
        }

        public class PreferenceChangeEventArgs : EventArgs
        {
            public PreferenceChangeEventArgs(bool handled, Preference preference, Java.Lang.Object newValue)
            {
                Handled = handled;
                Preference = preference;
                NewValue = newValue;
            }

            public bool Handled { get; set; }
            public Preference Preference { get; }
            public Java.Lang.Object NewValue { get; }
        }
    }

    public class PreferenceGroup : Preference
    {
        readonly List<Preference> list = new List<Preference>();
        int nextOrder;

        public PreferenceGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public int PreferenceCount => list.Count;
        public Preference GetPreference(int index) => list[index];

        // Kept sorted by order: a preference keeps the place it got when first added.
        public bool AddPreference(Preference preference)
        {
            if (list.Contains(preference))
            {
                return true;
            }
            if (preference.Order == DefaultOrder)
            {
                preference.Order = nextOrder++;
            }
            list.Insert(list.Count(p => p.Order <= preference.Order), preference);
            preference.Parent = this;
            Attach(preference, PreferenceManager);
            return true;
        }

        internal static void Attach(Preference p, PreferenceManager manager)
        {
            p.PreferenceManager = manager;
            if (manager != null)
            {
                p.OnAttached();
            }
            if (p is PreferenceGroup g)
            {
                foreach (var c in g.list)
                {
                    Attach(c, manager);
                }
            }
        }

        public bool RemovePreference(Preference preference)
        {
            preference.Parent = null;
            return list.Remove(preference);
        }

        public Preference FindPreference(string key)
        {
            if (Key == key)
            {
                return this;
            }
            foreach (var p in list)
            {
                if (p.Key == key)
                {
                    return p;
                }
                if ((p as PreferenceGroup)?.FindPreference(key) is Preference found)
                {
                    return found;
                }
            }
            return null;
        }

        internal IEnumerable<Preference> Shown => list.Where(p => p.Visible);

        internal override void Describe(Screen s)
        {
            s.Line(Title != null ? "-- " + Title + " --" : null);
            foreach (var p in Shown)
            {
                p.Describe(s);
            }
        }
    }

    public sealed class PreferenceScreen : PreferenceGroup
    {
        public PreferenceScreen(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public abstract class DialogPreference : Preference
    {
        protected DialogPreference(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class ListPreference : DialogPreference
    {
        string[] entries = new string[0], entryValues = new string[0];
        string value;

        public ListPreference(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            if (attrs is Attrs a)
            {
                entries = a.Get("entries") != null ? context.Resources.GetStringArray(a.Id("entries")) : entries;
                entryValues = a.Get("entryValues") != null ? context.Resources.GetStringArray(a.Id("entryValues")) : entryValues;
            }
        }

        public string Entry => Array.IndexOf(entryValues, value) is int i && i >= 0 && i < entries.Length ? entries[i] : null;
        public void SetValueIndex(int index) => Value = entryValues[index];

        public string Value
        {
            get => value;
            set
            {
                this.value = value;
                if (ShouldPersist)
                {
                    SharedPreferences.Edit().PutString(Key, value).Apply();
                }
            }
        }

        internal override void OnAttached()
        {
            if (ShouldPersist && SharedPreferences.Contains(Key))
            {
                value = SharedPreferences.GetString(Key, null);
            }
            else if (DefaultValue != null)
            {
                Value = DefaultValue;
            }
        }

        // The choice dialog: picking an entry closes it and sets the value if the change listener agrees.
        protected override void OnClick()
        {
            new AlertDialog.Builder(Context).SetTitle(Title)
                .SetSingleChoiceItems(entries, Array.IndexOf(entryValues, value), (s, e) =>
                {
                    ((Android.App.Dialog)s).Dismiss();
                    if (e.Which >= 0 && CallChangeListener(entryValues[e.Which]))
                    {
                        Value = entryValues[e.Which];
                    }
                })
                .SetNegativeButton("Cancel", null)
                .Show();
        }

        public sealed class SimpleSummaryProvider : Java.Lang.Object, ISummaryProvider
        {
            public static SimpleSummaryProvider Instance { get; } = new SimpleSummaryProvider();

            public string ProvideSummary(Preference preference) => string.IsNullOrEmpty(((ListPreference)preference).Entry) ? "Not set" : ((ListPreference)preference).Entry;
        }
    }

    public abstract class PreferenceFragmentCompat : AndroidX.Fragment.App.Fragment
    {
        public PreferenceManager PreferenceManager { get; private set; }

        public PreferenceScreen PreferenceScreen
        {
            get => PreferenceManager.PreferenceScreen;
            set
            {
                PreferenceManager.PreferenceScreen = value;
                PreferenceGroup.Attach(value, PreferenceManager);
            }
        }

        public abstract void OnCreatePreferences(Bundle savedInstanceState, string rootKey);

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            PreferenceManager = new PreferenceManager(RequireContext());
            OnCreatePreferences(savedInstanceState, Arguments?.GetString("androidx.preference.PreferenceFragmentCompat.PREFERENCE_ROOT"));
        }

        public void AddPreferencesFromResource(int preferencesResId)
            => PreferenceScreen = (PreferenceScreen)PreferenceManager.Inflate(Device.Current.Res.Xml(preferencesResId), PreferenceScreen);

        public Preference FindPreference(string key) => PreferenceScreen?.FindPreference(key);

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => new PreferenceList(this);

        // The fragment's list: prints the visible preferences and answers "pref <key>".
        sealed class PreferenceList : ViewGroup
        {
            readonly PreferenceFragmentCompat fragment;

            public PreferenceList(PreferenceFragmentCompat fragment) : base(fragment.RequireContext())
            {
                this.fragment = fragment;
            }

            internal override void DescribeChildren(Screen s) => fragment.PreferenceScreen?.Describe(s);

            internal override bool DoPref(string key)
            {
                var p = fragment.FindPreference(key);
                for (var v = p; v != null; v = v.Parent)
                {
                    if (!v.Visible)
                    {
                        return false;
                    }
                }
                if (p == null || p.Parent == null && p != fragment.PreferenceScreen)
                {
                    return false;
                }
                p.PerformClick();
                return true;
            }
        }
    }
}
