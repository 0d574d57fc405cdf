using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace SubTotal.Tests
{
    // Debian's apache2 + mod_dav (stubs/webdav/start.sh, user webdav/webdav) on a free loopback port, files in a temp folder.
    public sealed class DavServer : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "subtotal-dav-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;

        public DavServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            Start();
        }

        public long Size(string name = "data_v1.st") => new FileInfo(Path.Combine(Dir, "dav/SubTotal", name)).Length;

        public void Start() => Shell(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/webdav/start.sh") + " " + new Uri(Url).Port + " " + Dir);

        public void Stop() => Shell($"cd {Dir}/run; [ ! -e apache.pid ] || kill $(cat apache.pid); while [ -e apache.pid ]; do sleep 0.1; done");

        static void Shell(string command)
        {
            using var process = Process.Start("bash", new[] { "-c", command });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Dir, true);
        }
    }

    public class SyncTests : IDisposable
    {
        readonly DavServer dav = new DavServer();

        // A database is uploaded over cloud data only 30 s after it was made (SyncManager.GetSyncAction):
        // the devices are copies of one set up 31 s before.
        static readonly Lazy<string> Aged = new Lazy<string>(() =>
        {
            using var phone = new Phone();
            Thread.Sleep(31000);
            return phone.Folder;
        });

        static string NewDevice()
        {
            string folder = Path.Combine(Path.GetTempPath(), "subtotal-test-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(Aged.Value, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(folder, Path.GetRelativePath(Aged.Value, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return folder;
        }

        // The sync compares file times with a 2 s margin.
        static void Later() => Thread.Sleep(2100);

        string TurnOn(Phone phone, string password = "webdav") => phone.Run("menu Settings", "tab 1", "pref pref_sync_mode",
            "dialog 4", "type url " + dav.Url, "type username webdav", "type password " + password, "dialog positive");

        string UploadThree(string folder)
        {
            using var phone = new Phone(folder);
            foreach (string client in new[] { "Alice", "Bob", "Carol" })
                phone.AddInvoice(client, "Work;1;100");
            return TurnOn(phone);
        }

        [Fact]
        public void TurnOnWebDavUploads()
        {
            string screen = UploadThree(NewDevice());
            Assert.Contains("pref pref_syncNow: \"Sync now\"", screen);
            Assert.Contains("pref pref_resetLogin: \"Sign out\" - \"Signed in as webdav\"", screen);
            Assert.Contains("toast: Data uploaded to the cloud", screen);
            Assert.Equal(dav.Size(), dav.Size($"backup_{DateTime.Today:yyyy-MM-dd}_v1.st"));
        }

        [Fact]
        public void SecondDeviceDownloads()
        {
            UploadThree(NewDevice());
            using var phone = new Phone(NewDevice());
            string screen = TurnOn(phone);
            Assert.Contains("recyclerInvoices: 3 rows", screen);
            Assert.Contains("toast: Data downloaded from the cloud", screen);
        }

        [Fact]
        public void ChangesOnBothDevicesMergeOnStart()
        {
            string one = NewDevice(), two = NewDevice();
            UploadThree(one);
            using (var phone = new Phone(two))
                TurnOn(phone);
            dav.Stop();
            Later();
            using (var phone = new Phone(one))
                phone.AddInvoice("Dave", "Work;4;100");
            Later();
            using (var phone = new Phone(two))
            {
                phone.AddInvoice("Eve", "Work;5;100");
                phone.Run("tap recyclerInvoices 0", "type invoice_no 5", "back");
            }
            dav.Start();
            new Phone(one).Dispose();
            foreach (string folder in new[] { two, one })
            {
                using var phone = new Phone(folder);
                string screen = phone.Run("screen");
                Assert.Contains("recyclerInvoices: 5 rows", screen);
                Assert.Contains("buyer_name: \"Dave\"  grand_total: \"$400.00\"", screen);
                Assert.Contains("buyer_name: \"Eve\"  grand_total: \"$500.00\"", screen);
            }
        }

        [Fact]
        public void MuchSmallerDataOnEitherSideAsksFirst()
        {
            string one = NewDevice(), two = NewDevice(), empty = Path.Combine(one, "empty.st");
            using (var phone = new Phone(one))
                phone.Run("menu Settings", "tab 1", "pref pref_export_database", "dialog 0", "result ok " + empty);
            UploadThree(one);
            using (var phone = new Phone(two))
                TurnOn(phone);
            Later();
            long size = dav.Size();
            using (var phone = new Phone(one))
            {
                phone.Run("menu Settings", "tab 1", "pref pref_import_database", "dialog positive", "result ok " + empty);
                string screen = phone.Run("menu Settings", "tab 1", "pref pref_syncNow");
                Assert.Contains("The data on this device is much smaller", screen);
                Assert.Contains("[positive: Use the cloud data]  [negative: Don’t sync now]  [neutral: Close]", screen);
                phone.Run("dialog negative");
                Assert.Equal(size, dav.Size());
                phone.Run("pref pref_syncNow", "dialog neutral");
                Assert.True(dav.Size() < size);
                size = dav.Size();
            }
            dav.Stop();
            using (var phone = new Phone(two))
            {
                dav.Start();
                string screen = phone.Run("menu Settings", "tab 1", "pref pref_syncNow");
                Assert.Contains("The data in the cloud is much smaller", screen);
                screen = phone.Run("dialog positive", "pref pref_syncNow", "dialog neutral");
                Assert.Contains("recyclerInvoices: 3 rows", screen);
                Assert.True(dav.Size() > size);
            }
        }

        [Fact]
        public void WrongPasswordOrNoServerFailsAndKeepsTheData()
        {
            using var phone = new Phone(NewDevice());
            phone.AddInvoice("Alice", "Work;1;100");
            Assert.Contains("-- dialog: Sync failed --", TurnOn(phone, "wrong"));
            Assert.False(Directory.Exists(Path.Combine(dav.Dir, "dav/SubTotal")));

            string screen = phone.Run("dialog negative", "pref pref_resetLogin", "pref pref_sync_mode", "dialog 4", "dialog negative");
            Assert.Contains("\"Sync\" - \"Disabled\"", screen);
            Assert.DoesNotContain("pref_syncNow", screen);
            dav.Stop();
            Assert.Contains("-- dialog: Sync failed --", TurnOn(phone));
            Assert.Contains("recyclerInvoices: 1 rows", phone.Run("dialog negative", "back"));
        }

        [Fact]
        public void BackgroundJobUploadsAChange()
        {
            using var phone = new Phone(NewDevice());
            phone.AddInvoice("Alice", "Work;1;100");
            TurnOn(phone);
            Later();
            phone.Run("back");
            phone.AddInvoice("Bob", "Work;2;100");
            long size = dav.Size(), start = DateTimeOffset.UtcNow.Ticks;
            Assert.Contains("job 123: finished", phone.Run("jobs"));
            Assert.True(dav.Size() > size);
            string prefs = Directory.GetFiles(Path.Combine(phone.Folder, "shared_prefs"), "*_preferences.json")[0];
            Assert.True(JsonDocument.Parse(File.ReadAllText(prefs)).RootElement.GetProperty("lastBackgroundTaskExecution").GetInt64() > start);
        }

        public void Dispose() => dav.Dispose();
    }
}
