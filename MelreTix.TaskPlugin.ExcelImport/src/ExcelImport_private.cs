/*
 * Instance state: mapped form, sheet names, template attachment ID, file info and parsed mappings.
 */
using System.Collections.Generic;

public partial class ExcelImport
{
        private string _mappedFormSID;
        private IEnumerable<string> _sheets;
        private string _attachmentSID;
        private Dictionary<string, string> _attachmentInfo;
        private List<ExcelMapping> _excelMappings;
}
