// Stand-in for Microsoft.AppCenter (+ Analytics, Crashes): Start does nothing; events and errors go to the device log.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn.Cloud;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            CloudStore.Log("AppCenter event: " + name + string.Concat((properties ?? new Dictionary<string, string>()).Select(p => $" {p.Key}={p.Value}")));
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            CloudStore.Log("AppCenter error: " + exception + string.Concat((properties ?? new Dictionary<string, string>()).Select(p => $" {p.Key}={p.Value}")));
        }
    }
}
