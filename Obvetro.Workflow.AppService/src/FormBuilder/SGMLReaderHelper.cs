using System.IO;
using System.Linq;
using HtmlAgilityPack;

namespace Obvetro.Workflow.AppService.FormBuilder
{
    /// <summary>
    /// Turns form HTML as users write it into well-formed XML that XmlDocument can load; the parse
    /// errors found on the way are kept in Errors.
    /// </summary>
    public class SGMLReaderHelper
    {
        public string Errors { get; private set; } = string.Empty;

        public string ProcessString(string html)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.OptionOutputAsXml = true;
            doc.OptionFixNestedTags = true;
            doc.OptionAutoCloseOnEnd = true;
            doc.LoadHtml(html);
            Errors = string.Join("\n", doc.ParseErrors.Select(e => e.Line + ":" + e.LinePosition + " " + e.Reason));
            using (StringWriter writer = new StringWriter())
            {
                doc.Save(writer);
                return writer.ToString();
            }
        }
    }
}
