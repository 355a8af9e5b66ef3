/*
 * Event arguments that carry one PlugInDataItem, used by the Insert and Delete handlers; DataItem
 * stays null until set.
 */
using System;

namespace Obvetro.Workflow.IPlugIn.ITask
{
    public class PlugInDataEventArgs : EventArgs
    {
        private PlugInDataItem _d;

        public PlugInDataItem DataItem
        {
            get
            {
                return _d;
            }
            set
            {
                _d = value;
            }
        }
    }
}
