/*
 * Event arguments for the Update handler: a list of data items plus the save mode, lock flag,
 * execution state and system flag that go with one save. Every property is a plain read and write
 * with no checks, so a handler can change them.
 */
using System;

namespace Obvetro.Workflow.IPlugIn.ITask
{
    public class PlugInDataListEventArgs : EventArgs
    {
        #region Private fields
        /// <summary>
        /// Null until assigned; nothing here creates an empty list.
        /// </summary>
        private PluginDataItemList _d;
        /// <summary>
        /// Reads as Save when unset, the first member of PlugInSaveMode.
        /// </summary>
        private PlugInSaveMode _savemode;
        private bool _lock;
        /// <summary>
        /// Without this initializer the state would read as Completed, the value 0 member, before
        /// anything had run.
        /// </summary>
        private ExecutionState _executionstate = ExecutionState.Initialized;
        private bool _issystem;
        #endregion

        #region Public properties
        public PluginDataItemList DataItemList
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

        public PlugInSaveMode SaveMode
        {
            get
            {
                return _savemode;
            }
            set
            {
                _savemode = value;
            }
        }

        public bool Lock
        {
            get
            {
                return _lock;
            }
            set
            {
                _lock = value;
            }
        }

        public ExecutionState ExecutionState
        {
            get
            {
                return _executionstate;
            }
            set
            {
                _executionstate = value;
            }
        }

        public bool IsSystem
        {
            get
            {
                return _issystem;
            }
            set
            {
                _issystem = value;
            }
        }
        #endregion
    }
}
