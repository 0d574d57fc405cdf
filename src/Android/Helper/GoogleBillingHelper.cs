/*
 * Wraps the Play Billing client in a single shared instance that connects on demand, loads product
 * details, launches purchases and reports ownership through the static PurchasesUpdated event.
 * Init must run first, because it stores the three key fragments that become the RSA public key
 * and attaches the handler that the callbacks raise. ConnectAsync builds one client and hands out
 * the same connection task until the service disconnects and the client is cleared. PurchaseIap
 * records the chosen product in lastSku so that the purchase and history callbacks can tell
 * whether that product is now owned. Completed purchases that are not yet acknowledged get
 * acknowledged along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.BillingClient.Api;
using Android.Runtime;
using Java.Nio.Channels;
using Java.Security;
using Java.Security.Spec;
using Android.Util;
using Xamarin.Essentials;

namespace MeltaRo {
    public class GoogleBillingHelper : Java.Lang.Object, IAcknowledgePurchaseResponseListener, IBillingClientStateListener, IPurchasesUpdatedListener, IPurchaseHistoryResponseListener {
        /// <summary>
        /// This one instance is passed as the listener for every billing callback, so all the state
        /// below is shared by every caller.
        /// </summary>
        public static GoogleBillingHelper Instance = new GoogleBillingHelper();

        /// <summary>
        /// The fragments stay in stored form and only become the public key inside VerifyPurchase,
        /// through Transform.
        /// </summary>
        private static string k1, k2, k3;
        /// <summary>
        /// The callbacks raise this event without a null check, so a handler has to be attached
        /// through Init before any purchase result arrives.
        /// </summary>
        public static event EventHandler<PurchasesUpdatedEventArgs> PurchasesUpdated;

        public static void Init(string key1, string key2, string key3, EventHandler<PurchasesUpdatedEventArgs> updateHandler) {
            k1 = key1;
            k2 = key2;
            k3 = key3;
            // Because this uses +=, each call to Init adds another subscriber, and two calls make
            // the callbacks raise the handler twice.
            PurchasesUpdated += updateHandler;
        }

        /// <summary>
        /// This holds the product from the latest PurchaseIap call and is null before that. With
        /// null, Skus.Contains is asked for a null entry, so ordinary SKU lists give no match and
        /// IsBought comes out false.
        /// </summary>
        SkuDetails lastSku;

        public void OnBillingServiceDisconnected() {
            // Clearing the client makes the next ConnectAsync build a new client and a new
            // connection task instead of returning the old, already completed one.
            billingClient = null;
        }

        public void OnBillingSetupFinished(BillingResult result) {
            // This completes the task that ConnectAsync callers await. TrySetResult ignores any
            // later setup callback on the same source.
            tcsConnect.TrySetResult(result.ResponseCode == BillingResponseCode.Ok);
        }

        public void OnPurchasesUpdated(BillingResult result, IList<Purchase> purchases) {
            if (result.ResponseCode == BillingResponseCode.Ok && purchases != null) {
                // This is true only when a returned purchase lists the SKU last passed to
                // PurchaseIap and also passes the state and signature checks.
                bool isBought = purchases.Any(x => x.Skus.Contains(lastSku?.Sku) && VerifyPurchase(x));
                PurchasesUpdated(this, new PurchasesUpdatedEventArgs { IsBought = isBought });

                // Only purchases in the Purchased state that are not yet acknowledged are sent.
                // The acknowledgement replies go to the empty OnAcknowledgePurchaseResponse.
                foreach (var purchase in purchases.Where(x => x.PurchaseState == PurchaseState.Purchased && !x.IsAcknowledged)) {
                    var requestParams = AcknowledgePurchaseParams.NewBuilder()
                                                                 .SetPurchaseToken(purchase.PurchaseToken)
                                                                 .Build();

                    billingClient?.AcknowledgePurchase(requestParams, this);
                }
            } else if (result.ResponseCode == BillingResponseCode.ItemAlreadyOwned) {
                // When the store says the item is already owned, ownership is checked again from
                // the in-app purchase history, and the answer arrives in
                // OnPurchaseHistoryResponse.
                billingClient?.QueryPurchaseHistory("inapp", this);
            }
        }

        public void OnPurchaseHistoryResponse(BillingResult billingResult, IList<PurchaseHistoryRecord> purchaseHistoryRecords) {
            // History records have no purchase state, so only the signature is checked. A non-Ok
            // result or a null list gives false.
            bool isBought = billingResult.ResponseCode == BillingResponseCode.Ok && purchaseHistoryRecords?.Any(x => x.Skus.Contains(lastSku?.Sku) && VerifyPurchase(x.OriginalJson, x.Signature)) == true;
            // The event is moved onto the main thread before it is raised.
            MainThread.BeginInvokeOnMainThread(() => {
                PurchasesUpdated(this, new PurchasesUpdatedEventArgs { IsBought = isBought });
            });
        }

        public void OnAcknowledgePurchaseResponse(BillingResult c) { }

        public Task<bool> ConnectAsync() {
            // An existing client returns its current task, which may still be pending or may
            // already hold true or false.
            if (billingClient != null)
                return tcsConnect.Task;
            tcsConnect = new TaskCompletionSource<bool>();
            // SetListener routes purchase updates to OnPurchasesUpdated, and StartConnection
            // reports back through OnBillingSetupFinished.
            billingClient = BillingClient.NewBuilder(Application.Context).EnablePendingPurchases().SetListener(this).Build();
            billingClient.StartConnection(this);
            return tcsConnect.Task;
        }
        TaskCompletionSource<bool> tcsConnect;
        BillingClient billingClient;

        public async Task<IList<Purchase>> GetPurchases(string skuType) {
            // Null means the answer is unknown, because the connection failed or the query was not
            // Ok. HasPurchase passes this on as a null result.
            if (!await Instance.ConnectAsync().ConfigureAwait(false))
                return null;
            var result = billingClient?.QueryPurchases(skuType);
            if (result?.ResponseCode != BillingResponseCode.Ok)
                return null;
            // Purchases that are not Purchased or that fail the signature check are dropped. An
            // exception during verification counts as a failed check for that one purchase instead
            // of ending the whole list.
            return result?.PurchasesList?.Where(x => {
                try {
                    return VerifyPurchase(x);
                } catch {
                    return false;
                }
            })?.ToList();
        }

        public async Task<IList<SkuDetails>> LoadIaps(string skuType, string[] skus) {
            // Both a failed connection and a non-Ok query return an empty list, so callers see
            // either one the same way as no products.
            if (!await Instance.ConnectAsync().ConfigureAwait(false))
                return new List<SkuDetails>();
            var skuDetailsParams = SkuDetailsParams.NewBuilder()
                                                   .SetSkusList(skus)
                                                   .SetType(skuType)
                                                   .Build();
            var result = await billingClient.QuerySkuDetailsAsync(skuDetailsParams).ConfigureAwait(false);
            return result.Result.ResponseCode == BillingResponseCode.Ok && result.SkuDetails != null ? result.SkuDetails : new List<SkuDetails>();
        }

        /// <summary>
        /// As async void, this cannot be awaited, and the result only arrives later through
        /// OnPurchasesUpdated and the event.
        /// </summary>
        public async void PurchaseIap(SkuDetails skuDetails) {
            if (skuDetails == null || !await Instance.ConnectAsync())
                return;
            // lastSku has to be set before launching so the purchase callback can match against
            // it.
            lastSku = skuDetails;
            billingClient.LaunchBillingFlow(Platform.CurrentActivity, BillingFlowParams.NewBuilder().SetSkuDetails(skuDetails).Build());
        }


        public void CheckVoidedIap(Action voidCallback) {
            // This runs in the background. voidCallback fires only when the query succeeded and
            // found zero verified in-app purchases, not when it returned null.
            Tools.Forget(Task.Run(async () => {
                var already = await GetPurchases("inapp").ConfigureAwait(false);
                if (already?.Count == 0) {
                    // Installs from outside the store that have a stored license key are
                    // re-checked with the license service, and the callback runs only if that
                    // check reports the license as void.
                    if (GumroadHelper.IsGumroad && SettingsHelper.GetSetting<string>("licenseKey", null) != null) {
                        await GumroadHelper.CheckLicense(voidLicenseCallback: () => {
                            Tools.LogEvent("void license gumroad");
                            voidCallback();
                        }).ConfigureAwait(false);
                    } else {
                        Tools.LogEvent("void license");
                        voidCallback();
                    }

                }
            }));
        }
        public static async Task<bool?> HasPurchase(string sku, string skuType = "inapp") {
            var purchasesList = await Instance.GetPurchases(skuType).ConfigureAwait(false);
            // This is null when purchases could not be fetched, and true or false otherwise.
            return purchasesList?.Any(x => x.Skus.Contains(sku) && VerifyPurchase(x));
        }

        public static bool VerifyPurchase(Purchase x) {
            return x.PurchaseState == PurchaseState.Purchased && VerifyPurchase(x.OriginalJson, x.Signature);
        }

        private static bool VerifyPurchase(string signedData, string signature) {
            // Each fragment is XORed with its own index (1, 2 and 3) before the three are joined,
            // so the fragments must have been stored using the same scheme.
            return VerifyPurchase(Transform(k1, 1) + Transform(k2, 2) + Transform(k3, 3), signedData, signature);
        }
        private static bool VerifyPurchase(string publicKey, string signedData, string signature) {
            // Purchase data without content never verifies.
            if (signedData == null)
                return false;
            if (string.IsNullOrEmpty(signature))
                return true;
            var verifier = KeyFactory.GetInstance("RSA");
            // The joined key is Base64-decoded as an X.509 public key. This step is outside the
            // try, so a malformed key throws to the caller, and GetPurchases catches it.
            var key = verifier.GeneratePublic(new X509EncodedKeySpec(Base64.Decode(publicKey, Base64Flags.Default)));

            try {
                // The signature is checked with SHA1withRSA over the UTF-8 bytes of the original
                // JSON. Any exception is logged and counts as a failed check.
                var sig = Signature.GetInstance("SHA1withRSA");
                sig.InitVerify(key);
                sig.Update(System.Text.Encoding.UTF8.GetBytes(signedData));
                return sig.Verify(Base64.Decode(signature, Base64Flags.Default));
            } catch (Exception ex) {
                Tools.LogDebug(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Every char is XORed with i, so applying it twice with the same i gives back the input.
        /// For example, 'A' (65) ^ 1 is '@' (64), and '@' ^ 1 is 'A' again. A null key throws.
        /// </summary>
        public static string Transform(string key, int i) {
            var ca = key.ToCharArray();
            for (int j = 0; j < ca.Length; j++) {
                ca[j] = (char)(ca[j] ^ i);
            }
            return new string(ca);
        }
    }
}
