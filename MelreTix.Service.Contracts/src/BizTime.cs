/*
 * Data contract for one weekday's business-hours window, with a converter to and from the
 * workflow-layer BizTime. Import turns the stored hour and minute pairs into DateTime values and
 * 12-hour text. Export reads that text back when it is present and otherwise uses the DateTime
 * values, falling back to the raw hour and minute fields when those yield zero. Both directions
 * then hand the shared identity fields to BaseContract.Converter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract()]
    public class BizTime : BaseContract
    {
        [DataMember()]
        public bool Active { get; set; }
        [DataMember()]
        public int EndHour { get; set; }
        [DataMember()]
        public int EndMinute { get; set; }
        [DataMember()]
        public int StartHour { get; set; }
        [DataMember()]
        public int StartMinute { get; set; }
        [DataMember()]
        public DayOfWeek Weekday { get; set; }
        [DataMember()]
        public string WeekdayF { get; set; }
        [DataMember()]
        public DateTime StartTime { get; set; }
        [DataMember()]
        public string StartTimeF { get; set; }
        [DataMember()]
        public DateTime EndTime { get; set; }
        [DataMember()]
        public string EndTimeF { get; set; }

        #region Converter
        public class Converter
        {
            public static BizTime Import(Obvetro.Workflow.AppService.BizTime biztime)
            {
                if (biztime != null)
                {
                    // StartTime and EndTime are built on one fixed calendar day, so only the time
                    // of day varies. The F strings use the 12-hour pattern with a designator:
                    // 14:05 becomes "02:05 PM" under a culture whose designators are AM and PM. An
                    // hour above 23 or a minute above 59 makes the DateTime constructor throw.
                    var contract = new BizTime
                    {
                        Active = biztime.Active,
                        EndHour = biztime.EndHour,
                        EndMinute = biztime.EndMinute,
                        StartHour = biztime.StartHour,
                        StartMinute = biztime.StartMinute,
                        Weekday = biztime.Weekday,
                        WeekdayF = biztime.Weekday.ToString(),
                        StartTime = new DateTime(2009, 1, 1, biztime.StartHour, biztime.StartMinute, 0),
                        StartTimeF = (new DateTime(2009, 1, 1, biztime.StartHour, biztime.StartMinute, 0)).ToString("hh:mm tt"),
                        EndTime = new DateTime(2009, 1, 1, biztime.EndHour, biztime.EndMinute, 0),
                        EndTimeF = (new DateTime(2009, 1, 1, biztime.EndHour, biztime.EndMinute, 0)).ToString("hh:mm tt")

                    };

                    // The cast inside BaseContract.Converter.Import requires the workflow BizTime
                    // to be a BaseObject.
                    BaseContract.Converter.Import(biztime, contract);
                    return contract;
                }

                return null;
            }



            public static Obvetro.Workflow.AppService.BizTime Export(BizTime biztime)
            {
                if (biztime != null)
                {
                    int startHour = 0;
                    int startMin = 0;
                    int endHour = 0;
                    int endMin = 0;

                    // Parses text in the shape Import writes. "02:30 PM" splits on the colon into
                    // "02" and "30 PM", giving hour 2, which the PM branch raises to 14, and
                    // minute 30, taken from before the space. "12:15 AM" gives hour 0 and minute
                    // 15, while "12:xx PM" keeps hour 12. Text with no colon, or with no space
                    // after the minutes, throws.
                    if (!String.IsNullOrEmpty(biztime.StartTimeF))
                    {
                        string[] sArray = biztime.StartTimeF.Split(":".ToCharArray());
                        startHour = int.Parse(sArray[0]);

                        if (sArray[1].Contains("PM") && startHour < 12)
                        {
                            startHour = startHour + 12;
                        }
                        else if (sArray[1].Contains("AM") && startHour == 12)
                        {
                            startHour = 0;
                        }

                        startMin = int.Parse(sArray[1].Substring(0, sArray[1].IndexOf(" ")).Trim());
                    }
                    else
                    {
                        startHour = biztime.StartTime.Hour;
                        startMin = biztime.StartTime.Minute;
                    }

                    // Same parsing as the start time, applied to EndTimeF.
                    if (!String.IsNullOrEmpty(biztime.EndTimeF))
                    {
                        string[] eArray = biztime.EndTimeF.Split(":".ToCharArray());
                        endHour = int.Parse(eArray[0]);

                        if (eArray[1].Contains("PM") && endHour < 12)
                        {
                            endHour = endHour + 12;
                        }
                        else if (eArray[1].Contains("AM") && endHour == 12)
                        {
                            endHour = 0;
                        }

                        endMin = int.Parse(eArray[1].Substring(0, eArray[1].IndexOf(" ")).Trim());
                    }
                    else
                    {
                        endHour = biztime.EndTime.Hour;
                        endMin = biztime.EndTime.Minute;
                    }


                    var appBizTime = new Obvetro.Workflow.AppService.BizTime
                    {
                        Active = biztime.Active,
                        EndHour = (endHour == 0 && String.IsNullOrEmpty(biztime.EndTimeF)) ? biztime.EndHour : endHour,
                        EndMinute = (endMin == 0 && String.IsNullOrEmpty(biztime.EndTimeF)) ? biztime.EndMinute : endMin,
                        StartHour = (startHour == 0 && String.IsNullOrEmpty(biztime.StartTimeF)) ? biztime.StartHour : startHour,
                        StartMinute = (startMin == 0 && String.IsNullOrEmpty(biztime.StartTimeF)) ? biztime.StartMinute : startMin,
                        Weekday = biztime.Weekday
                    };

                    BaseContract.Converter.Export(biztime, appBizTime);

                    return appBizTime;
                }

                return null;
            }
        }
        #endregion

        #region Nested List class
        /// <summary>
        /// Wrapper that adds an Items list of BizTime contracts to the ObjectList base.
        /// </summary>
        [DataContract()]
        public class List : ObjectList
        {
            [DataMember()]
            public List<BizTime> Items { get; set; }
        }
        #endregion
    }
}
