// Stand-in for ExpertPdf.HtmlToPdf.PdfConverter of the paid ExpertPdf library (not servable here),
// with just the members that MelreTix.Service calls (ExportFormPDF, TransformRequestPDF). The HTML is written to
// a temporary file and turned into PDF by Debian's wkhtmltopdf, or by headless chromium when
// wkhtmltopdf is not on the PATH. Neither needs a licence, so the licence key is kept and unused.
using System;
using System.Diagnostics;
using System.IO;

namespace ExpertPdf.HtmlToPdf
{
    public class PdfConverter
    {
        private readonly int _pageWidth;
        private readonly int _pageHeight;

        /// <summary>
        /// The width and height in pixels of the window the HTML is laid out in; a height of 0
        /// lets the content decide.
        /// </summary>
        public PdfConverter(int pageWidth, int pageHeight)
        {
            _pageWidth = pageWidth;
            _pageHeight = pageHeight;
        }

        /// <summary>The vendor's licence key; nothing reads it.</summary>
        public string LicenseKey { get; set; }

        /// <summary>
        /// The PDF of an HTML document. Links to local files (file:///...) are followed, as the
        /// callers link their style sheets and images that way.
        /// </summary>
        public byte[] GetPdfBytesFromHtmlString(string html)
        {
            string baseName = Path.Combine(Path.GetTempPath(), "expertpdf-" + Guid.NewGuid().ToString("N"));
            string htmlFile = baseName + ".html", pdfFile = baseName + ".pdf";
            try
            {
                File.WriteAllText(htmlFile, html ?? string.Empty);
                string viewport = _pageWidth + "x" + (_pageHeight > 0 ? _pageHeight : 768);
                if (!Run("wkhtmltopdf", "--quiet --enable-local-file-access --viewport-size " + viewport + " \"" + htmlFile + "\" \"" + pdfFile + "\"", pdfFile)
                    && !Run("chromium", "--headless --no-sandbox --disable-gpu --window-size=" + viewport.Replace('x', ',') + " --print-to-pdf=\"" + pdfFile + "\" \"file://" + htmlFile + "\"", pdfFile))
                {
                    throw new InvalidOperationException("HTML to PDF failed: neither wkhtmltopdf nor chromium produced a PDF.");
                }
                return File.ReadAllBytes(pdfFile);
            }
            finally
            {
                File.Delete(htmlFile);
                File.Delete(pdfFile);
            }
        }

        // True when the program ran, exited with 0 and wrote the output file.
        private static bool Run(string program, string arguments, string outputFile)
        {
            try
            {
                var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process process = Process.Start(start))
                {
                    process.StandardOutput.ReadToEndAsync();
                    process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode == 0 && File.Exists(outputFile);
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }
    }
}
