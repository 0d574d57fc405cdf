using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace SubTotal.Tests
{
    // OneDrive, Google Drive and Dropbox through their stand-ins: two device folders share one stand-in cloud,
    // the sign-in page is answered by the redirect (`open <uri>` with the user's name as the code), `back` cancels it.
    public class CloudSyncTests
    {
        const string OneDrive = "msal00000000-0000-0000-0000-000000000000://auth";
        const string Google = "com.googleusercontent.apps.your-client-id:/oauth2redirect";
        const string Dropbox = "db-your-app-key://dropbox_callback/";

        [Fact]
        public void OneDriveSignsInSyncsTwoDevicesAndSignsOut() => SyncTwoDevices(1, OneDrive);

        [Fact]
        public void GoogleDriveSignsInSyncsTwoDevicesAndSignsOut() => SyncTwoDevices(2, Google);

        [Fact]
        public void DropboxSignsInSyncsTwoDevicesAndSignsOut() => SyncTwoDevices(3, Dropbox);

        // Denying access on the provider's page comes back as error=access_denied: a cancel, sync stays off (Dropbox crashed).
        [Theory]
        [InlineData(1, OneDrive)]
        [InlineData(2, Google)]
        [InlineData(3, Dropbox)]
        public void DeniedSignInLeavesSyncOff(int mode, string redirect)
        {
            Environment.SetEnvironmentVariable("STANDIN_CLOUD", NewFolder());
            using var phone = new Phone();
            string screen = phone.Run("menu Settings", "tab 1", "pref pref_sync_mode", "dialog " + mode, "open " + redirect + "?error=access_denied");
            Assert.Contains("pref pref_sync_mode: \"Sync\" - \"Disabled\"", screen);
            Assert.DoesNotContain("pref_syncNow", screen);
        }

        // The user trashes the SubTotal folder and its files on the drive (the stand-in's index.json): sync makes a new folder, not one in the trash.
        [Fact]
        public void GoogleDriveSyncLeavesATrashedFolder()
        {
            string cloud = NewFolder();
            Environment.SetEnvironmentVariable("STANDIN_CLOUD", cloud);
            using var phone = new Phone();
            phone.AddInvoice("Acme Corp", "Design work;1;20");
            phone.Run("menu Settings", "tab 1", "pref pref_sync_mode", "dialog 2", "open " + Google + "?code=ann");
            string index = Path.Combine(cloud, "googledrive", "ann", "index.json");
            File.WriteAllText(index, File.ReadAllText(index).Replace("\"Trashed\": false", "\"Trashed\": true"));
            Assert.Contains("toast: Data uploaded to the cloud", phone.Run("pref pref_syncNow"));
            JsonElement drive = JsonDocument.Parse(File.ReadAllText(index)).RootElement;
            string folder = drive.EnumerateObject().Single(e => e.Value.GetProperty("Name").GetString() == "SubTotal" && !e.Value.GetProperty("Trashed").GetBoolean()).Name;
            Assert.Contains(drive.EnumerateObject(), e => e.Value.GetProperty("Name").GetString() == "data_v1.st" && e.Value.GetProperty("Parents")[0].GetString() == folder);
        }

        // The cloud goes offline while the much-smaller warning is open: the upload fails and is not taken as synced (OneDrive said uploaded).
        [Fact]
        public void OneDriveUploadThatFailsIsNotTakenAsSynced()
        {
            string cloud = NewFolder();
            Environment.SetEnvironmentVariable("STANDIN_CLOUD", cloud);
            using var phone = new Phone();
            string empty = Path.Combine(phone.Folder, "empty.st");
            phone.Run("menu Settings", "tab 1", "pref pref_export_database", "dialog 0", "result ok " + empty, "back");
            foreach (string client in new[] { "Alice", "Bob", "Carol", "Dave", "Eve", "Frank", "Grace", "Heidi" })
                phone.AddInvoice(client, "Work;1;100");
            phone.Run("menu Settings", "tab 1", "pref pref_sync_mode", "dialog 1", "open " + OneDrive + "?code=ann");
            // A database is uploaded over cloud data only 30 s after it was made (SyncManager.GetSyncAction).
            Thread.Sleep(31000);
            Assert.Contains("much smaller", phone.Run("pref pref_import_database", "dialog positive", "result ok " + empty, "menu Settings", "tab 1", "pref pref_syncNow"));
            Environment.SetEnvironmentVariable("STANDIN_CLOUD", null);
            Assert.Contains("Sync failed. Please check your internet connection.", phone.Run("dialog neutral"));
            Environment.SetEnvironmentVariable("STANDIN_CLOUD", cloud);
            Assert.Contains("toast: Data uploaded to the cloud", phone.Run("dialog positive", "pref pref_syncNow", "dialog neutral"));
        }

        static string NewFolder() => Path.Combine(Path.GetTempPath(), "subtotal-test-" + Guid.NewGuid().ToString("N"));

        static void SyncTwoDevices(int mode, string redirect)
        {
            string[] turnOn = { "menu Settings", "tab 1", "pref pref_sync_mode", "dialog " + mode, "open " + redirect + "?code=ann" };
            string one = NewFolder();
            Environment.SetEnvironmentVariable("STANDIN_CLOUD", NewFolder());
            using (var phone = new Phone(one))
            {
                phone.AddInvoice("Acme Corp", "Design work;1;20");
                string screen = phone.Run("menu Settings", "tab 1", "pref pref_sync_mode", "dialog " + mode);
                Assert.Contains("browser: https://", screen);
                screen = phone.Run("back");
                Assert.Contains("pref pref_sync_mode: \"Sync\" - \"Disabled\"", screen);

                screen = phone.Run(turnOn);
                Assert.Contains("pref pref_resetLogin: \"Sign out\" - \"Signed in as ann\"", screen);
                Assert.Contains("toast: Data uploaded to the cloud", screen);
            }
            // The sync rules take times less than 2 s apart as the same.
            Thread.Sleep(2100);
            using (var phone = new Phone())
            {
                phone.AddInvoice("Beta Ltd", "Hosting;2;15");
                phone.Run("tap recyclerInvoices 0", "type invoice_no 7", "back");
                string screen = phone.Run(turnOn);
                Assert.Contains("recyclerInvoices: 2 rows", screen);
                Assert.Contains("buyer_name: \"Acme Corp\"  grand_total: \"$20.00\"", screen);
            }
            using (var phone = new Phone(one))
            {
                Assert.Contains("buyer_name: \"Beta Ltd\"  grand_total: \"$30.00\"", phone.Run("screen"));
                string screen = phone.Run("menu Settings", "tab 1", "pref pref_resetLogin");
                Assert.Contains("pref pref_sync_mode: \"Sync\" - \"Disabled\"", screen);
                Assert.DoesNotContain("pref_resetLogin", screen);
                Assert.Contains("browser: https://", phone.Run("pref pref_sync_mode", "dialog " + mode));
            }
        }
    }
}
