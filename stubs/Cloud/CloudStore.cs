// Shared part of the cloud stand-ins: the stand-in cloud folder ($STANDIN_CLOUD), its token registry, the device log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;

namespace StandIn.Cloud
{
    internal static class CloudStore
    {
        internal static readonly object Gate = new object();

        // <cloud>/<provider>/<part>/...; created on first use
        internal static string Folder(string provider, params string[] parts)
        {
            string path = Environment.GetEnvironmentVariable("STANDIN_CLOUD");
            if (string.IsNullOrEmpty(path))
                throw new HttpRequestException("The stand-in cloud is not reachable: STANDIN_CLOUD is not set.");
            path = Path.Combine(Path.GetFullPath(path), provider);
            foreach (string part in parts)
                path = Path.Combine(path, string.Join("_", part.Split(Path.GetInvalidFileNameChars())).Trim('.') is string safe && safe.Length > 0 ? safe : "_");
            Directory.CreateDirectory(path);
            return path;
        }

        // a path below root, e.g. "/data_v1.st" or "SubTotal/x"
        internal static string Resolve(string root, string relative)
        {
            string path = Path.GetFullPath(Path.Combine(root, relative.TrimStart('/')));
            if (path != root && !path.StartsWith(root + Path.DirectorySeparatorChar))
                throw new ArgumentException("Path outside the drive: " + relative);
            return path;
        }

        internal static T Read<T>(string file) where T : new()
        {
            return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) ?? new T() : new T();
        }

        internal static void Write(string file, object value)
        {
            string part = file + "." + Guid.NewGuid().ToString("N");
            File.WriteAllText(part, JsonConvert.SerializeObject(value, Formatting.Indented));
            File.Move(part, file, true);
        }

        // the provider's sign-in service: issues a token for a user and tells whose a token is
        internal static string Issue(string provider, string user)
        {
            string token = provider + "." + Guid.NewGuid().ToString("N");
            lock (Gate)
            {
                string file = Path.Combine(Folder(provider), ".tokens.json");
                Dictionary<string, string> tokens = Read<Dictionary<string, string>>(file);
                tokens[token] = user;
                Write(file, tokens);
            }
            return token;
        }

        internal static string UserOf(string provider, string token)
        {
            lock (Gate)
            {
                return token == null ? null : Read<Dictionary<string, string>>(Path.Combine(Folder(provider), ".tokens.json")).GetValueOrDefault(token);
            }
        }

        internal static void Log(string line)
        {
            List<string> log = StandIn.Device.Current?.Log;
            if (log == null)
            {
                Console.Error.WriteLine(line);
                return;
            }
            lock (log)
            {
                log.Add(line);
            }
        }
    }
}
