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
    // Debian's apache2 with mod_dav (stubs/webdav/start.sh) on a free loopback port, files in a temp folder.
    public sealed class DavServer : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "subtotal-dav-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        public string Url => "http://localhost:" + Port + "/";

        public DavServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Start();
        }

        public long Size(string name) => new FileInfo(Path.Combine(Dir, "dav", "SubTotal", name)).Length;

        public void Start() => Shell(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/webdav/start.sh") + " " + Port + " " + Dir);

        public void Stop()
        {
            Shell("kill $(cat " + Dir + "/run/apache.pid); while [ -e " + Dir + "/run/apache.pid ]; do sleep 0.1; done");
        }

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

        // A new database is uploaded over cloud data only 30 s after it was made (SyncManager.GetSyncAction):
        // the devices are copies of one set up 31 s before the first of them.
        static readonly Lazy<string> Aged = new Lazy<string>(() =>
        {
            string folder;
            using (var phone = new Phone())
                folder = phone.Folder;
            Thread.Sleep(31000);
            return folder;
        });

        static string NewDevice()
        {
            string folder = Path.Combine(Path.GetTempPath(), "subtotal-test-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(Aged.Value, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(folder, Path.GetRelativePath(Aged.Value, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
                File.SetLastWriteTimeUtc(copy, File.GetLastWriteTimeUtc(file));
            }
            return folder;
        }

        string TurnOn(Phone phone, string password = "webdav", string url = null)
        {
            return phone.Run("menu Settings", "tab 1", "pref pref_sync_mode", "dialog 4", "type url " + (url ?? dav.Url),
                "type username webdav", "type password " + password, "dialog positive");
        }

        static void AddThree(Phone phone)
        {
            phone.AddInvoice("Alice", "Work;1;100");
            phone.AddInvoice("Bob", "Work;2;100");
            phone.AddInvoice("Carol", "Work;3;100");
        }

        [Fact]
        public void TurnOnWebDavUploadsAndResetLoginSignsOut()
        {
            using var phone = new Phone(NewDevice());
            AddThree(phone);
            string screen = TurnOn(phone);
            Assert.Contains("pref pref_sync_mode: \"Sync\" - \"WebDAV\"", screen);
            Assert.Contains("pref pref_syncNow: \"Sync now\"", screen);
            Assert.Contains("pref pref_resetLogin: \"Sign out\" - \"Signed in as webdav\"", screen);
            Assert.Contains("toast: Data uploaded to the cloud", screen);
            Assert.Equal(dav.Size("data_v1.st"), dav.Size($"backup_{DateTime.Today:yyyy-MM-dd}_v1.st"));

            screen = phone.Run("pref pref_resetLogin");
            Assert.Contains("\"Sync\" - \"Disabled\"", screen);
            Assert.DoesNotContain("pref_syncNow", screen);
            Assert.DoesNotContain("pref_resetLogin", screen);
            screen = phone.Run("pref pref_sync_mode", "dialog 4");
            Assert.Contains("url: [edit] \"\"", screen);
            screen = phone.Run("dialog negative");
            Assert.Contains("\"Sync\" - \"Disabled\"", screen);
            Assert.DoesNotContain("pref_syncNow", screen);
        }

        [Fact]
        public void SecondDeviceDownloads()
        {
            using (var one = new Phone(NewDevice()))
            {
                AddThree(one);
                TurnOn(one);
            }
            using var two = new Phone(NewDevice());
            string screen = TurnOn(two);
            Assert.Contains("== MainActivity", screen);
            Assert.Contains("recyclerInvoices: 3 rows", screen);
            Assert.Contains("toast: Data downloaded from the cloud", screen);
        }

        [Fact]
        public void ChangesOnBothDevicesMergeOnStart()
        {
            string one = NewDevice(), two = NewDevice();
            using (var phone = new Phone(one))
            {
                AddThree(phone);
                TurnOn(phone);
            }
            using (var phone = new Phone(two))
                TurnOn(phone);
            dav.Stop();
            using (var phone = new Phone(one))
                phone.AddInvoice("Dave", "Work;4;100");
            using (var phone = new Phone(two))
            {
                phone.AddInvoice("Eve", "Work;5;100");
                phone.Run("tap recyclerInvoices 0", "type invoice_no 5", "back");
            }
            dav.Start();
            new Phone(one).Dispose();
            using (var phone = new Phone(two))
            {
                string screen = phone.Run("screen");
                File.AppendAllText("/tmp/h6/dbg.txt", "DBG2 " + screen + string.Join("\n", phone.Device.Log));
                Assert.Contains("recyclerInvoices: 5 rows", screen);
                Assert.Contains("buyer_name: \"Dave\"  grand_total: \"$400.00\"", screen);
            }
            using (var phone = new Phone(one))
            {
                string screen = phone.Run("screen");
                Assert.Contains("recyclerInvoices: 5 rows", screen);
                Assert.Contains("buyer_name: \"Eve\"  grand_total: \"$500.00\"", screen);
            }
        }

        [Fact]
        public void MuchSmallerDataOnEitherSideAsksFirst()
        {
            string one = NewDevice(), two = NewDevice(), empty = Path.Combine(one, "empty.st");
            using (var phone = new Phone(one))
            {
                phone.Run("menu Settings", "tab 1", "pref pref_export_database", "dialog 0", "result ok " + empty, "back");
                AddThree(phone);
                TurnOn(phone);
            }
            using (var phone = new Phone(two))
                TurnOn(phone);
            long size = dav.Size("data_v1.st");
            using (var phone = new Phone(one))
            {
                phone.Run("menu Settings", "tab 1", "pref pref_import_database", "dialog positive", "result ok " + empty);
                string screen = phone.Run("menu Settings", "tab 1", "pref pref_syncNow");
                Assert.Contains("The data on this device is much smaller", screen);
                Assert.Contains("buttons: [positive: Use the cloud data]  [negative: Don’t sync now]  [neutral: Close]", screen);
                phone.Run("dialog negative");
                Assert.Equal(size, dav.Size("data_v1.st"));
                phone.Run("pref pref_syncNow", "dialog neutral");
                Assert.True(dav.Size("data_v1.st") < size);
            }
            dav.Stop();
            using (var phone = new Phone(two))
            {
                dav.Start();
                string screen = phone.Run("menu Settings", "tab 1", "pref pref_syncNow");
                Assert.Contains("The data in the cloud is much smaller", screen);
                phone.Run("dialog positive");
                Assert.True(dav.Size("data_v1.st") < size);
                screen = phone.Run("pref pref_syncNow", "dialog neutral");
                Assert.Contains("recyclerInvoices: 3 rows", screen);
                Assert.Equal(size, dav.Size("data_v1.st"));
            }
        }

        [Fact]
        public void WrongPasswordOrNoServerShowsTheErrorAndKeepsTheData()
        {
            using var phone = new Phone(NewDevice());
            phone.AddInvoice("Alice", "Work;1;100");
            string screen = TurnOn(phone, "wrong");
            Assert.Contains("-- dialog: Sync failed --", screen);
            Assert.False(Directory.Exists(Path.Combine(dav.Dir, "dav", "SubTotal")));

            dav.Stop();
            screen = phone.Run("dialog negative", "pref pref_resetLogin");
            screen = TurnOn(phone, "webdav");
            Assert.Contains("-- dialog: Sync failed --", screen);
            screen = phone.Run("dialog negative", "back");
            Assert.Contains("recyclerInvoices: 1 rows", screen);
            dav.Start();
        }

        [Fact]
        public void BackgroundJobUploadsAChange()
        {
            using var phone = new Phone(NewDevice());
            phone.AddInvoice("Alice", "Work;1;100");
            TurnOn(phone);
            phone.Run("back");
            phone.AddInvoice("Bob", "Work;2;100");
            long size = dav.Size("data_v1.st"), start = DateTimeOffset.UtcNow.Ticks;
            phone.Run("jobs");
            Assert.True(dav.Size("data_v1.st") > size);
            using JsonDocument prefs = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(phone.Folder, "shared_prefs"), "*_preferences.json")[0]));
            Assert.True(prefs.RootElement.GetProperty("lastBackgroundTaskExecution").GetInt64() > start);
        }

        public void Dispose()
        {
            dav.Dispose();
        }
    }
}
