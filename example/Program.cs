using System;
using System.IO;
using System.Linq;
using TalvoDor.PDFStructure;
using TalvoDor.PdfExtractorN;

// Opens a PDF, prints its page count and title, renders page 1, lists the objects of page 1,
// then paints a stamp and saves the result.
class Program
{
    const string StampXml = "<stamps><stamp name=\"example\" page=\"1\" layer=\"foreground\" x=\"20\" y=\"20\""
        + " width=\"160\" height=\"40\" text=\"EXAMPLE\" size=\"24\" color=\"FF0000\"/></stamps>";

    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- in.pdf outdir");
            return 2;
        }
        Directory.CreateDirectory(args[1]);
        using (var stamper = new Stamper())
        {
            int ret = stamper.OpenDoc(args[0], "");
            if (ret != 0)
            {
                Console.Error.WriteLine("OpenDoc: " + (error)ret);
                return 1;
            }
            stamper.GetDocumentInfo(DocumentOpt.DOCUMENT_TITLE, out string title);
            Console.WriteLine("pages: " + stamper.PageCount());
            Console.WriteLine("title: " + title);
            Console.WriteLine("page1.png: " + (error)stamper.CreatePict(1, Path.Combine(args[1], "page1.png")));

            PdfExtractor extractor = stamper.Extractor;
            extractor.OpenPage(1);
            for (EExnObject kind; (kind = extractor.GetObject()) > 0; )
            {
                TExnText text = extractor.GetTextObject();
                Console.WriteLine(text == null ? kind.ToString()
                    : kind + " \"" + string.Concat(text.chars.Select(c => char.ConvertFromUtf32(c.unicode))) + "\"");
            }
            extractor.ClosePage();

            Console.WriteLine("stamp: " + (error)stamper.PaintStampData(StampXml));
            Console.WriteLine("stamped.pdf: " + (error)stamper.SavePDF(Path.Combine(args[1], "stamped.pdf")));
        }
        return 0;
    }
}
