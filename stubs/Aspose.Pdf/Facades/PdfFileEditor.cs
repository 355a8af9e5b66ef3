// Stand-in for Aspose.Pdf.Facades.PdfFileEditor of the paid Aspose.Pdf library (not servable
// here): Concatenate, done with PDFsharp (MIT) by importing every page into a new document.
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Aspose.Pdf.Facades
{
    public class PdfFileEditor
    {
        /// <summary>
        /// Writes the pages of the input files, in their order, to outputFile. An unreadable input
        /// throws.
        /// </summary>
        public bool Concatenate(string[] inputFiles, string outputFile)
        {
            using (var output = new PdfDocument())
            {
                foreach (string inputFile in inputFiles)
                {
                    using (PdfDocument input = PdfReader.Open(inputFile, PdfDocumentOpenMode.Import))
                    {
                        foreach (PdfPage page in input.Pages)
                        {
                            output.AddPage(page);
                        }
                    }
                }
                output.Save(outputFile);
            }
            return true;
        }
    }
}
