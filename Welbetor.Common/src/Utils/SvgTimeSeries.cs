/*
 * Turns a sequence of crawl snapshots into an SVG line chart. The constructor reads one metric
 * from each crawl's JSON into eight lists, covering page and asset series, internal and external,
 * stored either as counts or as p50/p90 stats. It also picks a date-label style from how many
 * crawls there are and how far apart the first and last lie. ToSvg then finds the largest
 * displayed value and rounds it up to a NaturalScale step. It fills the y-axis and date
 * placeholders of a fixed template, and adds one circle per value plus one polyline per series and
 * variant. Axis labels and tooltips are formatted in the unit that the metric implies.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Welbetor.Utils;

/// <summary>
/// Builds a single SVG document containing the date labels, y-axis labels,
/// horizontal/dashed grid lines, and one circle per data point across all
/// series (counts, timings, or sizes depending on the metric), joined by
/// one polyline per series. Each element carries a CSS class per series.
/// </summary>
public class SvgTimeSeries
{
    /// <summary>
    /// Metric decides which JSON tree is read and whether ok/error or p50/p90 values are plotted;
    /// DisplayData limits the plot to page series, asset series or both.
    /// </summary>
    public enum Metric { Counts, Timings, Sizes }
    public enum DisplayData { Pages, Assets, Any }
    /// <summary>
    /// Names the date-axis labelling: no dates, one centred date, first and last date only, or five
    /// spread dates.
    /// </summary>
    public enum PlotStyle { Undefined, One, Two, Five }

    /// <summary>Bounds of the plot area inside the 1920×1080 viewBox.</summary>
    private const double Top    = 24.0;
    private const double Left   = 318.0;
    private const double Bottom = 880.0;
    private const double Right  = 1725.0;
    private const double Width  = Right - 318.0;   // 1407
    private const double Height = Bottom - Top;     // 856

    /// <summary>X-axis positions for the 5-date case (equal spacing).</summary>
    private static readonly double[] DateXPositions =
        [316.0, 668.0, 1020.0, 1372.0, 1724.0];

    /// <summary>
    /// Candidate y-axis maxima in ascending order.
    /// </summary>
    private static readonly double[] NaturalScale =
    [
        2, 4, 8, 12, 16, 20, 40, 80, 120, 160, 200, 240, 280, 320, 360, 400, 440, 480, 520, 560, 600, 640, 680, 720, 760, 800, 840, 880, 920, 960, 1000, 1200, 1600, 2000, 2400, 2800, 3200, 3600, 4000, 4400, 4800, 5200, 5600, 6000, 6400, 6800, 7200, 7600, 8000, 8400, 8800, 9200, 9600, 10000, 12000, 16000, 20000, 24000, 28000, 32000, 36000, 40000, 44000, 48000, 52000, 56000, 60000, 64000, 68000, 72000, 76000, 80000, 84000, 88000, 92000, 96000, 100000, 400000, 800000, 1200000, 1600000, 2000000, 2400000, 2800000, 3200000, 3600000, 4000000, 4400000, 4800000, 5200000, 5600000, 6000000, 6400000, 6800000, 7200000, 7600000, 8000000, 8400000, 8800000, 9200000, 9600000, 10000000, 40000000, 80000000, 120000000, 160000000, 200000000, 240000000, 280000000, 320000000, 360000000, 400000000, 440000000, 480000000, 520000000, 560000000, 600000000, 640000000, 680000000, 720000000, 760000000, 800000000, 840000000, 880000000, 920000000, 960000000, 1000000000
    ];

    /// <summary>
    /// One crawl's worth of pre-extracted data; counts/timings/sizes are read
    /// from the <see cref="JsonNode"/> trees.
    /// </summary>
    public class CrawlPoint
    {
        public DateTimeOffset Date { get; set; }
        public JsonNode? Counts { get; set; }
        public JsonNode? Timings { get; set; }
        public JsonNode? Sizes { get; set; }
    }

    public Metric ChartMetric { get; }
    public DisplayData Display { get; }
    public PlotStyle Style { get; }
    public List<DateTimeOffset> Dates { get; } = [];

    /// <summary>
    /// Each list holds one entry per date in Dates, null where the crawl had no data for that
    /// series or where the metric uses the other kind of list; GetHighValue and the circle builders
    /// index them by date position.
    /// </summary>
    private readonly List<CountSeries?> _countPageInternal = new();
    private readonly List<CountSeries?> _countPageExternal = new();
    private readonly List<CountSeries?> _countAssetInternal = new();
    private readonly List<CountSeries?> _countAssetExternal = new();
    private readonly List<StatSeries?> _statPageInternal = new();
    private readonly List<StatSeries?> _statPageExternal = new();
    private readonly List<StatSeries?> _statAssetInternal = new();
    private readonly List<StatSeries?> _statAssetExternal = new();

    public SvgTimeSeries(IEnumerable<CrawlPoint> crawls, Metric metric, DisplayData display)
    {
        ChartMetric = metric;
        Display = display;

        foreach (CrawlPoint crawl in crawls)
        {
            Dates.Add(crawl.Date);
            // Both kinds of list get an entry for every crawl, so all eight stay the same length
            // as Dates whichever of the three metrics is chosen.
            switch (metric)
            {
                case Metric.Counts:
                    _countPageInternal.Add(ReadCount(crawl.Counts, "pageInternal"));
                    _countPageExternal.Add(ReadCount(crawl.Counts, "pageExternal"));
                    _countAssetInternal.Add(ReadCount(crawl.Counts, "assetInternal"));
                    _countAssetExternal.Add(ReadCount(crawl.Counts, "assetExternal"));
                    _statPageInternal.Add(null);
                    _statPageExternal.Add(null);
                    _statAssetInternal.Add(null);
                    _statAssetExternal.Add(null);
                    break;
                case Metric.Timings:
                case Metric.Sizes:
                    // Timings and sizes share one JSON layout (prefix followed by 50/90/95/Std),
                    // so a single branch reads whichever tree the metric selects.
                    JsonNode? data = metric == Metric.Timings ? crawl.Timings : crawl.Sizes;
                    _statPageInternal.Add(ReadStat(data, "pageInternal"));
                    _statPageExternal.Add(ReadStat(data, "pageExternal"));
                    _statAssetInternal.Add(ReadStat(data, "assetInternal"));
                    _statAssetExternal.Add(ReadStat(data, "assetExternal"));
                    _countPageInternal.Add(null);
                    _countPageExternal.Add(null);
                    _countAssetInternal.Add(null);
                    _countAssetExternal.Add(null);
                    break;
            }
        }

        int n = Dates.Count;
        if (n == 0)
        {
            Style = PlotStyle.Undefined;
        }
        else if (n == 1)
        {
            Style = PlotStyle.One;
        }
        else
        {
            // The span is taken between the first and last crawl in list order, as an absolute
            // value so a reversed list still gives a positive span.
            long spanMs = Math.Abs(Dates[^1].ToUnixTimeMilliseconds() - Dates[0].ToUnixTimeMilliseconds());
            // Five labels need at least five crawls spread over more than five days (432,000,000
            // ms); for example, six crawls over three days get PlotStyle.Two, with only the first
            // and last dates labelled.
            Style = n >= 5 && spanMs > 5L * 24 * 3600 * 1000 ? PlotStyle.Five : PlotStyle.Two;
        }
    }

    /// <summary>
    /// Renders the chart as a complete <c>&lt;svg&gt;</c> document. The template
    /// string holds every <c>&lt;g&gt;</c> wrapper; we slot in date labels,
    /// y-axis labels, and the per-series circles and lines.
    /// </summary>
    public string ToSvg(string id)
    {
        // With no crawls there is nothing to scale or place, and BuildDataElements reads dates[0],
        // so an empty string is returned before any of that runs.
        if (Dates.Count == 0)
        {
            return string.Empty;
        }
        // Example: a highest value of 150 gives scaledMax 160, so the y-axis reads 0, 40, 80, 120,
        // 160; rawMax is what the formatters receive, so every label uses the unit chosen for the
        // real data.
        double rawMax = GetHighValue();
        double scaledMax = GetScaledValue(rawMax);

        string template = GetTemplate(id);
        // Each placeholder sits in a text element at the template's 0/25/50/75/100 % grid height,
        // so each label value is the matching fraction of scaledMax.
        string html = template
            .Replace("__P0__",   Humanize(0,                rawMax))
            .Replace("__P25__",  Humanize(scaledMax * 0.25, rawMax))
            .Replace("__P50__",  Humanize(scaledMax * 0.50, rawMax))
            .Replace("__P75__",  Humanize(scaledMax * 0.75, rawMax))
            .Replace("__P100__", Humanize(scaledMax,        rawMax))
            .Replace("__DATES__", BuildDateLabels());

        (string pointsDom, string linesDom) = BuildDataElements(scaledMax);

        // Lines come before points in the template, so circles are drawn over the polylines.
        return html.Replace("__POINTS__", pointsDom).Replace("__LINES__", linesDom);
    }

    /// <summary>
    /// Walks every series that contributes to the chart and returns the
    /// maximum value, used to scale the y-axis.
    /// </summary>
    public double GetHighValue()
    {
        // Starts at 0, so a chart whose values are all null or NaN returns 0, which GetScaledValue
        // turns into an axis from 0 to 2.
        double maxval = 0;
        for (int i = 0; i < Dates.Count; i++)
        {
            // Counts compare both ok and error values, while timings and sizes compare p50 and p90.
            // Either may be missing, so both are checked to bound the stats plot.
            if (ChartMetric == Metric.Counts)
            {
                // Only displayed series count, so hidden asset values cannot stretch the axis of a
                // pages-only chart.
                if (Display is DisplayData.Pages or DisplayData.Any)
                {
                    CountSeries?[] counts = [_countPageInternal[i], _countPageExternal[i]];
                    foreach (CountSeries? c in counts)
                    {
                        if (c is not null)
                        {
                            maxval = Math.Max(maxval, Math.Max(c.Ok, c.Error));
                        }
                    }
                }
                if (Display is DisplayData.Assets or DisplayData.Any)
                {
                    CountSeries?[] counts = [_countAssetInternal[i], _countAssetExternal[i]];
                    foreach (CountSeries? c in counts)
                    {
                        if (c is not null)
                        {
                            maxval = Math.Max(maxval, Math.Max(c.Ok, c.Error));
                        }
                    }
                }
            }
            else
            {
                if (Display is DisplayData.Pages or DisplayData.Any)
                {
                    StatSeries?[] stats = [_statPageInternal[i], _statPageExternal[i]];
                    foreach (StatSeries? s in stats)
                    {
                        // NaN is skipped because Math.Max returns NaN when either argument is NaN,
                        // which would spoil the running maximum.
                        if (s is not null && !double.IsNaN(s.P90))
                        {
                            maxval = Math.Max(maxval, s.P90);
                        }
                        if (s is not null && !double.IsNaN(s.P50))
                        {
                            maxval = Math.Max(maxval, s.P50);
                        }
                    }
                }
                if (Display is DisplayData.Assets or DisplayData.Any)
                {
                    StatSeries?[] stats = [_statAssetInternal[i], _statAssetExternal[i]];
                    foreach (StatSeries? s in stats)
                    {
                        if (s is not null && !double.IsNaN(s.P90))
                        {
                            maxval = Math.Max(maxval, s.P90);
                        }
                        if (s is not null && !double.IsNaN(s.P50))
                        {
                            maxval = Math.Max(maxval, s.P50);
                        }
                    }
                }
            }
        }
        return maxval;
    }

    /// <summary>
    /// Picks the smallest natural number that's strictly greater than the
    /// measured maximum. Returns <see cref="double.MaxValue"/> if no candidate fits.
    /// </summary>
    public static double GetScaledValue(double highValue)
    {
        // The comparison is strict: a maximum of exactly 160 gives 200, 150 gives 160, and 0 gives
        // 2.
        foreach (double candidate in NaturalScale)
        {
            if (candidate > highValue)
            {
                return candidate;
            }
        }
        // Beyond the last candidate, value divided by double.MaxValue is close to zero, so points
        // are placed at about Bottom.
        return double.MaxValue;
    }

    private string BuildDateLabels()
    {
        var sb = new StringBuilder();
        // Five label groups are emitted, one per DateXPositions slot, with hidden ones set to
        // display:none, so classes D0 to D4 exist in every rendered chart.
        for (int i = 0; i < 5; i++)
        {
            string label = "";
            bool visible = false;
            switch (Style)
            {
                case PlotStyle.Five:
                {
                    // Spreads the labels over the crawl indices: with 9 dates the step is 2 and
                    // the labels show dates 0, 2, 4, 6, 8; with 6 dates the step is 1.25 and
                    // Math.Round picks 0, 1, 2, 4, 5 (2.5 rounds to even).
                    double step = Dates.Count > 1 ? (Dates.Count - 1) / 4.0 : 0;
                    int idx = (int)Math.Round(i * step);
                    visible = idx < Dates.Count;
                    label = visible ? DateYmd(Dates[idx]) : "";
                    break;
                }
                case PlotStyle.Two:
                {
                    // Slot 0 gets the first date and slot 4 the last; the middle slots also get
                    // the last date but stay hidden.
                    int idx = i == 0 ? 0 : Dates.Count - 1;
                    label = DateYmd(Dates[idx]);
                    visible = i == 0 || i == 4;
                    break;
                }
                case PlotStyle.One:
                    label = DateYmd(Dates[0]);
                    // A single crawl is labelled in the middle slot, near the fixed centre x that
                    // BuildDataElements uses for its circles.
                    visible = i == 2;
                    break;
            }
            double x = DateXPositions[i];
            double textX = x + 18.0;
            string display = visible ? "auto" : "none";
            sb.Append($"<g class=\"date D{i}\" style=\"display:{display}\">");
            // Draws the tick below the axis (y 882 to 915), then a diagonal leader down toward the
            // slanted label text.
            sb.Append($"<polyline points=\"{F(x)},882 {F(x)},915 {F(x + 163.09)},1078.09\"/>");
            // The matrix rotates the label by roughly 45 degrees, anchored 18 units right of the
            // tick.
            sb.Append($"<text transform=\"matrix(0.7181 0.7181 -0.7071 0.7071 {F(textX)} 914.0479)\">{Esc(label)}</text>");
            sb.Append("</g>");
        }
        return sb.ToString();
    }

    private (string pointsDom, string linesDom) BuildDataElements(double scaledMax)
    {
        var dates = Dates;
        // Only the one-crawl style uses a fixed x; every other style places points by timestamp.
        bool singleFiveStyle = Style == PlotStyle.One;
        // ToSvg has already returned for an empty list, so dates[0] exists here.
        long minMs = dates[0].ToUnixTimeMilliseconds();
        long maxMs = dates[^1].ToUnixTimeMilliseconds();
        long range = maxMs - minMs;

        var pointsSb = new StringBuilder();
        // Keyed by the circle's CSS class (series plus variant, e.g. "countPageInternal ok"), so
        // each key collects the points of one polyline.
        var circlesByClass = new Dictionary<string, List<(double x, double y)>>();

        for (int i = 0; i < dates.Count; i++)
        {
            double circleX;
            if (singleFiveStyle)
            {
                // Midpoint of Left and Right: (318 + 1725) / 2 = 1021.5.
                circleX = 1021.5;
            }
            else
            {
                // The x position is measured forward from the first date. For example, with dates at 0
                // ms and 1000 ms, the first date gets ratio 0 and sits at Left (318), and the last
                // gets ratio 1 and sits at Right (1725). A zero range (identical timestamps)
                // centres everything at ratio 0.5.
                double ratio = range > 0 ? (double)(dates[i].ToUnixTimeMilliseconds() - minMs) / range : 0.5;
                circleX = ratio * Width + Left;
            }

            if (ChartMetric == Metric.Counts)
            {
                AddCountCircles(i, circleX, scaledMax, pointsSb, circlesByClass);
            }
            else
            {
                AddStatCircles(i, circleX, scaledMax, pointsSb, circlesByClass);
            }
        }

        // Build polylines (in X-sorted order so the line follows the row).
        var linesSb = new StringBuilder();
        foreach (var kvp in circlesByClass)
        {
            if (kvp.Value.Count == 0)
            {
                continue;
            }
            // Points are collected in crawl order; sorting by x keeps the line from doubling
            // back if crawls arrive out of date order.
            var ordered = kvp.Value.OrderBy(p => p.x);
            string lineEl = string.Join(" ", ordered.Select(p => F(p.x) + "," + F(p.y)));
            // The polyline carries the same class string as its circles, so one CSS rule styles a
            // series' points and line alike.
            linesSb.Append($"<polyline class=\"{kvp.Key}\" points=\"{lineEl}\"/>");
        }

        return (pointsSb.ToString(), linesSb.ToString());
    }

    private void AddCountCircles(int dateIndex, double circleX, double scaledMax, StringBuilder pointsSb, Dictionary<string, List<(double, double)>> circlesByClass)
    {
        // Series order sets the document order of the circles, so internal points are drawn over
        // external ones where they overlap.
        string[] seriesList = Display switch
        {
            DisplayData.Pages  => ["countPageExternal", "countPageInternal"],
            DisplayData.Assets => ["countAssetExternal", "countAssetInternal"],
            _                   => ["countPageExternal", "countPageInternal", "countAssetExternal", "countAssetInternal"]
        };
        string[] variants = ["ok", "error"];

        foreach (string series in seriesList)
        {
            CountSeries? c = GetCount(series, dateIndex);
            if (c is null)
            {
                continue;
            }
            foreach (string variant in variants)
            {
                double value = variant == "ok" ? c.Ok : c.Error;
                if (double.IsNaN(value))
                {
                    continue;
                }
                // Maps the value upward from Bottom: with scaledMax 200, a value of 50 gives 880 −
                // 0.25 × 856 = 666, the solid grid line at quarter height; the scaledMax > 0 test
                // avoids dividing by zero.
                double circleY = scaledMax > 0 ? Bottom - (value / scaledMax) * Height : Bottom;
                string circleClass = series + " " + variant;
                string statKey = StatKeyAdjusted(series);
                // The tooltip lines are the formatted count with its variant, the readable series
                // name, and the UTC date; Esc encodes them before they go into the title element.
                string tooltip = $"{HumanizeCounts(value)} ({variant})\n{statKey}\n{DateYmd(Dates[dateIndex])}";

                pointsSb.Append($"<circle cx=\"{F(circleX)}\" cy=\"{F(circleY)}\" r=\"{RadiusFor(variant)}\" class=\"{circleClass}\"><title>{Esc(tooltip)}</title></circle>");

                if (!circlesByClass.TryGetValue(circleClass, out List<(double, double)>? bucket))
                {
                    bucket = new List<(double, double)>();
                    circlesByClass[circleClass] = bucket;
                }
                bucket.Add((circleX, circleY));
            }
        }
    }

    private void AddStatCircles(int dateIndex, double circleX, double scaledMax, StringBuilder pointsSb, Dictionary<string, List<(double, double)>> circlesByClass)
    {
        string[] seriesList = Display switch
        {
            DisplayData.Pages  => ["statPageExternal", "statPageInternal"],
            DisplayData.Assets => ["statAssetExternal", "statAssetInternal"],
            _                   => ["statPageExternal", "statPageInternal", "statAssetExternal", "statAssetInternal"]
        };
        string[] variants = ["p50", "p90"];

        foreach (string series in seriesList)
        {
            StatSeries? s = GetStat(series, dateIndex);
            if (s is null)
            {
                continue;
            }
            foreach (string variant in variants)
            {
                // P50 and P90 can each be NaN alone, since ReadStat keeps a series when either one
                // is present; a missing value gets no circle and no polyline point.
                double value = variant == "p50" ? s.P50 : s.P90;
                if (double.IsNaN(value))
                {
                    continue;
                }
                double circleY = scaledMax > 0 ? Bottom - (value / scaledMax) * Height : Bottom;
                string circleClass = series + " " + variant;
                // Turns "p50" into "50" and "p90" into "90" for the tooltip.
                string num = variant.Replace("p", "");
                string sup = StatKeyAdjusted(series);
                // Passing the value as its own maximum picks the unit per point, so a 1500 ms
                // tooltip reads "1.50s" and a 900 ms one reads "900ms", while the axis uses one
                // unit for all its labels.
                string humanized = Humanize(value, value);
                string tooltip = $"{humanized} ({num}{(variant == "p50" ? "%" : "")})\n{sup}\n{DateYmd(Dates[dateIndex])}";

                pointsSb.Append($"<circle cx=\"{F(circleX)}\" cy=\"{F(circleY)}\" r=\"{RadiusFor(variant)}\" class=\"{circleClass}\"><title>{Esc(tooltip)}</title></circle>");

                if (!circlesByClass.TryGetValue(circleClass, out List<(double, double)>? bucket))
                {
                    bucket = new List<(double, double)>();
                    circlesByClass[circleClass] = bucket;
                }
                bucket.Add((circleX, circleY));
            }
        }
    }

    /// <summary>
    /// Maps the names used by the circle builders onto their lists; an unknown name or an
    /// out-of-range index yields null, which callers skip like missing data.
    /// </summary>
    private CountSeries? GetCount(string key, int index)
    {
        List<CountSeries?>? series = key switch
        {
            "countPageInternal"  => _countPageInternal,
            "countPageExternal"  => _countPageExternal,
            "countAssetInternal" => _countAssetInternal,
            "countAssetExternal" => _countAssetExternal,
            _                     => null
        };
        return series is not null && index >= 0 && index < series.Count ? series[index] : null;
    }

    /// <summary>
    /// Same lookup for the stat lists, with the same null result for unknown names or indices.
    /// </summary>
    private StatSeries? GetStat(string key, int index)
    {
        List<StatSeries?>? series = key switch
        {
            "statPageInternal"  => _statPageInternal,
            "statPageExternal"  => _statPageExternal,
            "statAssetInternal" => _statAssetInternal,
            "statAssetExternal" => _statAssetExternal,
            _                    => null
        };
        return series is not null && index >= 0 && index < series.Count ? series[index] : null;
    }

    /// <summary>
    /// Metric picks the formatter; maxval rather than value decides the unit, so passing the chart
    /// maximum keeps all axis labels in one unit.
    /// </summary>
    public string Humanize(double value, double maxval)
    {
        return ChartMetric switch
        {
            Metric.Timings => HumanizeTimings(value, maxval),
            Metric.Sizes => HumanizeSizes(value, maxval),
            _ => HumanizeCounts(value)
        };
    }

    private static string HumanizeCounts(double value)
    {
        // Counts carry no unit and are shown as whole numbers with comma grouping, e.g. 12345 →
        // "12,345".
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    private static string HumanizeSizes(double valueInBytes, double maxval)
    {
        // Decimal units: with a maximum of 2,500,000, a value of 750,000 bytes shows "0.75MB";
        // with a maximum of 8,000, 4,200 bytes shows "4.20KB"; at 5,000 or below, values stay in
        // bytes with no suffix.
        if (maxval > 1_000_000)
        {
            return (valueInBytes / 1_000_000).ToString("N2", CultureInfo.InvariantCulture) + "MB";
        }
        if (maxval > 5000)
        {
            return (valueInBytes / 1000).ToString("N2", CultureInfo.InvariantCulture) + "KB";
        }
        return valueInBytes.ToString("N2", CultureInfo.InvariantCulture);
    }

    private static string HumanizeTimings(double valueInMillis, double maxval)
    {
        // Above one second of maximum, values are shown in seconds with two decimals (2,340 ms →
        // "2.34s"); otherwise as whole milliseconds.
        if (maxval > 1000)
        {
            return (valueInMillis / 1000).ToString("N2", CultureInfo.InvariantCulture) + "s";
        }
        return valueInMillis.ToString("F0", CultureInfo.InvariantCulture) + "ms";
    }

    private static string StatKeyAdjusted(string statKey)
    {
        // Turns a series key into a tooltip label: "countPageInternal" → "countPage/internal" →
        // "Page/internal", and "statAssetExternal" → "Asset/external"; the In/Ex replacements run
        // before the prefixes are removed.
        return statKey.Replace("page", "Page").Replace("In", "/in").Replace("Ex", "/ex").Replace("count", "").Replace("stat", "");
    }

    /// <summary>
    /// Converts to UTC first, so the label is the UTC calendar day whatever offset the date
    /// carries.
    /// </summary>
    private static string DateYmd(DateTimeOffset dt) => dt.UtcDateTime.ToString("yyyy-MM-dd");

    /// <summary>
    /// Invariant culture keeps a '.' decimal separator, which SVG coordinates need whatever the
    /// machine's locale.
    /// </summary>
    private static string F(double value) => value.ToString("F2", CultureInfo.InvariantCulture);
    private static string Esc(string s) => System.Net.WebUtility.HtmlEncode(s);

    /// <summary>
    /// Returns null when the tree is missing or holds neither the 50 nor the 90 key for the prefix
    /// (e.g. "pageInternal50"); P95 and Std are read too and may be NaN.
    /// </summary>
    private static StatSeries? ReadStat(JsonNode? data, string prefix)
    {
        if (data is null)
        {
            return null;
        }
        double p50 = GetVal(data, prefix + "50");
        double p90 = GetVal(data, prefix + "90");
        if (double.IsNaN(p50) && double.IsNaN(p90))
        {
            return null;
        }
        return new StatSeries
        {
            P50 = p50,
            P90 = p90,
            P95 = GetVal(data, prefix + "95"),
            Std = GetVal(data, prefix + "Std")
        };
    }

    /// <summary>
    /// Keys are the prefix plus Ok/Error/NoRobots/Redirect/Ssl; the series is null only when both
    /// Ok and Error are absent, and otherwise an absent one of the two becomes 0.
    /// </summary>
    private static CountSeries? ReadCount(JsonNode? data, string prefix)
    {
        if (data is null)
        {
            return null;
        }
        double ok = GetVal(data, prefix + "Ok");
        double error = GetVal(data, prefix + "Error");
        if (double.IsNaN(ok) && double.IsNaN(error))
        {
            return null;
        }
        return new CountSeries
        {
            Ok = double.IsNaN(ok) ? 0 : ok,
            Error = double.IsNaN(error) ? 0 : error,
            NoRobots = GetVal(data, prefix + "NoRobots"),
            Redirect = GetVal(data, prefix + "Redirect"),
            Ssl = GetVal(data, prefix + "Ssl")
        };
    }

    /// <summary>
    /// Gives NaN for a null node, a missing key, or a value that GetValue&lt;double&gt; throws on,
    /// such as a string or object, so callers treat all three cases as absent.
    /// </summary>
    private static double GetVal(JsonNode? node, string key)
    {
        if (node is null)
        {
            return double.NaN;
        }
        JsonNode? value = node[key];
        if (value is null)
        {
            return double.NaN;
        }

        try
        {
            return value.GetValue<double>();
        }
        catch
        {
            return double.NaN;
        }
    }

    private class CountSeries
    {
        public double Ok { get; set; }
        public double Error { get; set; }
        public double NoRobots { get; set; }
        public double Redirect { get; set; }
        public double Ssl { get; set; }
    }

    private class StatSeries
    {
        public double P50 { get; set; }
        public double P90 { get; set; }
        public double P95 { get; set; }
        public double Std { get; set; }
    }

    private static int RadiusFor(string variantKey)
    {
        // Phones (iOS other than Mac Catalyst, or Android) get larger radii; && binds tighter than
        // ||, so Android matches regardless of the iOS checks.
        bool phone = OperatingSystem.IsIOS() && !OperatingSystem.IsMacCatalyst() || OperatingSystem.IsAndroid();
        return variantKey switch
        {
            "ok" or "p50" => phone ? 12 : 8,
            "p90" or "p95" => phone ? 12 : 8,
            "error" => phone ? 12 : 8,
            _ => phone ? 9 : 5
        };
    }

    /// <summary>
    /// The id is joined into the root element's id attribute; the solid grid lines at y 880, 666,
    /// 452, 238 and 24 mark the quarter heights of the plot that the P0 to P100 labels name.
    /// </summary>
    private static string GetTemplate(string id)
    {
        return @"<svg id=""" + id + @""" version=""1.1"" xmlns=""http://www.w3.org/2000/svg"" xmlns:xlink=""http://www.w3.org/1999/xlink"" x=""0px"" y=""0px""
    width=""100%"" viewBox=""0 0 1920 1080"" enable-background=""new 0 0 1920 1080"" xml:space=""preserve"">
    <g class=""horizontal"">
        <g class=""solid L8""><line x1=""256"" y1=""880"" x2=""1917"" y2=""880""/></g>
        <g class=""dashed L7"">
            <line x1=""256"" y1=""773.5"" x2=""262"" y2=""773.5""/>
            <line stroke-dasharray=""12,12"" x1=""274"" y1=""773.5"" x2=""1905"" y2=""773.5""/>
            <line x1=""1911"" y1=""773.5"" x2=""1917"" y2=""773.5""/>
        </g>
        <g class=""solid L6""><line x1=""256"" y1=""666"" x2=""1917"" y2=""666""/></g>
        <g class=""dashed L5"">
            <line x1=""256"" y1=""559.5"" x2=""262"" y2=""559.5""/>
            <line stroke-dasharray=""12,12"" x1=""274"" y1=""559.5"" x2=""1905"" y2=""559.5""/>
            <line x1=""1911"" y1=""559.5"" x2=""1917"" y2=""559.5""/>
        </g>
        <g class=""solid L4""><line x1=""256"" y1=""452"" x2=""1917"" y2=""452""/></g>
        <g class=""dashed L3"">
            <line x1=""256"" y1=""345.5"" x2=""262"" y2=""345.5""/>
            <line stroke-dasharray=""12,12"" x1=""274"" y1=""345.5"" x2=""1905"" y2=""345.5""/>
            <line x1=""1911"" y1=""345.5"" x2=""1917"" y2=""345.5""/>
        </g>
        <g class=""solid L2""><line x1=""256"" y1=""238"" x2=""1917"" y2=""238""/></g>
        <g class=""dashed L1"">
            <line x1=""256"" y1=""131.5"" x2=""262"" y2=""131.5""/>
            <line stroke-dasharray=""12,12"" x1=""274"" y1=""131.5"" x2=""1905"" y2=""131.5""/>
            <line x1=""1911"" y1=""131.5"" x2=""1917"" y2=""131.5""/>
        </g>
        <g class=""solid L0""><line x1=""256"" y1=""24"" x2=""1917"" y2=""24""/></g>
    </g>
    <g class=""yaxis"">
        <text class=""value P100"" transform=""matrix(1 0 0 1 29.4946 42.6133)"">__P100__</text>
        <text class=""value P75"" transform=""matrix(1 0 0 1 29.4946 255.853)"">__P75__</text>
        <text class=""value P50"" transform=""matrix(1 0 0 1 29.4946 469.0933)"">__P50__</text>
        <text class=""value P25"" transform=""matrix(1 0 0 1 29.4946 682.334)"">__P25__</text>
        <text class=""value P0"" transform=""matrix(1.0155 0 0 1 29.9531 895.5732)"">__P0__</text>
    </g>
    <g class=""xaxis"">
        __DATES__
    </g>
    <g class=""solid vertical""><line x1=""256"" y1=""880"" x2=""256"" y2=""24""/></g>
    <g class=""data"">
        <g class=""lines"">__LINES__</g>
        <g class=""points"">__POINTS__</g>
    </g>
</svg>";
    }
}
