// Stand-in for Aspose.Pdf.Facades.Form of the paid Aspose.Pdf library (not servable here): the
// AcroForm members that PDFGenerator calls (field names and kinds, filling, images,
// flattening, saving), done with PDFsharp (MIT). XFA-only forms (no AcroForm fields) have no
// fields here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Aspose.Pdf.Facades
{
    public class Form
    {
        private readonly PdfDocument _document;
        private int _flatNameCount;

        static Form()
        {
            FontFiles.Register();
        }

        /// <summary>
        /// Opens the PDF file for filling; the file itself is not changed (Save writes a copy).
        /// </summary>
        public Form(string srcFileName)
        {
            _document = PdfReader.Open(srcFileName, PdfDocumentOpenMode.Modify);
        }

        /// <summary>
        /// Full names ("parent.child") of every terminal field.
        /// </summary>
        public string[] FieldNames
        {
            get
            {
                var names = new List<string>();
                PdfArray fields = _document.AcroForm?.Elements.GetArray("/Fields");
                if (fields != null)
                {
                    foreach (PdfItem item in fields)
                    {
                        CollectNames(Deref(item) as PdfDictionary, null, names);
                    }
                }
                return names.ToArray();
            }
        }

        /// <summary>
        /// The kind of the field with this full name; InvalidNameOrType when there is none.
        /// </summary>
        public FieldType GetFieldType(string fieldName)
        {
            PdfAcroField field = FindField(fieldName);
            if (field == null) return FieldType.InvalidNameOrType;
            if (field is PdfTextField) return FieldType.Text;
            if (field is PdfCheckBoxField) return FieldType.CheckBox;
            if (field is PdfRadioButtonField) return FieldType.Radio;
            if (field is PdfComboBoxField) return FieldType.ComboBox;
            if (field is PdfListBoxField) return FieldType.ListBox;
            if (field is PdfPushButtonField) return FieldType.PushButton;
            if (field is PdfSignatureField) return FieldType.Signature;
            return FieldType.InvalidNameOrType;
        }

        /// <summary>
        /// The full name of the field whose name, or last part of it without "[n]" indexes, is
        /// fieldName; null when there is none.
        /// </summary>
        public string GetFullFieldName(string fieldName)
        {
            string[] names = FieldNames;
            if (names.Contains(fieldName)) return fieldName;
            return names.FirstOrDefault(n => LastPart(n) == fieldName || StripIndexes(LastPart(n)) == fieldName
                || StripIndexes(n) == fieldName || StripIndexes(n).EndsWith("." + fieldName, StringComparison.Ordinal));
        }

        /// <summary>
        /// Sets a field's value: text, choice, radio export value, or a check box ("Off", "false",
        /// "0" and empty uncheck it). False when no field has the name.
        /// </summary>
        public bool FillField(string fieldName, string fieldValue)
        {
            PdfAcroField field = FindFieldOrShort(fieldName);
            if (field == null) return false;
            if (field is PdfTextField text)
            {
                SetText(text, fieldValue);
            }
            else if (field is PdfCheckBoxField check)
            {
                check.Checked = !(string.IsNullOrEmpty(fieldValue) || fieldValue == "Off" || fieldValue == "0"
                    || fieldValue.Equals("false", StringComparison.OrdinalIgnoreCase));
            }
            else if (field is PdfRadioButtonField)
            {
                SetRadio(field, fieldValue);
            }
            else
            {
                field.Elements.SetString("/V", fieldValue ?? string.Empty);
                NeedAppearances();
            }
            return true;
        }

        /// <summary>
        /// Checks or unchecks a check box. False when no check box has the name.
        /// </summary>
        public bool FillField(string fieldName, bool beChecked)
        {
            if (!(FindFieldOrShort(fieldName) is PdfCheckBoxField check)) return false;
            check.Checked = beChecked;
            return true;
        }

        /// <summary>
        /// Draws the image file into the field's box on its page, scaled to fit and centred.
        /// </summary>
        public void FillImageField(string fieldName, string imageFileName)
        {
            PdfAcroField field = FindFieldOrShort(fieldName);
            if (field == null) return;
            using (XImage image = XImage.FromFile(imageFileName))
            {
                foreach (PdfDictionary widget in Widgets(field))
                {
                    PdfPage page = PageOf(widget);
                    if (page == null) continue;
                    PdfRectangle rect = widget.Elements.GetRectangle("/Rect");
                    PdfRectangle media = page.MediaBox;
                    double scale = Math.Min(rect.Width / image.PointWidth, rect.Height / image.PointHeight);
                    double w = image.PointWidth * scale, h = image.PointHeight * scale;
                    double x = rect.X1 - media.X1 + (rect.Width - w) / 2;
                    double y = media.Y2 - rect.Y2 + (rect.Height - h) / 2;
                    using (XGraphics gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
                    {
                        gfx.DrawImage(image, x, y, w, h);
                    }
                }
            }
        }

        /// <summary>
        /// Draws every field widget's current appearance into its page and removes the widgets and
        /// the fields, so the values can no longer be edited.
        /// </summary>
        public void FlattenAllFields()
        {
            foreach (PdfPage page in _document.Pages)
            {
                PdfArray annots = page.Elements.GetArray("/Annots");
                if (annots == null) continue;
                var drawn = new StringBuilder();
                for (int i = annots.Elements.Count - 1; i >= 0; i--)
                {
                    var widget = Deref(annots.Elements[i]) as PdfDictionary;
                    if (widget == null || widget.Elements.GetName("/Subtype") != "/Widget") continue;
                    bool hidden = (widget.Elements.GetInteger("/F") & 2) != 0;
                    PdfDictionary appearance = hidden ? null : NormalAppearance(widget);
                    if (appearance != null)
                    {
                        drawn.Insert(0, DrawForm(page, widget, appearance));
                    }
                    annots.Elements.RemoveAt(i);
                }
                if (drawn.Length > 0)
                {
                    SetStream(page.Contents.PrependContent(), "q\n");
                    SetStream(page.Contents.AppendContent(), "Q\n" + drawn);
                }
            }
            PdfAcroForm form = _document.AcroForm;
            if (form != null)
            {
                form.Elements.SetValue("/Fields", new PdfArray(_document));
                form.Elements.Remove("/NeedAppearances");
                form.Elements.Remove("/XFA");
            }
        }

        /// <summary>
        /// Writes the filled document to the file.
        /// </summary>
        public void Save(string destFile)
        {
            _document.Save(destFile);
        }

        private PdfAcroField FindField(string fullName)
        {
            if (string.IsNullOrEmpty(fullName) || _document.AcroForm == null) return null;
            try
            {
                return _document.AcroForm.Fields[fullName];
            }
            catch (Exception)
            {
                return null;
            }
        }

        private PdfAcroField FindFieldOrShort(string fieldName)
        {
            return FindField(fieldName) ?? FindField(GetFullFieldName(fieldName));
        }

        private void SetText(PdfTextField text, string value)
        {
            // PDFsharp draws the new appearance when a font for the field can be had; otherwise
            // only the value is set, and viewers draw it (NeedAppearances).
            try
            {
                text.Text = value ?? string.Empty;
            }
            catch (Exception)
            {
                text.Elements.SetString("/V", value ?? string.Empty);
            }
            NeedAppearances();
        }

        private void SetRadio(PdfAcroField field, string value)
        {
            string state = "/" + value;
            field.Elements.SetName("/V", state);
            foreach (PdfDictionary widget in Widgets(field))
            {
                var normal = Raw(Raw(widget, "/AP") as PdfDictionary, "/N") as PdfDictionary;
                widget.Elements.SetName("/AS", normal != null && normal.Elements.ContainsKey(state) ? state : "/Off");
            }
        }

        private void NeedAppearances()
        {
            _document.AcroForm?.Elements.SetBoolean("/NeedAppearances", true);
        }

        private static void CollectNames(PdfDictionary field, string parent, List<string> names)
        {
            if (field == null) return;
            string partial = field.Elements.GetString("/T");
            string name = string.IsNullOrEmpty(partial) ? parent : (parent == null ? partial : parent + "." + partial);
            PdfArray kids = field.Elements.GetArray("/Kids");
            var namedKids = kids?.Elements.Select(Deref).OfType<PdfDictionary>().Where(k => k.Elements.ContainsKey("/T")).ToList();
            if (namedKids != null && namedKids.Count > 0)
            {
                foreach (PdfDictionary kid in namedKids)
                {
                    CollectNames(kid, name, names);
                }
            }
            else if (name != null)
            {
                names.Add(name);
            }
        }

        private static IEnumerable<PdfDictionary> Widgets(PdfAcroField field)
        {
            if (field.Elements.ContainsKey("/Rect"))
            {
                yield return field;
            }
            PdfArray kids = field.Elements.GetArray("/Kids");
            if (kids == null) yield break;
            foreach (PdfDictionary kid in kids.Elements.Select(Deref).OfType<PdfDictionary>())
            {
                if (!kid.Elements.ContainsKey("/T") && kid.Elements.ContainsKey("/Rect")) yield return kid;
            }
        }

        private PdfPage PageOf(PdfDictionary widget)
        {
            foreach (PdfPage page in _document.Pages)
            {
                PdfArray annots = page.Elements.GetArray("/Annots");
                if (annots != null && annots.Elements.Any(a => ReferenceEquals(Deref(a), widget))) return page;
            }
            return null;
        }

        private static PdfDictionary NormalAppearance(PdfDictionary widget)
        {
            var dict = Raw(Raw(widget, "/AP") as PdfDictionary, "/N") as PdfDictionary;
            if (dict == null) return null;
            if (dict.Stream != null) return dict;
            // A dictionary of states (check boxes, radio buttons): the one named by /AS.
            string state = widget.Elements.GetName("/AS");
            var stateStream = string.IsNullOrEmpty(state) ? null : Raw(dict, state) as PdfDictionary;
            return stateStream?.Stream != null ? stateStream : null;
        }

        // Content that draws the appearance form in the widget's box, the way viewers draw it
        // (the form's box, through its matrix, mapped onto the widget rectangle).
        private string DrawForm(PdfPage page, PdfDictionary widget, PdfDictionary appearance)
        {
            PdfRectangle rect = widget.Elements.GetRectangle("/Rect");
            PdfRectangle box = appearance.Elements.GetRectangle("/BBox");
            double[] m = { 1, 0, 0, 1, 0, 0 };
            PdfArray matrix = appearance.Elements.GetArray("/Matrix");
            if (matrix != null && matrix.Elements.Count == 6)
            {
                for (int i = 0; i < 6; i++) m[i] = matrix.Elements.GetReal(i);
            }
            var xs = new List<double>();
            var ys = new List<double>();
            foreach (var p in new[] { new[] { box.X1, box.Y1 }, new[] { box.X1, box.Y2 }, new[] { box.X2, box.Y1 }, new[] { box.X2, box.Y2 } })
            {
                xs.Add(m[0] * p[0] + m[2] * p[1] + m[4]);
                ys.Add(m[1] * p[0] + m[3] * p[1] + m[5]);
            }
            double bw = xs.Max() - xs.Min(), bh = ys.Max() - ys.Min();
            if (bw <= 0 || bh <= 0) return string.Empty;
            double a = rect.Width / bw, d = rect.Height / bh;
            double e = rect.X1 - xs.Min() * a, f = rect.Y1 - ys.Min() * d;

            if (appearance.Reference == null) _document.Internals.AddObject(appearance);
            PdfDictionary xobjects = page.Resources.Elements.GetDictionary("/XObject");
            if (xobjects == null)
            {
                xobjects = new PdfDictionary(_document);
                page.Resources.Elements.SetValue("/XObject", xobjects);
            }
            string name;
            do
            {
                name = "/FlatField" + (++_flatNameCount).ToString(CultureInfo.InvariantCulture);
            } while (xobjects.Elements.ContainsKey(name));
            xobjects.Elements.SetReference(name, appearance);
            return string.Format(CultureInfo.InvariantCulture, "q {0:0.####} 0 0 {1:0.####} {2:0.####} {3:0.####} cm {4} Do Q\n", a, d, e, f, name);
        }

        private static void SetStream(PdfContent content, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            if (content.Stream == null) content.CreateStream(bytes);
            else content.Stream.Value = bytes;
        }

        // The item under the key as stored (no typed conversion), dereferenced.
        private static PdfItem Raw(PdfDictionary dict, string key)
        {
            return dict != null && dict.Elements.TryGetValue(key, out PdfItem item) ? Deref(item) : null;
        }

        private static PdfItem Deref(PdfItem item)
        {
            return item is PdfReference reference ? reference.Value : item;
        }

        private static string LastPart(string fullName)
        {
            int dot = fullName.LastIndexOf('.');
            return dot < 0 ? fullName : fullName.Substring(dot + 1);
        }

        private static string StripIndexes(string name)
        {
            return Regex.Replace(name, @"\[\d+\]", string.Empty);
        }
    }
}
