/*
 * Holds one named holiday for a country, with its start and end kept as "yyyy-MM-dd" strings.
 * Permissions follow the same token rule as business times: with no token there are no rights.
 */
using System;

namespace Obvetro.Workflow.AppService
{
    public class Holiday : BaseObject
    {
        private string _country;
        private string _holidayname;

        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string Country 
        { 
            get { return _country; }
            set { _country = value; } 
        }
        public string HolidayName
        {
            get { return _holidayname; }
            set { _holidayname = value; } 
        }

        /// <summary>
        /// The token user's permissions on holidays, from their roles: the web service checks them before it shows
        /// one.
        /// </summary>
        public new int ObjectPermissions => _token == null ? 0 : new BaseService(_token).GetPermissions(ObjectType.Holiday, SID);

        /// <summary>
        /// The dates are formatted as year-month-day with zero padding, so any time of day is
        /// dropped, while the string setters take any text as it is. A null or empty sid leaves
        /// _sid untouched.
        /// </summary>
        public Holiday(string sid,DateTime startdate, DateTime enddate, string country, string holidayname)
        {
            this.StartDate = startdate.ToString("yyyy-MM-dd");
            this.EndDate = enddate.ToString("yyyy-MM-dd");
            this._country = country;
            this._holidayname = holidayname;
            if (!string.IsNullOrEmpty(sid))
                this._sid = sid;
        }

        /// <summary>
        /// Same as above, but keeps t so ObjectPermissions can ask BaseService for the user's
        /// rights on this holiday.
        /// </summary>
        public Holiday(Token t, string sid, DateTime startdate, DateTime enddate, string country, string holidayname)
        {
            this._token = t;
            this.StartDate = startdate.ToString("yyyy-MM-dd");
            this.EndDate = enddate.ToString("yyyy-MM-dd"); 
            this._country = country;
            this._holidayname = holidayname;
            if (!string.IsNullOrEmpty(sid))
                this._sid = sid;
        }
        /// <summary>
        /// Default fields and no token, so ObjectPermissions is 0.
        /// </summary>
        public Holiday()
        { 
        }
    }
}
