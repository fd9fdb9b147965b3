/*
 * Produces export field lists, size estimates and output files for the resources matched by a
 * saved search form in a project. GetEstimate runs the form's query once with a 500-row limit,
 * loads the matched resources by id, and extrapolates the output size from that sample. The
 * extrapolation uses per-type heuristics for WARC and CSV, and Excel derives its figure from the
 * CSV one. Generate does not use the sample; it hands the full query and the chosen fields to
 * Export.GenerateResults.
 */
using Welbetor.Auxiliary;
using Welbetor.Models;
using Welbetor.ViewModels;

namespace Welbetor.Utils;

public class QueryExportSource : IExportSource
{
    /// <summary>
    /// Row limit applied to the estimation search, so estimates read at most this many results.
    /// </summary>
    private const uint   SampleSize           = 500;
    /// <summary>
    /// Bytes added per exported row for each WARC record's fixed part, and the whole estimate when
    /// no sampled item has a counted type.
    /// </summary>
    private const long   WarcBasicEntryEstimate = 700;
    /// <summary>
    /// Fixed average width given to a headers cell in CSV estimates.
    /// </summary>
    private const long   HeadersCellEstimate    = 400;
    /// <summary>
    /// Fields marked as selected by default in GetFields.
    /// </summary>
    private static readonly HashSet<string> defaultFields = ["name", "status", "size", "time", "type"];

    private readonly Project      project;
    private readonly SearchForm   form;
    private readonly bool         auxiliarySearch;
    private readonly bool         auxiliaryAnalytics;

    public bool SupportsWarc
    {
        get { return true; }
    }

    public QueryExportSource(Project project, SearchForm form,
                             bool auxiliarySearch = false,
                             bool auxiliaryAnalytics = false)
    {
        this.project           = project;
        this.form              = form;
        this.auxiliarySearch   = auxiliarySearch;
        this.auxiliaryAnalytics = auxiliaryAnalytics;
    }

    /// <summary>
    /// Lists every resource field Export offers for the auxiliary search and analytics flags,
    /// pre-selecting only the names in defaultFields.
    /// </summary>
    public IReadOnlyList<ExportField> GetFields()
    {
        return Export
              .GetResourceFields(auxiliarySearch, auxiliaryAnalytics)
              .Select(kv => new ExportField(kv.Key, kv.Value,
                                            defaultFields.Contains(kv.Key)))
              .ToList();
    }

    public async Task<ExportEstimate> GetEstimate(ExportFileType fileType,
                                                   IReadOnlyCollection<string> selectedFields)
    {
        var maxResults = Export.GetMaxResults(fileType);
        using var search = new ViewModels.Search();
        search.SetProject(project);
        search.SetSearchLimits(SampleSize);

        var sample = await search.GetResults(
                         form.Query,
                         form.ResourceCollection,
                         form.IncludeExternal,
                         form.IncludeNoRobots,
                         form.SortField,
                         form.SortDirection);

        // Total comes from the search's reported Count, so it can exceed the number of sampled
        // items, and the row count is then capped at the file type's limit.
        var total      = sample.Count;
        var isCapped   = total > maxResults;
        var exportRows = isCapped ? maxResults : total;

        // With no rows nothing is extrapolated; this early return also keeps the sample count
        // non-zero for the divisions in the estimators.
        if (total == 0 || sample.Items.Count == 0)
            return new ExportEstimate(total, exportRows, null, isCapped, maxResults);

        var sampleIds = new List<uint>(sample.Items.Count);
        foreach (var item in sample.Items)
            sampleIds.Add(item.Id);

        // Full resource records supply ResourceTypeLabel and Size, which the search items lack.
        var resources  = new Resources();
        var sampleById = await resources.FilterByIds(sampleIds);

        // WARC, CSV and Excel get a byte estimate; any other file type reports none.
        long? compressedEstimate = fileType switch
        {
            ExportFileType.WarcHtml or ExportFileType.WarcText
                => EstimateWarcBytes(fileType, sample, sampleById, exportRows),
            ExportFileType.Csv   => EstimateCsvBytes(sample, sampleById, selectedFields, exportRows),
            ExportFileType.Excel => ExcelSizeModel.FromCsvBytes(
                                        EstimateCsvBytes(sample, sampleById, selectedFields, exportRows)),
            _ => null
        };

        return new ExportEstimate(total, exportRows, compressedEstimate, isCapped, maxResults);
    }

    /// <summary>
    /// The selected fields are copied into a HashSet because GenerateResults takes a set, and the
    /// form's query settings are passed through unchanged.
    /// </summary>
    public async Task<string> Generate(ExportFileType fileType,
                                       IReadOnlyCollection<string> selectedFields)
    {
        var export        = new Export();
        var selectedSet   = new HashSet<string>();
        foreach (var f in selectedFields)
            selectedSet.Add(f);

        return await export.GenerateResults(
            project,
            form.Query,
            form.ResourceCollection,
            form.IncludeExternal,
            form.IncludeNoRobots,
            form.SortField,
            form.SortDirection,
            fileType,
            selectedSet);
    }

    /// <summary>
    /// Example: 100 sampled items, 40 of them html averaging 20,000 bytes, 1,000 export rows:
    /// round(0.4 × 1000) × 20,000 + 1,000 × 700 = 8,700,000 bytes, or 1,450,000 for WarcText.
    /// </summary>
    private static long EstimateWarcBytes(ExportFileType fileType,
                                           SearchResults sample,
                                           IReadOnlyDictionary<uint, Models.Resource> sampleById,
                                           uint exportRows)
    {
        long totalSampleBytes = 0;
        var sampleCount       = 0;

        foreach (var item in sample.Items)
        {
            // Sampled items whose resource was not returned are skipped, yet they still count in
            // the ratio's denominator below.
            if (!sampleById.TryGetValue(item.Id, out var resource))
                continue;

            switch (resource.ResourceTypeLabel)
            {
                case "html" or "text":
                    totalSampleBytes += resource.Size;
                    sampleCount++;
                    break;
                // Office and PDF types contribute a tenth of their stored size; any other label
                // adds nothing and lowers the ratio.
                case "pdf" or "doc" or "sheet" or "deck":
                    totalSampleBytes += resource.Size / 10;
                    sampleCount++;
                    break;
            }
        }

        if (sampleCount == 0)
            return exportRows * WarcBasicEntryEstimate;

        var avgBytes  = totalSampleBytes / sampleCount;
        var htmlRatio = (double)sampleCount / sample.Items.Count;
        // Only the sampled share of rows gets the average body size, while every row gets the
        // fixed record overhead.
        var totalRaw  = (int)Math.Round(htmlRatio * exportRows) * avgBytes
                      + (long)exportRows * WarcBasicEntryEstimate;

        // Text-only WARC is assumed to be a sixth of the HTML size.
        return fileType == ExportFileType.WarcText ? totalRaw / 6 : totalRaw;
    }

    /// <summary>
    /// Example: average URL 60 characters, fields name (average 30) and size: 8 + 60 + 31 + 10 =
    /// 109 bytes per row, so 1,000 rows give 109,000.
    /// </summary>
    private static long EstimateCsvBytes(SearchResults sample,
                                          IReadOnlyDictionary<uint, Models.Resource> sampleById,
                                          IReadOnlyCollection<string> selectedFields,
                                          uint exportRows)
    {
        var n          = sample.Items.Count;
        var urlBytes   = 0L;
        var nameBytes  = 0L;
        var textBytes  = 0L;

        foreach (var item in sample.Items)
        {
            // Lengths are character counts, not encoded bytes.
            urlBytes += item.Href?.Length ?? 0;
            if (selectedFields.Contains("name"))
                nameBytes += item.Name?.Length ?? 0;
            // Body sizes are summed only when a text column is selected, since no other field uses
            // them.
            if (selectedFields.Contains("content") || selectedFields.Contains("markdown"))
            {
                if (sampleById.TryGetValue(item.Id, out var r))
                {
                    switch (r.ResourceTypeLabel)
                    {
                        case "html" or "text":
                            textBytes += r.Size;
                            break;
                        case "pdf" or "doc" or "sheet" or "deck":
                            textBytes += r.Size / 10;
                            break;
                    }
                }
            }
        }

        // Every row starts with a fixed 8 bytes plus the average URL length, whether or not a URL
        // field is selected.
        var bytes = 8L + urlBytes / n;

        foreach (var field in selectedFields)
        {
            var avgWidth = field switch
            {
                "name"           => nameBytes / n,
                "content"        => textBytes / n,
                "markdown"       => textBytes / n / 6,
                "headers"        => HeadersCellEstimate,
                "created" or "modified" => 25L,
                "size" or "origin"      => 9L,
                _ when Fields.IsAuxiliary(field) => Fields.ExportWidth(field, urlBytes / n),
                _                               => 6L
            };
            bytes += avgWidth + 1; // +1 for comma/newline separator
        }

        return bytes * exportRows;
    }
}
