/*
 * Carries a holiday record between the service contract and the workflow application holiday type.
 * Import and Export copy the country, the name and both dates verbatim, then run the base
 * converter for the shared members. Each returns null when given null. IntHoliday and the fully
 * qualified name denote the same type.
 */
using System.Runtime.Serialization;
using IntHoliday = Obvetro.Workflow.AppService.Holiday;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public class Holiday : BaseContract
    {
        #region Proto-Object
        [DataMember]
        public string Country { get; set; }
        /// <summary>
        /// Dates are strings and are copied without parsing, so their format is whatever the
        /// workflow side supplies. Nothing checks that EndDate falls after StartDate.
        /// </summary>
        [DataMember]
        public string EndDate { get; set; }
        [DataMember]
        public string HolidayName { get; set; }
        [DataMember]
        public string StartDate { get; set; }
        #endregion

        public class Converter
        {
            public static Holiday Import(Obvetro.Workflow.AppService.Holiday holiday)
            {
                if (holiday != null)
                {
                    Holiday h = new Holiday()
                    {
                        Country = holiday.Country,
                        EndDate = holiday.EndDate,
                        HolidayName = holiday.HolidayName,
                        StartDate = holiday.StartDate,
                    };

                    // The base converter runs last, so any member it also writes keeps its value
                    // rather than the initializer's.
                    BaseContract.Converter.Import(holiday, h);

                    return h;
                }
                return null;
            }
            public static Obvetro.Workflow.AppService.Holiday Export(Holiday holiday)
            {
                if (holiday != null)
                {
                    IntHoliday h = new IntHoliday()
                    {
                        Country = holiday.Country,
                        EndDate = holiday.EndDate,
                        HolidayName = holiday.HolidayName,
                        StartDate = holiday.StartDate,
                    };

                    BaseContract.Converter.Export(holiday, h);

                    return h;
                }
                return null;
            }
        }

        [DataContract]
        public new class List : ObjectList
        {
            [DataMember]
            public System.Collections.Generic.List<Holiday> Items { get; set; }
        }
    }
}
