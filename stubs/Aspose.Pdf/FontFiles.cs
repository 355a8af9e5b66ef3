// Part of the Aspose.Pdf stand-in (see Facades/Form.cs): PDFsharp draws form field text only with
// a font resolver where the platform gives it no fonts (Linux, Mono). This one hands out the
// machine's TrueType files (Debian: fonts-dejavu-core under /usr/share/fonts): a file named like
// the family if there is one, else DejaVu Sans Mono, Serif or Sans by the family's kind.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace Aspose.Pdf
{
    internal class FontFiles : IFontResolver
    {
        private static readonly string[] Folders = { "/usr/share/fonts", "/usr/local/share/fonts",
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts) };
        private static readonly object Lock = new object();
        private static bool _registered;
        private readonly List<string> _files;

        private FontFiles(List<string> files)
        {
            _files = files;
        }

        /// <summary>
        /// Makes this the fallback resolver once, if the machine has font files and none is set.
        /// </summary>
        public static void Register()
        {
            lock (Lock)
            {
                if (_registered) return;
                _registered = true;
                var files = Folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f))
                    .SelectMany(f => Directory.GetFiles(f, "*.ttf", SearchOption.AllDirectories)).ToList();
                if (files.Count == 0 || GlobalFontSettings.FallbackFontResolver != null) return;
                try
                {
                    GlobalFontSettings.FallbackFontResolver = new FontFiles(files);
                }
                catch (InvalidOperationException)
                {
                    // Fonts were already in use; PDFsharp no longer takes a resolver.
                }
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            string family = (familyName ?? string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
            string kind = family.Contains("courier") || family.Contains("mono") ? "dejavusansmono"
                : family.Contains("times") || family.Contains("serif") ? "dejavuserif" : "dejavusans";
            string path = Find(family, isBold, isItalic) ?? Find(kind, isBold, isItalic) ?? Find(kind, false, false) ?? _files[0];
            return new FontResolverInfo(path);
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(faceName);
        }

        private string Find(string family, bool isBold, bool isItalic)
        {
            string style = isBold && isItalic ? "-bolditalic|-boldoblique" : isBold ? "-bold" : isItalic ? "-italic|-oblique" : "";
            foreach (string suffix in style.Split('|'))
            {
                string wanted = family + suffix + ".ttf";
                string hit = _files.FirstOrDefault(f => Path.GetFileName(f).Replace(" ", string.Empty).ToLowerInvariant() == wanted);
                if (hit != null) return hit;
            }
            return null;
        }
    }
}
