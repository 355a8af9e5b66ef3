/*
 * Holds one mapping row: a pipe-separated sheet and cell range, its question ID or custom tag, a
 * label, a type and a mapping ID.
 */
using MelreTix.TaskPlugin;

public partial class ExcelImport : Task_Base
{
    internal class ExcelMapping
    {
        public string Coordinates {get; set;}
        public string QuestionSID { get; set; }
        public string CustomTag { get; set; }
        public string QuestionLabel { get; set; }
        public string QuestionType { get; set; }
        public string MappingSID { get; set; }
    }
}
