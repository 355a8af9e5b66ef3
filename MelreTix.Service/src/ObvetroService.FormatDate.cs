/*
 * Reformats a ten-character date string into the short date pattern of a configured culture, and
 * returns the input unchanged when it has another length or cannot be parsed.
 */
using System;
using Obvetro.Workflow.AppService;
using System.ServiceModel;
using System.Security.Cryptography;
using MelreTix.Service.Contracts;
using Obvetro.Common;
using Obvetro.Workflow;
using System.Globalization;

namespace MelreTix.Service
{
    public partial class ObvetroService : BaseWebService
    {
        public partial class FormatFunctions
        {
            public string formatDate(string text)
            {
                string ret = "";

                // Null, empty or any other length goes straight back, so the empty default of ret
                // is never returned.
                if (!string.IsNullOrEmpty(text) && text.Length == 10)
                {
                    try
                    {
                        // Parsing uses the current thread culture, not the output culture.
                        DateTime result = DateTime.Parse(text);
                        ret = result.ToString(new System.Globalization.CultureInfo(_t.Culture).DateTimeFormat.ShortDatePattern);
                    }
                    catch
                    {
                        // A failure in parsing or in building the culture falls back to the
                        // original text.
                        ret = text;
                    }
                }
                else
                {
                    return text;
                }
                return ret;
            }
        }
    }
}
