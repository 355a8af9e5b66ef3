/*
 * Plain data holders for audit history. ObjectHistory carries one recorded action on an object:
 * who did it, when, from what source, and an optional note. ObjectHistoryList is a typed list of
 * these. RaItem is a smaller summary of one recent activity, with its date kept as a long.
 * ObjectHistoryService fills and reads all three.
 */
using System;
using System.Collections.Generic;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Container for Audit History in the system, basic idea is to enable tracking of 
    /// objects/actions as they are happening in the system.
    /// </summary>
    public class ObjectHistory : BaseObject
    {
        /// <summary>
        /// Only _contactname is given null explicitly, but every string field starts null, so each
        /// getter returns null until a value is set.
        /// </summary>
        string _objecttype, _objectsid, _objectname, _contactsid, _contactname = null;
        ObjectHistoryAction _action;
        DateTime _actiondate;

        string _source;
        string _sourcetype;

        string _lognote;
        
        public ObjectHistory()
        { }

        #region Convenience
        public string ObjectType {get{return _objecttype;}set{_objecttype = value;}}
        public string ObjectSID {get{return _objectsid;}set{_objectsid = value;}}
        public string ObjectName { get { return _objectname; } set { _objectname = value; } }
        public string ContactSID { get { return _contactsid; } set { _contactsid = value; } }
        public string ContactName { get { return _contactname; } set { _contactname = value; } }
        public ObjectHistoryAction Action { get { return _action; } set { _action = value; } }
        public DateTime ActionDate { get { return _actiondate; } set { _actiondate = value; } }
        public string Source { get { return _source; } set { _source = value; } }
        public string SourceType { get { return _sourcetype; } set { _sourcetype = value; } }
        public string LogNote { get { return _lognote; } set { _lognote = value; } }
        /// <summary>
        /// Read-only text form of Action, the enum member name such as View, for places that need a
        /// string rather than the enum.
        /// </summary>
        public string ActionRpt
        {
            get
            {
                return this.Action.ToString();
            }
            
        }

        #endregion
    }

    public class ObjectHistoryList : System.Collections.Generic.List<ObjectHistory>
    {
        public ObjectHistoryList()
            : base()
        { }
    }

    /// <summary>
    /// Built and returned by UpdateRecentUserActivity. Date holds a DateTime.ToBinary value, so
    /// read it back with DateTime.FromBinary rather than treating it as ticks.
    /// </summary>
    public class RaItem 
    {

        #region properties
        string _objecttype, _objectname = null;
        ObjectHistoryAction _action;
        long _date;
        string _source;

        public string ObjT { get { return _objecttype; } set { _objecttype = value; } }
        public string Name { get { return _objectname; } set { _objectname = value; } }
        public ObjectHistoryAction Action { get { return _action; } set { _action = value; } }
        public long Date { get { return _date; } set { _date = value; } }
        public string Source { get { return _source; } set { _source = value; } }

        #endregion

        public RaItem()
        { }
    }
}
