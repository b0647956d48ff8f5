/*
 * Tests Stamper's start-up, licence handling and document lifecycle through the integer codes its
 * methods return. The first test shows that an unlicensed Stamper refuses keys, that a keyed
 * Stamper made after a dispose leaves the engine down, and that a keyless one brings it back. The
 * second test opens, counts and closes sample PDFs and checks each failure code.
 */
using System;
using System.IO;
using TalvoDor.PDFStructure;
using Xunit;

namespace PdfStructureNET.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsWithoutLicenceAndRefusesEveryKey()
        {
            // The engine is found through AddUnmanagedDllDir, not beside the assembly.
            Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "PdfStructure.dll")));
            using (var s = new Stamper())
            {
                Assert.Equal(0, s.GetLicenseError());
                // Any key is refused with -31, and that code is then held as the licence error.
                Assert.Equal(-31, s.Initialize("ANY-KEY"));
                Assert.Equal(-31, s.GetLicenseError());
                Assert.Equal(-31, s.AddLicense("ANY-KEY"));
                // The call itself returns 0, and the held licence error comes back through the out
                // value.
                Assert.Equal(0, s.GetLibraryInfo(LibraryOpt.LICENSE_ERROR_INFO, out int code));
                Assert.Equal(-31, code);
                Assert.Contains("No licence is held", s.GetLicenseInfo());
                Assert.Contains("-31", s.GetLicenseInfo());
                // An empty key gives -1, not the -31 of a refused key.
                Assert.Equal(-1, s.Initialize(""));
                s.ShowLicenseInfo();
            }
            // Disposed, the engine is down: a key is refused and leaves it down.
            using (var s = new Stamper("ANY-KEY"))
            {
                Assert.Equal(-2, s.PageCount());
                Assert.Equal("", s.GetLicenseInfo());
            }
            using (var s = new Stamper())
            {
                // A keyless Stamper brings the engine up again: -9 here means up with no document
                // open, against -2 when down.
                Assert.Equal(-9, s.PageCount());
                s.Uninitialize();
                Assert.Equal(-2, s.PageCount());
            }
            using (var s = new Stamper())
                Assert.Equal(-9, s.PageCount());
        }

        [Fact]
        public void OpensCountsAndClosesDocuments()
        {
            using (var s = new Stamper())
            {
                Assert.Equal(-9, s.PageCount());
                Assert.Equal(-6, s.OpenDoc(Data.Path("missing.pdf"), ""));
                Assert.Equal(-7, s.OpenDoc(Data.Path("../PdfStructureNET.dll"), ""));
                Assert.Equal(0, s.OpenDoc(Data.Path("doc.pdf"), ""));
                Assert.Equal(3, s.PageCount());
                // A second open without CloseDoc returns -5.
                Assert.Equal(-5, s.OpenDoc(Data.Path("doc.pdf"), ""));
                s.CloseDoc();
                Assert.Equal(-9, s.PageCount());
                Assert.Equal(0, s.OpenDoc(Data.Path("objects.pdf"), ""));
                Assert.Equal(1, s.PageCount());
                s.CloseDoc();
                string broken = Data.Temp("broken.pdf");
                // The text starts like a PDF but breaks off mid-dictionary, giving -11 rather than
                // the -7 of a non-PDF file.
                File.WriteAllText(broken, "%PDF-1.4\n1 0 obj\n<< /Type");
                Assert.Equal(-11, s.OpenDoc(broken, ""));
            }
        }
    }
}
