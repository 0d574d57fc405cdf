using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Xunit;

namespace SubTotal.Tests
{
    public class ICloudTests
    {
        // The CloudKit stand-in (stubs/CloudKit, copied to the test output) on a free loopback port, with a temp stand-in cloud.
        sealed class CloudKit : IDisposable
        {
            readonly Process server;
            readonly string url;

            public CloudKit()
            {
                string cloud = Path.Combine(Path.GetTempPath(), "subtotal-cloud-" + Guid.NewGuid().ToString("N"));
                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, ArgumentList = { Path.Combine(AppContext.BaseDirectory, "CloudKit.dll"), "0" } };
                start.Environment["STANDIN_CLOUD"] = cloud;
                server = Process.Start(start);
                url = server.StandardOutput.ReadLine()?.Split(' ')[3].TrimEnd(',') ?? throw new Exception("the CloudKit stand-in did not start");
                Environment.SetEnvironmentVariable("STANDIN_CLOUD", cloud);
                Environment.SetEnvironmentVariable("DEVICE_HOSTS", "api.apple-cloudkit.com=" + new Uri(url).Authority);
            }

            // The user signs in on the page the device's browser shows; the page redirects to the app.
            public string SignIn(string screen, string user)
            {
                string page = screen.Split("browser: ")[1].Split('\n')[0].Trim().Replace("https://api.apple-cloudkit.com", url);
                using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
                return http.GetAsync(page + "&user=" + user).Result.Headers.Location.OriginalString;
            }

            public void Dispose()
            {
                server.Kill(true);
                server.Dispose();
            }
        }

        [Fact]
        public void TwoDevicesSyncThroughICloudThenSignOutAndCancel()
        {
            using var cloud = new CloudKit();
            string folder;
            using (var one = new Phone())
            {
                folder = one.Folder;
                one.AddInvoice("Acme", "Work;2;50");
                string screen = one.Run("menu Settings", "tab 1", "pref pref_sync_mode", "dialog 5");
                Assert.Contains("browser: https://api.apple-cloudkit.com/signin?container=iCloud.zenvafen.grandtotal", screen);
                screen = one.Run("open " + cloud.SignIn(screen, "alice"));
                Assert.Contains("toast: Data uploaded to the cloud", screen);
                Assert.Contains("\"Sync\" - \"iCloud\"", screen);
            }

            // the sync rules count cloud times less than 2 s apart as the same
            System.Threading.Thread.Sleep(2100);
            using (var two = new Phone())
            {
                // a change on this device too (its own invoice number), then it joins: download, merge, upload
                string screen = two.Run("tap btnAdd", "type invoice_no 7", "tap client", "type buyer_name Beta", "type buyer_address 2 Main St",
                    "dialog positive", "back", "menu Settings", "tab 1", "pref pref_sync_mode", "dialog 5");
                screen = two.Run("open " + cloud.SignIn(screen, "alice"));
                Assert.Contains("recyclerInvoices: 2 rows", screen);
                Assert.Contains("buyer_name: \"Acme\"", screen);

                screen = two.Run("menu Settings", "tab 1", "pref pref_resetLogin");
                Assert.Contains("toast: Signed out", screen);
                Assert.Contains("\"Sync\" - \"Disabled\"", screen);
                Assert.DoesNotContain("pref_resetLogin", screen);

                Assert.Contains("browser: ", two.Run("pref pref_sync_mode", "dialog 5"));
                screen = two.Run("back");
                Assert.Contains("\"Sync\" - \"Disabled\"", screen);
                Assert.DoesNotContain("pref_syncNow", screen);
            }

            // device 1 again: the sync on start brings the merged data
            using (var one = new Phone(folder))
            {
                string screen = one.Run("screen");
                Assert.Contains("recyclerInvoices: 2 rows", screen);
                Assert.Contains("buyer_name: \"Beta\"", screen);
            }
        }
    }
}
