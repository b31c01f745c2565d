/*
 * Translates between named refresh intervals and five-field cron strings, and shifts a cron
 * schedule between the server's local time and UTC. RefreshStringOrCronToCrontab turns a chosen
 * interval name, or one of two special words, into a cron string and passes anything else through.
 * ConvertCronToUTC can then move that string's fixed times across the UTC offset in either
 * direction. Both methods are static and share no state beyond the tables and constants declared
 * here. Input that the converter cannot parse comes back unchanged rather than raising an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrania.Server.ControlPanel.Controllers
{
    public class CronUtils
    {
        /// <summary>
        /// Maps in both directions: each interval name maps to its cron string, and each of those
        /// cron strings maps back to the name. A lookup with either form therefore yields the
        /// other, so the keys must stay unique across both halves.
        /// </summary>
        public static Dictionary<string, string> cronStrings = new Dictionary<string, string> { { "5 minutes", "*/5 * * * *" }, { "15 minutes", "*/15 * * * *" }, { "1 hour", "0 * * * *" }, { "4 hours", "0 0/4 * * *" }, { "12 hours", "0 0/12 * * *" }, { "1 day", "0 0 * * *" }, { "*/5 * * * *", "5 minutes" }, { "*/15 * * * *", "15 minutes" }, { "0 * * * *", "1 hour" }, { "0 0/4 * * *", "4 hours" }, { "0 0/12 * * *", "12 hours" }, { "0 0 * * *", "1 day" } };
        /// <summary>
        /// Holds only the name-to-cron half. RefreshStringOrCronToCrontab uses it so that a raw
        /// cron string is not found and is returned as given.
        /// </summary>
        public static Dictionary<string, string> refreshToCronStrings = new Dictionary<string, string> { { "5 minutes", "*/5 * * * *" }, { "15 minutes", "*/15 * * * *" }, { "1 hour", "0 * * * *" }, { "4 hours", "0 0/4 * * *" }, { "12 hours", "0 0/12 * * *" }, { "1 day", "0 0 * * *" } };
        const string _oneTimeCron = "0 5 31 2 *";
        const string _realTimeCron = "* * * * *";
        /// <summary>
        /// Both schedules are exposed read-only so callers can recognise them.
        /// RefreshStringOrCronToCrontab is the only place that produces them from a word.
        /// </summary>
        public static string OneTimeCron { get { return _oneTimeCron; } }
        public static string RealTimeCron { get { return _realTimeCron; } }

        /// <summary>
        /// The two special words are checked first, then the named intervals. Null or any unknown
        /// text is returned untouched, so an already-written cron expression survives. Example: "4
        /// hours" gives "0 0/4 * * *", "real-time" gives "* * * * *", and "0 3 * * *" comes back as
        /// is.
        /// </summary>
        public static string RefreshStringOrCronToCrontab(string refresh)
        {
            if (refresh == "one-time")
                return _oneTimeCron;
            if (refresh == "real-time")
                return _realTimeCron;
            if (refresh == null || !refreshToCronStrings.ContainsKey(refresh))
                return refresh;
            return refreshToCronStrings[refresh];
        }

        /// <summary>
        /// With fromUtc false the fixed times go from local time to UTC; with true they go back.
        /// There are two strategies. When minute and hour are plain numbers and the weekday is "*",
        /// a real DateTime is built and converted. Otherwise each field's leading number is shifted
        /// by hand.
        /// </summary>
        public static string ConvertCronToUTC(string inputCron, bool fromUtc = false)
        {
            // fromUtc: convert from UTC to locals
            string convertedCron;
            // The expression must have exactly five space-separated fields. Any other count skips
            // conversion entirely.
            string[] cronSplit = inputCron.Split(' ');
            var minutes = 0;
            var hours = 0;
            var days = 0;
            var months = 0;
            var weekDay = 0;


            // Offset Time
            TimeSpan timeZone = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);


            if (cronSplit.Count() != 5)
            {
                return inputCron;
            }

            int n;
            // TryParse is used only to test which fields are plain integers. The parsed value in n
            // is discarded and re-parsed where it is needed.
            bool minCon = int.TryParse(cronSplit[0], out n);
            bool hourCon = int.TryParse(cronSplit[1], out n);
            bool dayCon = int.TryParse(cronSplit[2], out n);
            bool monthCon = int.TryParse(cronSplit[3], out n);
            // The weekday field only qualifies for the DateTime path when it is exactly "*".
            bool weekDayCon = cronSplit[4] == "*";




            try
            {
                if (minCon && hourCon && weekDayCon)
                {

                    minutes = Int32.Parse(cronSplit[0]);
                    hours = Int32.Parse(cronSplit[1]);

                    var isEveryDay = false;
                    var isMonthInterval = false;
                    var dayInterval = 1;
                    var monthInterval = 1;
                    var yearInterval = 1;

                    if (dayCon)
                    {
                        days = Int32.Parse(cronSplit[2]);
                    }
                    else
                    {
                        isMonthInterval = true;

                        if (cronSplit[2].Contains('/'))
                        {
                            dayInterval = Int32.Parse(cronSplit[2].Split('/')[1]);
                        }

                        days = fromUtc ? DateTime.UtcNow.Day : DateTime.Now.Day;
                    }

                    if (monthCon)
                    {
                        months = Int32.Parse(cronSplit[3]);
                    }
                    else
                    {
                        isEveryDay = true;

                        if (cronSplit[3].Contains('/'))
                        {
                            monthInterval = Int32.Parse(cronSplit[3].Split('/')[1]);
                        }

                        months = fromUtc ? DateTime.UtcNow.Month : DateTime.Now.Month;
                    }








                    if (!fromUtc)
                    {
                        // This can throw, for example with a fixed day 31 in a 30-day month. The
                        // catch at the end then returns the input.
                        var cronTime = new DateTime(DateTime.Now.Year, months, days, hours, minutes, 0);

                        // A time already past is pushed one step forward so that the conversion
                        // uses an upcoming date. The offset in force then may differ across a
                        // daylight-saving change. Day steps win over month steps, and a year is
                        // used only when both day and month were numeric.
                        if (cronTime <= DateTime.Now)
                        {
                            if (isMonthInterval)
                                cronTime = cronTime.AddDays(dayInterval);
                            else if (isEveryDay)
                                cronTime = cronTime.AddMonths(monthInterval);
                            else
                                cronTime = cronTime.AddYears(yearInterval);
                        }

                        // cronTime has an unspecified Kind, which ToUniversalTime treats as local
                        // time, which is what this direction needs.
                        var toUtc = cronTime.ToUniversalTime();


                        // Example with local time at UTC+2: "30 8 * * *" builds 08:30 local,
                        // converts to 06:30 UTC and yields "30 6 * * *", because "*" day and month
                        // fields are copied back literally.
                        convertedCron = toUtc.Minute + " " + toUtc.Hour + " ";
                        if (cronSplit[2] == "*")
                        {
                            convertedCron += "*";
                        }
                        else
                        {
                            convertedCron += isMonthInterval ? "*/" + dayInterval : toUtc.Day.ToString();
                        }

                        convertedCron += " ";

                        if (cronSplit[3] == "*")
                        {
                            convertedCron += "*";
                        }
                        else
                        {
                            convertedCron += isEveryDay ? "*/" + monthInterval : toUtc.Month.ToString();
                        }
                        convertedCron += " *";
                    }
                    else
                    {
                        var cronTime = new DateTime(DateTime.UtcNow.Year, months, days, hours, minutes, 0);

                        if (cronTime <= DateTime.Now)
                        {
                            if (isMonthInterval)
                                cronTime = cronTime.AddDays(dayInterval);
                            else if (isEveryDay)
                                cronTime = cronTime.AddMonths(monthInterval);
                            else
                                cronTime = cronTime.AddYears(yearInterval);
                        }

                        // Here the unspecified Kind is treated as UTC by ToLocalTime, giving the
                        // reverse shift of the branch above.
                        var toLocal = cronTime.ToLocalTime();


                        convertedCron = toLocal.Minute + " " + toLocal.Hour + " ";
                        if (cronSplit[2] == "*")
                        {
                            convertedCron += "*";
                        }
                        else
                        {
                            convertedCron += isMonthInterval ? "*/" + dayInterval : toLocal.Day.ToString();
                        }

                        convertedCron += " ";

                        if (cronSplit[3] == "*")
                        {
                            convertedCron += "*";
                        }
                        else
                        {
                            convertedCron += isEveryDay ? "*/" + monthInterval : toLocal.Month.ToString();
                        }
                        convertedCron += " *";
                    }


                }
                else
                {

                    // The fallback path handles steps, ranges, lists and non-"*" weekdays.
                    // minutes, hours, days and months act as running totals that start at zero, so
                    // a wrap in one field carries into the next.
                    int n2 = 0;

                    if (cronSplit[n2].Contains("*") == false) // Minutes
                    {
                        // Only the first number of the field is used: the whole value when there
                        // is no '/', the part before '/' for "a/k", and the part before '-' for
                        // "a-b/k". A range without '/', or a list, throws and falls to the catch.
                        minutes += !(cronSplit[n2].Contains('/')) ? Convert.ToInt32(cronSplit[n2]) :
                             !(cronSplit[n2].Contains('-')) ? Convert.ToInt32(cronSplit[n2].Split('/')[0]) :
                                                              Convert.ToInt32(cronSplit[n2].Split('/')[0].Split('-')[0]);

                        if (!fromUtc)
                            minutes -= timeZone.Minutes;
                        else
                            minutes += timeZone.Minutes;

                        // Brings the shifted minute back into 0–59 and carries one into hours,
                        // which is then added to before the hour field's own value.
                        if (minutes < 0)
                        {
                            minutes += 60;
                            hours -= 1;
                        }
                        else if (minutes >= 60)
                        {
                            minutes -= 60;
                            hours += 1;
                        }
                    }

                    n2 = 1;

                    if (cronSplit[n2].Contains("*") == false) // Hours
                    {
                        hours += !(cronSplit[n2].Contains('/')) ? Convert.ToInt32(cronSplit[n2]) :
                            !(cronSplit[n2].Contains('-')) ? Convert.ToInt32(cronSplit[n2].Split('/')[0]) :
                                                             Convert.ToInt32(cronSplit[n2].Split('/')[0].Split('-')[0]);

                        if (!fromUtc)
                            hours -= timeZone.Hours;
                        else
                            hours += timeZone.Hours;

                        if (hours < 0)
                        {
                            hours += 24;
                            days -= 1;
                            // weekDay records a carry of plus or minus one. The weekday list is
                            // shifted by that amount when it holds numbers.
                            weekDay = -1;
                        }
                        else if (hours >= 24)
                        {
                            hours -= 24;
                            days += 1;
                            weekDay = 1;
                        }
                    }

                    n2 = 2;

                    if (cronSplit[n2].Contains("*") == false) // Days
                    {
                        days += !(cronSplit[n2].Contains('/')) ? Convert.ToInt32(cronSplit[n2]) :
                            !(cronSplit[n2].Contains('-')) ? Convert.ToInt32(cronSplit[n2].Split('/')[0]) :
                                                             Convert.ToInt32(cronSplit[n2].Split('/')[0].Split('-')[0]);

                        if (!fromUtc)
                            days -= timeZone.Days;
                        else
                            days += timeZone.Days;

                        // Days are wrapped coarsely. Anything below 1 becomes 31 and anything
                        // above 31 becomes 1, carrying a month either way, regardless of the real
                        // month length.
                        if (days < 1)
                        {
                            days = 31;
                            months -= 1;
                        }
                        else if (days > 31)
                        {
                            days = 1;
                            months += 1;
                        }
                    }

                    n2 = 3;

                    if (cronSplit[n2].Contains("*") == false) // Months
                    {
                        months += !(cronSplit[n2].Contains('/')) ? Convert.ToInt32(cronSplit[n2]) :
                            !(cronSplit[n2].Contains('-')) ? Convert.ToInt32(cronSplit[n2].Split('/')[0]) :
                                                             Convert.ToInt32(cronSplit[n2].Split('/')[0].Split('-')[0]);

                        // Brings the month back into 1–12. This happens only when the month field
                        // has no "*", so a carried month is otherwise left unwrapped.
                        if (months < 1)
                        {
                            months += 12;
                        }
                        else if (months > 12)
                        {
                            months -= 12;
                        }
                    }

                    string[] weekDays = cronSplit[4].Split(',');

                    // Each comma-separated weekday gets the carry added, wrapping within 0–6, so
                    // Sunday less one is Saturday. With no carry, weekDay is 0 and values stay as
                    // they were.
                    if (cronSplit[4].Contains("*") == false) // days of week
                    {
                        for (int n3 = 0; n3 < weekDays.Length; n3++)
                        {
                            weekDays[n3] = ((Convert.ToInt32(weekDays[n3]) + weekDay + 7) % 7).ToString();
                        }
                    }

                    // The output starts from the original field text. Only the leading number is
                    // replaced, so step and range suffixes survive; for example, minute 40 with
                    // "10-50/5" becomes "40-50/5". A step's start is taken modulo the step, so hour
                    // 22 with "0/4" becomes "2/4" and the job still runs every four hours.
                    string m, h, d, mt;
                    m = cronSplit[0];
                    h = cronSplit[1];
                    d = cronSplit[2];
                    mt = cronSplit[3];

                    // Minutes
                    if (m.Contains('/'))
                    {
                        if (m.Contains('-'))
                        {
                            m = minutes + m.Substring(m.IndexOf('-'));
                        }
                        else if (!m.Contains('*'))
                        {
                            m = minutes % Convert.ToInt32(m.Split('/')[1]) + m.Substring(m.IndexOf('/'));
                        }
                    }
                    else
                    {
                        // A plain number is replaced by the shifted total. A bare "*" is kept.
                        if (m != "*")
                            m = minutes.ToString();
                    }

                    // Hours
                    if (h.Contains('/'))
                    {
                        if (h.Contains('-'))
                        {
                            h = hours + h.Substring(h.IndexOf('-'));
                        }
                        else if (!h.Contains('*'))
                        {
                            h = hours % Convert.ToInt32(h.Split('/')[1]) + h.Substring(h.IndexOf('/'));
                        }
                    }
                    else
                    {
                        if (h != "*")
                            h = hours.ToString();
                    }

                    // A day or month total of zero means nothing was parsed or carried, so the
                    // original field text is kept; so is a bare "*", which a carry does not change.
                    if (days != 0)
                    {
                        // Days
                        if (d.Contains('/'))
                        {
                            if (d.Contains('-'))
                            {
                                d = days + d.Substring(d.IndexOf('-'));
                            }
                            else if (!d.Contains('*'))
                            {
                                d = days + d.Substring(d.IndexOf('/'));
                            }
                        }
                        else if (d != "*")
                        {
                            d = days.ToString();
                        }
                    }

                    if (months != 0)
                    {
                        // Months
                        if (mt.Contains('/'))
                        {
                            if (mt.Contains('-'))
                            {
                                mt = months + mt.Substring(mt.IndexOf('-'));
                            }
                            else if (!mt.Contains('*'))
                            {
                                mt = months + mt.Substring(mt.IndexOf('/'));
                            }
                        }
                        else if (mt != "*")
                        {
                            mt = months.ToString();
                        }
                    }



                    // Example with UTC+2 and fromUtc false: "0 9 * * 1" goes through this path
                    // because its weekday is not "*". Minutes stay 0 and hours become 7, giving "0
                    // 7 * * 1".
                    convertedCron = m + ' ' + h + ' ' + d + ' ' + mt + ' ' + String.Join(",", weekDays, 0, weekDays.Count());
                }
            }
            catch
            {
                // Any parse or date error returns the input exactly as given, so callers always
                // receive a string.
                convertedCron = inputCron;
            }
            return convertedCron;
        }
    }
}
