using System;
using System.Collections.Generic;
using System.Linq;
using TalvoDor.PDFStructure;
using TalvoDor.PdfExtractorN;
using Xunit;

namespace PdfStructureNET.Tests
{
    public class ExtractorTests
    {
        static Stamper Open()
        {
            // An extractor left from an earlier test closes the shared page when it is finalized.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            var s = new Stamper();
            Assert.Equal(0, s.OpenDoc(Data.Path("objects.pdf"), ""));
            Assert.Equal(0, s.Extractor.OpenPage(1));
            return s;
        }

        static string Kinds(PdfExtractor e)
        {
            Assert.Equal(0, e.OpenPage(1));
            var kinds = new List<int>();
            for (EExnObject k; (k = e.GetObject()) != 0; )
                kinds.Add((int)k);
            return string.Join(",", kinds);
        }

        static bool Has(TExnPict p, Func<byte, byte, byte, bool> rgb) =>
            Enumerable.Range(0, p.width * p.height).Any(i => p.samples[i * 4 + 3] > 200 && rgb(p.samples[i * 4], p.samples[i * 4 + 1], p.samples[i * 4 + 2]));

        [Fact]
        public void WalksObjectsInContentOrderThroughFilters()
        {
            using (var s = Open())
            {
                var e = s.Extractor;
                Assert.Equal(-13, e.OpenPage(99));
                Assert.Equal("2,1,1,5,3,6,2", Kinds(e));
                e.SetClipIgnore(1);
                Assert.Equal("2,1,1,3,2", Kinds(e));
                e.SetClipIgnore(0);
                e.SetPathIgnore(1);
                Assert.Equal("2,5,3,6,2", Kinds(e));
                e.SetPathIgnore(0);
                e.IgnoreExtract = EExnExtractObject.EXTRACT_TEXT;
                Assert.Equal("1,1,5,3,6", Kinds(e));
                e.IgnoreExtract = 0;
                e.NoticeExtract = EExnExtractObject.EXTRACT_PATH;
                Assert.Equal("1,1,5,6", Kinds(e));
                e.ClosePage();
                Assert.Equal(-9, (int)e.GetObject());
                s.CloseDoc();
                Assert.Equal(-9, e.OpenPage(1));
            }
        }

        [Fact]
        public void ReadsTextObjects()
        {
            using (var s = Open())
            {
                var e = s.Extractor;
                e.SetTextToImage(1);
                Assert.Equal(EExnObject.OBJ_TEXT, e.GetObject());
                var t = e.GetTextObject();
                Assert.Equal("Hello", new string(t.chars.Select(c => (char)c.unicode).ToArray()));
                Assert.Equal(5, t.length);
                Assert.Equal((72f, 700f, 700f), (t.chars[0].x, t.chars[0].y, t.chars[4].y));
                Assert.True(t.chars[0].gid > 0 && t.chars[1].x > 72 && t.chars[4].x < 100);
                Assert.Equal(("Helvetica", "Helvetica", 12f), (t.font.baseName, t.font.familyName, t.font.size));
                Assert.True(t.bbox.x0 == 72 && t.bbox.y0 < 700 && t.bbox.y1 > 708 && t.bbox.x1 > 95 && t.bbox.x1 < 110);
                Assert.Equal((EExnColorspace.COLOR_RGB, 1f, 0f, 0f), (t.fill_color.colorspace, t.fill_color.r, t.fill_color.g, t.fill_color.b));
                Assert.Equal(EExnDrawMode.DRAW_TEXT_FILL, t.draw_mode);
                Assert.Equal(EExnDrawMode.DRAW_TEXT_FILL, e.GetContentsDrawMode());
                Assert.Equal(t.bbox, e.GetTextRectangle());
                Assert.Equal(t.fill_color, e.GetTextFillColor());
                Assert.Null(e.GetPathObject());

                var p = e.GetTextPict();
                Assert.Equal((72, 4), (p.x, p.n));
                Assert.InRange(p.y, 792 - t.bbox.y1 - 1, 792 - t.bbox.y1 + 1);
                Assert.InRange(p.width, t.bbox.x1 - t.bbox.x0 - 1, t.bbox.x1 - t.bbox.x0 + 1);
                Assert.True(Has(p, (r, g, b) => r > 200 && g < 60 && b < 60));
                Assert.Equal(0, s.SetPicture(PictureOpt.RESOLUTION_DPI, 144));
                Assert.Equal(0, e.OpenPage(1));
                e.GetObject();
                Assert.Equal(144, e.GetTextPict().x);
                Assert.InRange(e.GetTextPict().width, 2 * p.width - 2, 2 * p.width + 2);
                e.SetTextToImage(0);
                Assert.Null(e.GetTextPict());

                while (e.GetObject() != 0)
                    t = e.GetTextObject() ?? t;
                Assert.Equal(EExnDrawMode.DRAW_TEXT_NONE, t.draw_mode);
                Assert.Equal(new[] { 0, 0 }, t.chars.Select(c => c.gid));
                Assert.Equal(0, s.GetDocumentInfo(DocumentOpt.GLYPH_NOT_FOUND_COUNT, out int missing));
                Assert.Equal(4, missing);
            }
        }

        [Fact]
        public void ReadsPathsAndGraphicsState()
        {
            using (var s = Open())
            {
                var e = s.Extractor;
                e.SetPathToImage(1);
                e.GetObject();
                var line = e.GetGStateLineAttribute();
                Assert.Equal((1f, 10f, EExnLinecap.EXN_LINECAP_BUTT, EExnLinejoin.EXN_LINEJOIN_MITER, 0), (line.width, line.miterLimit, line.cap, line.join, line.dash_len));
                Assert.Equal(1f, e.GetGStateFillColor().r);
                Assert.Equal(EExnColorspace.COLOR_GRAY, e.GetGStateStrokeColor().colorspace);
                Assert.Null(e.GetPathPict());

                Assert.Equal(EExnObject.OBJ_PATH, e.GetObject());
                var p = e.GetPathObject();
                Assert.Null(e.GetTextObject());
                Assert.Equal(EExnDrawMode.DRAW_PATH_FILL_STROKE, p.draw_mode);
                Assert.Equal((1, EExnPathOperator.PATH_OPERATOR_RECT), (p.cmd_len, p.cmd[0].op));
                Assert.Equal(new[] { 100f, 500, 200, 100 }, p.cmd[0].param.Take(4));
                Assert.Equal((1f, 0f), (p.trm.a, p.trm.e));
                Assert.Equal((EExnColorspace.COLOR_RGB, 0f, 1f), (p.fill_color.colorspace, p.fill_color.r, p.fill_color.b));
                Assert.Equal((EExnColorspace.COLOR_RGB, 0f, 0f), (p.stroke_color.colorspace, p.stroke_color.r, p.stroke_color.b));
                Assert.Equal(p.fill_color, e.GetPathFillColor());
                Assert.True(p.bbox.x0 <= 100 && p.bbox.x1 >= 300 && p.bbox.y0 <= 500 && p.bbox.y1 >= 600 && p.bbox.x1 < 320);
                var pict = e.GetPathPict();
                Assert.True(pict.width >= 200 && pict.height >= 100);
                Assert.True(Has(pict, (r, g, b) => b > 200 && r < 60) && Has(pict, (r, g, b) => r + g + b < 60));

                Assert.Equal(EExnObject.OBJ_PATH, e.GetObject());
                Assert.Equal(EExnDrawMode.DRAW_PATH_STROKE, e.GetContentsDrawMode());
                line = e.GetGStateLineAttribute();
                Assert.Equal((2f, EExnLinecap.EXN_LINECAP_ROUND, 2, 6f, 3f), (line.width, line.cap, line.dash_len, line.dash_list[0], line.dash_list[1]));
                Assert.Equal((EExnColorspace.COLOR_RGB, 0f), (e.GetGStateStrokeColor().colorspace, e.GetGStateStrokeColor().b));
                Assert.Equal(new[] { EExnPathOperator.PATH_OPERATOR_MOVETO, EExnPathOperator.PATH_OPERATOR_LINETO }, e.GetPathObject().cmd.Select(c => c.op));

                Assert.Equal(EExnObject.OBJ_BEGIN_CLIP, e.GetObject());
                Assert.Equal(EExnDrawMode.DRAW_PATH_CLIP, e.GetPathObject().draw_mode);
                Assert.Equal(EExnObject.OBJ_IMAGE, e.GetObject());
                Assert.Null(e.GetPathObject());
                Assert.Equal(EExnObject.OBJ_END_CLIP, e.GetObject());
            }
        }
    }
}
