// Stand-in for Aspose.Pdf.Facades.FieldType of the paid Aspose.Pdf library (not servable here):
// the kinds of AcroForm field that Form.GetFieldType tells apart.
namespace Aspose.Pdf.Facades
{
    public enum FieldType
    {
        Text,
        ComboBox,
        ListBox,
        Radio,
        CheckBox,
        PushButton,
        Signature,
        /// <summary>No field has the name.</summary>
        InvalidNameOrType
    }
}
