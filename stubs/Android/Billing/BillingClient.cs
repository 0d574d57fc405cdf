// Stand-in for Xamarin.Android.Google.BillingClient (Android.BillingClient.Api): a Play store that connects, describes the asked products
// and answers unpaid: no purchases, and the purchase flow ends without one. Only a test's own BillingClient.AddTestPurchase adds one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Runtime;
using StandIn;

namespace Android.BillingClient.Api
{
    public enum BillingResponseCode { ServiceDisconnected = -1, Ok = 0, UserCancelled = 1, ServiceUnavailable = 2, BillingUnavailable = 3, ItemUnavailable = 4, DeveloperError = 5, Error = 6, ItemAlreadyOwned = 7, ItemNotOwned = 8 }
    public enum PurchaseState { UnspecifiedState = 0, Purchased = 1, Pending = 2 }

    public interface IBillingClientStateListener : IJavaObject
    {
        void OnBillingServiceDisconnected();
        void OnBillingSetupFinished(BillingResult result);
    }

    public interface IPurchasesUpdatedListener : IJavaObject { void OnPurchasesUpdated(BillingResult result, IList<Purchase> purchases); }
    public interface IPurchaseHistoryResponseListener : IJavaObject { void OnPurchaseHistoryResponse(BillingResult result, IList<PurchaseHistoryRecord> records); }
    public interface IAcknowledgePurchaseResponseListener : IJavaObject { void OnAcknowledgePurchaseResponse(BillingResult result); }

    public class BillingResult : Java.Lang.Object
    {
        internal BillingResult(BillingResponseCode code, string message = "") { ResponseCode = code; DebugMessage = message; }
        public BillingResponseCode ResponseCode { get; }
        public string DebugMessage { get; }
    }

    public class Purchase : Java.Lang.Object
    {
        internal Purchase(string sku, string json, string signature) { Skus = new List<string> { sku }; OriginalJson = json; Signature = signature; PurchaseToken = Guid.NewGuid().ToString("N"); }
        public IList<string> Skus { get; }
        public string OriginalJson { get; }
        public string Signature { get; }
        public string PurchaseToken { get; }
        public PurchaseState PurchaseState => PurchaseState.Purchased;
        public bool IsAcknowledged { get; internal set; }
    }

    public class PurchaseHistoryRecord : Java.Lang.Object
    {
        internal PurchaseHistoryRecord(Purchase p) { Skus = p.Skus; OriginalJson = p.OriginalJson; Signature = p.Signature; }
        public IList<string> Skus { get; }
        public string OriginalJson { get; }
        public string Signature { get; }
    }

    // The store's catalog entry for an asked product (one price for every product of the stand-in store).
    public class SkuDetails : Java.Lang.Object
    {
        internal SkuDetails(string sku, string type) { Sku = sku; Type = type; }
        public string Sku { get; }
        public string Type { get; }
        public string Title => Sku + " (" + Xamarin.Essentials.AppInfo.Name + ")";
        public string Description => Sku;
        public string Price => "US$4.99";
    }

    public class SkuDetailsParams : Java.Lang.Object
    {
        internal IList<string> skus;
        internal string type;
        public static Builder NewBuilder() => new Builder();
        public class Builder : Java.Lang.Object
        {
            readonly SkuDetailsParams p = new SkuDetailsParams();
            public Builder SetSkusList(IList<string> skus) { p.skus = skus; return this; }
            public Builder SetType(string type) { p.type = type; return this; }
            public SkuDetailsParams Build() => p;
        }
    }

    public class QuerySkuDetailsResult : Java.Lang.Object
    {
        internal QuerySkuDetailsResult(BillingResult result, IList<SkuDetails> details) { Result = result; SkuDetails = details; }
        public BillingResult Result { get; }
        public IList<SkuDetails> SkuDetails { get; }
    }

    public class BillingFlowParams : Java.Lang.Object
    {
        internal SkuDetails sku;
        public static Builder NewBuilder() => new Builder();
        public class Builder : Java.Lang.Object
        {
            readonly BillingFlowParams p = new BillingFlowParams();
            public Builder SetSkuDetails(SkuDetails skuDetails) { p.sku = skuDetails; return this; }
            public BillingFlowParams Build() => p;
        }
    }

    public class AcknowledgePurchaseParams : Java.Lang.Object
    {
        internal string token;
        public static Builder NewBuilder() => new Builder();
        public class Builder : Java.Lang.Object
        {
            readonly AcknowledgePurchaseParams p = new AcknowledgePurchaseParams();
            public Builder SetPurchaseToken(string token) { p.token = token; return this; }
            public AcknowledgePurchaseParams Build() => p;
        }
    }

    public class BillingClient : Java.Lang.Object
    {
        readonly IPurchasesUpdatedListener listener;
        bool connected;
        BillingClient(IPurchasesUpdatedListener listener) { this.listener = listener; }

        // The test's own purchases, in memory per device folder only, so a restart of the same folder in the test's process finds them.
        static readonly Dictionary<string, List<Purchase>> TestPurchases = new Dictionary<string, List<Purchase>>();

        static List<Purchase> Owned
        {
            get
            {
                lock (TestPurchases)
                {
                    if (!TestPurchases.TryGetValue(Device.Current.Folder, out var owned)) TestPurchases[Device.Current.Folder] = owned = new List<Purchase>();
                    return owned;
                }
            }
        }

        // For tests only: the store now holds this purchase (as if bought on another device). The stand-in never adds one itself.
        public static void AddTestPurchase(string sku, string originalJson, string signature)
        {
            lock (Owned) Owned.Add(new Purchase(sku, originalJson, signature));
        }

        public static Builder NewBuilder(Context context) => new Builder();

        public class Builder : Java.Lang.Object
        {
            IPurchasesUpdatedListener listener;
            public Builder EnablePendingPurchases() => this;
            public Builder SetListener(IPurchasesUpdatedListener listener) { this.listener = listener; return this; }
            public BillingClient Build() => new BillingClient(listener);
        }

        public static class SkuType
        {
            public const string Inapp = "inapp";
        }

        static BillingResult Ok => new BillingResult(BillingResponseCode.Ok);

        public void StartConnection(IBillingClientStateListener l)
        {
            connected = true;
            Task.Run(() => l.OnBillingSetupFinished(Ok));
        }


        public PurchasesResult QueryPurchases(string skuType)
        {
            lock (Owned) return new PurchasesResult(Ok, Owned.ToList());
        }

        public Task<QuerySkuDetailsResult> QuerySkuDetailsAsync(SkuDetailsParams p) =>
            Task.Run(() => new QuerySkuDetailsResult(Ok, p.skus.Select(s => new SkuDetails(s, p.type)).ToList()));

        public void QueryPurchaseHistory(string skuType, IPurchaseHistoryResponseListener l)
        {
            List<PurchaseHistoryRecord> records;
            lock (Owned) records = Owned.Select(p => new PurchaseHistoryRecord(p)).ToList();
            Task.Run(() => l.OnPurchaseHistoryResponse(Ok, records));
        }

        public void AcknowledgePurchase(AcknowledgePurchaseParams p, IAcknowledgePurchaseResponseListener l)
        {
            lock (Owned) foreach (var x in Owned.Where(x => x.PurchaseToken == p.token)) x.IsAcknowledged = true;
            Task.Run(() => l.OnAcknowledgePurchaseResponse(Ok));
        }

        // The Play purchase sheet: nothing can be paid here, so it closes without a purchase (unless a test added one: already owned).
        public BillingResult LaunchBillingFlow(Activity activity, BillingFlowParams p)
        {
            bool owned;
            lock (Owned) owned = Owned.Any(x => x.Skus.Contains(p.sku.Sku));
            Device.Current.Notice("billing: purchase of " + p.sku.Sku + " (" + p.sku.Price + ") " + (owned ? "already owned" : "closed without payment"));
            var code = owned ? BillingResponseCode.ItemAlreadyOwned : BillingResponseCode.UserCancelled;
            Device.Current.Post(() => listener?.OnPurchasesUpdated(new BillingResult(code), null));
            return Ok;
        }

        public class PurchasesResult : Java.Lang.Object
        {
            internal PurchasesResult(BillingResult r, IList<Purchase> list) { BillingResult = r; PurchasesList = list; }
            public BillingResult BillingResult { get; }
            public BillingResponseCode ResponseCode => BillingResult.ResponseCode;
            public IList<Purchase> PurchasesList { get; }
        }
    }
}
