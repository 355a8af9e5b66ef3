// Stand-in for Aspose.Pdf.License of the paid Aspose.Pdf library (not servable here). The work of
// the PDF plug-ins is done with PDFsharp (MIT), which needs no licence and has no evaluation mode,
// so setting a licence does nothing.
namespace Aspose.Pdf
{
    public class License
    {
        /// <summary>
        /// Accepts any licence name (Aspose reads it from a file or an embedded resource); nothing
        /// is read or checked.
        /// </summary>
        public void SetLicense(string licenseName)
        {
        }
    }
}
