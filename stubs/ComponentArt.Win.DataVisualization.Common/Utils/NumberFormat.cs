/*
 * Stands in for ComponentArt's number formats, under the names the project uses, and their
 * formatting: plain and abbreviated numbers (K, M, B), currency, and percentages of a fraction
 * or, for the "Normalized" kinds, of a value already in percent, with or without a sign; and
 * the language helper of the visuals' texts.
 */
using System;
using System.Globalization;
using System.Windows.Markup;

namespace ComponentArt.Win.DataVisualization.Utils
{
    public enum NumberFormat
    {
        Default,
        Auto,
        AutoDetected,
        General,
        Number,
        KeepNumber,
        NoAbbreviation,
        Integer,
        Thousands,
        ThousandsNotation,
        Dollar,
        DollarNoAbbreviation,
        Currency,
        Currency3,
        AbbreviatedDefaultCurrency,
        Percent,
        IntegerPercent,
        PercentWithTwoDecimals,
        PercentNormalized,
        PercentPlusMinus,
        PercentPlusMinusNormalized,
        PercentAutoSign,
        PercentWithDigitsAutoSign,
        PositiveNegativePercentageTwoDecimals
    }

    public static class NumberFormatting
    {
        public static string FormatNumber(double value, NumberFormat format, XmlLanguage language)
        {
            return FormatNumber(value, format, Culture(language == null ? null : language.IetfLanguageTag));
        }

        /// <summary>
        /// A boxed number (null gives an empty text) in the culture of a language tag.
        /// </summary>
        public static string FormatNumber(object value, NumberFormat format, string language)
        {
            if (value == null)
                return string.Empty;
            return FormatNumber(Convert.ToDouble(value, CultureInfo.InvariantCulture), format, Culture(language));
        }

        internal static CultureInfo Culture(string language)
        {
            if (!string.IsNullOrEmpty(language))
            {
                try { return CultureInfo.GetCultureInfo(language); }
                catch (CultureNotFoundException) { }
            }
            return CultureInfo.CurrentCulture;
        }

        private static string FormatNumber(double value, NumberFormat format, CultureInfo culture)
        {
            switch (format)
            {
                case NumberFormat.Number:
                case NumberFormat.KeepNumber:
                case NumberFormat.NoAbbreviation:
                    return value.ToString("#,##0.##", culture);
                case NumberFormat.Integer:
                    return value.ToString("N0", culture);
                case NumberFormat.Thousands:
                case NumberFormat.ThousandsNotation:
                    return (value / 1000).ToString("#,##0.#", culture) + "K";
                case NumberFormat.Dollar:
                case NumberFormat.Currency:
                case NumberFormat.AbbreviatedDefaultCurrency:
                    return culture.NumberFormat.CurrencySymbol + Abbreviate(value, culture);
                case NumberFormat.DollarNoAbbreviation:
                    return value.ToString("C0", culture);
                case NumberFormat.Currency3:
                    return value.ToString("C3", culture);
                case NumberFormat.Percent:
                    return value.ToString("P1", culture);
                case NumberFormat.IntegerPercent:
                    return value.ToString("P0", culture);
                case NumberFormat.PercentWithTwoDecimals:
                    return value.ToString("P2", culture);
                case NumberFormat.PercentNormalized:
                    return (value / 100).ToString("P1", culture);
                case NumberFormat.PercentPlusMinus:
                case NumberFormat.PercentAutoSign:
                    return Signed(value, "P1", culture);
                case NumberFormat.PercentPlusMinusNormalized:
                    return Signed(value / 100, "P1", culture);
                case NumberFormat.PercentWithDigitsAutoSign:
                case NumberFormat.PositiveNegativePercentageTwoDecimals:
                    return Signed(value, "P2", culture);
                default:
                    return Abbreviate(value, culture);
            }
        }

        private static string Signed(double value, string format, CultureInfo culture)
        {
            return (value > 0 ? "+" : "") + value.ToString(format, culture);
        }

        private static string Abbreviate(double value, CultureInfo culture)
        {
            double magnitude = Math.Abs(value);
            if (magnitude >= 1e9)
                return (value / 1e9).ToString("#,##0.#", culture) + "B";
            if (magnitude >= 1e6)
                return (value / 1e6).ToString("#,##0.#", culture) + "M";
            if (magnitude >= 1e3)
                return (value / 1e3).ToString("#,##0.#", culture) + "K";
            return value.ToString("#,##0.##", culture);
        }
    }

    /// <summary>
    /// Texts of the visuals in the language of an element (the current culture when none).
    /// </summary>
    public class LanguageHelper
    {
        public LanguageHelper(string language)
        {
            Culture = NumberFormatting.Culture(language);
        }

        public CultureInfo Culture { get; private set; }

        /// <summary>
        /// The display text of a resource id. The stand-in holds no translations, so the id is
        /// its own text.
        /// </summary>
        public string GetString(string id)
        {
            return id;
        }
    }
}
