/*
 * Static helpers that format dates, find the Monday-to-Sunday range of a numbered week, count a
 * week number, and convert between seconds since 1970-01-01 and wall times at the fixed offset
 * nServerTimeZone. The fixed dates below are parsed again on every access. The two formatters
 * treat any time not after DateTime1980 as unset and return an empty string for it.
 */
using System;

namespace calrivio
{
    public class CDateTime
    {
        /// <summary>
        /// Server offset from UTC in hours. Every conversion below adds or subtracts it, so
        /// changing it shifts all converted times.
        /// </summary>
        public static double nServerTimeZone = 8;

        public static DateTime MinValue
        {
            get { return DateTime.Parse("1900-01-01"); }
        }

        public static DateTime MaxValue
        {
            get { return DateTime.Parse("3000-01-01"); }
        }

        public static DateTime DateTime1970
        {
            get { return DateTime.Parse("1970-01-01"); }
        }
        
        public static DateTime DateTime1980
        {
            get { return DateTime.Parse("1980-01-01"); }
        }

        public static string GetDateTimeString(DateTime DateTime)
        {
            if (DateTime > DateTime1980)
                return DateTime.ToString("yyyy-MM-dd HH:mm:ss");
            return String.Empty;
        }

        public static string GetDateTimeFileName(DateTime DateTime)
        {
            if (DateTime > DateTime1980)
                return DateTime.ToString("yyyy-MM-dd[HH.mm.ss]");
            return String.Empty;
        }

        public static bool GetWeekDateRange(int Year, int Week, out DateTime BgnDate, out DateTime EndDate)
        {
            BgnDate = DateTime.MinValue;
            EndDate = DateTime.MinValue;
            if (Year < 0) return false;
            if (Week < 1) return false;
            DateTime dt = new DateTime(Year, 1, 1);
            dt = dt.AddDays((Week - 1)*7);
            // Steps back to the Monday of that week. Sunday counts as 7, so a Wednesday (3) moves
            // back 2 days and a Sunday moves back 6.
            BgnDate = dt.AddDays(1 - ((dt.DayOfWeek == 0) ? 7 : (int) dt.DayOfWeek));
            EndDate = BgnDate.AddDays(6);

            return true;
        }

        public static int YearOfWeek(DateTime InTime)

        {
            int value = 0;

            // Counts the full weeks in the day of year, adds one for a partial week, and adds one
            // more when January 1 is not a Monday. Day 10 of a year that starts on a Wednesday
            // gives 1 + 1 + 1 = 3.
            value += InTime.DayOfYear/7;
            value += (InTime.DayOfYear%7) > 0 ? 1 : 0;
            value += (InTime.AddDays(1 - InTime.DayOfYear).DayOfWeek == DayOfWeek.Monday) ? 0 : 1;
            return value;
        }

        public static DateTime ConvertUtcTimeSecToCurZoneTime(UInt32 UtcTimeSec)
        {
            DateTime dt = DateTime1970;
            dt = dt.AddSeconds(UtcTimeSec);
            return dt.AddHours(nServerTimeZone);
        }

        public static DateTime ConvertCurZoneTimeToServerZoneTime(DateTime curZoneTime)
        {
            // Local machine offset from UTC in hours, so the result moves from local time to the
            // server offset. With a local offset of 2 and nServerTimeZone 8, it adds about 6
            // hours.
            double offsetHours = (DateTime.Now - DateTime.UtcNow).TotalHours + 0.0001f;
            return curZoneTime.AddHours(nServerTimeZone - offsetHours);
        }

        public static string ConvertUtcTimeSecToCurZoneTimeString(UInt32 UtcTimeSec)
        {
            if (UtcTimeSec == 0)
                return string.Empty;
            return ConvertUtcTimeSecToCurZoneTime(UtcTimeSec).ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static UInt32 ConvertCurZoneTimeToUtcTimeSec(DateTime CurZoneTime)
        {
            //服务端和当地时间相差秒数
            double secondGap = nServerTimeZone*60*60;
            // Takes away the server offset to get seconds since 1970. Convert.ToUInt32 rounds, and
            // it throws OverflowException when the result is below zero or above UInt32.MaxValue.
            return Convert.ToUInt32((CurZoneTime - DateTime1970).TotalSeconds - secondGap);
        }

        public static UInt32 ConvertCurZoneTimeToTimeSec(DateTime CurZoneTime)
        {
            return Convert.ToUInt32((CurZoneTime - DateTime1970).TotalSeconds);
        }
    }
}
