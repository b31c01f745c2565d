/*
 * Formats KPI numbers as text for a culture: plain integers, currency with or without decimals,
 * percent, or values scaled to K, M or B with two, one or no decimals. The culture's
 * NumberFormatInfo is cached in static fields and rebuilt only when the language changes, with the
 * negative currency and percent patterns adjusted. Abbreviation picks a scale, divides by it,
 * formats the result, then inserts the unit letter after the last digit.
 */
using System;
using System.Globalization;

namespace Velrania.Server.WebViewer.Controllers
{
    public enum NumberFormat { General, Abbreviated, DefaultCurrency, DefaultCurrencyWithDecimals, AbbreviatedDefaultCurrency, Percent }

    public static class NumberFormatting
    {
        /// <summary>
        /// These two fields, shared by all callers, form a one-entry cache of language and format
        /// info.
        /// </summary>
        private static string NumberLanguage;
        private static NumberFormatInfo NumberFormatInfo;
        private static readonly object CacheLock = new object();
        public static string FormatNumber(object number, NumberFormat format)
        {
            return FormatNumber(number, format, "en-US");
        }

        public static string FormatNumber(object number, NumberFormat format, string language)
        {
            // For example, two calls with fr-FR build the format once, and a following en-US call
            // rebuilds it.
            NumberFormatInfo nfi;
            lock (CacheLock)
            {
                if (NumberFormatInfo == null || NumberLanguage != language)
                {
                    if (string.IsNullOrEmpty(language)) {
                        language = "en-US";
                    }
                    var culture = new CultureInfo(language);
                    var built = culture.NumberFormat;
                    // Pattern 1 renders negative currency as -$n and percent as n% and -n%, so the
                    // sign leads and no space comes before the percent sign.
                    built.CurrencyNegativePattern = 1;
                    built.PercentPositivePattern = 1;
                    built.PercentNegativePattern = 1;
                    NumberLanguage = language;
                    NumberFormatInfo = built;
                }
                nfi = NumberFormatInfo;
            }
            switch (format)
            {
                case NumberFormat.General:
                    return String.Format(nfi, "{0:n0}", number);
                case NumberFormat.DefaultCurrency:
                    return String.Format(nfi, "{0:c0}", number);
                case NumberFormat.DefaultCurrencyWithDecimals:
                    return String.Format(nfi, "{0:c}", number);
                case NumberFormat.Abbreviated:
                    return AbbreviatedTextForValue(nfi, number, new[] { "n2", "n1", "n0" });
                case NumberFormat.AbbreviatedDefaultCurrency:
                    return AbbreviatedTextForValue(nfi, number, new[] { "c2", "c1", "c0" });
                case NumberFormat.Percent:
                    // The p format multiplies by 100 and shows two decimals, so 0.256 gives
                    // 25.60%.
                    return String.Format(nfi, "{0:p}", number);
                default:
                    // Reached only for values outside the named enum members.
                    return number == null ? "" : number.ToString();
            }
        }

        private static string AbbreviatedTextForValue(NumberFormatInfo nfi, object number, string[] formatStrings)
        {
            // Strings are parsed with the invariant culture, and null becomes 0.
            var val = Convert.ToDouble(number, CultureInfo.InvariantCulture);
            string result = string.Empty;
            var scaleFactor = ComputeScaleFactor(val);
            // The divisor is stored as a boxed int, which is why it is cast back here.
            var valueToDisplay = val / (int)scaleFactor[0];
            var unitText = (string)scaleFactor[1];

            var length = ((valueToDisplay)).ToString("n0").Length;
            // The count of integer digits chooses the decimals: 1,234,567 scales to 1.234567
            // (width 1), so n2 gives 1.23M; 45,678 gives 45.7K; 123,456 gives 123K. A minus sign
            // also counts toward the width.
            var format = length < 2 ? formatStrings[0] : length < 3 ? formatStrings[1] : formatStrings[2];
            result = String.Format(nfi, "{0:" + format + "}", valueToDisplay);

            if (!string.IsNullOrEmpty(unitText) && result.Length > 0)
            {
                int insertPos = result.Length - 1;
                // Scans back past trailing symbols so the unit lands after the last digit; for
                // example, 1,50 € becomes 1,50K €.
                while (insertPos >= 0 && !Char.IsNumber(result[insertPos]))
                {
                    --insertPos;
                }
                result = result.Insert(insertPos + 1, unitText);
            }
            return result;
        }
        private static object[] ComputeScaleFactor(double referenceValue)
        {
            object[] scale = new object[3];

            // The thresholds use the absolute value so negative numbers scale like positive ones;
            // below 1,000 the divisor is 1 and no unit is added.
            if (Math.Abs(referenceValue) >= 1e9)
            {
                scale[0] = 1000000000; scale[1] = "B"; scale[2] = "Billion";
            }
            else if (Math.Abs(referenceValue) >= 1e6)
            {
                scale[0] = 1000000;
                scale[1] = "M";
                scale[2] = "Million";
            }
            else if (Math.Abs(referenceValue) >= 1E3)
            {
                scale[0] = 1000;
                scale[1] = "K";
                scale[2] = "Thousand";
            }
            else
            {
                scale[0] = 1;
                scale[1] = "";
                scale[2] = "";
            }

            return scale;
        }

    }
}
