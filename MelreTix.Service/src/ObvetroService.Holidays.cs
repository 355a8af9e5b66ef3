/*
 * Exposes the holidays of business hours to service callers: listing them, reading one, saving and
 * deleting. Each method builds a fresh BizHours from the caller's token, so holiday data and
 * permission checks follow that token. Reads find a holiday by SID in the Holidays collection and
 * shape it into flat or key/value arrays through CollectionConverter. SaveHoliday inserts when the
 * SID is empty and updates otherwise, then reads the stored holiday back through GetHoliday, so
 * the result gets the same ViewConfig check and the same shape as a plain read.
 */
using Obvetro.ObjConversionService;
using Obvetro.Workflow.AppService;
using MelreTix.Service.Contracts;
using System;
using System.Linq;
using PermissionType = Obvetro.Workflow.AppService.PermissionType;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        /// <summary>
        /// Lists all holidays
        /// </summary>
        /// <returns></returns>
        public Obvetro.Workflow.AppService.DataItemsContainer Holidays_List(string start, string limit)
        {
            Obvetro.Workflow.AppService.BizHours bizhours = new Obvetro.Workflow.AppService.BizHours(this._userToken);
            CollectionConverter cc = new CollectionConverter();
            Obvetro.Workflow.AppService.DataItemsContainer reslt = new Obvetro.Workflow.AppService.DataItemsContainer();

            // The property names listed after the flag choose which holiday properties become
            // columns of each row, and in what order.
            reslt.Items = cc.ConvertCollectionToFlatArray(bizhours.Holidays, true, "SID", "ID", "HolidayName", "Country", "StartDate", "EndDate");
            reslt.ColumnHeaders = true;
            // The total is taken from the converted array itself, so it equals the number of
            // entries in Items.
            reslt.TotalItemCnt = reslt.Items.Count();

            return reslt;
        }

        /// <summary>
        /// Gets the holiday.
        /// </summary>
        /// <param name="sid">The sid.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">
        /// Object not found
        /// or
        /// Permission denied
        /// </exception>
        public object[][] GetHoliday(string sid)
        {
            Obvetro.Workflow.AppService.BizHours bizhours = new Obvetro.Workflow.AppService.BizHours(_userToken);
            // A linear search over the Holidays collection with an exact, case-sensitive SID
            // comparison; FirstOrDefault yields null when nothing matches, which is reported just
            // below.
            Obvetro.Workflow.AppService.Holiday hol = bizhours.Holidays.Where(holiday => holiday.SID == sid).FirstOrDefault();

            if (hol == null)
                throw new Exception("Object not found");

            // ObjectPermissions is a bit mask, and the holiday is readable only when every bit of
            // ViewConfig is set. For example, if ViewConfig were 4, a mask of 5 gives 5 & 4 = 4
            // and passes, while a mask of 3 gives 0 and throws.
            if ((hol.ObjectPermissions & (int)PermissionType.ViewConfig) != (int)PermissionType.ViewConfig)
                throw new Exception("Permission denied");

            CollectionConverter cc = new CollectionConverter();
            // StartDate and EndDate are passed in the 'A=>B' form, pairing each with a second
            // name, while the other fields are passed by their plain names.
            return cc.ConvertObjectToKeyValArray(hol, "SID", "ID", "HolidayName", "Country", "StartDate=>StartDateF", "EndDate=>EndDateF", "ObjectPermissions").ToArray();
        }

        /// <summary>
        /// Saves the holiday.
        /// </summary>
        /// <param name="holiday">The holiday.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">
        /// Permission to insert denied
        /// or
        /// Permission to update denied
        /// </exception>
        public object[][] SaveHoliday(MelreTix.Service.Contracts.Holiday holiday)
        {
            Obvetro.Workflow.AppService.Holiday hol = null;
            Obvetro.Workflow.AppService.BizHours bizhours = new Obvetro.Workflow.AppService.BizHours(this._userToken);

            // A null or empty SID marks a new holiday. Insertion checks Create for the holiday
            // type as a whole, while an update checks Edit against the given SID.
            if (String.IsNullOrEmpty(holiday.SID))
            {
                if (bizhours.CheckPermissions(ObjectType.Holiday, PermissionType.Create))
                    hol = bizhours.InsertHoliday(MelreTix.Service.Contracts.Holiday.Converter.Export(holiday));
                else
                    throw new Exception("Permission to insert denied");
            }
            else
            {
                if (bizhours.CheckPermissions(ObjectType.Holiday, holiday.SID, PermissionType.Edit))
                    hol = bizhours.UpdateHoliday(MelreTix.Service.Contracts.Holiday.Converter.Export(holiday));
                else
                    throw new Exception("Permission to update denied");
            }

            // The SID is read from the object returned by insert or update, so a newly inserted
            // holiday is read back by the SID it was given on insert.
            return this.GetHoliday(hol.SID);
        }

        /// <summary>
        /// DeleteHoliday(): deletes a Hokiday with the given sid
        /// </summary>
        /// <param name="sid"></param>
        /// <returns></returns>
        public int DeleteHoliday(string sid)
        {
            int re = 0;
            Obvetro.Workflow.AppService.BizHours bizhours = new Obvetro.Workflow.AppService.BizHours(this._userToken);
            Obvetro.Workflow.AppService.Holiday hol = bizhours.Holidays.Where(holiday => holiday.SID == sid).FirstOrDefault();

            // An unknown SID is not an error here: nothing is deleted and 0 is returned.
            if (hol != null)
            {
                if (Convert.ToBoolean(bizhours.CheckPermissions(ObjectType.Holiday, hol.SID, PermissionType.Delete)))
                    re = bizhours.DeleteHoliday(hol);
                else
                    throw new Exception("Permission to delete denied");
            }

            return re;
        }

        /// <summary>
        /// Deletes the holidays.
        /// </summary>
        /// <param name="holidaySids">The holiday sids.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">
        /// Permission to delete denied
        /// or
        /// This holiday cannot be deleted
        /// </exception>
        public int DeleteHolidays(string[] holidaySids)
        {
            Obvetro.Workflow.AppService.BizHours bizhours = new Obvetro.Workflow.AppService.BizHours(this._userToken);
            // Starts as the string "0", so int.Parse below gives 0 when no listed holiday is
            // deleted; each delete overwrites it with that call's result.
            object re = "0";
            foreach (string sid in holidaySids)
            {
                var hol = bizhours.SelectHoliday(sid);
                // Entries whose selected holiday has an empty SID are skipped without error.
                if (!string.IsNullOrEmpty(hol.SID))
                {                    
                    if (Convert.ToBoolean(bizhours.CheckPermissions(ObjectType.Holiday, hol.SID, Obvetro.Workflow.AppService.PermissionType.Delete)))
                        re = bizhours.DeleteHoliday(hol);
                    else
                        throw new Exception("Permission to delete denied");
                }

                // A boolean false result stops the loop with an exception; holidays deleted
                // earlier in the array stay deleted.
                if(re.GetType() == typeof(bool) && !(bool)re)
                    throw new Exception("This holiday cannot be deleted");
            }

            // Only the result of the last delete performed is returned, not a total across the
            // array.
            return int.Parse(re.ToString());
        }
    }
}
