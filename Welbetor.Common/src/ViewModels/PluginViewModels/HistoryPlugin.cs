/*
 * Builds a project's crawl history from the reports its crawls stored. ProcessGui loads the
 * project's crawls and puts them oldest first. It keeps each crawl whose report has a "detail"
 * object, then fills four tables and six SVG line charts from those details. Every table row after
 * the first crawl compares its values with the previous kept crawl's detail, so the loop order
 * matters. Read turns any missing or non-numeric value into 0, so gaps show as zeros rather than
 * errors. RunAsync hands only the per-crawl table back through the plugin result.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Welbetor.Models;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>
/// The trends across a project's completed crawls, read from the report each crawl stored when it
/// completed: status counts, download times and sizes of internal and external pages and assets.
/// </summary>
public class HistoryPlugin : PluginBase
{
    /// <summary>
    /// Fixed metadata that names and describes the plugin; none of it depends on the project or the
    /// crawls.
    /// </summary>
    public override string Name => "history";
    public override string PluginUrl => "/reports/history/";
    public override string Title => "Crawl History";
    public override string Category => "Utility";
    public override string Version => "2.0.0";
    public override string Author => "WelbeTor";
    public override string Synopsis => "View trends in crawl metrics over time.";
    public override string Description =>
        """
        Every completed crawl keeps a summary of what it found. Crawl History lines those summaries up, so you can see how the number of pages and assets, their status, their download times and their sizes change from one crawl to the next.

        At least one completed crawl is needed; trends show from the second on.
        """;

    /// <summary>The resource types of a crawl report, in the order its keys name them.</summary>
    private static readonly (string Key, string Label)[] types =
    [
        ("pageInternal", "page internal"),
        ("pageExternal", "page external"),
        ("assetInternal", "asset internal"),
        ("assetExternal", "asset external"),
    ];

    /// <summary>
    /// Chart sizes in SVG viewBox units; the padding applies on every side, so the plot area is 304
    /// by 160-16=144.
    /// </summary>
    private const int ChartWidth = 320;
    private const int ChartHeight = 160;
    private const int ChartPadding = 8;

    /// <summary>
    /// Only the crawl table, one row per kept crawl, goes into the result; the status, timing and
    /// size tables and the charts are used only through ProcessGui.
    /// </summary>
    public override async Task<PluginResult> RunAsync(JsonObject arguments)
    {
        SetIfPresent<uint>(arguments, "project", v => ProjectId = v);
        HistoryReport report = await ProcessGui();

        return new PluginResult
        {
            Headings = report.CrawlTable.Headings,
            NumericHeadings = [.. report.CrawlTable.NumericHeadings],
            Rows = report.CrawlTable.Rows,
            Total = (uint)report.CrawlTable.Rows.Count,
        };
    }

    /// <summary>
    /// The report of every completed crawl, oldest first; <see cref="HistoryReport.HasData"/> is
    /// false when there is none.
    /// </summary>
    public async Task<HistoryReport> ProcessGui()
    {
        List<Models.Crawl> crawls = await new Crawls().FilterByProject(ProjectId, false);
        // Newest first from the table; the trends read oldest first.
        crawls.Reverse();

        // A crawl whose report has no "detail" object is dropped here, so its tables, charts and
        // deltas skip it, and the next crawl compares with the last kept one.
        List<(Models.Crawl Crawl, JsonObject Detail)> reports = [];
        foreach (Models.Crawl crawl in crawls)
        {
            if (JsonNode.Parse(crawl.Report)?["detail"] is JsonObject detail)
                reports.Add((crawl, detail));
        }

        // With no kept crawl the tables and charts stay at their empty defaults.
        if (reports.Count == 0)
            return new HistoryReport { HasData = false };

        var statusTable = new HistoryTable
        {
            Headings = ["ID", "COMPLETED", "TYPE", "OK", "ERROR", "NOROBOTS", "REDIRECT", "TOT", "Δ"],
            NumericHeadings = ["ID", "OK", "ERROR", "NOROBOTS", "REDIRECT", "TOT", "Δ"],
        };
        var timingTable = new HistoryTable
        {
            Headings = ["ID", "COMPLETED", "TYPE", "P50", "P90", "Δ50", "Δ90"],
            NumericHeadings = ["ID", "P50", "P90", "Δ50", "Δ90"],
        };
        var sizeTable = new HistoryTable
        {
            Headings = ["ID", "COMPLETED", "TYPE", "P50", "P90", "Δ50", "Δ90"],
            NumericHeadings = ["ID", "P50", "P90", "Δ50", "Δ90"],
        };
        var crawlTable = new HistoryTable
        {
            Headings = ["ID", "COMPLETED", "PAGES", "ASSETS"],
            NumericHeadings = ["ID", "PAGES", "ASSETS"],
        };

        // Holds the detail of the crawl handled last; it is null on the first pass, which makes
        // every Delta of the oldest crawl empty.
        JsonObject? previous = null;
        foreach (var (crawl, detail) in reports)
        {
            string id = crawl.Id.ToString(CultureInfo.InvariantCulture);
            // Uses the crawl's last change as its completion time, written in UTC with a trailing
            // Z and invariant digits.
            string completed = crawl.Modified.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

            // Each crawl adds four rows to each of the status, timing and size tables, one per
            // resource type in the order of types.
            foreach (var (key, label) in types)
            {
                // The total is read under the bare key, for example "pageInternal", while the
                // status columns append a suffix, for example "pageInternalOk".
                double total = Read(detail, "counts", key);
                statusTable.Rows.Add([id, completed, label,
                    Number(Read(detail, "counts", key + "Ok")), Number(Read(detail, "counts", key + "Error")),
                    Number(Read(detail, "counts", key + "NoRobots")), Number(Read(detail, "counts", key + "Redirect")),
                    Number(total), Delta(total, previous, "counts", key)]);

                timingTable.Rows.Add(Percentiles(id, completed, label, detail, previous, "timings", key));
                sizeTable.Rows.Add(Percentiles(id, completed, label, detail, previous, "sizes", key));
            }

            // This row reads the combined "page" and "asset" counts, not the four per-type totals.
            crawlTable.Rows.Add([id, completed, Number(Read(detail, "counts", "page")), Number(Read(detail, "counts", "asset"))]);
            // Set only after all of this crawl's rows exist, so every delta of this crawl compares
            // with the crawl before it.
            previous = detail;
        }

        return new HistoryReport
        {
            HasData = true,
            StatusTable = statusTable,
            TimingTable = timingTable,
            SizeTable = sizeTable,
            CrawlTable = crawlTable,
            PageCountsSvg = Chart(reports, "counts", [("pageInternalOk", "pageInternal ok"), ("pageExternalOk", "pageExternal ok"),
                ("pageInternalError", "pageInternal error"), ("pageExternalError", "pageExternal error")]),
            AssetCountsSvg = Chart(reports, "counts", [("assetInternalOk", "assetInternal ok"), ("assetExternalOk", "assetExternal ok"),
                ("assetInternalError", "assetInternal error"), ("assetExternalError", "assetExternal error")]),
            PageTimingsSvg = Chart(reports, "timings", PercentileSeries("page")),
            AssetTimingsSvg = Chart(reports, "timings", PercentileSeries("asset")),
            PageSizesSvg = Chart(reports, "sizes", PercentileSeries("page")),
            AssetSizesSvg = Chart(reports, "sizes", PercentileSeries("asset")),
        };
    }

    /// <summary>A number of a crawl report's detail section, or 0 when the report lacks it.</summary>
    private static double Read(JsonObject detail, string section, string key) =>
        detail[section]?[key] is JsonValue value && value.TryGetValue(out double number) ? number : 0;

    /// <summary>
    /// Math.Round rounds halves to the even neighbor by default, so 2.5 shows as "2" and 3.5 as
    /// "4".
    /// </summary>
    private static string Number(double value) => Math.Round(value).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The change against the previous crawl in percent, one decimal; empty for the first crawl or
    /// when the previous value was 0.
    /// </summary>
    private static string Delta(double value, JsonObject? previous, string section, string key)
    {
        // No previous crawl means no change to show.
        if (previous is null)
            return string.Empty;

        // With a previous value of 200, a value of 250 gives (50/200)*100 = 25, shown as "25", and
        // 150 gives "-25". A previous value of 0 gives an empty cell instead of a division by
        // zero.
        double before = Read(previous, section, key);
        return before == 0
            ? string.Empty
            : Math.Round((value - before) / before * 100, 1).ToString(CultureInfo.InvariantCulture);
    }

    private static List<string> Percentiles(string id, string completed, string label, JsonObject detail,
        JsonObject? previous, string section, string key)
    {
        // The percentile keys end in 50 and 90, for example "pageInternal50" in the "timings" or
        // "sizes" section.
        double median = Read(detail, section, key + "50");
        double high = Read(detail, section, key + "90");
        return [id, completed, label, Number(median), Number(high),
            Delta(median, previous, section, key + "50"), Delta(high, previous, section, key + "90")];
    }

    /// <summary>The median and 90% lines of internal and external resources of one collection.</summary>
    private static (string Key, string Class)[] PercentileSeries(string collection) =>
    [
        (collection + "Internal50", collection + "Internal ok median"),
        (collection + "External50", collection + "External ok median"),
        (collection + "Internal90", collection + "Internal ok p90"),
        (collection + "External90", collection + "External ok p90"),
    ];

    /// <summary>
    /// A line chart with one polyline per series across the crawls, oldest on the left, every
    /// series on one scale from 0 to the largest value. Each line and its points carry the
    /// series' classes, which the page's legend and stylesheet color.
    /// </summary>
    private static string Chart(List<(Models.Crawl Crawl, JsonObject Detail)> reports, string section, (string Key, string Class)[] series)
    {
        // The largest value over every series and crawl sets one scale, so lines in the same chart
        // can be compared by height.
        double max = 0;
        foreach (var (_, detail) in reports)
            foreach (var (key, _) in series)
                max = Math.Max(max, Read(detail, section, key));

        // When every value is 0, a max of 1 keeps Y from dividing by zero, and all lines lie on
        // the axis.
        if (max == 0)
            max = 1;

        // Both values are 320-16=304 wide and 144 high.
        double plotWidth = ChartWidth - 2 * ChartPadding;
        double plotHeight = ChartHeight - 2 * ChartPadding;
        // A single crawl sits in the middle.
        double step = reports.Count > 1 ? plotWidth / (reports.Count - 1) : 0;
        // Three crawls give a step of 152 and x values of 8, 160 and 312; a single crawl is drawn
        // at 160.
        double X(int index) => reports.Count > 1 ? ChartPadding + index * step : ChartWidth / 2d;
        // SVG y grows downward, so the value is flipped: max maps to 8, the top of the plot, and 0
        // maps to 152, the axis.
        double Y(double value) => ChartPadding + plotHeight - value / max * plotHeight;

        var svg = new StringBuilder();
        svg.Append(CultureInfo.InvariantCulture,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {ChartWidth} {ChartHeight}\" class=\"chart\" role=\"img\">");
        // The axis runs along the bottom of the plot area, from x 8 to 312 at y 152.
        svg.Append(CultureInfo.InvariantCulture,
            $"<line class=\"axis\" x1=\"{ChartPadding}\" y1=\"{ChartHeight - ChartPadding}\" x2=\"{ChartWidth - ChartPadding}\" y2=\"{ChartHeight - ChartPadding}\"/>");

        foreach (var (key, cssClass) in series)
        {
            // Coordinates are written with at most one decimal and invariant digits, so the comma
            // only ever separates x from y.
            var points = reports.Select((report, index) =>
                string.Create(CultureInfo.InvariantCulture, $"{X(index):0.#},{Y(Read(report.Detail, section, key)):0.#}")).ToList();

            // The class string may hold several names split by a space, such as "pageInternal ok",
            // so the stylesheet can select by type and by status.
            svg.Append($"<polyline class=\"{cssClass}\" fill=\"none\" points=\"{string.Join(' ', points)}\"/>");
            for (int index = 0; index < reports.Count; index++)
            {
                double value = Read(reports[index].Detail, section, key);
                // Each point gets a title child holding its rounded value, which many viewers show
                // as a tooltip.
                svg.Append(CultureInfo.InvariantCulture,
                    $"<circle class=\"{cssClass}\" r=\"2\" cx=\"{X(index):0.#}\" cy=\"{Y(value):0.#}\"><title>{Number(value)}</title></circle>");
            }
        }

        svg.Append("</svg>");
        return svg.ToString();
    }
}
