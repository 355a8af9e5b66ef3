/*
 * Attribute that marks a class with a PlugInControlType and a display name, both plain settable
 * values with no checks. ControlType reads as Base when unset, and with no AttributeUsage the
 * attribute follows the default usage rules.
 */
using System;

namespace Obvetro.Workflow.IPlugIn.ITask
{
    public class PlugInControlAttribute : Attribute
    {
        private PlugInControlType _controltype;
        private string _displayname;

        public PlugInControlType ControlType
        {
            get
            {
                return _controltype;
            }
            set
            {
                _controltype = value;
            }
        }

        public string DisplayName
        {
            get
            {
                return _displayname;
            }
            set
            {
                _displayname = value;
            }
        }
    }
}
