// Stand-in for AndroidX.Core, CardView, DrawerLayout, VectorDrawable and Browser (ContextCompat, FileProvider, NotificationCompat, Pair, CardView, CustomTabsIntent): called members only; no rendering.
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Util;
using Android.Widget;
using StandIn;

namespace AndroidX.Core.Content
{
    public class ContextCompat : Java.Lang.Object
    {
        // Granted when AndroidManifest.xml asks for it (no runtime permission dialog on the device).
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            var file = Path.Combine(Device.Current.AppDir, "Properties", "AndroidManifest.xml");
            XNamespace android = "http://schemas.android.com/apk/res/android";
            return File.Exists(file) && XDocument.Load(file).Root.Elements("uses-permission").Any(e => (string)e.Attribute(android + "name") == permission) ? Permission.Granted : Permission.Denied;
        }
    }

    public class FileProvider : Java.Lang.Object
    {
        // content://<authority>/root/<absolute path>, as a <root-path> entry gives; the authority must be the manifest's provider.
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            var manifest = Path.Combine(Device.Current.AppDir, "Properties", "AndroidManifest.xml");
            XNamespace android = "http://schemas.android.com/apk/res/android";
            if (!File.Exists(manifest) || !XDocument.Load(manifest).Descendants("provider").Any(p => ((string)p.Attribute(android + "authorities") ?? "").Replace("${applicationId}", context.PackageName).Split(';').Contains(authority)))
            {
                throw new Java.Lang.IllegalArgumentException("Couldn't find meta-data for provider with authority " + authority);
            }
            return ContentResolver.UriFor(authority, file.AbsolutePath);
        }
    }
}

namespace AndroidX.Core.Content.Resources
{
    public static class ResourcesCompat { }
}

namespace AndroidX.Core.App
{
    public class NotificationCompat : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            readonly Notification notification = new Notification();

            public Builder(Context context, string channelId) { }

            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetSmallIcon(int icon) => this;

            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            public Notification Build() => notification;
        }
    }
}

namespace AndroidX.Core.Util
{
    public class Pair : Java.Lang.Object
    {
        public Pair(Java.Lang.Object first, Java.Lang.Object second)
        {
            First = first;
            Second = second;
        }

        public Java.Lang.Object First { get; }
        public Java.Lang.Object Second { get; }
    }
}

namespace AndroidX.Core.View
{
    public static class ViewCompat { }
}

namespace AndroidX.CardView.Widget
{
    [Android.Runtime.Register("androidx.cardview.widget.CardView")]
    public class CardView : FrameLayout
    {
        public CardView(Context context) : base(context) { }
        public CardView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public ColorStateList CardBackgroundColor { get; set; }

        public void SetCardBackgroundColor(int color) => CardBackgroundColor = ColorStateList.ValueOf(new Color(color));
        public void SetCardBackgroundColor(ColorStateList color) => CardBackgroundColor = color;

        // A card without content (a colour swatch) or with an id (a status badge) shows its colour.
        internal override string DescribeSelf() => (ChildCount == 0 || Id != NoId) && CardBackgroundColor != null ? Label("#" + ((int)CardBackgroundColor.DefaultColor).ToString("X8")) : base.DescribeSelf();
    }
}

namespace AndroidX.DrawerLayout.Widget
{
    [Android.Runtime.Register("androidx.drawerlayout.widget.DrawerLayout")]
    public class DrawerLayout : FrameLayout
    {
        public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }
}

namespace AndroidX.VectorDrawable.Graphics.Drawable
{
    public class VectorDrawableCompat : Android.Graphics.Drawables.Drawable
    {
        public static VectorDrawableCompat Create(Resources res, int resId, Resources.Theme theme)
        {
            res.GetDrawable(resId, theme);
            return new VectorDrawableCompat();
        }
    }
}

namespace AndroidX.Browser.CustomTabs
{
    public class CustomTabsIntent : Java.Lang.Object
    {
        CustomTabsIntent(Intent intent)
        {
            Intent = intent;
        }

        public Intent Intent { get; }

        public void LaunchUrl(Context context, Android.Net.Uri url) => context.StartActivity(Intent.SetData(url));

        public sealed class Builder : Java.Lang.Object
        {
            public CustomTabsIntent Build() => new CustomTabsIntent(new Intent(Intent.ActionView));
        }
    }
}
