using System;
using System.IO;
using System.Linq;
using TalvoDor.PDFStructure;
using Xunit;

namespace PdfStructureNET.Tests
{
    public class RenderTests
    {
        internal static Png Render(Stamper s, int page, string name = "p.png")
        {
            string path = Data.Temp(name);
            File.Delete(path);
            Assert.Equal(0, s.CreatePict(page, path));
            return new Png(path);
        }

        static Stamper Open()
        {
            var s = new Stamper();
            Assert.Equal(0, s.OpenDoc(Data.Path("doc.pdf"), ""));
            return s;
        }

        [Fact]
        public void RendersPagesAtTheirSizeAndResolution()
        {
            using (var s = Open())
            {
                Assert.Equal(0, s.GetPicturePixel(1, out int x, out int y));
                Assert.Equal((200, 100), (x, y));
                var png = Render(s, 1);
                Assert.Equal((200, 100, 3), (png.Width, png.Height, png.Channels));
                Assert.Equal(new byte[] { 0, 0, 0 }, png.At(100, 50));
                Assert.Equal(new byte[] { 255, 255, 255 }, png.At(10, 10));
                Assert.Equal(new byte[] { 255, 255, 255 }, png.At(100, 80));

                Assert.Equal(0, s.SetPicture(PictureOpt.RESOLUTION_DPI, 144));
                Assert.Equal((400, 200), (s.GetPicturePixelX(1), s.GetPicturePixelY(1)));
                png = Render(s, 1);
                Assert.Equal((400, 200), (png.Width, png.Height));
                Assert.Equal(0, s.SetPicture(PictureOpt.RESOLUTION_DPI, 36.0));
                Assert.Equal((100, 50), (s.GetPicturePixelX(1), s.GetPicturePixelY(1)));
                Assert.Equal(-14, s.SetPicture(PictureOpt.RESOLUTION_DPI, 5));
                Assert.Equal(-24, s.SetPicture(PictureOpt.RESOLUTION_DPI, 50, 20));
                Assert.Equal(0, s.SetPicture(PictureOpt.XY_PIXEL_SIZE_MEM, 50, 20));
                png = Render(s, 1);
                Assert.Equal((50, 20), (png.Width, png.Height));
                Assert.Equal(0, s.SetPicture(PictureOpt.XY_PIXEL_SIZE_MEM, 0, 0));
                Assert.Equal(0, s.SetPicture(PictureOpt.RESOLUTION_DPI, 72));

                // Page 2: CropBox 300 x 200 and MediaBox 400 x 300, both turned by /Rotate 90.
                Assert.Equal((200, 300), (s.GetPicturePixelX(2), s.GetPicturePixelY(2)));
                Assert.Equal(0, s.SetPicture(PictureOpt.PICTURE_USE_MEDIABOX));
                png = Render(s, 2);
                Assert.Equal((300, 400), (png.Width, png.Height));
                // The rectangle at x 20..120, y 30..80 turns clockwise from the bottom left to the top left.
                Assert.Equal(new byte[] { 0, 0, 0 }, png.At(55, 70));
                Assert.Equal(new byte[] { 255, 255, 255 }, png.At(300 - 55, 70));

                Assert.Equal(-23, s.CreatePict(1, Data.Temp("p.xyz")));
                Assert.Equal(-16, s.CreatePict(1, ""));
                Assert.Equal(-10, s.CreatePict(1, "/nonexistent/dir/p.png"));
                Assert.Equal(-24, s.SetPicture((PictureOpt)9999));
            }
        }

        [Fact]
        public void RendersInEachPixelMode()
        {
            using (var s = Open())
            {
                Assert.Equal(0, s.SetPictureGray());
                var png = Render(s, 3);
                Assert.Equal(1, png.Channels);
                Assert.InRange(png.At(5, 5)[0], 120, 135);
                Assert.Equal(0, s.SetPictureBW());
                Assert.Equal(new byte[] { 0 }, Render(s, 3).Pixels.Distinct().ToArray());
                Assert.Equal(0, s.SetPicture(PictureOpt.THRESHOLD_BITONAL, 100));
                Assert.Equal(new byte[] { 255 }, Render(s, 3).Pixels.Distinct().ToArray());
                Assert.Equal(0, s.SetPictureDither());
                png = Render(s, 3);
                Assert.Equal(new byte[] { 0, 255 }, png.Pixels.Distinct().OrderBy(v => v).ToArray());
                Assert.InRange(png.Pixels.Count(v => v == 0), png.Pixels.Length * 2 / 5, png.Pixels.Length * 3 / 5);

                Assert.Equal(0, s.SetPictureCMYK());
                Assert.Equal(-23, s.CreatePict(1, Data.Temp("p.png")));
                Assert.Equal(0, s.CreatePict(1, Data.Temp("p.pam")));
                string pam = File.ReadAllText(Data.Temp("p.pam"), System.Text.Encoding.Latin1);
                Assert.Contains("DEPTH 4", pam);
                Assert.Equal(200 * 100 * 4, pam.Length - pam.IndexOf("ENDHDR\n") - 7);

                Assert.Equal(0, s.SetPictureRGB());
                Assert.Equal(0, s.SetPictureTransparent(true));
                png = Render(s, 1);
                Assert.Equal(4, png.Channels);
                Assert.Equal(0, png.At(10, 10)[3]);
                Assert.Equal(new byte[] { 0, 0, 0, 255 }, png.At(100, 50));
                Assert.Equal(0, s.SetPictureTransparent(false));
                Assert.Equal(3, Render(s, 1).Channels);
            }
        }

        [Fact]
        public void UsesColourProfiles()
        {
            const string icc = "/usr/share/color/icc/";
            string newer = Data.Temp("v5.icc");
            byte[] srgb = File.ReadAllBytes(icc + "sRGB.icc");
            srgb[8] = 5;
            File.WriteAllBytes(newer, srgb);
            using (var s = new Stamper())
            {
                Assert.Equal(0, s.OpenDoc(Data.Path("objects.pdf"), ""));
                Assert.Equal(-62, s.UnuseCMS());
                Assert.Equal(-36, s.SetRGBProfile(icc + "missing.icc"));
                Assert.Equal(-38, s.SetCMYKProfile(icc + "sRGB.icc"));
                Assert.Equal(-38, s.SetRGBProfile(Data.Path("doc.pdf")));
                Assert.Equal(-37, s.SetRGBProfile(newer));
                Assert.Equal(0, s.SetGrayProfile(icc + "Gray.icc"));
                Assert.Equal(0, s.SetRGBProfile(icc + "compatibleWithAdobeRGB1998.icc"));
                // The image's red pixel: plain sRGB red, then the same red in Adobe RGB.
                Assert.Equal(new byte[] { 255, 0, 0 }, Render(s, 1).At(125, 417));
                Assert.Equal(0, s.UseCMS());
                byte[] red = Render(s, 1).At(125, 417);
                Assert.InRange(red[0], 200, 235);
                Assert.InRange(red[1] + red[2], 0, 10);
                Assert.Equal(0, s.SetRGBProfile(icc + "sRGB.icc"));
                Assert.Equal(new byte[] { 255, 0, 0 }, Render(s, 1).At(125, 417));
                Assert.Equal(0, s.UnuseCMS());
            }
        }

        [Fact]
        public void LoadsInitSettings()
        {
            string file = Data.Temp("init.xml");
            File.WriteAllText(file, "<init><picture option=\"12\" value=\"144.0\"/><picture option=\"1\" value=\"0\"/></init>");
            using (var s = Open())
            {
                Assert.Equal(0, s.LoadInitData("<init><picture option=\"11\" value=\"144\"/></init>"));
                Assert.Equal((400, 200), (s.GetPicturePixelX(1), s.GetPicturePixelY(1)));
                Assert.Equal(-14, s.LoadInitData("<init><picture option=\"11\" value=\"5\"/></init>"));
                Assert.Equal(0, s.SetPicture(PictureOpt.RESOLUTION_DPI, 72));
                Assert.Equal(0, s.LoadInitFile(file));
                Assert.Equal((400, 100), (s.GetPicturePixelX(1), s.GetPicturePixelY(1)));
                Assert.Equal(1, Render(s, 1).Channels);
                Assert.Equal(-3, s.LoadInitFile(Data.Temp("missing.xml")));
                Assert.Equal(-3, s.LoadInitData("<init><picture option="));
                Assert.Equal(-3, s.LoadInitData("<other/>"));
            }
        }
    }
}
