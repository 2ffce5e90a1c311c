// Stand-in for the HTML-to-PDF converter's library (Winnovative.WnvHtmlConvert): the members that src/ calls
// to sign PDFs, done with PDFsharp. It renders no HTML: the converter gives the prepended PDFs' pages and one
// blank page for the HTML. It knows no valid licence key, so it works as the unlicensed converter does, in
// evaluation mode, and says so in the document information of every PDF it saves.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using SharpPdf = PdfSharp.Pdf;

namespace Winnovative.WnvHtmlConvert
{
    public class PdfConverter
    {
        /// <summary>
        /// The key is kept but never read, unlike the real converter, which checks it: every
        /// document saved here is marked as evaluation output, whatever key was set.
        /// </summary>
        public string LicenseKey { get; set; }
        public PdfDocumentOptions PdfDocumentOptions { get; } = new PdfDocumentOptions();

        public PdfDocument.Document GetPdfDocumentObjectFromHtmlString(string html)
        {
            SharpPdf.PdfDocument pdf = new SharpPdf.PdfDocument();
            foreach (string path in PdfDocumentOptions.PrependPDFFileArray ?? new string[0])
                foreach (SharpPdf.PdfPage page in PdfReader.Open(path, PdfDocumentOpenMode.Import).Pages)
                    pdf.AddPage(page);
            // The html argument is never read: this one blank page stands where the real converter
            // lays out the rendered HTML over as many pages as it needs, so page counts after the
            // prepended PDFs can differ.
            pdf.AddPage();
            return new PdfDocument.Document(pdf);
        }
    }

    public class PdfDocumentOptions
    {
        public string[] PrependPDFFileArray { get; set; }
    }
}

namespace Winnovative.WnvHtmlConvert.PdfDocument
{
    public class Document
    {
        internal readonly SharpPdf.PdfDocument pdf;

        internal Document(SharpPdf.PdfDocument pdf)
        {
            this.pdf = pdf;
        }

        public Document(string path, string password) : this(PdfReader.Open(path, password, PdfDocumentOpenMode.Modify))
        {
        }

        public PdfPageCollection Pages { get { return new PdfPageCollection(this); } }

        public PdfPage AddPage()
        {
            return new PdfPage(this, pdf.AddPage());
        }

        public void RemovePage(int index)
        {
            pdf.Pages.RemoveAt(index);
        }

        // Kept as the PDF's outlines. PDF positions run up from the page's bottom, these down from its top.
        public void AddBookmark(string text, ExplicitDestination destination)
        {
            SharpPdf.PdfOutline outline = pdf.Outlines.Add(text, destination.DestPage.page);
            outline.PageDestinationType = SharpPdf.PdfPageDestinationType.Xyz;
            outline.Left = destination.Point.X;
            outline.Top = destination.DestPage.PageSize.Height - destination.Point.Y;
        }

        public List<Bookmark> Bookmarks
        {
            get
            {
                List<Bookmark> bookmarks = new List<Bookmark>();
                foreach (SharpPdf.PdfOutline outline in pdf.Outlines)
                {
                    PdfPage page = new PdfPage(this, outline.DestinationPage);
                    PointF point = new PointF((float)(outline.Left ?? 0), outline.Top == null ? 0 : page.PageSize.Height - (float)outline.Top);
                    bookmarks.Add(new Bookmark(outline.Title, new ExplicitDestination(page, point)));
                }
                return bookmarks;
            }
        }

        public void Save(string path)
        {
            pdf.Info.Elements.SetString("/Licence", "Evaluation mode: made without a valid licence key");
            pdf.Save(path);
        }

        public void Close()
        {
            pdf.Close();
        }
    }

    public class PdfPageCollection
    {
        private readonly Document document;

        internal PdfPageCollection(Document document)
        {
            this.document = document;
        }

        public int Count { get { return document.pdf.PageCount; } }

        public PdfPage this[int index] { get { return new PdfPage(document, document.pdf.Pages[index]); } }
    }

    public class PdfPage
    {
        internal readonly Document document;
        internal readonly SharpPdf.PdfPage page;

        internal PdfPage(Document document, SharpPdf.PdfPage page)
        {
            this.document = document;
            this.page = page;
        }

        public int PageIndex
        {
            get
            {
                for (int i = 0; i < document.pdf.PageCount; i++)
                    if (document.pdf.Pages[i] == page)
                        return i;
                return -1;
            }
        }

        public SizeF PageSize { get { return new SizeF((float)page.Width.Point, (float)page.Height.Point); } }

        public AddElementResult AddElement(PageElement element)
        {
            return new AddElementResult(PageIndex, element.AddTo(this));
        }
    }

    public abstract class PageElement
    {
        // Puts the element on the page and gives where it went.
        internal abstract RectangleF AddTo(PdfPage page);
    }

    public class AddElementResult
    {
        internal AddElementResult(int endPageIndex, RectangleF endPageBounds)
        {
            EndPageIndex = endPageIndex;
            EndPageBounds = endPageBounds;
        }

        public int EndPageIndex { get; }
        public RectangleF EndPageBounds { get; }
    }

    public class ImageElement : PageElement
    {
        private readonly PointF position;
        private readonly string path;

        public ImageElement(float x, float y, string path)
        {
            position = new PointF(x, y);
            this.path = path;
            ImageObj = Image.FromFile(path);
        }

        public Image ImageObj { get; }

        // Drawn at the image's size taken as points, from the page's top-left corner.
        internal override RectangleF AddTo(PdfPage page)
        {
            RectangleF bounds = new RectangleF(position, ImageObj.Size);
            using (XGraphics gfx = XGraphics.FromPdfPage(page.page))
            using (XImage image = XImage.FromFile(path))
                gfx.DrawImage(image, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            return bounds;
        }
    }

    public class DigitalSignatureElement : PageElement
    {
        private readonly RectangleF rectangle;
        private readonly DigitalCertificate certificate;
        public string Reason, ContactInfo, Location;

        public DigitalSignatureElement(RectangleF rectangle, DigitalCertificate certificate)
        {
            this.rectangle = rectangle;
            this.certificate = certificate;
        }

        // PDFsharp signs the document with the certificate's private key when it is saved.
        internal override RectangleF AddTo(PdfPage page)
        {
            DigitalSignatureOptions options = new DigitalSignatureOptions
            {
                Reason = Reason,
                ContactInfo = ContactInfo,
                Location = Location,
                PageIndex = page.PageIndex,
                Rectangle = new XRect(rectangle.X, page.PageSize.Height - rectangle.Bottom, rectangle.Width, rectangle.Height),
                AppearanceHandler = new ContactInfoAppearance(page.document.pdf, ContactInfo)
            };
            DigitalSignatureHandler.ForDocument(page.document.pdf, new CertificateSigner(certificate.certificate), options);
            return rectangle;
        }
    }

    // PDFsharp 6.2.4 leaves ContactInfo out of the signature dictionary. It draws the signature's field when it
    // has made that dictionary and not yet written it: this puts ContactInfo in then. The field draws nothing of
    // its own (the signature image is on the page already).
    internal class ContactInfoAppearance : IAnnotationAppearanceHandler
    {
        private readonly SharpPdf.PdfDocument pdf;
        private readonly string contactInfo;

        internal ContactInfoAppearance(SharpPdf.PdfDocument pdf, string contactInfo)
        {
            this.pdf = pdf;
            this.contactInfo = contactInfo;
        }

        public void DrawAppearance(XGraphics gfx, XRect rect)
        {
            foreach (PdfSignature2 signature in pdf.Internals.GetAllObjects().OfType<PdfSignature2>())
                signature.Elements.SetString("/ContactInfo", contactInfo);
        }
    }

    // A detached CMS signature made with BouncyCastle. PDFsharp's own signer hands on to Mono's SignedCms, which
    // puts the signing time among the unsigned attributes: a CMS that checkers refuse.
    internal class CertificateSigner : IDigitalSigner
    {
        private readonly X509Certificate2 certificate;

        internal CertificateSigner(X509Certificate2 certificate)
        {
            this.certificate = certificate;
        }

        public string CertificateName { get { return certificate.GetNameInfo(X509NameType.SimpleName, false); } }

        public Task<int> GetSignatureSizeAsync()
        {
            return Task.FromResult(Sign(new MemoryStream()).Length);
        }

        public Task<byte[]> GetSignatureAsync(Stream stream)
        {
            return Task.FromResult(Sign(stream));
        }

        private byte[] Sign(Stream stream)
        {
            Org.BouncyCastle.X509.X509Certificate signer = DotNetUtilities.FromX509Certificate(certificate);
            stream.Position = 0;
            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
            generator.AddSigner(DotNetUtilities.GetKeyPair(certificate.PrivateKey).Private, signer, CmsSignedGenerator.DigestSha256);
            generator.AddCertificates(CollectionUtilities.CreateStore(new[] { signer }));
            return generator.Generate(new CmsProcessableInputStream(stream), false).GetEncoded();
        }
    }

    public class DigitalCertificate
    {
        internal readonly X509Certificate2 certificate;

        internal DigitalCertificate(X509Certificate2 certificate)
        {
            this.certificate = certificate;
        }
    }

    public enum CertSystemStore { CurrentUserMyStore }

    public static class DigitalCertificatesStore
    {
        public static DigitalCertificatesCollection GetCertificates(CertSystemStore storeName)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certificates = new X509Certificate2Collection(store.Certificates);
            store.Close();
            return new DigitalCertificatesCollection(certificates);
        }
    }

    public class DigitalCertificatesCollection
    {
        private readonly X509Certificate2Collection certificates;

        internal DigitalCertificatesCollection(X509Certificate2Collection certificates)
        {
            this.certificates = certificates;
        }

        // The serial's bytes as X509Certificate.GetSerialNumber gives them.
        public DigitalCertificate GetCertBySerialNumber(byte[] serialNumber)
        {
            foreach (X509Certificate2 certificate in certificates)
                if (certificate.GetSerialNumber().SequenceEqual(serialNumber))
                    return new DigitalCertificate(certificate);
            return null;
        }
    }

    public class ExplicitDestination
    {
        public ExplicitDestination(PdfPage page, PointF point)
        {
            DestPage = page;
            Point = point;
        }

        public PdfPage DestPage { get; }
        public PointF Point { get; }
    }

    public class Bookmark
    {
        internal Bookmark(string text, ExplicitDestination destination)
        {
            Text = text;
            Destination = destination;
        }

        public string Text { get; }
        public ExplicitDestination Destination { get; }
    }
}
