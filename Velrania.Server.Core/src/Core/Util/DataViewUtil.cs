/*
 * Template functions that turn an argument list and the user's parameter map into text for a
 * query. Each function comes in two forms. The string form returns the value and passes it through
 * an optional escape function, which defaults to identity. The generic form does not put the value
 * into the text; it adds one or more database parameters of type T to dbParameters and returns
 * their binding text in parameterValue. Bindings are numbered from paramIndex, which advances once
 * per parameter added, so a caller must pass the same counter through a whole query. A null result
 * in either form means the function could not be applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Velrania.Server.Core.Data;

namespace Velrania.Server.Core.Util
{
    internal static class DataViewUtil
    {    

        /// <summary>
        /// Arguments are: base date, unit letter, amount, and an optional format. The base is
        /// either a parameter name looked up in parameterMap or the keyword TODAY or NOW. Example:
        /// {"NOW", "M", "2", "yyyy-MM"} adds two months to the current time and formats it as
        /// year-month.
        /// </summary>
        internal static string DateAdd(
            string[] parameters, 
            IDictionary<string, DataParameter> parameterMap, 
            Func<string, string> escapeFunc = null)
        {
            if (escapeFunc == null)
            {
                escapeFunc = (s => s);
            }

            // With fewer than three arguments there is no amount, so nothing can be computed.
            if (parameters.Length <= 2)
            {
                return null;
            }

            var datetimedeclaration = parameters[0];
            if (datetimedeclaration == null)
            {
                return null;
            }

            // MinValue marks that no base date was found. It remains when the mapped value fails
            // to parse or the keyword is unknown, and it is rejected below.
            var now = DateTime.MinValue;
            if (parameterMap.ContainsKey(datetimedeclaration))
            {
                DateTime.TryParse(parameterMap[datetimedeclaration].Value, out now);
            }
            else
            {
                // This branch runs only when the name is not a map key. Upper-casing makes the
                // keywords case-insensitive.
                datetimedeclaration = datetimedeclaration.ToUpper();
                switch (datetimedeclaration)
                {
                    case "TODAY":
                        now = DateTime.Today;
                        break;
                    case "NOW":
                        now = DateTime.Now;
                        break;
                }
            }

            if (now == DateTime.MinValue)
            {
                return null;
            }

            // An amount that does not parse leaves x at zero, so the base date comes back
            // unchanged instead of failing.
            var x = 0.0;
            double.TryParse(parameters[2], out x);

            var format = parameters.Length > 3 ? parameters[3] : "yyyy-MM-dd";

            try
            {
                // Unit letters are case-sensitive: M is months and m is minutes. Years and months
                // truncate the amount to an integer, so 1.9 becomes 1. Days, hours, minutes and
                // seconds keep fractions. An unknown letter leaves the date as it was.
                switch (parameters[1])
                {
                    case "y":
                        now = now.AddYears((int)x);
                        break;
                    case "M":
                        now = now.AddMonths((int)x);
                        break;
                    case "d":
                        now = now.AddDays(x);
                        break;
                    case "H":
                        now = now.AddHours(x);
                        break;
                    case "m":
                        now = now.AddMinutes(x);
                        break;
                    case "s":
                        now = now.AddSeconds(x);
                        break;
                }

                // Arithmetic outside the DateTime range and invalid format strings both throw, are
                // caught, and yield null.
                return escapeFunc(now.ToString(format));
            }
            catch
            {
                return null;
            }
        }

        internal static void DateAdd<T>(DataView dataview,
            string[] parameters,
            IDictionary<string, DataParameter> parameterMap,
            IList<T> dbParameters,
            ref int paramIndex,
            out string parameterValue)
            where T : System.Data.IDbDataParameter, new()
        {
            // No escape function is passed because the value is sent as a bound parameter rather
            // than as query text.
            var result = DateAdd(parameters, parameterMap);
            if (result != null)
            {
                var dparam = dataview.CreateDbParameter<T>(paramIndex, "string", result);
                dbParameters.Add(dparam);
                // The index is read for both the parameter and its binding before it advances, so
                // the two always share one number.
                parameterValue = dataview.CreateDbParameterBinding(paramIndex++);
            }
            else
            {
                parameterValue = null;
            }
        }

        /// <summary>
        /// Arguments are: parameter name, delimiter (comma by default), and an optional wrapper.
        /// The wrapper goes before each item and also after it, unless a fourth argument gives
        /// separate closing text. The parameter's value is split on commas. Example: value "a,b"
        /// with {"p", ",", "'"} gives 'a','b'.
        /// </summary>
        internal static string ExpandList(
            string[] parameters, 
            IDictionary<string, DataParameter> parameterMap, 
            Func<string, string> escapeFunc = null)
        {
            string param = null;
            var delimiter = ",";
            var prefix = "";
            var suffix = "";
            if (escapeFunc == null)
            {
                escapeFunc = (x => x);
            }

            if (parameters.Length > 0)
            {
                param = parameters[0];
            }

            if (parameters.Length > 1)
            {
                delimiter = parameters[1];
            }

            if (parameters.Length > 2)
            {
                prefix = parameters[2];
                suffix = prefix;
            }

            if (parameters.Length > 3)
            {
                suffix = parameters[3];
            }
            
            if (param != null && parameterMap.ContainsKey(param))
            {
                var sb = new StringBuilder();
                var paramValue = parameterMap[param].Value ?? "";
                // A null or empty value still splits into one empty item, so the result is a
                // single wrapped empty string, never null.
                var paramValues = paramValue.Split(',');

                for (int x = 0; x < paramValues.Length; x++)
                {
                    sb.Append(prefix);
                    sb.Append(escapeFunc(paramValues[x]));
                    sb.Append(suffix);
                    sb.Append(delimiter);
                }

                // Removes the delimiter added by the last loop pass. A null delimiter appends
                // nothing, so the length to remove falls back to zero.
                var delimiterLength = (delimiter ?? "").Length;
                sb.Remove(sb.Length - delimiterLength, delimiterLength);

                return sb.ToString();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Binds each list item as its own parameter, typed by the DataParameter's Type or as
        /// string, and joins the bindings with the delimiter. Example: three items starting at
        /// index 4 use indices 4, 5 and 6 and leave paramIndex at 7.
        /// </summary>
        internal static void ExpandList<T>(DataView dataview,
            string[] parameters,
            IDictionary<string, DataParameter> parameterMap,
            IList<T> dbParameters,
            ref int paramIndex,
            out string parameterValue)
            where T : System.Data.IDbDataParameter, new()
        {
            string param = null;
            var delimiter = ",";
            var prefix = "";

            if (parameters.Length > 0)
            {
                param = parameters[0];
            }

            if (parameters.Length > 1)
            {
                delimiter = parameters[1];
            }

            if (parameters.Length > 2)
            {
                prefix = parameters[2];
            }

            if (param != null && parameterMap.ContainsKey(param))
            {
                var sb = new StringBuilder();

                var param1 = parameterMap[param];
                var paramValue = param1.Value ?? "";
                var paramValues = paramValue.Split(',');

                for (int x = 0; x < paramValues.Length; x++)
                {
                    var dparam = dataview.CreateDbParameter<T>(paramIndex, param1.Type ?? "string", paramValues[x]);
                    dbParameters.Add(dparam);
                    sb.Append(dataview.CreateDbParameterBinding(paramIndex++));
                    sb.Append(delimiter);
                }

                var delimiterLength = (delimiter ?? "").Length;
                sb.Remove(sb.Length - delimiterLength, delimiterLength);

                parameterValue = sb.ToString();
            }
            else
            {
                parameterValue = null;
            }
        }

        /// <summary>
        /// Arguments are: parameter name, text to use for an empty value (empty string by default),
        /// and optional text to use for a non-empty value. Without the third argument, a non-empty
        /// value is returned as it is. An unknown name yields null, which callers can tell apart
        /// from an empty value.
        /// </summary>
        internal static string IsEmpty(
            string[] parameters, 
            IDictionary<string, DataParameter> parameterMap, 
            Func<string, string> escapeFunc = null)
        {
            string param = null;
            var empty = "";
            string not_empty = null;
            if (escapeFunc == null)
            {
                escapeFunc = (x => x);
            }

            if (parameters.Length > 0)
            {
                param = parameters[0];
            }

            if (parameters.Length > 1)
            {
                empty = parameters[1];
            }

            if (parameters.Length > 2)
            {
                not_empty = parameters[2];
            }

            if (param != null && parameterMap.ContainsKey(param))
            {
                var paramValue = parameterMap[param].Value;
                var result = !string.IsNullOrEmpty(paramValue) ? (not_empty ?? paramValue) : empty;

                return escapeFunc(result);
            }

            return null;
        }

        /// <summary>
        /// Follows the same binding pattern as the DateAdd form. On success it adds one string
        /// parameter; otherwise it leaves the binding null and the index unchanged.
        /// </summary>
        internal static void IsEmpty<T>(DataView dataview,
            string[] parameters,
            IDictionary<string, DataParameter> parameterMap,
            IList<T> dbParameters,
            ref int paramIndex,
            out string parameterValue)
            where T : System.Data.IDbDataParameter, new()
        {
            var result = IsEmpty(parameters, parameterMap);
            if (result != null)
            {
                var dparam = dataview.CreateDbParameter<T>(paramIndex, "string", result);
                dbParameters.Add(dparam);
                parameterValue = dataview.CreateDbParameterBinding(paramIndex++);
            }
            else
            {
                parameterValue = null;
            }
        }

        /// <summary>
        /// All three arguments (name, old text, new text) are required; with fewer, or with an
        /// unknown name, the result is null. A null mapped value is treated as empty, so the result
        /// is then an empty string.
        /// </summary>
        internal static string Replace(
            string[] parameters, 
            IDictionary<string, DataParameter> parameterMap, 
            Func<string, string> escapeFunc = null)
        {
            string param = null;
            var oldvalue = "";
            string newvalue = null;

            if (escapeFunc == null)
            {
                escapeFunc = (x => x);
            }

            if (parameters.Length > 2)
            {
                param = parameters[0];
                oldvalue = parameters[1];
                newvalue = parameters[2];

                if (param != null && parameterMap.ContainsKey(param))
                {
                    var paramValue = parameterMap[param].Value ?? "";
                    var result = paramValue.Replace(oldvalue, newvalue);

                    return escapeFunc(result);
                }
            }

            return null;
        }

        internal static void Replace<T>(DataView dataview,
            string[] parameters,
            IDictionary<string, DataParameter> parameterMap,
            IList<T> dbParameters,
            ref int paramIndex,
            out string parameterValue)
            where T : System.Data.IDbDataParameter, new()
        {
            var result = Replace(parameters, parameterMap);
            if (result != null)
            {
                var dparam = dataview.CreateDbParameter<T>(paramIndex, "string", result);
                dbParameters.Add(dparam);
                parameterValue = dataview.CreateDbParameterBinding(paramIndex++);
            }
            else
            {
                parameterValue = null;
            }
        }

        /// <summary>
        /// Returns the current local time in the format given as the first argument, yyyy-MM-dd by
        /// default. A format with time fields includes the time of day. The parameter map is not
        /// read, and an invalid format yields null.
        /// </summary>
        internal static string Today(
            string[] parameters,
            IDictionary<string, DataParameter> parameterMap,
            Func<string, string> escapeFunc = null)
        {
            var format = "yyyy-MM-dd";
            if (escapeFunc == null)
            {
                escapeFunc = (x => x);
            }

            if (parameters.Length > 0)
            {
                format = parameters[0];
            }

            try
            {
                return escapeFunc(DateTime.Now.ToString(format));
            }
            catch
            {
                return null;
            }
        }

        internal static void Today<T>(DataView dataview,
            string[] parameters,
            IDictionary<string, DataParameter> parameterMap,
            IList<T> dbParameters,
            ref int paramIndex,
            out string parameterValue)
            where T : System.Data.IDbDataParameter, new()
        {
            var result = Today(parameters, parameterMap);
            if (result != null)
            {
                var dparam = dataview.CreateDbParameter<T>(paramIndex, "string", result);
                dbParameters.Add(dparam);
                parameterValue = dataview.CreateDbParameterBinding(paramIndex++);
            }
            else
            {
                parameterValue = null;
            }
        }
    }
}
