// Replacement for Syncfusion.Pdf drawing with PdfSharpCore: Syncfusion.Drawing geometry and Syncfusion.Licensing.
namespace Syncfusion.Drawing
{
    public readonly record struct PointF(float X, float Y);

    public readonly record struct SizeF(float Width, float Height);

    public readonly record struct RectangleF(float X, float Y, float Width, float Height)
    {
        public float Left => X;
        public float Top => Y;
        public float Right => X + Width;
        public float Bottom => Y + Height;
    }
}

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        // The drawing library needs no key here; this neither stores nor checks one, and unlocks nothing of the app.
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
