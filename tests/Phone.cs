using System;
using System.IO;
using StandIn;
using Xunit;

// One device at a time: the stand-in device keeps one UI thread and the app's process-wide state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SubTotal.Tests
{
    // Boots the app on the stand-in device in a device folder, as the README's start does, and drives it by its commands.
    public sealed class Phone : IDisposable
    {
        // Read once: a booted device points TMPDIR at its cache folder, so later devices would nest inside it.
        static readonly string Temp = Path.GetTempPath();
        public readonly string Folder;
        public readonly Device Device;

        public Phone(string folder = null)
        {
            Folder = folder ?? Path.Combine(Temp, "subtotal-test-" + Guid.NewGuid().ToString("N"));
            Device = Device.Boot(Folder, typeof(MainApplication).Assembly);
        }

        // Runs the commands in turn and returns the last screen.
        public string Run(params string[] commands)
        {
            string screen = null;
            foreach (string command in commands)
            {
                screen = Device.Run(command);
                Assert.DoesNotContain("crash:", screen);
            }
            return screen;
        }

        // Adds an invoice for a client through the invoice screen: items are "description;quantity;price[;tax]".
        public string AddInvoice(string client, params string[] items)
        {
            Run("tap btnAdd", "tap client", "type buyer_name " + client, "type buyer_address 1 Main St", "dialog positive");
            foreach (string item in items)
            {
                string[] parts = item.Split(';');
                Run("tap btn_add_item", "type desc " + parts[0], "type amount " + parts[1], "type price_input " + parts[2]);
                if (parts.Length > 3)
                    Run("type tax " + parts[3]);
                Run("dialog positive");
            }
            return Run("back");
        }

        public void Dispose()
        {
            Device.Shutdown();
        }
    }
}
