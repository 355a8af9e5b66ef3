/*
 * Event arguments for DataBind and DataReload that pass a PlugIn instance, null until set.
 */
using System;

namespace Obvetro.Workflow.IPlugIn.ITask
{
    public class PlugInEventArgs : EventArgs
    {
        private PlugIn _p;
        public PlugIn PlugIn
        {
            get
            {
                return _p;
            }
            set
            {
                _p = value;
            }
        }
    }
}
