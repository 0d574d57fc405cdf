/*
 * Checks a license key for the product named by GumroadId against a remote verify endpoint and
 * caches the result in the default shared preferences. CheckLicense can store a new key in upper
 * case first, then reads back the stored key and posts it. Success is recorded by setting the
 * boolean under ProVersionKey. A refund, a charge-back or too many first-time uses clears both the
 * key and that flag through ResetLicense. GumroadPurchase and GumroadLicense mirror the JSON reply
 * that is deserialized.
 */
using static Android.App.Application;
using AndroidX.Preference;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using ISharedPreferences = Android.Content.ISharedPreferences;
using Android.Widget;
using System.Collections.Generic;

namespace MeltaRo {

    public class GumroadHelper {

        static ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Context);

        public static string GumroadId { get; set; }
        /// <summary>
        /// This is the preference name of the cached pro flag. Callers should set it before
        /// CheckLicense, or the flag is stored under an empty name.
        /// </summary>
        public static string ProVersionKey { get; set; } = string.Empty;

        public static string Link => "https://gum.co/" + GumroadId;

        /// <summary>
        /// An install counts as being from outside the store when an id is configured and the
        /// recorded installer is not the Play Store package.
        /// </summary>
        public static bool IsGumroad => GumroadId != null && Context.PackageManager.GetInstallerPackageName(Context.PackageName) != "com.android.vending";

        public static async Task<bool> CheckLicense(string newKey = null, Action voidLicenseCallback = null) {
            try {
                // The key is saved before it is verified, so a key that fails the check stays
                // saved unless one of the reset paths runs.
                if (newKey != null)
                    prefs.Edit().PutString("licenseKey", newKey.ToUpperInvariant()).Apply();
                var licenseKey = prefs.GetString("licenseKey", null);
                if (licenseKey != null) {
                    // Matching this fixed key skips the network check and sets the pro flag
                    // directly.
                    if (licenseKey == "DEV-LICENSE-KEY-PLACEHOLDER") { //devs own license
                        prefs.Edit().PutBoolean(ProVersionKey, true).Apply();
                        return true;
                    }

                    // Installs that were already validated ask the endpoint not to count this
                    // check as another use.
                    var isProVersion = prefs.GetBoolean(ProVersionKey, false);

                    const string grantType = "https://api.gumroad.com/v2/licenses/verify";
                    var licenseCall = new FormUrlEncodedContent(new Dictionary<string, string> {
                        { "product_permalink", GumroadId },
                        { "license_key", licenseKey },
                        { "increment_uses_count", isProVersion ? "false" : "true" }
                    });
                    var response = await Tools.HttpClient.PostAsync(grantType, licenseCall);
                    var result = JsonConvert.DeserializeObject<GumroadLicense>(await response.Content.ReadAsStringAsync());
                    if (result.success) {
                        if (result.purchase.refunded || result.purchase.chargebacked) {
                            Tools.ShowToast("Purchase was refunded or charged back", ToastLength.Short);
                            voidLicenseCallback?.Invoke();
                            ResetLicense();
                            return false;
                        } else if (!isProVersion && result.uses > result.purchase.quantity*5) {
                            Tools.ShowToast("License was used too often", ToastLength.Short);
                            ResetLicense();
                            return false;
                        }

                        prefs.Edit().PutBoolean(ProVersionKey, true).Apply();
                        return true;
                    } else
                    if (isProVersion) //if it was validated before we assume it's still valid
                        return true;
                    else {
                        Tools.ShowToast(result.message, ToastLength.Short);
                        return false;
                    }
                }
                return false;
            } catch (Exception e) {
                // The error toast is shown only for re-checks of the stored key. When a new key
                // was just entered, the method returns false without a toast.
                if (newKey == null)
                    Tools.ShowToast(e.Message, ToastLength.Short);
                return false;
            }
        }

        static void ResetLicense() {
            // Storing null removes the key, so later checks return false early until a new key is
            // entered.
            prefs.Edit().PutString("licenseKey", null).PutBoolean(ProVersionKey, false).Apply();
        }

        public static void LaunchReviewPage() {
            Tools.LaunchUri(Link);
        }
    }

    public class GumroadPurchase {
        public int quantity { get; set; }

        public bool refunded { get; set; }

        public bool chargebacked { get; set; }
    }

    public class GumroadLicense {
        public bool success { get; set; }

        public string message { get; set; }

        /// <summary>
        /// CheckLicense compares this count against purchase.quantity * 5.
        /// </summary>
        public int uses { get; set; }

        public GumroadPurchase purchase { get; set; }
    }
}
