// Stand-in for Xamarin.Android.Net: an HttpClientHandler that reaches hosts as the device would, with DEVICE_HOSTS ("name=127.0.0.1:port,...") as its hosts file.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Android.Net
{
    public class AndroidClientHandler : HttpClientHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var target = Map(request.RequestUri);
            if (target != request.RequestUri)
            {
                if (request.Headers.Host == null) request.Headers.Host = request.RequestUri.IsDefaultPort ? request.RequestUri.Host : request.RequestUri.Authority;
                request.RequestUri = target;
            }
            return base.SendAsync(request, cancellationToken);
        }

        // name=address[:port]: the host name goes to the address; with a port, to that port over plain http (a local test server).
        internal static Uri Map(Uri uri)
        {
            foreach (var entry in (Environment.GetEnvironmentVariable("DEVICE_HOSTS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = entry.Trim().Split('=', 2);
                if (kv.Length != 2 || !string.Equals(kv[0].Trim(), uri.Host, StringComparison.OrdinalIgnoreCase)) continue;
                var target = kv[1].Trim();
                var b = new UriBuilder(uri);
                int colon = target.LastIndexOf(':');
                if (colon > 0)
                {
                    b.Host = target.Substring(0, colon);
                    b.Port = int.Parse(target.Substring(colon + 1));
                    b.Scheme = "http";
                }
                else b.Host = target;
                return b.Uri;
            }
            return uri;
        }
    }
}
