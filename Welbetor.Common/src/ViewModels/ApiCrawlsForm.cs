using Welbetor.Models;

namespace Welbetor.ViewModels;

/// <summary>
/// State of the crawls form in the API explorer, beside ApiProjectsForm and ApiResourcesForm: the
/// project, which crawls (complete, incomplete or any) and the fields asked for. AddField ignores
/// duplicates, so the list holds each field once.
/// </summary>
public class ApiCrawlsForm : ApiCoreForm
{
    public ApiCrawlsForm()
    {
        fieldDefinitions =
        [
            new KeyValuePair<string, string>("created", "ISO 8601 date/time, crawl started"),
            new KeyValuePair<string, string>("modified", "ISO 8601 date/time, crawl last changed"),
            new KeyValuePair<string, string>("report", "the crawl's report, once complete"),
            new KeyValuePair<string, string>("time", "time the crawl took, in milliseconds"),
        ];
        UpdateProjects().GetAwaiter().GetResult();
    }

    public CrawlCompleteStatus Complete { get; set; } = CrawlCompleteStatus.Any;
}
