// Stand-in for Mono.Android (Android.Graphics, .Drawables, .Pdf): colours, typefaces, and bitmaps decoded, scaled, drawn and compressed for real with ImageSharp.
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Content.Res;
using Android.Runtime;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Image = SixLabors.ImageSharp.Image;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;
        public Color(int argb) { this.argb = argb; }
        public Color(int r, int g, int b) : this(r, g, b, 255) { }
        public Color(int r, int g, int b, int a) { argb = (a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255); }
        public byte A => (byte)(argb >> 24);
        public byte R => (byte)(argb >> 16);
        public byte G => (byte)(argb >> 8);
        public byte B => (byte)argb;
        public int ToArgb() => argb;
        public static implicit operator int(Color c) => c.argb;
        public static Color ParseColor(string colorString)
        {
            if (string.IsNullOrEmpty(colorString) || colorString[0] != '#' || (colorString.Length != 7 && colorString.Length != 9)) throw new Java.Lang.IllegalArgumentException("Unknown color");
            var v = Convert.ToUInt32(colorString.Substring(1), 16);
            return new Color((int)(colorString.Length == 7 ? 0xff000000 | v : v));
        }
        public static Color Argb(int alpha, int red, int green, int blue) => new Color(red, green, blue, alpha);
        public static Color Rgb(int red, int green, int blue) => new Color(red, green, blue);
        public static Color White => new Color(-1);
        public static Color Black => new Color(unchecked((int)0xff000000));
        public override string ToString() => "#" + ((uint)argb).ToString("X8");
    }

    public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

    [Flags]
    public enum PaintFlags { AntiAlias = 1, UnderlineText = 8, StrikeThruText = 16 }

    public class Typeface : Java.Lang.Object
    {
        readonly string name;
        Typeface(string name) { this.name = name; }
        public static Typeface Default { get; } = new Typeface("default");
        public static Typeface DefaultBold { get; } = new Typeface("default-bold");
        public static Typeface CreateFromAsset(AssetManager mgr, string path)
        {
            mgr.Open(path).Dispose();
            return new Typeface(path);
        }
        public override string ToString() => name;
    }

    public class Rect : Java.Lang.Object
    {
        public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left, Top, Right, Bottom;
        public int Width() => Right - Left;
        public int Height() => Bottom - Top;
    }

    public class RectF : Java.Lang.Object
    {
        public RectF(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public float Left, Top, Right, Bottom;
    }

    public static class PorterDuff
    {
        public enum Mode { Clear = 0, Src = 1, Dst = 2, SrcOver = 3, SrcIn = 5, SrcAtop = 9, Multiply = 13 }
    }

    public class Xfermode : Java.Lang.Object { }

    public class PorterDuffXfermode : Xfermode
    {
        public PorterDuffXfermode(PorterDuff.Mode mode) { Mode = mode; }
        internal PorterDuff.Mode Mode { get; }
    }

    public class ColorFilter : Java.Lang.Object { }

    public class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode) { }
    }

    public class Paint : Java.Lang.Object
    {
        public bool AntiAlias { get; set; }
        public Color Color { get; set; } = Color.Black;
        internal Xfermode Xfermode;
        public Xfermode SetXfermode(Xfermode xfermode) => Xfermode = xfermode;
    }

    public class Bitmap : Java.Lang.Object
    {
        internal Image<Rgba32> Image;
        internal Bitmap(Image<Rgba32> image) { Image = image; }

        public int Width => Image.Width;
        public int Height => Image.Height;

        public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(new Image<Rgba32>(Math.Max(1, width), Math.Max(1, height)));

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
            new Bitmap(src.Image.Clone(c => c.Resize(Math.Max(1, dstWidth), Math.Max(1, dstHeight), filter ? KnownResamplers.Bicubic : KnownResamplers.NearestNeighbor)));

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            if (format == CompressFormat.Jpeg) Image.SaveAsJpeg(stream, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = quality });
            else if (format == CompressFormat.Webp) Image.SaveAsWebp(stream, new SixLabors.ImageSharp.Formats.Webp.WebpEncoder { Quality = quality });
            else Image.SaveAsPng(stream);
            return true;
        }

        public Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream) => Task.Run(() => Compress(format, quality, stream));


        public sealed class Config : Java.Lang.Object
        {
            public static Config Argb8888 { get; } = new Config();
        }

        public sealed class CompressFormat : Java.Lang.Object
        {
            public static CompressFormat Png { get; } = new CompressFormat();
            public static CompressFormat Jpeg { get; } = new CompressFormat();
            public static CompressFormat Webp { get; } = new CompressFormat();
        }
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public int InSampleSize { get; set; } = 1;
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
            public string OutMimeType { get; set; }
        }

        static Bitmap Decode(Func<Stream> open, Options options)
        {
            try
            {
                if (options?.InJustDecodeBounds == true)
                {
                    using var s = open();
                    var info = Image.Identify(s, out var format);
                    if (info == null) { options.OutWidth = options.OutHeight = -1; return null; }
                    options.OutWidth = info.Width;
                    options.OutHeight = info.Height;
                    options.OutMimeType = format?.DefaultMimeType;
                    return null;
                }
                using var stream = open();
                var image = Image.Load<Rgba32>(stream);
                var sample = Math.Max(1, options?.InSampleSize ?? 1);
                if (sample > 1) image.Mutate(c => c.Resize(Math.Max(1, image.Width / sample), Math.Max(1, image.Height / sample)));
                if (options != null) { options.OutWidth = image.Width; options.OutHeight = image.Height; }
                return new Bitmap(image);
            }
            catch (ImageFormatException)
            {
                return null;
            }
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => Decode(() => new MemoryStream(data, offset, length), null);
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts) => Decode(() => new MemoryStream(data, offset, length), opts);
        public static Bitmap DecodeFile(string pathName) => Decode(() => File.OpenRead(pathName), null);
        public static Bitmap DecodeFileDescriptor(Java.IO.FileDescriptor fd, Rect outPadding, Options opts) => Decode(() => File.OpenRead(fd.Path), opts);
        public static Task<Bitmap> DecodeFileDescriptorAsync(Java.IO.FileDescriptor fd, Rect outPadding, Options opts) => Task.Run(() => DecodeFileDescriptor(fd, outPadding, opts));
    }

    // Draws into a bitmap: shapes fill with the paint colour, a bitmap drawn with SrcIn keeps the alpha drawn so far (for round logos).
    public class Canvas : Java.Lang.Object
    {
        readonly Bitmap bitmap;
        public Canvas(Bitmap bitmap) { this.bitmap = bitmap; }
        public int Width => bitmap.Width;
        public int Height => bitmap.Height;

        void Fill(Func<float, float, bool> inside, Paint paint)
        {
            var c = paint.Color;
            var px = new Rgba32(c.R, c.G, c.B, c.A);
            for (int y = 0; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                    if (inside(x + 0.5f, y + 0.5f)) bitmap.Image[x, y] = px;
        }

        public void DrawCircle(float cx, float cy, float radius, Paint paint) => Fill((x, y) => (x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius, paint);

        public void DrawRoundRect(RectF rect, float rx, float ry, Paint paint) => Fill((x, y) =>
        {
            if (x < rect.Left || x > rect.Right || y < rect.Top || y > rect.Bottom) return false;
            var dx = Math.Max(0, Math.Max(rect.Left + rx - x, x - (rect.Right - rx)));
            var dy = Math.Max(0, Math.Max(rect.Top + ry - y, y - (rect.Bottom - ry)));
            return rx <= 0 || ry <= 0 || dx * dx / (rx * rx) + dy * dy / (ry * ry) <= 1;
        }, paint);

        public void DrawBitmap(Bitmap source, Rect src, Rect dst, Paint paint) => Draw(source, src, dst.Left, dst.Top, dst.Width(), dst.Height(), paint);
        public void DrawBitmap(Bitmap source, Rect src, RectF dst, Paint paint) => Draw(source, src, (int)dst.Left, (int)dst.Top, (int)(dst.Right - dst.Left), (int)(dst.Bottom - dst.Top), paint);

        void Draw(Bitmap source, Rect src, int left, int top, int width, int height, Paint paint)
        {
            src ??= new Rect(0, 0, source.Width, source.Height);
            using var part = source.Image.Clone(c => c.Crop(new Rectangle(src.Left, src.Top, src.Width(), src.Height())).Resize(Math.Max(1, width), Math.Max(1, height)));
            bool srcIn = (paint?.Xfermode as PorterDuffXfermode)?.Mode == PorterDuff.Mode.SrcIn;
            for (int y = 0; y < part.Height; y++)
                for (int x = 0; x < part.Width; x++)
                {
                    int tx = left + x, ty = top + y;
                    if (tx < 0 || ty < 0 || tx >= bitmap.Width || ty >= bitmap.Height) continue;
                    var p = part[x, y];
                    if (srcIn) p.A = (byte)(p.A * bitmap.Image[tx, ty].A / 255);
                    bitmap.Image[tx, ty] = p;
                }
        }
    }
}

namespace Android.Graphics.Drawables
{
    public enum ShapeType { Rectangle = 0, Oval = 1, Line = 2, Ring = 3 }

    public class Drawable : Java.Lang.Object
    {
        internal int resource;
        public virtual int IntrinsicWidth => 24;
        public virtual int IntrinsicHeight => 24;
        public void SetBounds(int left, int top, int right, int bottom) { }
        public virtual void Draw(Canvas canvas) { }
        public void SetColorFilter(ColorFilter colorFilter) { }
        internal virtual string Describe() => null;
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) { Color = color; }
        public Color Color { get; }
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Resources res, Bitmap bitmap) { Bitmap = bitmap; }
        public Bitmap Bitmap { get; }
        public Android.Views.GravityFlags Gravity { get; set; }
        public override int IntrinsicWidth => Bitmap?.Width ?? 0;
        public override int IntrinsicHeight => Bitmap?.Height ?? 0;
    }

    public class GradientDrawable : Drawable
    {
        int? color;
        public void SetShape(ShapeType shape) { }
        public void SetColor(int argb) => color = argb;
        internal override string Describe() => color == null ? null : "colour " + new Color(color.Value);
        public void SetStroke(int width, int color) { }
    }

    public class LayerDrawable : Drawable
    {
        readonly Drawable[] layers;
        public LayerDrawable(Drawable[] layers) { this.layers = layers; }
        internal override string Describe() => string.Join(" + ", System.Linq.Enumerable.Select(layers, l => l.Describe() ?? (l.resource != 0 ? StandIn.Device.Current.Res.Name(l.resource) : "image")));
    }
}

namespace Android.Graphics.Pdf
{
    public class PdfRenderer : Java.Lang.Object { }
}
