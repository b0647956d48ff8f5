using System;
using System.IO;
using Xunit;

// The native engine holds one state per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfStructureNET.Tests
{
    static class Data
    {
        public static string Path(string name) => System.IO.Path.Combine(AppContext.BaseDirectory, "data", name);

        public static string Temp(string name) => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pdfstructure-" + name);
    }
}
