/*
 * Shows the pro-version offer and unlocks it through Google Play billing or, on Gumroad installs,
 * through a web link and a license key. OnCreate wires the buttons, subscribes to the static
 * PurchasesUpdated event and starts LoadIapInfo. LoadIapInfo fills durableSkuDetails, which the
 * buy button's click handler reads to choose its flow. Purchase updates reload the license and
 * rerun LoadIapInfo, and OnDestroy removes the subscription.
 */
using Android.BillingClient.Api;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using Google.Android.Material.AppBar;
using Google.Android.Material.TextField;
using MeltaRo;
using System;
using Environment = System.Environment;
using System.Linq;

namespace SubTotal {
    [Android.App.Activity(ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.Keyboard | ConfigChanges.ScreenSize)]
    public class IapActivity : AppCompatActivity {
        /// <summary>
        /// Product id that LoadIapInfo queries from billing and matches against the returned
        /// details and past purchases.
        /// </summary>
        public const string DurableSku = "pro_version";

        /// <summary>
        /// Stays null until LoadIapInfo finds the product, and also stays null when billing does
        /// not return it.
        /// </summary>
        SkuDetails durableSkuDetails;
        AppCompatButton buy_pro_version_btn;
        TextInputEditText licenseKeyText;

        protected override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_iap);

            var toolbar = FindViewById<MaterialToolbar>(Resource.Id.app_bar);
            toolbar.NavigationClick += (s, e) => {
                OnBackPressed();
            };

            toolbar.SetTitle(App.IsProVersion ? Resource.String.title_thanks : Resource.String.title_pro_version);
            // Days left are truncated toward zero, so 2.7 days remaining shows as 2.
            if (!Settings.IsProVersion && Settings.TrialEndDate > DateTimeOffset.Now)
                toolbar.Subtitle = string.Format(App.GetString(Resource.String.trial_version), (int)(Settings.TrialEndDate - DateTime.Now).TotalDays);

            licenseKeyText = FindViewById<TextInputEditText>(Resource.Id.license_key_input);

            buy_pro_version_btn = FindViewById<AppCompatButton>(Resource.Id.buy_pro_version);
            buy_pro_version_btn.Click += (s, e) => {
                // If the details are not loaded yet and this is not a Gumroad install, the click
                // does nothing.
                if (durableSkuDetails != null)
                {
                    GoogleBillingHelper.Instance.PurchaseIap(durableSkuDetails);
                    return;
                }
                if (GumroadHelper.IsGumroad)
                {
                    Tools.LogEvent($"app installed from {Tools.InstallerPackage}");
                    Tools.LaunchUri(GumroadHelper.Link);
                }
            };

            // If validation fails the handler only closes the dialog and stays on the screen. On
            // success it marks pro, shows thanks, waits for the license reload and then leaves.
            FindViewById(Resource.Id.authorize).Click += async (s, e) => {
                var progressDialog = MyProgressDialog.New();
                Tools.ShowAllowStateLoss(progressDialog, SupportFragmentManager, progressDialog.ToString());
                progressDialog.Message = "Validating license...";
                bool valid = await GumroadHelper.CheckLicense(licenseKeyText.Text, null);

                progressDialog.DismissAllowingStateLoss();

                if (!valid)
                    return;

                Settings.IsProVersion = true;
                Tools.ShowToast("🎉 " + App.GetString(Resource.String.message_thanks_pro), ToastLength.Short);

                await IapHelper.ReloadLicense(true);

                OnBackPressed();
            };

            FindViewById<TextView>(Resource.Id.question).Text = "• " + App.GetString(Resource.String.message_benefit_1) + Environment.NewLine
                                                               + "• " + App.GetString(Resource.String.message_benefit_2) + Environment.NewLine
                                                               + "• " + App.GetString(Resource.String.message_benefit_3) + Environment.NewLine
                                                               + "• " + App.GetString(Resource.String.message_benefit_4);

            // The event is static, so it holds a reference to this activity until OnDestroy
            // removes the handler.
            GoogleBillingHelper.PurchasesUpdated += GoogleBillingHelper_PurchasesUpdated;
            LoadIapInfo();
        }

        protected override void OnDestroy() {
            base.OnDestroy();

            GoogleBillingHelper.PurchasesUpdated -= GoogleBillingHelper_PurchasesUpdated;
        }

        /// <summary>
        /// Runs for every purchase update: the toast appears only when something was bought, but
        /// the license reload and the button refresh happen either way.
        /// </summary>
        async void GoogleBillingHelper_PurchasesUpdated(object sender, PurchasesUpdatedEventArgs e) {
            if (e.IsBought) {
                Tools.ShowToast("🎉 " + App.GetString(Resource.String.message_thanks_pro), ToastLength.Short);
            }

            await IapHelper.ReloadLicense(true);

            LoadIapInfo();
        }


        /// <summary>
        /// If the product is not found and this is a Gumroad install, it switches to the
        /// license-key field. Otherwise it shows the price, or "???" when there is no product, and
        /// disables the button once the product is owned.
        /// </summary>
        async void LoadIapInfo() {
            var allSkuDetails = await GoogleBillingHelper.Instance.LoadIaps(BillingClient.SkuType.Inapp, new[] { DurableSku });
            durableSkuDetails = allSkuDetails.FirstOrDefault(x => x.Sku == DurableSku);

            if (durableSkuDetails == null && GumroadHelper.IsGumroad) {
                buy_pro_version_btn.Text = App.GetString(Resource.String.buy_pro_version);
                FindViewById(Resource.Id.divider).Visibility = ViewStates.Gone;
                FindViewById(Resource.Id.license_key_field).Visibility = ViewStates.Visible;

                licenseKeyText.RequestFocus();
                return;
            }

            buy_pro_version_btn.Text = durableSkuDetails?.Price ?? "???";

            var boughtThisSku = await MeltaRo.GoogleBillingHelper.HasPurchase(DurableSku);
            // Only an explicit false keeps the button enabled, and only true replaces the price
            // with a check mark.
            buy_pro_version_btn.Enabled = boughtThisSku == false;
            if (boughtThisSku == true) {
                buy_pro_version_btn.Text = "✓";
            }
        }
    }
}
