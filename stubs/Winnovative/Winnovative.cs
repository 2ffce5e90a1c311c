// SKELETON - to be filled
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Winnovative.WnvHtmlConvert
{
    public class PdfConverter
    {
        public string LicenseKey { get; set; }
        public PdfDocumentOptions PdfDocumentOptions { get; } = new PdfDocumentOptions();
        public PdfDocument.Document GetPdfDocumentObjectFromHtmlString(string html) { throw new NotImplementedException(); }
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
        public Document(string path, string password) { throw new NotImplementedException(); }
        public PdfPageCollection Pages { get; }
        public PdfPage AddPage() { throw new NotImplementedException(); }
        public void RemovePage(int index) { throw new NotImplementedException(); }
        public void AddBookmark(string text, ExplicitDestination destination) { throw new NotImplementedException(); }
        public List<Bookmark> Bookmarks { get; }
        public void Save(string path) { throw new NotImplementedException(); }
        public void Close() { }
    }
    public class PdfPageCollection { public int Count { get; } public PdfPage this[int i] { get { throw new NotImplementedException(); } } }
    public class PdfPage { public int PageIndex { get; } public SizeF PageSize { get; } public AddElementResult AddElement(PageElement e) { throw new NotImplementedException(); } }
    public abstract class PageElement { }
    public class AddElementResult { public int EndPageIndex { get; } public RectangleF EndPageBounds { get; } }
    public class ImageElement : PageElement { public ImageElement(float x, float y, string path) { } public Image ImageObj { get; } }
    public class DigitalSignatureElement : PageElement { public DigitalSignatureElement(RectangleF r, DigitalCertificate c) { } public string Reason, ContactInfo, Location; }
    public class DigitalCertificate { }
    public enum CertSystemStore { CurrentUserMyStore }
    public static class DigitalCertificatesStore { public static DigitalCertificatesCollection GetCertificates(CertSystemStore s) { throw new NotImplementedException(); } }
    public class DigitalCertificatesCollection { public DigitalCertificate GetCertBySerialNumber(byte[] s) { throw new NotImplementedException(); } }
    public class ExplicitDestination { public ExplicitDestination(PdfPage p, PointF pt) { } public PdfPage DestPage { get; } public PointF Point { get; } }
    public class Bookmark { public string Text { get; } public ExplicitDestination Destination { get; } }
}
