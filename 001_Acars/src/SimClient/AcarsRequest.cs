/*
 * Base for sim requests that holds an Id and two timestamps, and sets DateTime in UTC from date
 * parts reported by the sim.
 */
using System;
using AcarsLib.Lib;
using NLog;

namespace Acars.SimClient
{
    public class AcarsRequest
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public string Id { get; set; }
        public DateTime DateTime { get; set; }
        public DateTime DateTimeClient { get; set; }

        public void SetDateTime(int year, int month, int day, int hour, int minute, int seconds = 0)
        {
            // A zero year, month or day leaves DateTime unchanged; other invalid parts still throw
            // from the DateTime constructor.
            if (year == 0 || month == 0 || day == 0)
            {
                return;
            }

            DateTime = new DateTime(year, month, day, hour, minute, seconds, DateTimeKind.Utc);
        }

        public void SetDateTimeElapsedDays(int year, int days, int hour, int minute, int seconds = 0)
        {
            try
            {
                // days counts from 1, so days = 32 adds 31 days to 1 January. An out-of-range
                // error is logged and tracked rather than thrown, and DateTime may already hold 1
                // January if only the AddDays step failed.
                DateTime = new DateTime(year, 1, 1, hour, minute, seconds, DateTimeKind.Utc);
                DateTime = DateTime.SpecifyKind(DateTime.AddDays(days - 1), DateTimeKind.Utc);
            }
            catch (ArgumentOutOfRangeException ae)
            {
                var data = $"Y={year};D={days};h={hour};m={minute}";
                AppCenterUtil.TrackError("AcarsStart:SetDateTimeElapsedDays", data);
                Log.Error($"{ae.Message}; {data}");
            }
        }
    }
}
