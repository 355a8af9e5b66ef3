/*
 * Computes deadlines that count only business hours, and stores the weekly business-hour and
 * holiday records those deadlines use. The constructor loads all undeleted weekday hours and
 * holidays once into fields. CalcIntervalDate and its helpers read only those cached lists, so
 * rows changed through the insert, update or delete methods are not seen by the same instance.
 * CalcIntervalDate converts a UTC start into the recipient's zone and moves it forward to a valid
 * business moment with CalcValidBizDate and GetNextValidBizDate. It then spends the interval day
 * by day, skipping days found by GetBlockingHoliday, and converts the result back to UTC.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Xml.Serialization;
using Obvetro.Common;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Methods used to process business hours
    /// </summary>
    public class BizHours : BaseService
    {
        /// <summary>
        /// Set once by the constructor from GetHolidays, ordered by country and then start date;
        /// later database writes do not change it.
        /// </summary>
        private List<Holiday> _holidays;
        /// <summary>
        /// Set once by the constructor from GetBizTimes; it normally holds seven entries, one per
        /// weekday from Sunday to Saturday.
        /// </summary>
        private List<BizTime> _biztimes;

        /// <summary>
        /// Initializes class methods for processing business hours
        /// </summary>
        /// <param name="t">Token of the current session</param>
        public BizHours(Token t)
            : base(t)
        {
            _holidays = this.GetHolidays();
            _biztimes = this.GetBizTimes();
        }

        /// <summary>
        /// Holidays stored in the database
        /// </summary>
        public List<Holiday> Holidays
        {
            get { return _holidays; }
        }

        /// <summary>
        /// Business hours stored in the database
        /// </summary>
        public List<BizTime> BizTimes
        {
            get { return _biztimes; }
        }

        //BizTimes
        public BizTime SelectBizTime(string sid)
        {
            // Rows with a deleted_date are filtered out, so a soft-deleted record counts as absent
            // and the method returns null for it.
            string sql = "select * from business_times where deleted_date is null and biz_time_guid = @biz_time_guid";
            List<BizTime> list = new List<BizTime>();
            DataService ds = new DataService(_token);
            // The SID arrives as a string but is bound as a Guid parameter.
            ds.Provider.AddParameter("@biz_time_guid", DbType.Guid, sid);
            DataTable dt = ds.Provider.DataTable(sql);
            try
            {
                // A row that fails to parse, such as a non-numeric hour or a day_of_week text that
                // is not a DayOfWeek name, throws. The catch logs the error, and the method goes
                // on with whatever rows were built before it.
                foreach (DataRow dr in dt.Rows)
                {
                    // The active column is stored as an integer, and any non-zero value becomes
                    // true. This object is built without the session token, unlike the entries
                    // from GetBizTimes.
                    list.Add(new BizTime(this.ParseGuid(dr["biz_time_guid"]),(DayOfWeek)System.Enum.Parse(typeof(DayOfWeek), dr["day_of_week"].ToString()),
                        int.Parse(dr["start_hour"].ToString()),
                        int.Parse(dr["start_minute"].ToString()),
                        int.Parse(dr["end_hour"].ToString()),
                        int.Parse(dr["end_minute"].ToString()),
                        Convert.ToBoolean(int.Parse(dr["active"].ToString()))));
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            // If several undeleted rows share the guid, only the first one is returned.
            if (list.Count != 0)
                return list[0];

            return null;
        }

        public List<BizTime> GetBizTimes()
        {
            string sql = "select * from business_times where deleted_date is null";
            List<BizTime> list = new List<BizTime>();
            DataService ds = new DataService(_token);            
            DataTable dt = ds.Provider.DataTable(sql);
            try
            {
                // Walks from Sunday (0) to Saturday (6) so the list keeps that order.
                // CalcIntervalDate relies on this order when it takes bizhrs[0] as the reference
                // day.
                for (int x = 0; x < 7; x++)
                {
                    // Matches on the weekday name as text, for example 'Monday', which is the same
                    // form InsertBizTime writes.
                    DataRow[] dr = dt.Select("day_of_week = '" + ((DayOfWeek)x).ToString() + "'");
                    // A row is used only when the weekday has exactly one undeleted row; zero rows
                    // or several rows fall through to the default.
                    if (dr.Length == 1)
                    {
                        list.Add(new BizTime(_token, this.ParseGuid(dr[0]["biz_time_guid"]), (DayOfWeek)System.Enum.Parse(typeof(DayOfWeek), dr[0]["day_of_week"].ToString()),
                        int.Parse(dr[0]["start_hour"].ToString()),
                        int.Parse(dr[0]["start_minute"].ToString()),
                        int.Parse(dr[0]["end_hour"].ToString()),
                        int.Parse(dr[0]["end_minute"].ToString()),
                        Convert.ToBoolean(int.Parse(dr[0]["active"].ToString()))));
                    }
                    else
                    {
                        // Adds a placeholder with no guid, set to 9:00 to 17:00 and inactive.
                        // Every calculation here filters on Active, so this day counts as closed.
                        list.Add(new BizTime(_token, null, (DayOfWeek)x,
                        9,
                        0,
                        17,
                        0,
                        false));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop early, so the returned list can then hold fewer than
                // seven days.
                LogError(ex);
            }

            return list;
        }

        public BizTime InsertBizTime(BizTime b)
        {
            string sql = @"insert into business_times 
                        (biz_time_guid,day_of_week,start_hour,start_minute,end_hour,end_minute,active,created_by,created_date)
                        values(@biz_time_guid,@day_of_week,@start_hour,@start_minute,@end_hour,@end_minute,@active,@created_by,@created_date)";

            DataService ds = new DataService(_token);
            // Attaches this session's token to the caller's object, and that same object is
            // returned.
            b.Token = _token;
            ds.Provider.AddParameter("@biz_time_guid", DbType.Guid, b.SID);
            ds.Provider.AddParameter("@day_of_week", DbType.String, b.Weekday.ToString());
            ds.Provider.AddParameter("@start_hour", DbType.Int32, b.StartHour);
            ds.Provider.AddParameter("@start_minute", DbType.Int32, b.StartMinute);
            ds.Provider.AddParameter("@end_hour", DbType.Int32, b.EndHour);
            ds.Provider.AddParameter("@end_minute", DbType.Int32, b.EndMinute);
            // Active is stored as 0 or 1.
            ds.Provider.AddParameter("@active", DbType.Int16, Convert.ToInt16(b.Active));
            // Audit timestamps are written in UTC.
            ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
            ds.Provider.ExecuteNonQuery(sql);

            return b;
        }

        public BizTime UpdateBizTime(BizTime b)
        {
            // Works as an upsert: when no undeleted row has this SID, the record is inserted
            // instead of updated.
            if(this.SelectBizTime(b.SID) == null)
                this.InsertBizTime(b);
            else
            {
                string sql = @"update business_times set day_of_week = @day_of_week, 
                        start_hour = @start_hour,
                        start_minute = @start_minute,
                        end_hour = @end_hour,
                        end_minute = @end_minute,
                        active = @active,
                        modified_date = @modifieddate,
                        modified_by = @modifiedby where
                        biz_time_guid = @biz_time_guid";

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@day_of_week", DbType.String, b.Weekday.ToString());
                ds.Provider.AddParameter("@start_hour", DbType.Int32, b.StartHour);
                ds.Provider.AddParameter("@start_minute", DbType.Int32, b.StartMinute);
                ds.Provider.AddParameter("@end_hour", DbType.Int32, b.EndHour);
                ds.Provider.AddParameter("@end_minute", DbType.Int32, b.EndMinute);
                ds.Provider.AddParameter("@active", DbType.Int16, Convert.ToInt16(b.Active));
                ds.Provider.AddParameter("@modifieddate", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@modifiedby", DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@biz_time_guid", DbType.Guid, b.SID);
                ds.Provider.ExecuteNonQuery(sql);
            }

            return b;
        }

        public int DeleteBizTime(BizTime b)
        {
            // Soft delete: the row stays in the table, but the deleted_date filter in every select
            // here hides it.
            string sql = @"update business_times set
                        deleted_date = @deleteddate,
                        deleted_by = @deletedby where
                        biz_time_guid = @biz_time_guid";

            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@deleteddate", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@deletedby", DbType.Guid, _token.UserID);
            ds.Provider.AddParameter("@biz_time_guid", DbType.Guid, b.SID);
            
            // Returns the number of affected rows, which is 0 when no row has the SID.
            return ds.Provider.ExecuteNonQuery(sql);
        }

        //Holidays
        public Holiday SelectHoliday(string sid)
        {
            // As with business times, soft-deleted holidays are treated as absent.
            string sql = "select * from holidays where deleted_date is null and holiday_guid = @holiday_guid";
            List<Holiday> list = new List<Holiday>();
            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@holiday_guid", DbType.Guid, sid);
            DataTable dt = ds.Provider.DataTable(sql);
            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // start_date and end_date are cast directly to DateTime, so a database null in
                    // either column throws, and the catch below logs it.
                    list.Add(new Holiday(this.ParseGuid(dr["holiday_guid"]), (DateTime)dr["start_date"],(DateTime)dr["end_date"],dr["country"].ToString(),dr["holiday_name"].ToString()));
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            if (list.Count != 0)
                return list[0];

            return null;
        }

        public List<Holiday> GetHolidays()
        {
            // Because of this order, a Find over the list returns the earliest-starting match
            // within a country.
            string sql = "select * from holidays where deleted_date is null order by country, start_date";
            List<Holiday> list = new List<Holiday>();
            DataService ds = new DataService(_token);            
            DataTable dt = ds.Provider.DataTable(sql);
            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // Unlike SelectHoliday, this passes the session token to each Holiday.
                    list.Add(new Holiday(_token, this.ParseGuid(dr["holiday_guid"]), (DateTime)dr["start_date"], (DateTime)dr["end_date"], dr["country"].ToString(), dr["holiday_name"].ToString()));
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            return list;
        }

        public Holiday InsertHoliday(Holiday h)
        {
            string sql = @"insert into holidays 
                        (holiday_guid, holiday_name,country,start_date,end_date,created_by,created_date)
                        values(@holiday_guid,@holiday_name,@country,@start_date,@end_date,@created_by,@created_date)";

            // Like InsertBizTime, attaches the session token and returns the same object.
            h.Token = _token;
            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@holiday_guid", DbType.Guid, h.SID);
            ds.Provider.AddParameter("@holiday_name", DbType.String, h.HolidayName);
            ds.Provider.AddParameter("@country", DbType.String, h.Country);
            // StartDate and EndDate are strings. DateTime.Parse reads them with the current
            // culture and throws on unreadable text before anything is written.
            ds.Provider.AddParameter("@start_date", DbType.DateTime, DateTime.Parse(h.StartDate));
            ds.Provider.AddParameter("@end_date", DbType.DateTime, DateTime.Parse(h.EndDate));
            ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
            ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);            
            ds.Provider.ExecuteNonQuery(sql);

            return h;
        }

        /// <summary>
        /// Unlike UpdateBizTime, there is no existence check here: an unknown SID simply updates no
        /// rows.
        /// </summary>
        public Holiday UpdateHoliday(Holiday h)
        {
            string sql = @"update holidays set holiday_name = @holiday_name, country = @country,
                        start_date = @start_date,
                        end_date = @end_date,
                        modified_date = @modifieddate,
                        modified_by = @modifiedby where
                        holiday_guid = @holiday_guid";

            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@holiday_name", DbType.String, h.HolidayName);
            ds.Provider.AddParameter("@country", DbType.String, h.Country);
            ds.Provider.AddParameter("@start_date", DbType.DateTime,  DateTime.Parse(h.StartDate));
            ds.Provider.AddParameter("@end_date", DbType.DateTime,  DateTime.Parse(h.EndDate));
            ds.Provider.AddParameter("@modifieddate", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@modifiedby", DbType.Guid, _token.UserID);
            ds.Provider.AddParameter("@holiday_guid", DbType.Guid, h.SID);
            ds.Provider.ExecuteNonQuery(sql);

            return h;
        }

        public int DeleteHoliday(Holiday h)
        {
            // Soft delete that returns the affected row count, as DeleteBizTime does.
            string sql = @"update holidays set
                        deleted_date = @deleteddate,
                        deleted_by = @deletedby where
                        holiday_guid = @holiday_guid";

            DataService ds = new DataService(_token);
            ds.Provider.AddParameter("@deleteddate", DbType.DateTime, DateTime.UtcNow);
            ds.Provider.AddParameter("@deletedby", DbType.Guid, _token.UserID);
            ds.Provider.AddParameter("@holiday_guid", DbType.Guid, h.SID);

            return ds.Provider.ExecuteNonQuery(sql);
        }

        public Holiday GetBlockingHoliday(List<Holiday> holidaylist, string Country, string tzindex, DateTime timeoutdate)
        {
            Holiday hbase = null;

            // A null or empty Country returns null without scanning the list, so no day is
            // blocked.
            if (!string.IsNullOrEmpty(Country))
                hbase = holidaylist.Find(delegate (Holiday h)
                {
                    // Both dates are parsed from the stored strings. DateTime comparison ignores
                    // Kind, so only the clock values are compared with timeoutdate.
                    var startDate = DateTime.SpecifyKind(DateTime.Parse(h.StartDate), DateTimeKind.Local);
                    var endDate = DateTime.SpecifyKind(DateTime.Parse(h.EndDate), DateTimeKind.Local);

                    //compares the start and end of the holiday to the date checked
                    if (startDate <= timeoutdate && endDate.AddDays(1).AddMinutes(-1) >= timeoutdate)
                        if (h.Country == Country)
                            return true;

                    return false;
                });

            return hbase;
        }


        /// <summary>
        /// Returns a two-element array: [0] holds the time zone id and [1] the country. Each is an
        /// empty string when its column is null.
        /// </summary>
        public object[] RecipientTimeSettings(string recipient_guid)
        {
            object[] o = new object[2];
            try
            {
                string sql = "select timezone,country from contact where contact_guid = @contact_guid";

                DataService ds = new DataService(_token);
                ds.Provider.AddParameter("@contact_guid", DbType.Guid, recipient_guid);
                DataTable dt = ds.Provider.DataTable(sql);

                // If no contact matches, Rows[0] throws, the error is logged, and both elements
                // stay null.
                o[0] = dt.Rows[0]["timezone"] != DBNull.Value ? dt.Rows[0]["timezone"].ToString() : string.Empty;
                o[1] = dt.Rows[0]["country"] != DBNull.Value ? dt.Rows[0]["country"].ToString() : string.Empty;
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            return o;
        }


        /// <summary>
        /// Passes an empty time zone and country, so the other overload looks both up from the
        /// recipient.
        /// </summary>
        public DateTime CalcIntervalDate(DateTime initialize_date, int time, string recipient_sid, bool applybizdays)
        {
            return CalcIntervalDate(initialize_date, time, recipient_sid, applybizdays, string.Empty, string.Empty);
        }

        public DateTime CalcIntervalDate(DateTime initialize_date, int time, string recipient_sid, bool applybizdays, string timezone, string country)
        {
            DateTime resultdate = DateTime.MinValue;
            List<BizTime> bizhrs = null;
            
            //copy active business hours to local variable
            bizhrs = this.BizTimes.FindAll(delegate(BizTime b) { return b.Active; });

            // Plain clock arithmetic is used here; for example, 90 minutes from 10:00 UTC gives
            // 11:30 UTC.
            if (!applybizdays || bizhrs == null || bizhrs.Count == 0)
                //no bizhours, or are not applying biz days, calc date normally
                resultdate = this.CalcNewDateFromInterval(initialize_date, time);
            else
            {
                //timeoutdate at business days must begin from current date which is in utc.
                //main idea is to first localize the time, then calculate the amount of hours thats left to get till the end of business hours for that day.
                //Extra hours are then carried over untill the start of next business day.

                if (ConfigurationManager.AppSettings["calc_business_days"] == "yes")
                {
                    // Rescaling happens only when the calc_business_days app setting is exactly
                    // "yes" and time is a whole number of days. For example, 1500 minutes is left
                    // as business minutes.
                    if (time % (24 * 60) == 0)
                    {
                        //whole days are converted to the same number of business days,
                        //each counted as the length of the first active business hours
                        int bizhour_interval = ((bizhrs[0].EndHour - bizhrs[0].StartHour) * 60) + (bizhrs[0].EndMinute - bizhrs[0].StartMinute);
                        // Example: 2880 minutes with first active hours of 9:00 to 17:00 gives
                        // bizhour_interval 480, so time becomes 2 × 480 = 960 business minutes.
                        time = (time / (24 * 60)) * bizhour_interval;
                    }
                }

                string recipient_timezone = string.Empty;

                //get date parsed to the recipient's time zone
                if (timezone == string.Empty)
                {
                    // If the lookup failed, both elements are null. A null country then passes the
                    // empty-string test below and stays null, which turns off the holiday check.
                    object[] timesettings = this.RecipientTimeSettings(recipient_sid);
                    //timezone info
                    recipient_timezone = timesettings[0] as string;

                    //recipient does not have a timezone
                    if (string.IsNullOrEmpty(recipient_timezone))
                        recipient_timezone = TimeZoneInfo.Local.Id;

                    //default to US when the recipient has no country
                    country = (string)timesettings[1] != string.Empty ? (string)timesettings[1] : "US";
                }
                else
                {
                    // With an explicit time zone, the country argument is used as passed, so an
                    // empty country means no day is blocked by a holiday.
                    recipient_timezone = timezone;
                }
				
				
                // the startdate should be in the recepients local time zone and should be from utc to local time zone for the calc valid date
                DateTime startdate = TimeZoneInfo.ConvertTimeFromUtc(initialize_date, TimeZoneInfo.FindSystemTimeZoneById(recipient_timezone));

                // validbizdate is the first moment at or after the local start that lies inside
                // active hours and is not blocked by a holiday; the interval is counted from
                // there.
                DateTime validbizdate = CalcValidBizDate(startdate, country, recipient_timezone);

                // Turns the minute count into a TimeSpan; for example, 960 minutes becomes 16
                // hours.
                TimeSpan ts_interval = this.CalcNewDateFromInterval(validbizdate, time) - validbizdate;

                //local variables to work with
                int day_iterator = 0;
                // Holds the business time already used on earlier days of the walk.
                TimeSpan timediff = new TimeSpan(0);
                DateTime newdate = DateTime.MaxValue;                
                // DateTime.MaxValue means "not found yet". The loop steps through calendar days
                // until one day's window can hold what is left of the interval.
                while (newdate == DateTime.MaxValue)
                {                              
                    DateTime checkdate = validbizdate.AddDays(day_iterator);
                    //skip days blocked by a holiday
                    if (this.GetBlockingHoliday(this.Holidays, country, recipient_timezone, checkdate) == null)
                    {
                        // The Active test here selects the same weekdays as bizhrs.
                        BizTime activenow = this.BizTimes.Find(delegate(BizTime b) { return (b.Weekday == checkdate.DayOfWeek && b.Active); });
                        DateTime bizstart = DateTime.MinValue; //use to mark the start of next business day
                        if (activenow != null)
                        {
                            // On the first day, counting starts at validbizdate rather than at
                            // opening time, because part of that day may already be gone.
                            if (day_iterator == 0) 
                            { 
                                bizstart = validbizdate;                                   
                            }
                            else
                            {
                                bizstart = new DateTime(checkdate.Year, checkdate.Month, checkdate.Day, activenow.StartHour, activenow.StartMinute, 0);
                            }

                            DateTime bizend = new DateTime(checkdate.Year, checkdate.Month, checkdate.Day, activenow.EndHour, activenow.EndMinute, 0);


                            TimeSpan tsworkingday = new TimeSpan(0);

                            tsworkingday = bizend - bizstart;
                            
                            // Example with 9:00 to 17:00 hours Monday to Friday: validbizdate is
                            // Monday 15:00 with 480 minutes to spend. Monday gives 2 hours, so
                            // timediff becomes 2h. Tuesday's 8-hour window holds the remaining 6h,
                            // so the result is Tuesday 15:00.
                            if (tsworkingday >= ts_interval - timediff)
                            {
                                //the business hours for this day will be more than enough to satisfy the timeremaining for the timeout message, so get done
                                newdate = bizstart.AddTicks((ts_interval - timediff).Ticks);                                
                            }
                            else
                            {
                                //the business day is less than the timeout message, reduce time so it can be applied in the next 
                                timediff = timediff.Add(tsworkingday);                        
                            }
                        }
                    }
                    // Holidays and days without active hours add nothing and are just stepped
                    // over.
                    day_iterator++;
                }
                // newdate is a clock time in the recipient's zone; converting it back gives the
                // UTC result.
                resultdate = TimeZoneInfo.ConvertTimeToUtc(newdate, TimeZoneInfo.FindSystemTimeZoneById(recipient_timezone)); 
            }
            
            return resultdate;
        }

        /// <summary>
        /// Applies time increment to date specified
        /// </summary>
        /// <param name="initialize_date">Date to start calculating from</param>
        /// <param name="time">Time to add to the new date</param>
        /// <returns>New Date</returns>
        /// <seealso cref="CalcIntervalDate(DateTime, int, String, bool, String, String)"/>
        private DateTime CalcNewDateFromInterval(DateTime initialize_date, int time)
        {
            //applies a time increment to the initialize_date

            return initialize_date.AddMinutes(time);
        }

        /// <summary>
        /// Checks that the value of the time column is within the business hours
        /// </summary>
        /// <param name="localtime">Datetime to check</param>
        /// <returns>Value is a valid time in relation to business hours set</returns>
        /// <seealso cref="CalcIntervalDate(DateTime, int, String, bool, String, String)"/>
        /// <seealso cref="GetNextValidBizDate(DateTime)"/>
        private DateTime CalcValidBizDate(DateTime localtime, string country, string tz)
        {
            // Each pass either keeps the time, which ends the recursion, or moves it forward and
            // calls this method again on the new value.
            DateTime nextvaliddate = localtime;

            //ignore days with no business date
            if (this.BizTimes.Find(delegate(BizTime b) { return b.Weekday == localtime.DayOfWeek && b.Active && (new DateTime(localtime.Year, localtime.Month, localtime.Day, b.StartHour, b.StartMinute, 0) < localtime && new DateTime(localtime.Year, localtime.Month, localtime.Day, b.EndHour, b.EndMinute, 0) > localtime); }) != null)
            {
                //business is active on this day, check for holidays
                Holiday holiday = this.GetBlockingHoliday(this.Holidays, country, tz, localtime);
                                                                                             
                // A holiday moves the candidate to midnight after the holiday's start day, and the
                // next pass checks that time again.
                if (holiday != null)
                    nextvaliddate = DateTime.SpecifyKind(DateTime.Parse(holiday.StartDate), DateTimeKind.Local).AddDays(1);
            }
            else
            {
                //day is not active                
                nextvaliddate = this.GetNextValidBizDate(nextvaliddate);
                // This holiday check uses the original localtime; the moved candidate is checked
                // on the next pass.
                Holiday holiday = this.GetBlockingHoliday(this.Holidays, country, tz, localtime);
                if (holiday != null)
                    nextvaliddate = DateTime.SpecifyKind(DateTime.Parse(holiday.StartDate), DateTimeKind.Local).AddDays(1);
            }

            // Example with 9:00 to 17:00: at exactly 9:00 the strict window test fails,
            // GetNextValidBizDate returns that same 9:00, nothing changes, and 9:00 is returned.
            // At 17:00 it moves to the next active day's 9:00, which the next pass accepts.
            if (nextvaliddate != localtime)
                return CalcValidBizDate(nextvaliddate, country, tz);
            else
                return nextvaliddate;            
        }

        private DateTime GetNextValidBizDate(DateTime localtime)
        {
            // Expects at least one active weekday in BizTimes; CalcIntervalDate checks for this
            // before it gets here.
            DateTime nextvaliddate = DateTime.MinValue;
            BizTime nextBizTime = null;

            //look withing the day
            for (int i = 1; i < 1439; i++)
            {
                // Scans minute by minute from one minute after localtime up to 1438 minutes ahead,
                // so it can reach the next calendar day's window. The bounds are inclusive.
                nextvaliddate = localtime.AddMinutes(Convert.ToDouble(i));
                nextBizTime = this.BizTimes.Find(delegate(BizTime b) { 
                    return b.Weekday == nextvaliddate.DayOfWeek 
                    && b.Active 
                    && nextvaliddate >= new DateTime(nextvaliddate.Year, nextvaliddate.Month, nextvaliddate.Day, b.StartHour, b.StartMinute, 0) 
                    && nextvaliddate <= new DateTime(nextvaliddate.Year, nextvaliddate.Month, nextvaliddate.Day, b.EndHour, b.EndMinute, 0); 
                });
                if (nextBizTime != null)
                    break;
            }
            // else look at the first business hours
            if (nextBizTime == null)
            {
                // If the scan reaches no window, this steps whole days up to seven ahead and takes
                // the first weekday with active hours, at any time of day.
                for (int i = 1; i < 8; i++)
                {
                    nextvaliddate = localtime.AddDays(Convert.ToDouble(i));
                    nextBizTime = this.BizTimes.Find(delegate(BizTime b) { return b.Weekday == nextvaliddate.DayOfWeek && b.Active; });
                    if (nextBizTime != null)
                        break;
                }
            }
            // The matched moment is snapped to that day's opening time; for example, a match at
            // 9:01 gives 9:00 on that day.
            nextvaliddate = new DateTime(nextvaliddate.Year, nextvaliddate.Month, nextvaliddate.Day, nextBizTime.StartHour, nextBizTime.StartMinute, 0);
            return nextvaliddate;
        }
    }
}
