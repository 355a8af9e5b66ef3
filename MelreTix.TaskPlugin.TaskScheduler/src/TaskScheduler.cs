using MelreTix.TaskPlugin;
using DataType = Obvetro.Workflow.AppService.DataType;
using System;
using System.Collections.Generic;
using System.Linq;

   public class TaskScheduler : Task_Base
    {
        //-- Required for customer configuration at Settings -> Apps

        public void PostGeneralSettings(IEnumerable<object[]> keyVals)
        {
           base.UpdateConfigDataFromKeyValPairs(keyVals, null);
        }

        public IEnumerable<object[]> GetGeneralSettings()
        {
            string[] KeysToInclude =
                     {   "Task Scheduled",
                        "NameOfScheduledTask" };

            return base.GetConfigKeyValuePairs(KeysToInclude).ToArray();

        }

        //---Runtime data methods

        public IEnumerable<object[]> GetRuntimeSettings()
        {
            // These keys carry the defaults the form starts with: today, 9 AM and the server's
            // time zone.
            const string keyKey = "startdate",
                        hourKey = "starthour",
                        ampmKey = "startampm",
                        timeZoneKey = "timezone";

            Dictionary<string, object> settings =
                new Dictionary<string, object>()
                {                   
                    {"Task Scheduled", GetConfigVal("Task Scheduled")},
                    {"NameOfScheduledTask", GetConfigVal("NameOfScheduledTask")},
                    {keyKey, DateTime.Now.ToString("yyyy-MM-dd")},
                    {hourKey, "9"},
                    {ampmKey, "AM"},
                    {timeZoneKey, TimeZoneInfo.Local.Id}
                };

            return settings.Select(c => new object[] { c.Key, c.Value }).ToArray();

        }

        //-- Required to read the Task SID and Task Name to to fed to the app service's SaveTask method
        public object[][] GetLaunchTaskList(object[][] passedTaskData)
        {
            // Values that are not strings become null rather than failing.
            return passedTaskData.Select(o => new Task { SID = o[0] as string, Name = o[1] as string }).ToList().Select(ct => new object[] { ct.SID, ct.Name }).ToArray();

        }

        public object[][] ScheduleTask(object[][] options)
        {
            // Only the first row of options is read. Its columns are the date, hour, AM/PM and
            // time zone.
            var selectedTaskData = options[0];    
 
        var taskSelection = selectedTaskData[0] as string;

        var selectedHour = selectedTaskData[1] as string;
        var selectedAMPM = selectedTaskData[2] as string;
        var selectedTimeZone = selectedTaskData[3] as string; //this will be the system id for the time zone


        // If the selection carries a time part, as in "yyyy-MM-ddTHH:mm", only the date before the
        // 'T' is kept. A null selection throws here.
        if (taskSelection.IndexOf("T") != -1)
                {
                    taskSelection = taskSelection.Split(new char[] {'T'})[0].Trim();
                }
                
                // The hour is read as 1 to 12 on a 12-hour clock. Empty falls back to 9, and a
                // non-numeric value makes int.Parse throw.
                int actualRequestHour = String.IsNullOrEmpty(selectedHour) ? 9 : int.Parse(selectedHour);

                // Only the exact upper-case "PM" shifts the hour. Any other value is treated as
                // AM.
                if ("PM" == selectedAMPM)
                    actualRequestHour += 12;

                // This maps 12 AM to midnight. For example, 12 AM gives 12, which becomes 0.
                if (actualRequestHour == 12)
                    actualRequestHour = 0;

                // This maps 12 PM to noon. For example, 12 PM gives 12 + 12 = 24, which becomes
                // 12, while 3 PM gives 15 and is left as is.
                if (actualRequestHour == 24)
                    actualRequestHour = 12;

                // This is parsed with the server's current culture and throws on text it cannot
                // read.
                var parsedRequestDate = DateTime.Parse(taskSelection);

                parsedRequestDate = parsedRequestDate.AddHours(actualRequestHour); 
                //--Now we have date and hour that we need to save.

                //If there is a time zone being passed in then convert
                //the date and time to UTC using the time zone passed in
                if (!String.IsNullOrEmpty(selectedTimeZone))
                {
                    // A Windows or an IANA time zone id, whichever the system knows; an unknown id
                    // throws a TimeZoneNotFoundException.
                    TimeZoneInfo timeZone = TimeZoneConverter.TZConvert.GetTimeZoneInfo(selectedTimeZone);
                    // This throws if the local time falls in a gap skipped by a daylight saving
                    // change in that zone.
                    parsedRequestDate = TimeZoneInfo.ConvertTimeToUtc(parsedRequestDate, timeZone);
                }

                //--Add the date and time range data to the collection of 
                //--values that will be returned and can be used to run a search query
                //-- for the right time and date to setup the launching of the task.
                //-- we're storing this info in the same object array as the selected data
                this.SetRuntimeDataAttributes(new [] { "Property", "ObjectSID", "Value", "DataType", "Label", "MetaValue1", "MetaValue2" });


                var taskScheduledValue = GetConfigVal("Task Scheduled").ToString();
                var customLabelVal = GetConfigVal("NameOfScheduledTask") as string;
                var dataType = DataType.String.ToString();

                //We reuse the (two unused) metavalue columns to carry 
                //multiple (related) values to our save/find methods
                this.AppendToRuntimeData(new object[] 
                {"Property", "Task Scheduled", 
                    "ObjectSID", taskScheduledValue, 
                "Value", parsedRequestDate.ToString(new System.Globalization.CultureInfo("en-us").DateTimeFormat), 
                    "MetaValue1", taskScheduledValue,
                "MetaValue2", selectedTimeZone, 
                "Label", customLabelVal, 
                "DataType", dataType});
              
                return this.ExportRuntimeData().ToArray();

        }
        /// <summary>
        /// Lets us know that this Task is now complete - using the available value
        /// in Task_Base... 
        /// </summary>
        /// <returns></returns>
        public object CompleteTask()
        {
            return TaskState.Completed;

        }
    }
