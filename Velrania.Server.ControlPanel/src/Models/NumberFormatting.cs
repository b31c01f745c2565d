/*
 * Formats numbers for display in a chosen culture: plain grouped integers, currency with or
 * without decimals, percent, or an abbreviated form with K, M or B. The NumberFormatInfo for the
 * last language used is cached in static fields and rebuilt only when the language changes, and
 * its negative and percent patterns are adjusted at that point. The abbreviated styles divide the
 * value by a magnitude, choose how many decimals to show from the size of the result, and insert
 * the magnitude letter after the last digit.
 */
using System;
using System.Globalization;

namespace Velrania.Server.ControlPanel.Models
{
    public enum NumberFormat
    {
        /// <summary>
        /// General/automatic number format.  Minimal looks, not really anything.
        /// </summary>
        General,
        /// <summary>
        /// Numbers and monetary values are abbreviated (thousands "K" etc.) to fit on mobile screen
        /// </summary>
        Abbreviated,
        /// <summary>
        /// Default currency (used by default language)
        /// </summary>
        DefaultCurrency,
        /// <summary>
        /// Default currency with decimals
        /// </summary>
        DefaultCurrencyWithDecimals,
        /// <summary>
        /// Abbreviated currency (same as abbreviated but with currency symbol as well)
        /// </summary>
        AbbreviatedDefaultCurrency,
        /// <summary>
        /// Percent formatting, .29 => 29%
        /// </summary>
        Percent,
    }

    public static class NumberFormatting
    {
        /// <summary>
        /// Shared by every caller; a call with a different language replaces the cached culture for
        /// all later calls.
        /// </summary>
        private static string NumberLanguage;
        private static NumberFormatInfo NumberFormatInfo;
        private static readonly object NumberFormatLock = new object();

        public static string FormatNumber(object number, NumberFormat format)
        {
            return FormatNumber(number, format, "en-US");
        }
        /// <summary>
        /// A null or empty language falls back to en-US; an unknown culture name makes the
        /// CultureInfo constructor throw.
        /// </summary>
        public static string FormatNumber(object number, NumberFormat format, string language)
        {
            // lazy load of number format if needed
            NumberFormatInfo nfi;
            lock (NumberFormatLock)
            {
                if (NumberFormatInfo == null || NumberLanguage != language)
                {
                    if (String.IsNullOrEmpty(language))
                        language = "en-US";

                    NumberFormatInfo built = new CultureInfo(language).NumberFormat;

                    // pretty these up a bit
                    built.CurrencyNegativePattern = 1;
                    built.PercentPositivePattern = 1;
                    built.PercentNegativePattern = 1;

                    NumberLanguage = language;
                    NumberFormatInfo = built;
                }
                nfi = NumberFormatInfo;
            }

            // n0 rounds to an integer with group separators, c0 and c use the currency symbol, and
            // p multiplies by 100 with the culture's percent digits, e.g. 0.29 gives "29.00%" in
            // en-US.
            switch (format)
            {
                case NumberFormat.General:
                    return string.Format(nfi, "{0:n0}", number);
                case NumberFormat.DefaultCurrency:
                    return string.Format(nfi, "{0:c0}", number);
                case NumberFormat.DefaultCurrencyWithDecimals:
                    return string.Format(nfi, "{0:c}", number);
                case NumberFormat.Abbreviated:
                    return AbbreviatedTextForValue(nfi, number, new string[] { "n2", "n1", "n0" });
                case NumberFormat.AbbreviatedDefaultCurrency:
                    return AbbreviatedTextForValue(nfi, number, new string[] { "c2", "c1", "c0" });
                case NumberFormat.Percent:
                    return string.Format(nfi, "{0:p}", number);
                default:
                    // Reached only for a value outside the enum; a null number gives "".
                    return (number != null) ? number.ToString() : "";
            }
        }

        private static string AbbreviatedTextForValue(NumberFormatInfo nfi, object number, string[] formatStrings)
        {
            // figure out how many digits are needed, ie 2000000 needs 7 => million, 100000 needs 6 => thousand
            double referenceValue = Convert.ToDouble(number, CultureInfo.InvariantCulture);
            string ret = String.Empty;

            object[] scaledata = ComputeScaleFactor(referenceValue);
            double scaledValue = referenceValue / ((int)scaledata[0]);
            string suffix = (string)scaledata[1];

            // temp uses the current thread culture rather than nfi, and a minus sign counts toward
            // its length.
            string temp = scaledValue.ToString("n0"); // this is used by some other formats as number indicator too
            // Fewer integer digits means more decimals. 1,234,567 scales to 1.23, "1" has length
            // 1, so n2 gives "1.23M". 45,600 becomes 45.6 and "46" gives n1, so "45.6K". 999,950
            // becomes 999.95, "1,000" gives n0, so "1,000K".
            string format = temp.Length < 2 ? formatStrings[0] : temp.Length < 3 ? formatStrings[1] : formatStrings[2];
            ret = string.Format(nfi, "{0:" + format + "}", scaledValue);

            // find last digit and add magnitude indicator
            if (!String.IsNullOrEmpty(suffix) && ret.Length > 0)
            {
                int digitIndex = ret.Length - 1;
                while (digitIndex >= 0 && !Char.IsNumber(ret[digitIndex]))
                    digitIndex--;

                ret = ret.Insert(digitIndex + 1, suffix);
            }

            return ret;
        }

        /// <summary>
        /// Returns the divisor as a boxed int, then the short suffix, then the long word. The
        /// thresholds use the absolute value, so negative numbers scale like positive ones, and
        /// values under 1000 get divisor 1 and no suffix.
        /// </summary>
        private static object[] ComputeScaleFactor(double referenceValue)
        {
            object[] ret = new object[3];
            if ((Math.Abs(referenceValue) >= 1000000000))
            {
                ret[0] = 1000000000;
                ret[1] = "B";
                ret[2] = "Billion";
            }
            else if ((Math.Abs(referenceValue) >= 1000000))
            {
                ret[0] = 1000000;
                ret[1] = "M";
                ret[2] = "Million";
            }
            else if ((Math.Abs(referenceValue) >= 1000))
            {
                ret[0] = 1000;
                ret[1] = "K";
                ret[2] = "Thousand";
            }
            else
            {
                ret[0] = 1;
                ret[1] = "";
                ret[2] = "";
            }

            return ret;
        }
    }
}
