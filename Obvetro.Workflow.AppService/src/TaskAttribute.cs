/*
 * A plain data holder for one attribute of a task, tied to a task, a plug-in and a key, with an
 * ordinal and an optional external attribute. Its properties read and write backing fields without
 * checks, and the token constructors store the caller's token.
 */
using System;

namespace Obvetro.Workflow.AppService
{
    public class TaskAttribute : BaseObject
    {
        #region private variables

        private string _type;
        private string _value;
        private string _key_id;
        private string _plug_in_id;
        private string _taskid;
        private int _ordinal;
        /// <summary>
        /// The external attribute and its SID start as empty strings, while the other string fields
        /// start as null.
        /// </summary>
        private string _extatt = string.Empty;
        private string _extatt_sid = string.Empty;


        #endregion
        #region constructors
        public TaskAttribute() { }

        /// <summary>
        /// Stores the token and sets the base class's tv flag, which the sid overload does not set.
        /// </summary>
        public TaskAttribute(Token t)
        {
            _token = t;
            tv = true;
        }

        public TaskAttribute(Token t, string sid)
        {
            Task.TaskService ts = new Task.TaskService(t);
            _token = t;

        }

        #endregion

        #region properties



        public string KeyID
        {
            get { return _key_id; }
            set { _key_id = value; }
        }

        public string PlugInID
        {
            get { return _plug_in_id; }
            set { _plug_in_id = value; }
        }

        public string TaskID
        {
            get { return _taskid; }
            set { _taskid = value; }
        }

        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }
        public int Ordinal
        {
            get { return _ordinal; }
            set { _ordinal = value; }
        }

        public string ExtAttribute
        {
            get { return _extatt; }
            set { _extatt = value; }
        }

        public string ExtAttSID
        {
            get { return _extatt_sid; }
            set { _extatt_sid = value; }
        }

        #endregion

    }
}
