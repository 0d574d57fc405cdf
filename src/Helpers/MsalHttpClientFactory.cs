using System.Net.Http;
using MeltaRo;
using Microsoft.Identity.Client;

namespace SubTotal
{
    public class MsalHttpClientFactory : IMsalHttpClientFactory
    {
        public HttpClient GetHttpClient() => Tools.HttpClient;
    }
}
