/*
 * Holds one weekly business-hours slot: a weekday, a start and an end as separate hour and minute
 * values, and an active flag. Permissions come from the token's roles through BaseService, so an
 * object built without a token reports 0. Values are stored as given, with no range checks and no
 * check that start comes before end.
 */
using System;

namespace Obvetro.Workflow.AppService
{
    public class BizTime : BaseObject
    {
        private DayOfWeek _weekday;
        private int _startHour;
        private int _startMinute;
        private int _endHour;
        private int _endMinute;
        private bool _active;

        public DayOfWeek Weekday
        {
            get { return _weekday; }
            set { _weekday = value; }
        }

        public int StartHour
        {
            get { return _startHour; }
            set { _startHour = value; }
        }
       
        public int StartMinute
        {
            get { return _startMinute; }
            set { _startMinute = value; }
        }
        
        public int EndHour
        {
            get { return _endHour; }
            set { _endHour = value; }
        }
       
        public int EndMinute
        {
            get { return _endMinute; }
            set { _endMinute = value; }
        }
        
        public bool Active
        {
            get { return _active; }
            set { _active = value; }
        }

        /// <summary>
        /// The token user's permissions on business times, from their roles: the web service checks them before it
        /// shows one.
        /// </summary>
        public new int ObjectPermissions => _token == null ? 0 : new BaseService(_token).GetPermissions(ObjectType.BizTime, SID);

        /// <summary>
        /// Builds a slot without a token, so ObjectPermissions is 0. A null or empty sid leaves
        /// _sid untouched.
        /// </summary>
        public BizTime(string sid, DayOfWeek weekday, int starthour, int startminute, int endhour, int endminute, bool active)
        {
            this._weekday = weekday;
            this._startHour = starthour;
            this._startMinute = startminute;
            this._endHour = endhour;
            this._endMinute = endminute;
            this._active = active;

            if (!string.IsNullOrEmpty(sid))
                this._sid = sid;
        }

        /// <summary>
        /// Same as the token-less form, but binds t, which ObjectPermissions needs to look up the
        /// user's rights on this slot.
        /// </summary>
        public BizTime(Token t, string sid, DayOfWeek weekday, int starthour, int startminute, int endhour, int endminute, bool active)
        {
            this._token = t;
            this._weekday = weekday;
            this._startHour = starthour;
            this._startMinute = startminute;
            this._endHour = endhour;
            this._endMinute = endminute;
            this._active = active;

            if (!string.IsNullOrEmpty(sid))
                this._sid = sid;
        }

        /// <summary>
        /// Leaves every field at its default and sets no token, so permissions read 0.
        /// </summary>
        public BizTime()
        { 
        
        }
    }
}
