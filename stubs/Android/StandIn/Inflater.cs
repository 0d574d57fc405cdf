// Stand-in device (Android's LayoutInflater engine): builds views from layout/*.xml by tag name with their (Context, IAttributeSet) constructor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Util;
using Android.Views;

namespace StandIn
{
    // The xml attributes of one element; names are matched without their namespace (android:, app:, tools: is skipped).
    public sealed class Attrs : Java.Lang.Object, IAttributeSet
    {
        public readonly XElement Element;
        readonly Context context;

        public Attrs(XElement element, Context context)
        {
            Element = element;
            this.context = context;
        }

        public string Get(string name) => Element.Attributes().FirstOrDefault(a => a.Name.LocalName == name && !a.Name.NamespaceName.EndsWith("/tools"))?.Value;

        // Text with @string/ resolved in the context's locale.
        public string Text(string name) => Device.Current.Res.Text(Get(name), context?.Resources?.Lang);

        public int Id(string name) => Device.Current.Res.Resolve(Get(name));

        public bool Bool(string name, bool def) => Get(name) is string s ? s == "true" : def;

        public int AttributeCount => Element.Attributes().Count();
        public string GetAttributeValue(string namespaceUri, string attribute) => Get(attribute);
    }

    internal static class Inflater
    {
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public static View Inflate(Context context, int layout, ViewGroup root, bool attach)
        {
            var e = Device.Current.Res.Xml(layout);
            if (e.Name.LocalName == "merge")
            {
                if (root == null || !attach) throw new Android.Views.InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                Children(context, e, root);
                return root;
            }
            var view = Create(context, e);
            if (root != null && attach) { root.AddView(view); return root; }
            return view;
        }

        static void Children(Context context, XElement e, ViewGroup parent)
        {
            foreach (var c in e.Elements())
            {
                var tag = c.Name.LocalName;
                if (tag == "requestFocus" || tag == "tag") continue;
                if (tag == "include")
                {
                    var a = new Attrs(c, context);
                    var included = Inflate(context, a.Id("layout"), parent, false);
                    if (included != parent)
                    {
                        var id = a.Id("id");
                        if (id != 0) included.Id = id;
                        if (a.Get("visibility") != null) included.Inflated(new Attrs(new XElement("include", c.Attributes().Where(x => x.Name.LocalName == "visibility")), context));
                        parent.AddView(included);
                    }
                    continue;
                }
                parent.AddView(Create(context, c));
            }
        }

        static View Create(Context context, XElement e)
        {
            var tag = e.Name.LocalName;
            if (tag == "view") tag = (string)e.Attribute("class");
            var type = ViewType(tag) ?? throw new Android.Views.InflateException("Binary XML file: Error inflating class " + tag + " (no stand-in view type)");
            var attrs = new Attrs(e, context);
            var ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
            View view;
            try
            {
                view = ctor != null ? (View)ctor.Invoke(new object[] { context, attrs }) : (View)Activator.CreateInstance(type, context);
            }
            catch (TargetInvocationException x) when (x.InnerException != null)
            {
                throw new Android.Views.InflateException("Binary XML file: Error inflating class " + tag + ": " + x.InnerException.Message, x.InnerException);
            }
            view.Inflated(attrs);
            if (view is ViewGroup g) Children(context, e, g);
            view.FinishInflate();
            return view;
        }

        // "LinearLayout" -> Android.Widget.LinearLayout; "androidx.recyclerview.widget.RecyclerView" -> AndroidX.RecyclerView.Widget.RecyclerView;
        // "com.google.android.material.button.MaterialButton" -> Google.Android.Material.Button.MaterialButton; app views by their full C# name or [Register] name.
        public static Type ViewType(string tag)
        {
            lock (types)
            {
                if (types.TryGetValue(tag, out var t)) return t;
                var views = typeof(View).Assembly.GetTypes().Concat(Device.Current.App.GetTypes()).Where(x => typeof(View).IsAssignableFrom(x) && !x.IsAbstract).ToList();
                var name = tag.StartsWith("com.google.android.material.") ? tag.Substring(4) : tag;
                t = tag.Contains('.')
                    ? views.FirstOrDefault(x => string.Equals(x.FullName, name, StringComparison.OrdinalIgnoreCase))
                      ?? views.FirstOrDefault(x => x.GetCustomAttributes(typeof(Android.Runtime.RegisterAttribute), false).OfType<Android.Runtime.RegisterAttribute>().Any(r => string.Equals(r.Name, tag, StringComparison.OrdinalIgnoreCase)))
                    : new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." }.Select(ns => views.FirstOrDefault(x => x.FullName == ns + tag)).FirstOrDefault(x => x != null);
                return types[tag] = t;
            }
        }
    }
}
