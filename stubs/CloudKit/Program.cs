// Stand-in for Apple's CloudKit web services (api.apple-cloudkit.com, private database) and the iCloud sign-in page:
// records/lookup, assets/upload, the asset upload and download URLs, records/modify; plain HTTP on 127.0.0.1:<port>.
// Records and assets are kept in $STANDIN_CLOUD/icloud/<user>/ (records/<name>.json, assets/<id>, tokens).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

int port = args.Length > 0 ? int.Parse(args[0]) : 8421;
string root = Path.Combine(Environment.GetEnvironmentVariable("STANDIN_CLOUD") ?? throw new Exception("STANDIN_CLOUD is not set"), "icloud");
ConcurrentDictionary<string, string> uploads = new ConcurrentDictionary<string, string>();
Regex safe = new Regex(@"^[\w.@+-]+$");

WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
WebApplication app = builder.Build();

// URLs handed out point at the host the client asked for: a host name (mapped by the device) as https, like CloudKit
string Base(HttpRequest r) => (r.Host.Port == null ? "https://" : "http://") + r.Host;
string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
IResult Error(int status, string code, string reason) => Results.Json(new { uuid = Guid.NewGuid(), serverErrorCode = code, reason }, statusCode: status);
string RecordPath(string user, string name) => safe.IsMatch(name) ? Path.Combine(root, user, "records", name + ".json") : throw new ArgumentException("bad recordName " + name);
string Receipt(JsonNode field) => field["value"] is JsonObject asset ? (string)asset["receipt"] : null;
string UserOf(string token) => string.IsNullOrEmpty(token) || !Directory.Exists(root) ? null : Directory.GetDirectories(root)
    .Where(d => File.Exists(Path.Combine(d, "tokens")) && File.ReadLines(Path.Combine(d, "tokens")).Contains(token)).Select(Path.GetFileName).FirstOrDefault();

JsonNode Output(HttpRequest r, string user, JsonNode record)
{
    foreach (JsonNode field in record["fields"].AsObject().Select(x => x.Value).Where(x => Receipt(x) != null))
    {
        field["value"] = new JsonObject { ["fileChecksum"] = field["value"]["fileChecksum"]?.DeepClone(), ["size"] = field["value"]["size"]?.DeepClone(), ["downloadURL"] = $"{Base(r)}/assets/{user}/{Receipt(field)}/${{f}}" };
    }
    return record;
}

app.MapGet("/signin", (HttpResponse response, string container, string user) =>
{
    if (string.IsNullOrEmpty(user))
    {
        return Results.Content($"<html><body><h1>Sign in to iCloud</h1><form><input type=hidden name=container value=\"{System.Net.WebUtility.HtmlEncode(container)}\">"
            + "Apple ID <input name=user> <button>Sign In</button></form></body></html>", "text/html");
    }
    if (!safe.IsMatch(user) || !safe.IsMatch(container ?? ""))
    {
        return Error(400, "BAD_REQUEST", "bad user or container");
    }
    string token = NewId();
    Directory.CreateDirectory(Path.Combine(root, user));
    File.AppendAllText(Path.Combine(root, user, "tokens"), token + "\n");
    // the API token's sign-in callback: Apple's custom URL scheme cloudkit-<container> with the web auth token
    string callback = $"cloudkit-{container.ToLowerInvariant()}://?ckWebAuthToken={token}";
    response.Headers.Location = callback;
    return Results.Text(callback + "\n", "text/plain", null, 302);
});

app.MapPost("/database/1/{container}/{env}/private/{kind}/{op}", async (HttpRequest r, string container, string kind, string op) =>
{
    if (string.IsNullOrEmpty(r.Query["ckAPIToken"]))
    {
        return Error(401, "AUTHENTICATION_FAILED", "no ckAPIToken");
    }
    string user = UserOf(r.Query["ckWebAuthToken"]);
    if (user == null)
    {
        return Results.Json(new { uuid = Guid.NewGuid(), serverErrorCode = "AUTHENTICATION_REQUIRED", reason = "request needs authorization", redirectURL = $"{Base(r)}/signin?container={Uri.EscapeDataString(container)}" }, statusCode: 421);
    }
    JsonNode body = await JsonNode.ParseAsync(r.Body);
    switch (kind + "/" + op)
    {
        case "records/lookup":
            return Results.Json(new
            {
                records = body["records"].AsArray().Select(x => (string)x["recordName"]).Select(name => File.Exists(RecordPath(user, name))
                    ? Output(r, user, JsonNode.Parse(File.ReadAllText(RecordPath(user, name))))
                    : new JsonObject { ["recordName"] = name, ["reason"] = "Record not found", ["serverErrorCode"] = "NOT_FOUND" })
            });
        case "assets/upload":
            return Results.Json(new
            {
                tokens = body["tokens"].AsArray().Select(x =>
                {
                    string id = NewId();
                    uploads[id] = user;
                    return new { recordName = (string)x["recordName"], fieldName = (string)x["fieldName"], url = $"{Base(r)}/upload/{id}" };
                })
            });
        case "records/modify":
            List<JsonNode> records = new List<JsonNode>();
            foreach (JsonNode operation in body["operations"].AsArray())
            {
                JsonNode record = operation["record"];
                string path = RecordPath(user, (string)record["recordName"]);
                JsonObject fields = record["fields"]?.AsObject() ?? new JsonObject();
                string[] receipts = fields.Select(x => Receipt(x.Value)).Where(x => x != null).ToArray();
                if ((string)operation["operationType"] != "forceReplace" || receipts.Any(x => !safe.IsMatch(x) || !File.Exists(Path.Combine(root, user, "assets", x))))
                {
                    records.Add(new JsonObject { ["recordName"] = record["recordName"]?.DeepClone(), ["reason"] = "operation or asset not accepted", ["serverErrorCode"] = "BAD_REQUEST" });
                    continue;
                }
                if (File.Exists(path))
                {
                    foreach (string old in JsonNode.Parse(File.ReadAllText(path))["fields"].AsObject().Select(x => Receipt(x.Value)).Where(x => x != null && !receipts.Contains(x)))
                    {
                        File.Delete(Path.Combine(root, user, "assets", old));
                    }
                }
                JsonObject saved = new JsonObject { ["recordName"] = record["recordName"].DeepClone(), ["recordType"] = record["recordType"]?.DeepClone(), ["fields"] = fields.DeepClone() };
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path + ".tmp", saved.ToJsonString());
                File.Move(path + ".tmp", path, true);
                records.Add(Output(r, user, saved));
            }
            return Results.Json(new { records });
        default:
            return Error(404, "NOT_FOUND", "unknown operation " + kind + "/" + op);
    }
});

app.MapPost("/upload/{id}", async (HttpRequest r, string id) =>
{
    if (!uploads.TryRemove(id, out string user))
    {
        return Error(404, "NOT_FOUND", "unknown upload URL");
    }
    using MemoryStream data = new MemoryStream();
    await r.Body.CopyToAsync(data);
    Directory.CreateDirectory(Path.Combine(root, user, "assets"));
    File.WriteAllBytes(Path.Combine(root, user, "assets", id), data.ToArray());
    return Results.Json(new { singleFile = new { fileChecksum = Convert.ToBase64String(SHA256.HashData(data.ToArray())), size = data.Length, receipt = id } });
});

app.MapGet("/assets/{user}/{id}/{f}", (string user, string id) =>
    safe.IsMatch(user) && safe.IsMatch(id) && File.Exists(Path.Combine(root, user, "assets", id))
        ? Results.File(Path.Combine(root, user, "assets", id), "application/octet-stream")
        : Error(404, "NOT_FOUND", "unknown asset"));

// printed once listening, with the port given (0 = a free one)
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"CloudKit stand-in on {app.Urls.First()}, data in {root}"));
app.Run();
