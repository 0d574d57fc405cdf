/*
 * Shows the about screen. The activity inflates its layout, wires the toolbar's navigation button
 * to the back action, and swaps a fresh AboutFragment into the content container.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using Google.Android.Material.AppBar;
using Google.Android.Material.TextField;
using MeltaRo;
using System;

namespace SubTotal {
    /// <summary>
    /// Orientation, keyboard and screen-size changes are declared as handled, so they do not
    /// recreate the activity or re-run OnCreate.
    /// </summary>
    [Activity(ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.Keyboard | ConfigChanges.ScreenSize)]
    public class AboutActivity : AppCompatActivity {
        protected override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_about);

            MaterialToolbar toolbar = FindViewById<MaterialToolbar>(Resource.Id.app_bar);
            toolbar.NavigationClick += (s, e) => {
                OnBackPressed();
            };

            SupportFragmentManager.BeginTransaction()
                .Replace(Resource.Id.content, new AboutFragment())
                .CommitAllowingStateLoss();
        }
    }
}
