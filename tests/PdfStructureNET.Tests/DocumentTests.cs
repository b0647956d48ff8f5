using System;
using System.IO;
using TalvoDor.PDFStructure;
using Xunit;

namespace PdfStructureNET.Tests
{
    public class DocumentTests
    {
        [Fact]
        public void OpensEncryptedMemoryAndNewDocuments()
        {
            string enc = Data.Path("enc.pdf");
            byte[] bytes = File.ReadAllBytes(enc);
            using (var s = new Stamper())
            {
                Assert.Equal(-8, s.OpenDoc(enc, "wrong", "bad"));
                Assert.Equal(0, s.OpenDoc(enc, "userpw"));
                s.CloseDoc();
                Assert.Equal(0, s.OpenDoc(enc, "ownerpw", "bad"));
                s.CloseDoc();
                Assert.Equal(0, s.OpenDoc(enc, "bad", "userpw"));
                s.CloseDoc();
                Assert.Equal(0, s.OpenMemDoc(bytes, (uint)bytes.Length, "userpw"));
                Assert.Equal(1, s.PageCount());
                s.CloseDoc();
                Assert.Equal(0, s.OpenMemDoc(bytes, (uint)bytes.Length, "ownerpw", ""));
                s.CloseDoc();
                Assert.Equal(-7, s.OpenMemDoc(new byte[] { 1, 2, 3 }, 3, ""));
                Assert.Equal(-21, s.OpenNewDoc(0, 10, 0));
                Assert.Equal(-22, s.OpenNewDoc(10, 10, 45));
                Assert.Equal(0, s.OpenNewDoc(595, 842, 90));
                Assert.Equal(1, s.PageCount());
                Assert.Equal(0, s.GetPageRotation(1, out int rotate));
                Assert.Equal(90, rotate);
                Assert.Equal(0, s.GetPageBoundary(1, BoundaryBox.MEDIA_BOX, out float uu, out float l, out float b, out float r, out float t));
                Assert.Equal(new[] { 1f, 0, 0, 595, 842 }, new[] { uu, l, b, r, t });
            }
        }

        static string Text(Stamper s, DocumentOpt opt)
        {
            Assert.Equal(0, s.GetDocumentInfo(opt, out string d));
            return d;
        }

        static int[] Ints(Stamper s)
        {
            var opts = new[] { DocumentOpt.PERMISSION_FLAG, DocumentOpt.NEEDS_PASSWORD, DocumentOpt.PRINT_RESTRICTION,
                DocumentOpt.ENCRYPT_VERSION, DocumentOpt.ENCRYPT_REVISION, DocumentOpt.OCG_COUNT, DocumentOpt.PDF_VERSION };
            return Array.ConvertAll(opts, o => s.GetDocumentInfo(o, out int v) == 0 ? v : -1000);
        }

        [Fact]
        public void ReadsDocumentInformation()
        {
            using (var s = new Stamper())
            {
                Assert.Equal(-9, s.GetDocumentInfo(DocumentOpt.DOCUMENT_TITLE, out string none));
                Assert.Equal(0, s.OpenDoc(Data.Path("doc.pdf"), ""));
                Assert.Equal("Plain Title", Text(s, DocumentOpt.DOCUMENT_TITLE));
                Assert.Equal("Plain Author", Text(s, DocumentOpt.PDF_AUTHOR));
                Assert.Equal("D:20240102030405Z", Text(s, DocumentOpt.CREATION_DATE));
                Assert.Equal("D:20250607080910Z", Text(s, DocumentOpt.MODIFICATION_DATE));
                Assert.Equal("1.4", Text(s, DocumentOpt.PDF_VERSION));
                Assert.Equal("-4", Text(s, DocumentOpt.PERMISSION_FLAG));
                Assert.Equal(new[] { -4, 0, 0, 0, 0, 1, 14 }, Ints(s));
                Assert.Equal(0, s.GetDocumentInfo(DocumentOpt.MLP_OCG_PROPERTY, out int ocg));
                Assert.Equal(0, ocg);
                Assert.Equal(-24, s.GetDocumentInfo((DocumentOpt)1299, out int bad));
                Assert.Equal(-24, s.GetDocumentInfo((DocumentOpt)1299, out string badText));
                s.CloseDoc();

                Assert.Equal(0, s.OpenDoc(Data.Path("enc.pdf"), "userpw"));
                Assert.Equal("Objects", Text(s, DocumentOpt.DOCUMENT_TITLE));
                Assert.Equal("", Text(s, DocumentOpt.PDF_AUTHOR));
                Assert.Equal(new[] { -8, 1, 1, 4, 4, 0, 17 }, Ints(s));
                Assert.Equal(-25, s.GetDocumentInfo(DocumentOpt.MLP_OCG_PROPERTY, out ocg));
            }
        }

        [Fact]
        public void ReadsAndSetsLibraryInformation()
        {
            using (var s = new Stamper())
            {
                Assert.Equal(Environment.ProcessorCount, s.LogicalCPUCount);
                Assert.False(s.ThreadSplitPage);
                Assert.Equal(1, s.ThreadSplitPageCount);
                s.ThreadSplitPage = true;
                s.ThreadEachPage = true;
                s.ThreadSplitPageCount = Environment.ProcessorCount;
                s.ThreadEachPageCount = Environment.ProcessorCount + 1;
                Assert.True(s.ThreadSplitPage && s.ThreadEachPage);
                s.GetLibraryInfo(LibraryOpt.THREAD_SPLIT_PAGE, out int split);
                Assert.Equal(2, split);
                Assert.Equal(Environment.ProcessorCount, s.ThreadSplitPageCount);
                Assert.Equal(1, s.ThreadEachPageCount);
                Assert.Equal(-22, s.SetPicture(PictureOpt.THREAD_EACH_PAGE_COUNT, 0));
                Assert.Equal(0, s.MemoryState(out ulong load, out ulong total, out ulong avail));
                Assert.True(total > avail && avail > 0 && load <= 100);
                Assert.Equal(load, (total - avail) * 100 / total);
            }
        }

        [Fact]
        public void ReadsPageGeometry()
        {
            using (var s = new Stamper())
            {
                Assert.Equal(0, s.OpenDoc(Data.Path("doc.pdf"), ""));
                Assert.Equal(0, s.GetPageRotation(2, out int rotate));
                Assert.Equal(90, rotate);
                Assert.Equal(-13, s.GetPageRotation(0, out rotate));
                Assert.Equal(-13, s.GetPageBoundary(4, BoundaryBox.MEDIA_BOX, out float uu, out float l, out float b, out float r, out float t));
                Assert.Equal(-22, s.GetPageBoundary(2, (BoundaryBox)5, out uu, out l, out b, out r, out t));
                for (int kind = 0; kind < 5; kind++)
                {
                    Assert.Equal(0, s.GetPageBoundary(2, (BoundaryBox)kind, out uu, out l, out b, out r, out t));
                    Assert.Equal(kind == 0 ? new[] { 2f, 0, 0, 400, 300 } : new[] { 2f, 10, 20, 310, 220 }, new[] { uu, l, b, r, t });
                    int raw = s.GetPageRawBoundary(2, (BoundaryBox)kind, out uu, out l, out b, out r, out t);
                    Assert.Equal(kind < 2 ? 0 : -25, raw);
                }
                // Page 3 inherits its MediaBox from the page tree and has no UserUnit.
                Assert.Equal(0, s.GetPageRawBoundary(3, BoundaryBox.MEDIA_BOX, out uu, out l, out b, out r, out t));
                Assert.Equal(new[] { 1f, 0, 0, 200, 100 }, new[] { uu, l, b, r, t });
                Assert.Equal(-25, s.GetPageRawBoundary(3, BoundaryBox.CROP_BOX, out uu, out l, out b, out r, out t));
                Assert.Equal(0, s.GetPageBoundary(3, BoundaryBox.ART_BOX, out uu, out l, out b, out r, out t));
                Assert.Equal(new[] { 1f, 0, 0, 200, 100 }, new[] { uu, l, b, r, t });
            }
        }
    }
}
