/*
 * Logging helpers for NLog: Elapsed writes timing trace lines, GetErrorMessage shortens known
 * database exceptions into user-facing text, and ExceptionAsError logs that text with the stack
 * trace and returns it.
 */
using NLog;
using Raven.Client.Exceptions;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace Velrania.Server.Core.Extensions
{
    public static class LoggingExtensions
    {
        public static void Elapsed(this Logger logger, string label, TimeSpan start, TimeSpan end)
        {
            // Seconds are end minus start, so an end earlier than start gives a negative value.
            logger.Trace("{0} in {1} seconds.", label, (end - start).TotalSeconds);
        }

        public static void Elapsed(this Logger logger, string label, Stopwatch sw)
        {
            logger.Trace("{0} in {1} seconds.", label, sw.Elapsed.TotalSeconds);
        }

        public static string GetErrorMessage(this Exception e)
        {
            if (e is ReadVetoException)
            {
                return "Permission denied.";
            }

            if (e is InvalidOperationException && e.Message.Contains("UniqueConstraintsPutTrigger"))
            {
                // Multiline lets $ end the match at the end of that line, so only the
                // violated-constraint line is kept; with no match, only a line break is returned.
                return Regex.Match(e.Message, @"Ensure\sunique\sconstraint\sviolated\sfor\sfields?:\s.*?$", RegexOptions.Multiline).Value + "\r\n";
            }
            
            return e.Message;
        }

        public static string ExceptionAsError(this Logger logger, Exception e)
        {
            var message = e.GetErrorMessage();
            logger.Error("Error: {0}\r\n{1}", message, e.StackTrace);

            return message;
        }
    }
}
