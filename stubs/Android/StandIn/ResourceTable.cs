// Stand-in device (no Android counterpart): the app's resource table read from the Resources folder beside the app (as aapt's output).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace StandIn
{
    internal sealed class ResourceTable
    {
        public readonly string Dir;
        readonly Dictionary<int, (string type, string name)> byId = new Dictionary<int, (string, string)>();
        readonly Dictionary<(string, string), int> byName = new Dictionary<(string, string), int>();
        readonly Dictionary<string, Dictionary<(string, string), XElement>> values = new Dictionary<string, Dictionary<(string, string), XElement>>();

        public ResourceTable(Assembly app, string appDir)
        {
            Dir = Path.Combine(appDir, "Resources");
            var resource = app.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.GetNestedType("Id") != null);
            if (resource != null) Add(resource, "");
            Add(typeof(Android.Resource), "android:");
            foreach (var dir in Directory.Exists(Dir) ? Directory.GetDirectories(Dir, "values*") : new string[0])
            {
                var name = Path.GetFileName(dir);
                var q = name.Length > 7 ? name.Substring(7) : "";
                if (!values.TryGetValue(q, out var map)) values[q] = map = new Dictionary<(string, string), XElement>();
                foreach (var file in Directory.GetFiles(dir, "*.xml"))
                    foreach (var e in XDocument.Load(file).Root.Elements())
                    {
                        var n = (string)e.Attribute("name");
                        if (n == null) continue;
                        var t = e.Name.LocalName == "item" ? (string)e.Attribute("type") ?? "item" : e.Name.LocalName;
                        if (t == "integer-array") t = "string-array";
                        map[(t, n.Replace('.', '_'))] = e;
                    }
            }
        }

        void Add(Type resource, string prefix)
        {
            foreach (var nested in resource.GetNestedTypes())
                foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                {
                    var type = nested.Name.ToLowerInvariant();
                    var id = (int)f.GetValue(null);
                    byId[id] = (type, prefix + f.Name);
                    byName[(type, prefix + f.Name)] = id;
                }
        }

        public string Name(int id) => byId.TryGetValue(id, out var n) ? n.name : null;
        public string Type(int id) => byId.TryGetValue(id, out var n) ? n.type : null;

        public int Id(string type, string name) => byName.TryGetValue((type, name.Replace('.', '_')), out var id) ? id : 0;

        // "@+id/x", "@string/x", "@android:id/text1" -> resource id
        public int Resolve(string reference)
        {
            if (reference == null || !reference.StartsWith("@")) return 0;
            var s = reference.TrimStart('@', '+');
            var prefix = s.StartsWith("android:") ? "android:" : "";
            s = s.Substring(prefix.Length);
            var slash = s.IndexOf('/');
            return slash < 0 ? 0 : Id(s.Substring(0, slash), prefix + s.Substring(slash + 1));
        }

        XElement Value(string type, string name, string lang)
        {
            if (lang != null)
                foreach (var q in values.Keys.Where(k => k == lang || k.StartsWith(lang + "-")))
                    if (values[q].TryGetValue((type, name), out var e)) return e;
            return values.TryGetValue("", out var d) && d.TryGetValue((type, name), out var v) ? v : null;
        }

        public string String(int id, string lang)
        {
            var e = Value("string", Name(id) ?? "", lang) ?? throw new Android.Content.Res.Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));
            return Text(Unescape(InnerText(e)), lang);
        }

        public string[] StringArray(int id, string lang)
        {
            var e = Value("string-array", Name(id) ?? "", lang) ?? Value("array", Name(id) ?? "", lang) ?? throw new Android.Content.Res.Resources.NotFoundException("Array resource ID #0x" + id.ToString("x"));
            return e.Elements("item").Select(i => Text(Unescape(InnerText(i)), lang)).ToArray();
        }

        public int Color(int id) => ParseColor(Value("color", Name(id) ?? "", null)?.Value.Trim() ?? throw new Android.Content.Res.Resources.NotFoundException("Color resource ID #0x" + id.ToString("x")));

        public int ParseColor(string s)
        {
            if (s.StartsWith("@")) return Color(Resolve(s));
            s = s.TrimStart('#');
            if (s.Length == 3 || s.Length == 4) s = string.Concat(s.Select(c => new string(c, 2)));
            uint v = uint.Parse(s, NumberStyles.HexNumber);
            return (int)(s.Length == 6 ? 0xff000000 | v : v);
        }

        // Resolves "@string/x" (and leaves plain text) in an xml attribute value.
        public string Text(string value, string lang)
        {
            if (value == null) return null;
            if (value.StartsWith("@string/") || value.StartsWith("@android:string/")) return String(Resolve(value), lang);
            return value.StartsWith("\\@") ? value.Substring(1) : value;
        }

        public string File(int id)
        {
            var type = Type(id);
            var name = Name(id);
            if (type == null || name == null) return null;
            foreach (var dir in new[] { type }.Concat(Directory.Exists(Dir) ? Directory.GetDirectories(Dir, type + "-*").Select(Path.GetFileName) : new string[0]))
                foreach (var f in Directory.Exists(Path.Combine(Dir, dir)) ? Directory.GetFiles(Path.Combine(Dir, dir), name + ".*") : new string[0])
                    return f;
            return null;
        }

        // Layout, menu and preference xml as elements.
        public XElement Xml(int id)
        {
            var f = File(id) ?? throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x") + " (" + Type(id) + "/" + Name(id) + ")");
            return XDocument.Load(f).Root;
        }

        static string InnerText(XElement e) => e == null ? "" : string.Concat(e.Nodes().Select(n => n is XText t ? t.Value : n is XElement x ? InnerText(x) : ""));

        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"') { quoted = !quoted; continue; }
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    if (n == 'u' && i + 4 < s.Length) { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                    else sb.Append(n == 'n' ? '\n' : n == 't' ? '\t' : n);
                    continue;
                }
                if (!quoted && char.IsWhiteSpace(c))
                {
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ' && sb[sb.Length - 1] != '\n') sb.Append(' ');
                    continue;
                }
                sb.Append(c);
            }
            return quoted ? sb.ToString() : sb.ToString().Trim(' ');
        }

        // Java format (%1$s, %d, %.2f) with .NET arguments.
        public static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0) return format;
            var sb = new StringBuilder();
            int next = 0;
            for (int i = 0; i < format.Length; i++)
            {
                if (format[i] != '%' || i + 1 >= format.Length) { sb.Append(format[i]); continue; }
                int j = i + 1;
                if (format[j] == '%') { sb.Append('%'); i = j; continue; }
                if (format[j] == 'n') { sb.Append('\n'); i = j; continue; }
                int start = j;
                while (j < format.Length && !char.IsLetter(format[j])) j++;
                if (j >= format.Length) { sb.Append(format.Substring(i)); break; }
                var spec = format.Substring(start, j - start);
                int index = next++;
                var dollar = spec.IndexOf('$');
                if (dollar > 0) { index = int.Parse(spec.Substring(0, dollar)) - 1; spec = spec.Substring(dollar + 1); }
                var arg = index < args.Length ? args[index] : null;
                var conv = format[j];
                if ((conv == 'f') && arg is IFormattable f)
                    sb.Append(f.ToString("F" + (spec.StartsWith(".") ? spec.Substring(1) : "6"), CultureInfo.CurrentCulture));
                else sb.Append(arg is IFormattable g && conv == 'd' ? g.ToString(null, CultureInfo.CurrentCulture) : arg?.ToString() ?? "null");
                i = j;
            }
            return sb.ToString();
        }
    }
}
