/*
 * Starts the app process and tracks how many activities are visible in order to drive syncing.
 * OnCreate sets up billing, Xamarin.Essentials, App state, the lifecycle callbacks and App Center,
 * in that order. A started-activity counter marks the app open when the first activity starts and
 * closed when the last one stops. Each such transition runs a sync unless App.LastPickerTime lies
 * within the last three minutes.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using AndroidX.Fragment.App;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using MeltaRo;
using System;
using Xamarin.Essentials;

namespace SubTotal
{
    [Application(Label = "SubTotal", Icon = "@mipmap/ic_launcher", Theme = "@style/MyTheme.Splash")]
    public class MainApplication : Application, Application.IActivityLifecycleCallbacks
    {
        public MainApplication(IntPtr handle, JniHandleOwnership transer) : base(handle, transer)
        {
        }
        /// <summary>
        /// Counts activities between OnActivityStarted and OnActivityStopped; 1 after a start means
        /// the app came to the foreground, 0 after a stop means it left.
        /// </summary>
        int numStarted;

        /// <summary>
        /// The three constants are passed unchanged to GoogleBillingHelper.Init.
        /// </summary>
        private const string key1 = "LHHCHk@OCfjpijhF8v1C@PDG@@NB@P9@LHHCBfJB@PD@vyP5G6OmWQRS8x95n.OH911l5Ug`tW983VxN95vFIXvVU575gUhrX81D0w@VJ`KVV5grhy3PwrQXhQ{1HjS.xw0";
        private const string key2 = "{HhhP6hZK[io4poaXxSICNPcDXGk@E{[x:hJWoxTQoVJ@zdfw3MHEWf;tpmCxRgc0T:jml2EQkce`V;OjW6U:4H-ACEQwR3pt1G@wdkKCGAFQwzM;:k-PQ5CVTQEL3m3qWi";
        private const string key3 = "Up3agNjPY(V3Q:14R0QVTj,Ibbaj2QwQ@UpzysrAegILAuhfgPmn`1Rui{I;bHMBvNBeEKQJwv6qyyBdJ[NDsoJ;YIme@dYU(jRnB6({:H60ykPQ[:;GJwTqPMetJGBRBA";

        public override void OnCreate()
        {
            base.OnCreate();

            // The billing handler reloads the license through IapHelper.
            GoogleBillingHelper.Init(key1, key2, key3, async (s, e) => await IapHelper.ReloadLicense(true));
            // Xamarin.Essentials is set up before App.Initialize loads settings and the database.
            Platform.Init(this);
            App.Initialize();

            // Registered before any activity exists, so the callbacks below see every activity.
            RegisterActivityLifecycleCallbacks(this);
            AppCenter.Start("YOUR_APPCENTER_APP_SECRET", typeof(Analytics), typeof(Crashes));
        }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
            // Switches each activity from the splash theme declared on the application to the main
            // theme.
            activity.SetTheme(Resource.Style.MyTheme_Main);
        }

        public void OnActivityDestroyed(Activity activity)
        {
        }

        public void OnActivityPaused(Activity activity)
        {
        }

        public void OnActivityResumed(Activity activity)
        {
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }

        public async void OnActivityStarted(Activity activity)
        {
            // A restart requested while no activity was usable is carried out by the next activity
            // that starts.
            if(App.PendingRestart)
            {
                App.PendingRestart = false;
                activity.StartActivity(MainActivity.GetIntent(activity));
            }

            // Opening the app takes the count from 0 to 1 and syncs with this activity, or null if
            // it is not a FragmentActivity; moving between app activities starts the new one
            // before stopping the old, so the count goes 1, 2, 1 and no sync runs.
            if (++numStarted == 1)
            {
                App.IsAppOpen = true;
                // E.g. returning one minute after LastPickerTime was set gives 1 < 3 minutes and
                // skips the sync.
                if(DateTime.Now - App.LastPickerTime > TimeSpan.FromMinutes(3))
                {
                    await SyncManager.Sync(false, activity as FragmentActivity);
                }
            }
            // Reset on every start, so the window covers only the first start after it is set;
            // with MinValue the difference is huge and the next sync runs.
            App.LastPickerTime = DateTime.MinValue;
        }

        public async void OnActivityStopped(Activity activity)
        {
            if (--numStarted == 0)
            {
                App.IsAppOpen = false;
                if (DateTime.Now - App.LastPickerTime > TimeSpan.FromMinutes(3))
                {
                    // On the last stop the app is marked closed and syncs without an activity.
                    await SyncManager.Sync(false, null);
                }
            }
        }
    }
}
