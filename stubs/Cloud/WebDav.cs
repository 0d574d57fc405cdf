// Replacement for WebDav.Client (the calls WebDAVHelper makes): real WebDAV requests over the given HttpClient, real multistatus parsing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace WebDav
{
    public enum PropfindRequestType
    {
        AllProperties,
        NamedProperties
    }

    public class NamespaceAttr
    {
        public NamespaceAttr(string prefix, string @namespace)
        {
            Prefix = prefix;
            Namespace = @namespace;
        }

        public string Prefix { get; }
        public string Namespace { get; }
    }

    public class PropfindParameters
    {
        public PropfindRequestType RequestType { get; set; }
        public IReadOnlyCollection<XName> CustomProperties { get; set; } = new XName[0];
        public IReadOnlyCollection<NamespaceAttr> Namespaces { get; set; } = new NamespaceAttr[0];
    }

    public class ProppatchParameters
    {
        public IDictionary<XName, string> PropertiesToSet { get; set; } = new Dictionary<XName, string>();
        public IReadOnlyCollection<NamespaceAttr> Namespaces { get; set; } = new NamespaceAttr[0];
    }

    public class WebDavResponse
    {
        public WebDavResponse(int statusCode, string description)
        {
            StatusCode = statusCode;
            Description = description;
        }

        public int StatusCode { get; }
        public string Description { get; }
        public bool IsSuccessful => StatusCode >= 200 && StatusCode <= 299;

        public override string ToString()
        {
            return $"WebDAV response - StatusCode: {StatusCode}, Description: {Description}";
        }
    }

    public class WebDavStreamResponse : WebDavResponse, IDisposable
    {
        public WebDavStreamResponse(int statusCode, string description, Stream stream) : base(statusCode, description)
        {
            Stream = stream;
        }

        public Stream Stream { get; }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }

    public class WebDavProperty
    {
        public WebDavProperty(XName name, string value)
        {
            Name = name;
            Value = value;
        }

        public XName Name { get; }
        public string Value { get; }
    }

    public class WebDavPropertyStatus
    {
        public WebDavPropertyStatus(XName name, int statusCode)
        {
            Name = name;
            StatusCode = statusCode;
        }

        public XName Name { get; }
        public int StatusCode { get; }
    }

    public class WebDavResource
    {
        public string Uri { get; internal set; }
        public DateTime? LastModifiedDate { get; internal set; }
        public long? ContentLength { get; internal set; }
        public IReadOnlyCollection<WebDavProperty> Properties { get; internal set; }
    }

    public class PropfindResponse : WebDavResponse
    {
        public PropfindResponse(int statusCode, string description, IReadOnlyCollection<WebDavResource> resources) : base(statusCode, description)
        {
            Resources = resources;
        }

        public IReadOnlyCollection<WebDavResource> Resources { get; }
    }

    public class ProppatchResponse : WebDavResponse
    {
        public ProppatchResponse(int statusCode, string description, IReadOnlyCollection<WebDavPropertyStatus> propertyStatuses) : base(statusCode, description)
        {
            PropertyStatuses = propertyStatuses;
        }

        public IReadOnlyCollection<WebDavPropertyStatus> PropertyStatuses { get; }
    }

    public class WebDavClient : IDisposable
    {
        static readonly XNamespace Dav = "DAV:";
        readonly HttpClient httpClient;

        public WebDavClient(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        public async Task<PropfindResponse> Propfind(string requestUri, PropfindParameters parameters)
        {
            XElement request = new XElement(Dav + "propfind", Declarations(parameters.Namespaces),
                parameters.RequestType == PropfindRequestType.NamedProperties
                    ? new XElement(Dav + "prop", parameters.CustomProperties.Select(p => new XElement(p)))
                    : new XElement(Dav + "allprop"));
            using (HttpResponseMessage response = await Send("PROPFIND", requestUri, Xml(request), "1").ConfigureAwait(false))
            {
                List<WebDavResource> resources = new List<WebDavResource>();
                if (response.IsSuccessStatusCode)
                {
                    foreach (XElement item in await Multistatus(response).ConfigureAwait(false))
                    {
                        List<XElement> properties = item.Elements(Dav + "propstat").Where(s => Status(s) / 100 == 2).SelectMany(s => s.Element(Dav + "prop")?.Elements() ?? new XElement[0]).ToList();
                        string Value(string name) => properties.FirstOrDefault(p => p.Name == Dav + name)?.Value;
                        resources.Add(new WebDavResource
                        {
                            Uri = item.Element(Dav + "href")?.Value,
                            LastModifiedDate = DateTime.TryParse(Value("getlastmodified"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime modified) ? modified : null,
                            ContentLength = long.TryParse(Value("getcontentlength"), out long length) ? length : null,
                            Properties = properties.Select(p => new WebDavProperty(p.Name, p.Value)).ToList()
                        });
                    }
                }
                return new PropfindResponse((int)response.StatusCode, response.ReasonPhrase, resources);
            }
        }

        public async Task<ProppatchResponse> Proppatch(string requestUri, ProppatchParameters parameters)
        {
            XElement request = new XElement(Dav + "propertyupdate", Declarations(parameters.Namespaces),
                new XElement(Dav + "set", new XElement(Dav + "prop", parameters.PropertiesToSet.Select(p => new XElement(p.Key, p.Value)))));
            using (HttpResponseMessage response = await Send("PROPPATCH", requestUri, Xml(request)).ConfigureAwait(false))
            {
                List<WebDavPropertyStatus> statuses = new List<WebDavPropertyStatus>();
                if (response.IsSuccessStatusCode)
                {
                    foreach (XElement propstat in (await Multistatus(response).ConfigureAwait(false)).SelectMany(r => r.Elements(Dav + "propstat")))
                        statuses.AddRange((propstat.Element(Dav + "prop")?.Elements() ?? new XElement[0]).Select(p => new WebDavPropertyStatus(p.Name, Status(propstat))));
                }
                return new ProppatchResponse((int)response.StatusCode, response.ReasonPhrase, statuses);
            }
        }

        public async Task<WebDavResponse> PutFile(string requestUri, Stream stream)
        {
            MemoryStream body = new MemoryStream();
            await stream.CopyToAsync(body).ConfigureAwait(false);
            ByteArrayContent content = new ByteArrayContent(body.ToArray());
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            using (HttpResponseMessage response = await Send("PUT", requestUri, content).ConfigureAwait(false))
            {
                return new WebDavResponse((int)response.StatusCode, response.ReasonPhrase);
            }
        }

        public async Task<WebDavStreamResponse> GetRawFile(string requestUri)
        {
            using (HttpResponseMessage response = await Send("GET", requestUri, null).ConfigureAwait(false))
            {
                return new WebDavStreamResponse((int)response.StatusCode, response.ReasonPhrase, new MemoryStream(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false)));
            }
        }

        public async Task<WebDavResponse> Mkcol(string requestUri)
        {
            using (HttpResponseMessage response = await Send("MKCOL", requestUri, null).ConfigureAwait(false))
            {
                return new WebDavResponse((int)response.StatusCode, response.ReasonPhrase);
            }
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }

        Task<HttpResponseMessage> Send(string method, string requestUri, HttpContent content, string depth = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), new Uri(requestUri, UriKind.RelativeOrAbsolute)) { Content = content };
            if (depth != null)
                request.Headers.Add("Depth", depth);
            return httpClient.SendAsync(request);
        }

        static IEnumerable<XAttribute> Declarations(IEnumerable<NamespaceAttr> namespaces)
        {
            return new[] { new NamespaceAttr("D", "DAV:") }.Concat(namespaces ?? new NamespaceAttr[0]).GroupBy(n => n.Prefix ?? "")
                .Select(g => new XAttribute(g.Key == "" ? (XName)"xmlns" : XNamespace.Xmlns + g.Key, g.First().Namespace));
        }

        static StringContent Xml(XElement element)
        {
            return new StringContent(new XDocument(new XDeclaration("1.0", "utf-8", null), element).Declaration + element.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/xml");
        }

        static async Task<IEnumerable<XElement>> Multistatus(HttpResponseMessage response)
        {
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(body) ? new XElement[0] : XDocument.Parse(body).Root.Elements(Dav + "response");
        }

        // "HTTP/1.1 200 OK" -> 200
        static int Status(XElement propstat)
        {
            string[] parts = (propstat.Element(Dav + "status")?.Value ?? "").Split(' ');
            return parts.Length > 1 && int.TryParse(parts[1], out int code) ? code : 0;
        }
    }
}
