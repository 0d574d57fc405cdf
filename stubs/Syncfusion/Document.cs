// Replacement for Syncfusion.Pdf drawing with PdfSharpCore: documents, pages, footer template, loaded documents and link annotations.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharpCore.Drawing;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Interactive;
using Syncfusion.Pdf.Parsing;

namespace Syncfusion.Pdf
{
    public class PdfDocument
    {
        public PdfDocument()
        {
            Pages = new PdfPageCollection(this);
        }

        public PdfPageSettings PageSettings { get; } = new PdfPageSettings();
        public PdfDocumentTemplate Template { get; } = new PdfDocumentTemplate();
        public PdfPageCollection Pages { get; }

        // Each page: its own drawing inside the margins, then the bottom template right below the client area.
        public void Save(Stream stream)
        {
            var document = new PdfSharpCore.Pdf.PdfDocument();
            var margins = PageSettings.Margins;
            foreach (var page in Pages)
            {
                var xpage = document.AddPage();
                xpage.Width = XUnit.FromPoint(PageSettings.Width);
                xpage.Height = XUnit.FromPoint(PageSettings.Height);
                using (var g = XGraphics.FromPdfPage(xpage))
                {
                    page.Graphics.Render(g, margins.Left, margins.Top);
                    Template.Bottom?.Graphics.Render(g, margins.Left, margins.Top + page.GetClientSize().Height);
                }
                foreach (var link in page.Annotations)
                {
                    var b = link.Bounds;
                    float top = PageSettings.Height - margins.Top;
                    var rect = new PdfSharpCore.Pdf.PdfRectangle(new XPoint(margins.Left + b.Left, top - b.Bottom), new XPoint(margins.Left + b.Right, top - b.Top));
                    xpage.AddWebLink(rect, link.Uri);
                }
            }
            document.Save(stream, false);
        }

        public void Close()
        {
        }
    }

    // A4 in points, as Syncfusion's default.
    public class PdfPageSettings
    {
        public float Width => 595;
        internal float Height => 842;
        public PdfMargins Margins { get; } = new PdfMargins();
    }

    public class PdfDocumentTemplate
    {
        public PdfPageTemplateElement Bottom { get; set; }
    }

    public class PdfPageTemplateElement
    {
        public PdfPageTemplateElement(float x, float y, float width, float height)
        {
            Height = height;
        }

        public float Height { get; }
        public PdfGraphics Graphics { get; } = new PdfGraphics();
    }

    public class PdfPageCollection : IEnumerable<PdfPage>
    {
        private readonly PdfDocument document;
        private readonly List<PdfPage> pages = new List<PdfPage>();

        internal PdfPageCollection(PdfDocument document)
        {
            this.document = document;
        }

        public int Count => pages.Count;

        public PdfPage Add()
        {
            var page = new PdfPage(document);
            pages.Add(page);
            return page;
        }

        internal PdfPage After(PdfPage page)
        {
            int i = pages.IndexOf(page) + 1;
            return i < pages.Count ? pages[i] : Add();
        }

        public IEnumerator<PdfPage> GetEnumerator() => pages.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PdfPage
    {
        private readonly PdfDocument document;

        internal PdfPage(PdfDocument document)
        {
            this.document = document;
        }

        public PdfGraphics Graphics { get; } = new PdfGraphics();
        public List<PdfUriAnnotation> Annotations { get; } = new List<PdfUriAnnotation>();

        // The page within the margins, less the bottom template.
        public SizeF GetClientSize()
        {
            var s = document.PageSettings;
            return new SizeF(s.Width - s.Margins.Left - s.Margins.Right, s.Height - s.Margins.Top - s.Margins.Bottom - (document.Template.Bottom?.Height ?? 0));
        }

        internal PdfPage NextPage() => document.Pages.After(this);
    }

    public class PdfLoadedPage
    {
        private readonly PdfLoadedDocument document;
        private readonly int number;

        internal PdfLoadedPage(PdfLoadedDocument document, int number)
        {
            (this.document, this.number) = (document, number);
        }

        // The page's content as a form XObject drawn where the template goes.
        public PdfTemplate CreateTemplate() => new PdfTemplate(g =>
        {
            document.Form.PageNumber = number;
            g.DrawImage(document.Form, 0, 0);
        });
    }
}

namespace Syncfusion.Pdf.Parsing
{
    public class PdfLoadedDocument
    {
        internal readonly XPdfForm Form;
        private readonly Stream file;

        public PdfLoadedDocument(Stream file)
        {
            this.file = file;
            var bytes = new MemoryStream();
            file.CopyTo(bytes);
            Form = XPdfForm.FromStream(new MemoryStream(bytes.ToArray()));
            Pages = Enumerable.Range(1, Form.PageCount).Select(n => new PdfLoadedPage(this, n)).ToList();
        }

        public List<PdfLoadedPage> Pages { get; }

        // Releases the loaded pages; completely also closes the stream the document was loaded from.
        public void Close(bool completely)
        {
            Form.Dispose();
            if (completely) file.Dispose();
        }
    }
}

namespace Syncfusion.Pdf.Interactive
{
    public class PdfUriAnnotation
    {
        public PdfUriAnnotation(RectangleF rectangle, string uri)
        {
            (Bounds, Uri) = (rectangle, uri);
        }

        internal RectangleF Bounds { get; }
        internal string Uri { get; }
    }
}
