/*
 * View model for one project's crawl panel, with a list of its completed crawls. `SetProject`
 * swaps the project and raises change events for the title, URL and both status icons so bound
 * views refresh. `GetHistory` rebuilds `History` from the project's crawl rows. `NotifyNetwork`
 * lets callers raise the network icon's change event when connectivity changes. `Dispose` drops
 * the project and the history.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Welbetor.Auxiliary;
using Welbetor.Crawler;
using Welbetor.Models;
using Welbetor.Utils;

namespace Welbetor.ViewModels;

public class CrawlHistoryItem(string name, DateTimeOffset modified)
{
    public string  Name { get; set; } = name;
    public int     Value { get; set; }
    public DateTimeOffset Modified { get; set; } = modified;
}

public class CrawlDistributionItem(string name, int value)
{
    public string Name { get; set; } = name;
    public int    Value { get; set; } = value;
}

public class Crawl : INotifyPropertyChanged, IDisposable
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public Project?                           Project { get; private set; }

    public List<CrawlHistoryItem> History { get; set; } = [];

    public Crawl()
    {
        Project = null;
    }

    public string DisplayTitle => Project?.Name ?? string.Empty;

    public string DisplayUrl => Project?.GetDisplayUrl() ?? string.Empty;

    public ProjectIconStatus CrawlerStatus => ProjectIconStatus.Ok;

    /// <summary>
    /// Read fresh from the shared network singleton on each get.
    /// </summary>
    public ProjectIconStatus NetworkStatus =>
        NetworkStatusInformation.Instance.IsInternetAvailable ? ProjectIconStatus.Ok : ProjectIconStatus.Error;

    public void SetProject(Project? project)
    {
        Project = project;
        NotifyPropertyChanged(nameof(DisplayTitle));
        NotifyPropertyChanged(nameof(DisplayUrl));
        NotifyPropertyChanged(nameof(CrawlerStatus));
        NotifyPropertyChanged(nameof(NetworkStatus));
    }

    public void NotifyNetwork() => NotifyPropertyChanged(nameof(NetworkStatus));

    /// <summary>
    /// Does nothing when no project is set, which leaves any earlier History in place.
    /// </summary>
    public async Task GetHistory()
    {
        if (Project == null)
        {
            return;
        }

        var crawlsTable = new Crawls();
        var data        = await crawlsTable.FilterByProject(Project.Id, CrawlCompleteStatus.Any, false);
        // Reverses the order in which `FilterByProject` returned the rows before History is
        // filled.
        data.Reverse();

        // Cleared before filling so repeated calls replace the list rather than append to it.
        History.Clear();

        foreach(var row in data)
        {
            // Crawls that have not completed are left out of the history.
            if( row.Complete)
            {
                var modified = row.Modified.ToLocalTime();
                // The label puts the date and the 12-hour time on two lines, so 14:05 local time
                // shows as 02:05 followed by the culture's PM designator.
                History.Add( new CrawlHistoryItem( modified.ToString("yyyy-MM-dd\nhh:mm tt"), modified));
            }
        }
        
    }

    public void Dispose()
    {
        Project = null;
        History.Clear();
        GC.SuppressFinalize(this);
    }

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
