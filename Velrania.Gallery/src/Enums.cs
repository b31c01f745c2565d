/*
 * Declares the shared option enums for the visualizations: map regions, delta display modes and
 * formats, series kinds, annotation placement, chart and grid display modes, time levels, map
 * source types and time range presets. MapRegion and most of the others take implicit values by
 * position, so inserting a member shifts the numbers of every member after it; MapRegion.Custom
 * pairs with MapSource.CustomPath. SeriesKind sets its numbers 0 to 9 explicitly, so reordering
 * its members does not change them. TimeLevel and TimeRangePreset are sets of single-bit flags
 * that combine by OR; for example, Years | Months is 5.
 */
using ComponentArt.Win.DataVisualization.Data;
using System;

namespace Velrania.Gallery
{
    /// <summary>
    /// Supported map regions
    /// </summary>
    public enum MapRegion
    {
        /// <summary>
        /// Africa
        /// </summary>
        Africa,

        /// <summary>
        /// Asia
        /// </summary>
        Asia,

        /// <summary>
        /// Europe
        /// </summary>
        Europe,

        /// <summary>
        /// North America
        /// </summary>
        NorthAmerica,

        /// <summary>
        /// South America
        /// </summary>
        SouthAmerica,

        /// <summary>
        /// World :: Continents
        /// </summary>
        WorldContinents,

        /// <summary>
        /// World :: Countries
        /// </summary>
        WorldCountries,

        /// <summary>
        /// World :: Regions
        /// </summary>
        WorldRegions,

        /// <summary>
        /// Country :: Argentina
        /// </summary>
        Argentina,

        /// <summary>
        /// Country :: Australia
        /// </summary>
        Australia,

        /// <summary>
        /// Country :: Austria
        /// </summary>
        Austria,

        /// <summary>
        /// Country :: Bosnia & Herzegovina
        /// </summary>
        BosniaHerzegovina,

        /// <summary>
        /// Country :: Brazil
        /// </summary>
        Brazil,

        /// <summary>
        /// Country :: Bulgaria
        /// </summary>
        Bulgaria,

        /// <summary>
        /// Country :: Canada
        /// </summary>
        Canada,

        /// <summary>
        /// Country :: Cayman Islands
        /// </summary>
        CaymanIslands,

        /// <summary>
        /// Country :: China
        /// </summary>
        China,

        /// <summary>
        /// Country :: Croatia
        /// </summary>
        Croatia,

        /// <summary>
        /// Country :: Cuba
        /// </summary>
        Cuba,

        /// <summary>
        /// Country :: Cyprus
        /// </summary>
        Cyprus,

        /// <summary>
        /// Country :: Czech Republic
        /// </summary>
        CzechRepublic,

        /// <summary>
        /// Country :: Denmark
        /// </summary>
        Denmark,

        /// <summary>
        /// Country :: Egypt
        /// </summary>
        Egypt,

        /// <summary>
        /// Country :: Finland
        /// </summary>
        Finland,

        /// <summary>
        /// Country :: France
        /// </summary>
        France,

        /// <summary>
        /// Country :: Germany
        /// </summary>
        Germany,

        /// <summary>
        /// Country :: Greece
        /// </summary>
        Greece,

        /// <summary>
        /// Country :: Hong Kong
        /// </summary>
        HongKong,

        /// <summary>
        /// Country :: Hungary
        /// </summary>
        Hungary,

        /// <summary>
        /// Country :: Iceland
        /// </summary>
        Iceland,

        /// <summary>
        /// Country :: India
        /// </summary>
        India,

        /// <summary>
        /// Country :: Indonesia
        /// </summary>
        Indonesia,

        /// <summary>
        /// Country :: Iran
        /// </summary>
        Iran,

        /// <summary>
        /// Country :: Iraq
        /// </summary>
        Iraq,

        /// <summary>
        /// Country :: Ireland
        /// </summary>
        Ireland,

        /// <summary>
        /// Country :: Israel
        /// </summary>
        Israel,

        /// <summary>
        /// Country :: Italy
        /// </summary>
        Italy,

        /// <summary>
        /// Country :: Jamaica
        /// </summary>
        Jamaica,

        /// <summary>
        /// Country :: Japan
        /// </summary>
        Japan,

        /// <summary>
        /// Country :: South Korea
        /// </summary>
        SouthKorea,

        /// <summary>
        /// Country :: Kuwait
        /// </summary>
        Kuwait,

        /// <summary>
        /// Country :: Liechtenstein
        /// </summary>
        Liechtenstein,

        /// <summary>
        /// Country :: Luxembourg
        /// </summary>
        Luxembourg,

        /// <summary>
        /// Country :: Macau
        /// </summary>
        Macau,

        /// <summary>
        /// Country :: Macedonia
        /// </summary>
        Macedonia,

        /// <summary>
        /// Country :: Mexico
        /// </summary>
        Mexico,

        /// <summary>
        /// Country :: Micronesia
        /// </summary>
        Micronesia,

        /// <summary>
        /// Country :: Monaco
        /// </summary>
        Monaco,

        /// <summary>
        /// Country :: Montenegro
        /// </summary>
        Montenegro,

        /// <summary>
        /// Country :: Netherlands
        /// </summary>
        Netherlands,

        /// <summary>
        /// Country :: New Zealand
        /// </summary>
        NewZealand,

        /// <summary>
        /// Country :: Norway
        /// </summary>
        Norway,

        /// <summary>
        /// Country :: Pakistan
        /// </summary>
        Pakistan,

        /// <summary>
        /// Country :: Panama
        /// </summary>
        Panama,

        /// <summary>
        /// Country :: Poland
        /// </summary>
        Poland,

        /// <summary>
        /// Country :: Romania
        /// </summary>
        Romania,

        /// <summary>
        /// Country :: Russia
        /// </summary>
        Russia,

        /// <summary>
        /// Country :: Saudi Arabia
        /// </summary>
        SaudiArabia,

        /// <summary>
        /// Country :: Serbia
        /// </summary>
        Serbia,

        /// <summary>
        /// Country :: Singapore
        /// </summary>
        Singapore,

        /// <summary>
        /// Country :: Slovakia
        /// </summary>
        Slovakia,

        /// <summary>
        /// Country :: Slovenia
        /// </summary>
        Slovenia,

        /// <summary>
        /// Country :: Spain
        /// </summary>
        Spain,

        /// <summary>
        /// Country :: Sweden
        /// </summary>
        Sweden,

        /// <summary>
        /// Country :: Switzerland
        /// </summary>
        Switzerland,

        /// <summary>
        /// Country :: Thailand
        /// </summary>
        Thailand,

        /// <summary>
        /// Country :: Turkey
        /// </summary>
        Turkey,

        /// <summary>
        /// Country :: Ukraine
        /// </summary>
        Ukraine,

        /// <summary>
        /// Country :: United Arab Emirates
        /// </summary>
        UnitedArabEmirates,

        /// <summary>
        /// Country :: United Kingdom
        /// </summary>
        UnitedKingdom,

        /// <summary>
        /// Country :: USA
        /// </summary>
        USA,

        /// <summary>
        /// A custom map - should be provided with a custom path in a <see cref="MapSource"/> object
        /// </summary>
        Custom,
    }

    /// <summary>
    /// Mode of visualising a calculated delta
    /// </summary>
    public enum NumberWithDeltaVisualization
    {
        /// <summary>
        /// Default behavior
        /// </summary>
        Default,

        /// <summary>
        /// Everything will have background with delta color, but the text color will remain the same
        /// </summary>
        FullBackground,
    }

    /// <summary>
    /// Visualization of a delta
    /// </summary>
    public enum DeltaFormat
    {
        /// <summary>
        /// Don't show the delta value/percentage
        /// </summary>
        None,

        /// <summary>
        /// Show the value
        /// </summary>
        Value,

        /// <summary>
        /// Show the percentage from the target
        /// </summary>
        PercentageFromTarget,

        /// <summary>
        /// Show the percentage of the target
        /// </summary>
        PercentageOfTarget,

        /// <summary>
        /// Show all information - value and percentafe from target
        /// </summary>
        ValueAndPercentageFromTarget,
    }

    /// <summary>
    /// Supported series kinds
    /// </summary>
    public enum SeriesKind
    {
        /// <summary>
        /// Bar series
        /// </summary>
        Bar = 0,

        /// <summary>
        /// Thin bar on the left
        /// </summary>
        BarThinLeft = 1,

        /// <summary>
        /// Thick bar on the right
        /// </summary>
        BarThickRight = 2,

        /// <summary>
        /// Cylinder series
        /// </summary>
        Cylinder = 3,

        /// <summary>
        /// Points connected with a line
        /// </summary>
        Line = 4,

        /// <summary>
        /// Area series
        /// </summary>
        Area = 5,

        /// <summary>
        /// Step area
        /// </summary>
        AreaStep = 6,

        /// <summary>
        /// Pie series
        /// </summary>
        Pie = 7,

        /// <summary>
        /// Donut series
        /// </summary>
        Donut = 8,

        /// <summary>
        /// Half donut
        /// </summary>
        HalfDonut = 9,
    }

    /// <summary>
    /// Where will the annotations appear
    /// </summary>
    public enum XAxisAnnotationKind
    {
        /// <summary>
        /// Automatic placement
        /// </summary>
        Auto,

        /// <summary>
        /// Annotations to the left
        /// </summary>
        ToTheLeft,

        /// <summary>
        /// Annotations along the bar
        /// </summary>
        AlongTheBar
    }

    /// <summary>
    /// Modes in which the chart will show data
    /// </summary>
    public enum ChartDataDisplayMode
    {
        /// <summary>
        /// Full details
        /// </summary>
        Detailes,

        /// <summary>
        /// Summary
        /// </summary>
        Summary,
    }

    /// <summary>
    /// Modes in which <see cref="Velrania.Gallery.SummaryChart"/> can show data
    /// </summary>
    public enum SummaryChartDataDisplayMode
    {
        /// <summary>
        /// Each column is an item
        /// </summary>
        ByColumns,

        /// <summary>
        /// Each row is an item
        /// </summary>
        ByRows,
    }

    /// <summary>
    /// Possible options for which number row the grid should show from
    /// </summary>
    public enum DataGridRowNumberVisibility
    {
        /// <summary>
        /// Hide row numbers
        /// </summary>
        Hide,

        /// <summary>
        /// Show row numbers
        /// </summary>
        Show,

        /// <summary>
        /// Decide automatically
        /// </summary>
        Auto,
    }

    /// <summary>
    /// Time levels in other words a set of <see cref="TimeUnit"/>
    /// </summary>
    [Flags]
    public enum TimeLevel
    {
        /// <summary>
        /// No range
        /// </summary>
        None = 0,

        /// <summary>
        /// Year range
        /// </summary>
        Years = 1,
        
        /// <summary>
        /// Quarter range
        /// </summary>
        Quarters = 2,

        /// <summary>
        /// Month range
        /// </summary>
        Months = 4,

        /// <summary>
        /// Weeks range
        /// </summary>
        Weeks = 8,

        /// <summary>
        /// Day range
        /// </summary>
        Days = 16,
        
        /// <summary>
        /// Hours range
        /// </summary>
        Hours = 32,
    }

    /// <summary>
    /// Source type from which a map will be laoding its contents from
    /// </summary>
    public enum MapSourceCustomType
    {
        /// <summary>
        /// File system or HTTP link
        /// </summary>
        File,

        /// <summary>
        /// Server
        /// </summary>
        Server, 
    }

    /// <summary>
    /// In-code time series range presets
    /// </summary>
    [Flags]
    public enum TimeRangePreset
    {
        /// <summary>No selection</summary>
        None = 0,
        
        /// <summary>
        /// The entire data set
        /// </summary>
        All = (1 << 0),
        
        /// <summary>
        /// Last year selection
        /// </summary>
        LastYear = (1 << 1),
        
        /// <summary>
        /// Current year selection
        /// </summary>
        ThisYear = (1 << 2),
        
        /// <summary>
        /// From Jan 1st, 12:00:00 AM, the year of the last data item to the data item
        /// </summary>
        YearToDate = (1 << 3),
        
        /// <summary>
        /// From this day last half year, to the last data item
        /// </summary>
        Last6Months = (1 << 4),
        
        /// <summary>
        /// 1 &lt;&lt; 5 is 32, the bit after Last6Months (16). DefaultTimeRangePreset.Last3Months
        /// is declared from this member, so casting between the two enums keeps the value 32.
        /// </summary>
        Last3Months = (1 << 5),
        /// <summary>
        /// 1 &lt;&lt; 6 is 64. Combined with Last3Months, the mask is 96 (32 + 64), and
        /// HasFlag(LastQuarter) on that mask is true because bit 64 is set.
        /// </summary>
        LastQuarter = (1 << 6),
        /// <summary>
        /// 1 &lt;&lt; 7 is 128, the highest bit that still fits in a single byte; LastQuarter |
        /// ThisQuarter is 192.
        /// </summary>
        ThisQuarter = (1 << 7),
        /// <summary>
        /// 1 &lt;&lt; 8 is 256, the first member that needs more than eight bits. Narrowing a mask
        /// to a byte would drop QuarterToDate and every member after it.
        /// </summary>
        QuarterToDate = (1 << 8),
        /// <summary>
        /// 1 &lt;&lt; 9 is 512. Each member owns exactly one bit, so (mask &amp; Last30Days) != 0
        /// tests for this preset whatever else is set in the mask.
        /// </summary>
        Last30Days = (1 << 9),
        /// <summary>
        /// 1 &lt;&lt; 10 is 1024. The month presets occupy bits 10 to 12, so LastMonth | ThisMonth
        /// | MonthToDate is 7168 (1024 + 2048 + 4096).
        /// </summary>
        LastMonth = (1 << 10),
        /// <summary>
        /// 1 &lt;&lt; 11 is 2048. Because the enum is marked Flags, ToString on a combined value
        /// lists the member names; for example, 3072 prints as "LastMonth, ThisMonth".
        /// </summary>
        ThisMonth = (1 << 11),
        /// <summary>
        /// 1 &lt;&lt; 12 is 4096. A value with an undeclared bit, such as 4096 | (1 &lt;&lt; 19),
        /// cannot be named in full, so ToString falls back to the plain number.
        /// </summary>
        MonthToDate = (1 << 12),
        /// <summary>
        /// 1 &lt;&lt; 13 is 8192. The week presets begin here and run through WeekToDate at 65536.
        /// </summary>
        Last7Days = (1 << 13),
        /// <summary>
        /// 1 &lt;&lt; 14 is 16384; LastWeek | ThisWeek is 49152.
        /// </summary>
        LastWeek = (1 << 14),
        /// <summary>
        /// 1 &lt;&lt; 15 is 32768, which is past the range of a 16-bit signed integer. The
        /// underlying type here is int, so masks hold it without loss.
        /// </summary>
        ThisWeek = (1 << 15),
        /// <summary>
        /// 1 &lt;&lt; 16 is 65536, the first member that is past the range of any 16-bit type.
        /// </summary>
        WeekToDate = (1 << 16),
        /// <summary>
        /// 1 &lt;&lt; 17 is 131072; Yesterday | Today is 393216 (131072 + 262144).
        /// </summary>
        Yesterday = (1 << 17),
        /// <summary>
        /// 1 &lt;&lt; 18 is 262144 and is the highest bit used, so all members together make (1
        /// &lt;&lt; 19) - 1 = 524287; DefaultTimeRangePreset.Today has the same 262144. None is 0,
        /// and HasFlag(None) is true for every value, so checking for None needs an equality test.
        /// </summary>
        Today = (1 << 18)
    }
}
