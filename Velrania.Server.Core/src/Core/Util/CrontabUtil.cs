/*
 * Turns five-field cron text into the Quartz form by adding a zero seconds field and replacing a
 * day-of-month star with a question mark.
 */
using System;
using System.Linq;

namespace Velrania.Server.Core.Util
{
    public class CrontabUtil
    {
        public static string ConvertCronTabToQuartzCronTab(string crontab)
        {
            var segments = crontab.Split(' ');

            // In quartz Day and DayOfWeek should not both have a *
            if ((segments[2] == "*") && (segments[4] != "?"))
                segments[2] = "?";
            else if ((segments[4] == "*") && (segments[2] != "?"))
                segments[4] = "?";

            return "0 " + String.Join(" ", segments);
        }
    }
}
