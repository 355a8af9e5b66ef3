using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  public class BusinessHoursTests
  {
    private static DateTime Utc(int day, int hour)
    {
      return new DateTime(2031, 6, day, hour, 0, 0, DateTimeKind.Utc);
    }

    // The tenant's business week Mon-Fri 09:00-17:00 as the web service's SaveBizTime stores it
    // (BizHours.UpdateBizTime of each weekday of BizHours.BizTimes); runs the test, then puts back
    // what was there: rows it added are removed, rows it changed get their old values.
    private static void WithBusinessWeek(Token token, Action test)
    {
      var bizHours = new BizHours(token);
      var added = new List<string>();
      var changed = new List<BizTime>();
      foreach (BizTime b in bizHours.BizTimes.Where(b => b.Weekday != DayOfWeek.Saturday && b.Weekday != DayOfWeek.Sunday))
      {
        if (bizHours.SelectBizTime(b.SID) == null) added.Add(b.SID);
        else changed.Add(new BizTime(b.SID, b.Weekday, b.StartHour, b.StartMinute, b.EndHour, b.EndMinute, b.Active));
        b.StartHour = 9; b.StartMinute = 0; b.EndHour = 17; b.EndMinute = 0; b.Active = true;
        bizHours.UpdateBizTime(b);
      }
      try
      {
        test();
      }
      finally
      {
        changed.ForEach(b => bizHours.UpdateBizTime(b));
        added.ForEach(sid => DemoTenant.Execute("DELETE FROM BUSINESS_TIMES WHERE BIZ_TIME_GUID = @g", "@g", DbType.Guid, sid));
      }
    }

    [Fact]
    public void ATaskDueAcrossAWeekendAndAHolidayGetsItsDueAndReminderDatesInBusinessHours()
    {
      Token token = DemoTenant.Token();
      string country = DemoTenant.Unique("Country");
      var recipient = new ContactProfile(token)
        { UserName = country.Replace(" ", ""), NameFirst = country, NameLast = "c", Password = "x", PasswordConfirm = "x", TimeZone = "Europe/Berlin", Country = country };
      new Contact.ContactService(token).Insert(recipient);
      // Monday 9 June 2031 is a holiday of the recipient's country.
      Holiday holiday = new BizHours(token).InsertHoliday(new Holiday(null, new DateTime(2031, 6, 9), new DateTime(2031, 6, 9), country, "Holiday " + country));
      // The process task: due in 10 h, reminders every 4 h, time-out after 16 h, in business times.
      var task = new Task { CompleteTime = 600, ReminderTime = 240, TimeoutTime = 960, ApplyBusinessTimes = true };
      var irt = new InstanceRecipientTask
      {
        Token = token, SID = BaseObject.NewGuid(), InstanceTaskSID = BaseObject.NewGuid(), UserSID = recipient.SID,
        TaskState = TaskState.Started, BaseTask = task, CreatedDate = Utc(6, 12), // Friday 14:00 in Berlin (UTC+2)
      };
      var service = new InstanceRecipientTask.InstanceRecipientTaskService(token);
      Func<DataRow> dates = () => DemoTenant.Rows("SELECT * FROM INSTANCE_RECIP_DATES WHERE ITASK_RECIPIENT_GUID = @g AND RECIPIENT_GUID = @r",
        "@g", DbType.Guid, irt.SID, "@r", DbType.Guid, recipient.SID).Rows.Cast<DataRow>().Single();
      try
      {
        WithBusinessWeek(token, () =>
        {
          service.InsertRecipDates(irt, true, new DataService(token));
          // Friday 14:00-17:00 counts 3 h, the weekend and the holiday none, Tuesday 09:00 + 7 h = 16:00
          // Berlin; the first reminder falls on the due date. The time-out: 3 h + 8 h + Wednesday 5 h.
          DataRow row = dates();
          Assert.Equal(new object[] { Utc(10, 14), Utc(10, 14), Utc(11, 12) }, new[] { row["DUE_DATE"], row["REMINDER_DATE"], row["TIMEOUT_DATE"] });

          // The next reminder, as SendReminder sets it: Tuesday 16:00-17:00 and Wednesday 09:00-12:00 Berlin.
          irt.ReminderDate = (DateTime)row["REMINDER_DATE"];
          irt.ReminderDate = new BizHours(token).CalcIntervalDate(irt.ReminderDate, (int)task.ReminderTime, irt.UserSID, task.ApplyBusinessTimes);
          service.SetReminderDate(irt);
          Assert.Equal(Utc(11, 10), dates()["REMINDER_DATE"]);
        });
      }
      finally
      {
        DemoTenant.Execute("DELETE FROM INSTANCE_RECIP_DATES WHERE ITASK_RECIPIENT_GUID = @g", "@g", DbType.Guid, irt.SID);
        DemoTenant.Execute("DELETE FROM HOLIDAYS WHERE HOLIDAY_GUID = @g", "@g", DbType.Guid, holiday.SID);
      }
    }
  }
}
