using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Android.BillingClient.Api;
using Xunit;

namespace SubTotal.Tests
{
    public class ProTests
    {
        const string PurchaseJson = "{\"productId\":\"pro_version\",\"purchaseState\":0}";

        // Quits the app, changes its settings where it keeps them (<dev>/shared_prefs, as SettingsHelper stores them:
        // dates as UTC ticks) and starts it again. "days:N" is now + N days.
        static Phone Restart(Phone phone, params string[] settings)
        {
            phone.Dispose();
            string file = Directory.GetFiles(Path.Combine(phone.Folder, "shared_prefs"), "*_preferences.json")[0];
            var prefs = JsonNode.Parse(File.ReadAllText(file));
            foreach (string setting in settings)
            {
                string[] kv = setting.Split('=');
                prefs[kv[0]] = kv[1].StartsWith("days:") ? JsonValue.Create(DateTimeOffset.Now.AddDays(int.Parse(kv[1].Substring(5))).UtcTicks)
                    : int.TryParse(kv[1], out int i) ? JsonValue.Create(i) : bool.TryParse(kv[1], out bool b) ? JsonValue.Create(b) : JsonValue.Create(kv[1]);
            }
            File.WriteAllText(file, prefs.ToJsonString());
            return new Phone(phone.Folder);
        }

        static Phone TrialOver(params string[] settings) => Restart(new Phone(), [.. settings, "trialEndDate=days:-1"]);

        [Fact]
        public void ProScreenShowsPriceAndTrialDaysAndBuyingEndsUnpaid()
        {
            using var phone = new Phone();
            string screen = phone.Run("menu action_pro");
            Assert.Contains("app_bar: [toolbar] \"Thank you!\" / \"Trial version: 6 days left\"", screen);
            Assert.Contains("• All nine PDF fonts", screen);
            Assert.Contains("buy_pro_version: [button] \"US$4.99\"", screen);

            screen = phone.Run("tap buy_pro_version");
            Assert.Contains("billing: purchase of pro_version (US$4.99) closed without payment", screen);
            Assert.Contains("buy_pro_version: [button] \"US$4.99\"\n", screen);
            Assert.DoesNotContain("toast:", screen);
        }

        [Fact]
        public void ProFeaturesWithoutProPromptAndContinueOpensProScreen()
        {
            using var phone = TrialOver();
            string screen = phone.Run("menu action_settings", "pick settings_pdf_font 0");
            Assert.Contains("-- dialog: Pro version needed --", screen);
            Assert.Contains("settings_pdf_font: [pick] \"Roboto\"", screen);

            screen = phone.Run("dialog negative", "pick settings_pdf_layout 2");
            Assert.Contains("-- dialog: Pro version needed --", screen);
            Assert.Contains("settings_pdf_layout: [pick] \"Layout 1\"", screen);

            screen = phone.Run("dialog negative", "tab 1", "pref pref_sync_mode", "dialog 4");
            Assert.Contains("-- dialog: Pro version needed --", screen);
            Assert.Contains("pref pref_sync_mode: \"Sync\" - \"Disabled\"", screen);

            screen = phone.Run("dialog positive");
            Assert.Contains("== IapActivity", screen);
            Assert.Contains("app_bar: [toolbar] \"Pro version\"  [tap app_bar = navigate up]", screen);
        }

        [Fact]
        public void TrialOverResetsSyncFontAndLayoutBeforeTheStartsSync()
        {
            using var phone = TrialOver("syncMode=4", "pdf_font=Merriweather", "pdf_layout=2");
            Assert.Contains("-- dialog: Pro version needed --", phone.Run("screen"));
            // The start's sync finds WebDAV off, so it asks for no login
            Assert.DoesNotContain("-- dialog:", phone.Run("dialog negative"));

            string screen = phone.Run("menu action_settings");
            Assert.Contains("settings_pdf_font: [pick] \"Roboto\"", screen);
            Assert.Contains("settings_pdf_layout: [pick] \"Layout 1\"", screen);
            Assert.Contains("pref pref_sync_mode: \"Sync\" - \"Disabled\"", phone.Run("tab 1"));
        }

        [Fact]
        public void StoredProIsCheckedAgainstTheStoreOnStart()
        {
            // No purchase in the store: the start takes pro away, the next start resets the pro features
            var phone = TrialOver("proVersion=true", "pdf_layout=2");
            Assert.DoesNotContain("-- dialog:", phone.Run("screen"));
            phone = Restart(phone);
            Assert.Contains("-- dialog: Pro version needed --", phone.Run("screen"));
            Assert.Contains("settings_pdf_layout: [pick] \"Layout 1\"", phone.Run("dialog negative", "menu action_settings"));

            // The test's own purchase in the store keeps pro
            BillingClient.AddTestPurchase("pro_version", PurchaseJson, "");
            phone = Restart(Restart(phone, "proVersion=true", "pdf_layout=2"));
            Assert.DoesNotContain("-- dialog:", phone.Run("screen"));
            Assert.Contains("settings_pdf_layout: [pick] \"Layout 3\"", phone.Run("menu action_settings"));
            phone.Dispose();
        }

        [Fact]
        public void StartPromptsComeOnTheirStarts()
        {
            var phone = Restart(new Phone(), "startupCount=4", "installationDate=days:-2");
            Assert.DoesNotContain("-- dialog:", phone.Run("screen"));

            phone = Restart(phone, "startupCount=4", "installationDate=days:-6");
            Assert.Contains("-- dialog: Do you like SubTotal? --", phone.Run("screen"));
            Assert.Contains("AppCenter event: reviewPrompt startupCount=5 daysSinceInstall=6", phone.Device.Log);
            Assert.Contains("details?id=zenvafen.subtotal", phone.Run("dialog positive"));

            phone = Restart(phone, "startupCount=8");
            Assert.Contains("-- dialog: Keep your invoices safe --", phone.Run("screen"));

            phone = Restart(phone, "startupCount=24");
            Assert.Contains("-- dialog: Help us improve SubTotal --", phone.Run("screen"));

            phone = Restart(phone, "lastStartupPromptId=0");
            Assert.Contains("-- dialog: What's new in version", phone.Run("screen"));
            phone = Restart(phone);
            Assert.DoesNotContain("-- dialog:", phone.Run("screen"));
            phone.Dispose();
        }

        // Only the developer's private key can sign a purchase for the app's key; GoogleBillingHelper.VerifyPurchase
        // itself accepts a purchase with an empty signature (as Play's static test purchases come), so that is the test's own.
        [Fact]
        public void OwnUnsignedPurchaseShowsCheckMark()
        {
            using var phone = TrialOver();
            BillingClient.AddTestPurchase("pro_version", PurchaseJson, "");
            Assert.Contains("buy_pro_version: [button] \"✓\" (disabled)", phone.Run("menu action_pro"));
        }

        [Fact]
        public void ForgedPurchaseIsRejectedAndNothingUnlocks()
        {
            using var phone = TrialOver();
            using var rsa = RSA.Create(2048);
            byte[] signature = rsa.SignData(Encoding.UTF8.GetBytes(PurchaseJson), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            BillingClient.AddTestPurchase("pro_version", PurchaseJson, Convert.ToBase64String(signature));

            string screen = phone.Run("menu action_pro", "tap buy_pro_version");
            Assert.Contains("already owned", screen);
            Assert.Contains("buy_pro_version: [button] \"US$4.99\"\n", screen);
            Assert.DoesNotContain("toast:", screen);
            Assert.Contains("-- dialog: Pro version needed --", phone.Run("back", "menu action_settings", "pick settings_pdf_font 0"));
        }
    }
}
