using System;
using System.IO;
using StandIn;

namespace SubTotal.Example
{
    // The start: boots the stand-in device with the SubTotal app in the given device folder,
    // prints the screen, then runs the typed commands from standard input until `quit`.
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "device");
            Device device = Device.Boot(folder, typeof(MainApplication).Assembly);
            Console.WriteLine(device.Run("screen"));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length > 0)
                    Console.WriteLine(device.Run(line.Trim()));
            }
            device.Shutdown();
        }
    }
}
