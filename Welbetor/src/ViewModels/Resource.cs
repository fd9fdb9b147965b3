/*
 * Backs the detail view of one crawled resource. InitializeResource stores the model, clears the
 * three orbital collections and their totals, resets ResourceOrbital's shared ring state and fills
 * the display strings, raising PropertyChanged for each one. UpdateOrbitals then loads the assets,
 * outlinks and inlinks rings from SQLite. For each ring, a count query sets the ring total and
 * overflow flag before a row query fills pooled ResourceOrbital objects. The totals feed
 * UpdatePivotText, which caps the shown counts at MaxOrbitalCount. RepoolOrbitals and Dispose hand
 * the orbitals back to the pool.
 */
using Humanizer;
using Microsoft.Data.Sqlite;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Welbetor.Auxiliary;
using Welbetor.Models;
using Welbetor.Utils;
using Math = System.Math;

namespace Welbetor.ViewModels;

public class Resource : INotifyPropertyChanged, IDisposable
{
    public string DisplayTitle { get; set; } = "";
    public string DisplayLabel { get; set; } = "";
    public string DisplayUrl { get; set; } = "";
    public string DisplayStatus { get; set; } = "";
    public string DisplayTime { get; set; } = "";
    public string DisplaySize { get; set; } = "";
    public string DisplayRedirect { get; set; } = "";
    public string DisplayType { get; set; } = "";
    public string DisplayHeaders { get; set; } = "";
    public string DisplayPivotAssetsNote { get; set; } = "";
    public string DisplayPivotInlinksNote { get; set; } = "";
    public string DisplayPivotOutlinksNote { get; set; } = "";
    /// <summary>
    /// The bytes that came over the wire, empty when the crawl did not learn them.
    /// </summary>
    public string DisplayTransferred { get; set; } = "";
    /// <summary>
    /// The addresses the request was redirected through, in order, ending where it landed.
    /// </summary>
    public List<string> DisplayRedirectChain { get; set; } = [];
    /// <summary>
    /// The linked services' values for this resource, a service a group.
    /// </summary>
    public List<AuxiliaryDisplayService> DisplayAuxiliary { get; set; } = [];
    /// <summary>
    /// The stored body: the document's text, or the HTML of a page.
    /// </summary>
    public string FulltextBody { get; set; } = "";
    /// <summary>
    /// Any non-empty body counts as stored, whatever the resource type.
    /// </summary>
    public bool HasStoredDocument => FulltextBody != string.Empty;
    /// <summary>
    /// Only pages are treated as HTML; with no resource loaded this is false.
    /// </summary>
    public bool StoredDocumentIsHtml => resource?.Type == ResourceType.Page;
    /// <summary>
    /// The file extension the stored body is saved under, null where it is only text.
    /// </summary>
    public string? StoredDocumentExtension => resource?.Type switch
    {
        ResourceType.Page => "html",
        ResourceType.CSS => "css",
        ResourceType.Script => "js",
        ResourceType.Feed or ResourceType.Sitemap => "xml",
        _ => null
    };
    /// <summary>
    /// Splits the header block into one entry per line, trimmed, with blank lines dropped.
    /// </summary>
    public IEnumerable<string> DisplayHeadersLines => DisplayHeaders.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public ICommand SearchInlinksCommand { get; protected set; }
    public ICommand SearchOutlinksCommand { get; protected set; }
    public ICommand SearchAssetsCommand { get; protected set; }

    /// <summary>
    /// Set by InitializeResource; every method that reads it returns early or yields an empty value
    /// while it is null.
    /// </summary>
    private Welbetor.Models.Resource resource = null;
    /// <summary>
    /// Set only by the two-argument InitializeResource; while it is null, both orbital queries
    /// return empty lists.
    /// </summary>
    private Welbetor.Models.Project project = null;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Each ring holds at most MaxOrbitalCount orbitals, taken from orbitalPool, while the matching
    /// total below holds the full count from the count query.
    /// </summary>
    public RangeObservableCollection<ResourceOrbital> AssetOrbitals = new RangeObservableCollection<ResourceOrbital>();
    public RangeObservableCollection<ResourceOrbital> OutlinksOrbitals = new RangeObservableCollection<ResourceOrbital>();
    public RangeObservableCollection<ResourceOrbital> InlinksOrbitals = new RangeObservableCollection<ResourceOrbital>();
    /// <summary>
    /// Written by CountOrbitalsFromQuery and zeroed by InitializeResource; UpdatePivotText compares
    /// them with MaxOrbitalCount.
    /// </summary>
    public uint AssetOrbitalsTotal = 0;
    public uint OutlinksOrbitalsTotal = 0;
    public uint InlinksOrbitalsTotal = 0;
    public bool NonSuccess { get; set; } = false;
    public uint DisplayPivotAssetsCount { get; set; } = 0;
    public uint DisplayPivotInlinksCount { get; set; } = 0;
    public uint DisplayPivotOutlinksCount { get; set; } = 0;
    public uint MaxOrbitalCount = 100;
    public string NavigableUrl
    {
        get
        {
            if (resource == null)
            {
                return "";
            }

            // Returns the absolute form of the model's Url, which can differ from the Href shown
            // in DisplayUrl.
            return resource.Url.AbsoluteUri;
        }
    }

    public Models.Resource CurrentResource
    {
        get { return this.resource; }
    }

    public Welbetor.Models.Project CurrentProject
    {
        get { return this.project; }

    }

    /// <summary>
    /// Orbitals are taken from this pool in AddOrbitalsFromQuery and handed back in RepoolOrbitals;
    /// the lambda builds a blank orbital.
    /// </summary>
    private readonly Pool<ResourceOrbital> orbitalPool = new Pool<ResourceOrbital>(() => { return new ResourceOrbital(); });

    public Resource()
    {
        SearchInlinksCommand = new DelegateCommand(ExecuteSearchInlinks);
        SearchOutlinksCommand = new DelegateCommand(ExecuteSearchOutlinks);
        SearchAssetsCommand = new DelegateCommand(ExecuteSearchAssets);
    }

    public void ExecuteSearchInlinks(object param)
    {

    }
    public void ExecuteSearchOutlinks(object param)
    {

    }
    public void ExecuteSearchAssets(object param)
    {

    }


    /// <summary>
    /// Stores the project first, because the orbital queries need its Id, then runs the
    /// single-argument overload.
    /// </summary>
    public async Task InitializeResource(Welbetor.Models.Project project, Welbetor.Models.Resource resource)
    {
        this.project = project;
        await InitializeResource(resource);
    }

    /// <summary>
    /// Collections and totals are cleared before the new resource is stored. UpdatePivotText
    /// therefore shows "No results." for every ring until the counts arrive. ResourceOrbital.Reset
    /// restarts the shared ring counters so the new resource's orbitals alternate from the start.
    /// </summary>
    public async Task InitializeResource(Welbetor.Models.Resource resource)
    {
        AssetOrbitals.Clear();
        OutlinksOrbitals.Clear();
        InlinksOrbitals.Clear();
        this.resource = resource;
        AssetOrbitalsTotal = 0;
        InlinksOrbitalsTotal = 0;
        OutlinksOrbitalsTotal = 0;
        UpdatePivotText();
        ResourceOrbital.Reset();
        await UpdateDisplayText();
    }


    /// <summary>
    /// Each pivot count is the ring total capped at MaxOrbitalCount. The note depends on the total:
    /// 1,234 assets gives "Found 1,234 assets. Displaying first 100.", zero gives "No results.",
    /// and 1 to 100 leaves the note empty. The {0:n0} format puts in the culture's thousands
    /// separator.
    /// </summary>
    public void UpdatePivotText()
    {
        DisplayPivotAssetsCount = Math.Min(AssetOrbitalsTotal, MaxOrbitalCount);
        DisplayPivotInlinksCount = Math.Min(InlinksOrbitalsTotal, MaxOrbitalCount);
        DisplayPivotOutlinksCount = Math.Min(OutlinksOrbitalsTotal, MaxOrbitalCount);
        DisplayPivotAssetsNote = string.Empty;
        if (AssetOrbitalsTotal > MaxOrbitalCount)
        {
            DisplayPivotAssetsNote = $"Found {String.Format("{0:n0}", AssetOrbitalsTotal)} assets. Displaying first {MaxOrbitalCount}.";
        }
        else if (AssetOrbitalsTotal == 0)
        {
            DisplayPivotAssetsNote = $"No results.";
        }
        DisplayPivotInlinksNote = string.Empty;
        if (InlinksOrbitalsTotal > MaxOrbitalCount)
        {
            DisplayPivotInlinksNote = $"Found {String.Format("{0:n0}", InlinksOrbitalsTotal)} links. Displaying first {MaxOrbitalCount}.";
        }
        else if (InlinksOrbitalsTotal == 0)
        {
            DisplayPivotInlinksNote = $"No results.";
        }
        DisplayPivotOutlinksNote = string.Empty;
        if (OutlinksOrbitalsTotal > MaxOrbitalCount)
        {
            DisplayPivotOutlinksNote = $"Found {String.Format("{0:n0}", OutlinksOrbitalsTotal)} links. Displaying first {MaxOrbitalCount}.";
        }
        else if (OutlinksOrbitalsTotal == 0)
        {
            DisplayPivotOutlinksNote = $"No results.";
        }
        NotifyPropertyChanged(nameof(DisplayPivotAssetsCount));
        NotifyPropertyChanged(nameof(DisplayPivotInlinksCount));
        NotifyPropertyChanged(nameof(DisplayPivotOutlinksCount));
        NotifyPropertyChanged(nameof(DisplayPivotAssetsNote));
        NotifyPropertyChanged(nameof(DisplayPivotInlinksNote));
        NotifyPropertyChanged(nameof(DisplayPivotOutlinksNote));
    }

    /// <summary>
    /// Does nothing when no resource is loaded; otherwise the model does the marking.
    /// </summary>
    public async Task MarkFixed()
    {
        if (resource == null)
        {
            return;
        }
        await resource.MarkAsFixed();
    }

    public async Task UpdateDisplayText()
    {
        // Without a resource, every display string keeps its previous value.
        if (resource == null)
        {
            return;
        }
        Stopwatch sw1 = new Stopwatch();
        sw1.Start();
        DisplayTitle = resource.TruncatedName;
        DisplayLabel = resource.ResourceTypeLabel;
        DisplayUrl = resource.Href;
        // A status of 300 or above counts as non-success only when robots did not exclude the
        // resource.
        NonSuccess = resource.Status >= 300 && resource.NoRobots == false;
        DisplayStatus = resource.NoRobots == false ? resource.Status.ToString() : "Robots Excluded";
        DisplayType = resource.Type.ToString();
        DisplayRedirect = resource.Redirect ? $"{resource.Url.AbsoluteUri}" : "n/a";
        // A redirected resource whose stored status is still 301 or 302 is reported as failed in
        // place of its landing address.
        if (resource.Redirect)
        {
            if (resource.Status == 301 || resource.Status == 302)
            {
                DisplayRedirect = "Failed. Insecure or infinite.";
            }
        }
        if (resource.Time == 0)
        {
            DisplayTime = "0 seconds";
        }
        else
        {
            // Time is in milliseconds: 1234 becomes "1.234 seconds", and 500 becomes ".5 seconds"
            // because the "#" placeholder prints no leading zero.
            DisplayTime = ((float)resource.Time / 1000).ToString("#.###") + " seconds";
        }

        // Sizes above one million bytes are shown in megabytes, others in kilobytes, and the
        // result is lowercased so the unit reads "mb" or "kb".
        if (resource.Size > 1000 * 1000)
        {
            DisplaySize = resource.Size.Bytes().ToString("MB").ToLower();
        }
        else
        {
            DisplaySize = resource.Size.Bytes().ToString("KB").ToLower();
        }

        NotifyPropertyChanged(nameof(NonSuccess));
        NotifyPropertyChanged(nameof(DisplayTitle));
        NotifyPropertyChanged(nameof(DisplayLabel));
        NotifyPropertyChanged(nameof(DisplayUrl));
        NotifyPropertyChanged(nameof(DisplayStatus));
        NotifyPropertyChanged(nameof(DisplayType));
        NotifyPropertyChanged(nameof(DisplayTime));
        NotifyPropertyChanged(nameof(DisplaySize));
        NotifyPropertyChanged(nameof(DisplayRedirect));
        NotifyPropertyChanged(nameof(NavigableUrl));

        // Transferred is 0 when the server's byte count was not learned.
        DisplayTransferred = resource.Transferred > 0 ? resource.Transferred.Bytes().ToString(resource.Transferred > 1000 * 1000 ? "MB" : "KB").ToLower() : string.Empty;
        NotifyPropertyChanged(nameof(DisplayTransferred));

        // The redirect store returns chains keyed by resource id; when this resource has no entry,
        // the chain is an empty list.
        var redirects = await new ResourcesRedirects().FilterByResources([resource.Id]);
        DisplayRedirectChain = redirects.TryGetValue(resource.Id, out var chain) ? chain.Select(step => step.Url.AbsoluteUri).ToList() : [];
        NotifyPropertyChanged(nameof(DisplayRedirectChain));

        // A fresh list is built each time, so groups from a previously shown resource do not carry
        // over.
        DisplayAuxiliary = [];
        var auxiliaries = await new ResourcesAuxiliary().FilterByResources([resource.Id]);
        // At most two groups are added: search, shown when there is search or inspection data, and
        // analytics.
        if (auxiliaries.TryGetValue(resource.Id, out var auxiliary))
        {
            if (auxiliary.HasSearch || auxiliary.HasInspection)
            {
                DisplayAuxiliary.Add(new AuxiliaryDisplayService(Services.Glyph(auxiliary.SearchFamilyService), Services.Name(auxiliary.SearchFamilyService), AuxiliaryRows(auxiliary, AuxiliaryFamily.Search)));
            }
            if (auxiliary.HasAnalytics)
            {
                DisplayAuxiliary.Add(new AuxiliaryDisplayService(Services.Glyph(auxiliary.AnalyticsService), Services.Name(auxiliary.AnalyticsService), AuxiliaryRows(auxiliary, AuxiliaryFamily.Analytics)));
            }
        }
        NotifyPropertyChanged(nameof(DisplayAuxiliary));

        FulltextBody = await resource.GetBodyFromFulltext();
        NotifyPropertyChanged(nameof(FulltextBody));

        DisplayHeaders = await resource.GetHeadersFromFulltext();
        // Empty headers are replaced with placeholder text. That text has no "content-length", so
        // the check below still adds its note for zero-size assets.
        DisplayHeaders = DisplayHeaders != string.Empty ? DisplayHeaders : "headers not provided or robots excluded";
        NotifyPropertyChanged(nameof(DisplayHeaders));
        // A zero size for an asset is explained as a missing content-length header, but only when
        // the header text does not mention one.
        if (resource.Collection == ResourceCollection.Asset && resource.Size == 0 && !DisplayHeaders.ToLower().Contains("content-length"))
        {
            DisplaySize += "; content-length not provided";
            NotifyPropertyChanged(nameof(DisplaySize));
        }
    }

    /// <summary>
    /// The family's fields that hold a value for the resource, as "synopsis: value".
    /// </summary>
    private static List<KeyValuePair<string, string>> AuxiliaryRows(ResourceAuxiliary auxiliary, AuxiliaryFamily family)
    {
        // Keeps the order of Fields.All, takes only fields of the given family, and drops any
        // field whose value for this resource is an empty string.
        return Fields.All
            .Where(field => field.Family == family)
            .Select(field => KeyValuePair.Create(field.Synopsis, Fields.GetValue(auxiliary, field.Key)))
            .Where(row => row.Value != string.Empty)
            .ToList();
    }

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Reads the first column of the first row as the count, and leaves it 0 when there are no
    /// rows. The column is read as Int32 and cast to uint.
    /// </summary>
    private async Task<uint> CountOrbitalsFromQuery(SqliteCommand countCommand, ResourceOrbitalRing ring)
    {
        // Count available orbitals.
        uint count = 0;
        using (SqliteDataReader reader = await countCommand.ExecuteReaderAsync())
        {
            if (reader.HasRows)
            {
                while (await reader.ReadAsync())
                {
                    count = (uint)reader.GetInt32(0);
                    break;
                }
            }
            reader.Close();
        }
        // The ring decides which total is set: Inner is assets, Middle is outlinks, Outer is
        // inlinks. The overflow thresholds are 15, 30 and 50. These static flags must be set
        // before AddOrbitalsFromQuery, because PopulatePooledObject reads them to place each
        // orbital.
        switch (ring)
        {
            case ResourceOrbitalRing.Inner:
                AssetOrbitalsTotal = count;
                ResourceOrbital.InnerRingOverflow = count > 15;
                break;
            case ResourceOrbitalRing.Middle:
                OutlinksOrbitalsTotal = count;
                ResourceOrbital.MiddleRingOverflow = count > 30;
                break;
            case ResourceOrbitalRing.Outer:
                InlinksOrbitalsTotal = count;
                ResourceOrbital.OuterRingOverflow = count > 50;
                break;
        }
        UpdatePivotText();
        return count;
    }
    /// <summary>
    /// Column positions 0 to 6 must match the SELECT lists in both orbital queries: Id, Name, Href,
    /// Url, Type, Status, NoRobots.
    /// </summary>
    private async Task AddOrbitalsFromQuery(SqliteCommand queryCommand, List<ResourceOrbital> resourceOrbitals, ResourceOrbitalRing ring)
    {
        using (SqliteDataReader reader = await queryCommand.ExecuteReaderAsync())
        {
            if (reader.HasRows)
            {
                while (await reader.ReadAsync())
                {
                    ResourceOrbital av = orbitalPool.GetObject();
                    uint id = (uint)reader.GetInt32(0);
                    string name = reader.GetString(1);
                    string href = reader.GetString(2);
                    string url = reader.GetString(3);
                    Welbetor.Models.ResourceType type = (Welbetor.Models.ResourceType)reader.GetInt32(4);
                    int status = reader.GetInt32(5);
                    // Any positive NoRobots value counts as excluded.
                    bool norobots = reader.GetInt32(6) > 0 ? true : false;
                    av.PopulatePooledObject(ring, id, name, href, url, type, status, norobots);
                    resourceOrbitals.Add(av);
                }
            }
            reader.Close();
        }
    }

    /// <summary>
    /// Finds the project's resources whose Href is in the given list, such as the assets or links
    /// of the current page. It returns an empty list when no project is set or no usable href
    /// remains.
    /// </summary>
    public async Task<List<ResourceOrbital>> ResourceOrbitalsByHrefs(ResourceOrbitalRing ring, string[] hrefs)
    {
        List<ResourceOrbital> resourceOrbitals = new List<ResourceOrbital>();

        if (project == null)
        {
            return resourceOrbitals;
        }

        // Null and empty hrefs are dropped before any parameter is built.
        hrefs = hrefs.Where(x => !string.IsNullOrEmpty(x)).ToArray();

        // Open connection to database.
        SqliteConnection connection = await Welbetor.Models.Database.Instance.GetPooledConnection();

        // Build SQL to count.
        string sqlCount = @"";
        // The empty SQL is a starting value; CommandText is set below once the parameter count is
        // known.
        SqliteCommand countCommand = Welbetor.Models.Database.Instance.GetPooledCommand(connection, sqlCount);
        countCommand.Parameters.AddWithValue("@project", project.Id);
        // @project already takes one parameter slot. When the hrefs would push past
        // Database.MaxParameters, they go into a temporary table and are matched by subquery, so
        // the count still covers every href.
        if (hrefs.Length > Welbetor.Models.Database.MaxParameters - 1)
        {
            string temporaryTable = "LinkedFromTemporary_ResourceOrbitalsByHrefs";
            Welbetor.Models.Database.Instance.BuildSimpleTemporaryTable(
                connection,
                temporaryTable,
                hrefs.ToList()
            );
            countCommand.CommandText = @"
                SELECT COUNT(Id)
                FROM Resources
                WHERE Project = @project
                AND Href IN (SELECT Item FROM " + temporaryTable + @")";
        }
        else
        {
            // Each href gets its own named parameter, @href0, @href1 and so on, joined into the IN
            // list.
            string[] strHref = new string[hrefs.Length];
            for (int i = 0; i < strHref.Length; i++)
            {
                string paraName = $"@href{i}";
                strHref[i] = paraName;
                countCommand.Parameters.AddWithValue(paraName, hrefs[i]);
            }
            countCommand.CommandText = @"
                    SELECT COUNT(Id)
                    FROM Resources
                    WHERE Project = @project
                    AND Href IN (" + string.Join(", ", strHref) + @")
                ;"
            ;
        }
        // Counting first sets the ring total and overflow flag, which the orbitals populated below
        // depend on.
        await CountOrbitalsFromQuery(countCommand, ring);
        Welbetor.Models.Database.Instance.PutPooledCommand(countCommand);


        // Take truncated list of hrefs from our full sets
        // to match within relationships table.
        string sqlQuery = @"";
        SqliteCommand queryCommand = Welbetor.Models.Database.Instance.GetPooledCommand(connection, sqlQuery);
        // Only the first MaxParameters - 2 hrefs are matched for the rows, so the listed orbitals can
        // come from a subset of what the count covered.
        if (hrefs.Length > Welbetor.Models.Database.MaxParameters - 2)
        {
            List<string> t = hrefs.ToList();
            hrefs = t.GetRange(0, Welbetor.Models.Database.MaxParameters - 2).ToArray();
        }
        // Build SQL.
        string[] strHref2 = new string[hrefs.Length];
        bool hrefSearch = false;
        for (int i = 0; i < hrefs.Length; i++)
        {
            // Whitespace-only hrefs get no parameter and leave a null slot in strHref2; the Where
            // in the command text drops those slots.
            if (hrefs[i].Trim() != string.Empty)
            {
                strHref2[i] = $"@href{i}";
                queryCommand.Parameters.AddWithValue(strHref2[i], hrefs[i]);
                hrefSearch = true;
            }
        }
        // If every href was blank, the connection and command go back to their pools and no row
        // query runs, although the count query has already set the total.
        if (hrefSearch == false)
        {
            Welbetor.Models.Database.Instance.PutPooledConnection(connection);
            Welbetor.Models.Database.Instance.PutPooledCommand(queryCommand);
            return resourceOrbitals;
        }
        queryCommand.Parameters.AddWithValue("@project", project.Id);
        queryCommand.Parameters.AddWithValue("@limit", MaxOrbitalCount);
        // Build command.
        queryCommand.CommandText =
@"  
                SELECT Id, Name, Href, Url, Type, Status, NoRobots
                FROM Resources
                WHERE Href IN (" + string.Join(", ", strHref2.Where(x => x != null)) + @")
                    AND Project = @project
                ORDER BY Type DESC, Status DESC
                LIMIT @limit
            ;";

        await AddOrbitalsFromQuery(queryCommand, resourceOrbitals, ring);
        Welbetor.Models.Database.Instance.PutPooledConnection(connection);
        Welbetor.Models.Database.Instance.PutPooledCommand(queryCommand);

        return resourceOrbitals;
    }

    /// <summary>
    /// Finds inlinks: resources in the project whose full-text Links or Assets column contains this
    /// href. The same MATCH expression drives both the count and the rows.
    /// </summary>
    public async Task<List<ResourceOrbital>> ResourceOrbitalsByReference(ResourceOrbitalRing ring, string href)
    {
        List<ResourceOrbital> resourceOrbitals = new List<ResourceOrbital>();

        if (project == null)
        {
            return resourceOrbitals;
        }

        // Open connection to database.
        SqliteConnection connection = await Welbetor.Models.Database.Instance.GetPooledConnection();

        Stopwatch sw = new Stopwatch();
        sw.Start();

        // The href is wrapped in angle brackets and quoted as a phrase inside the full-text query;
        // the project id is matched through the Project column.
        string match = $"(Project: {this.project.Id} AND ((Links:\"<{href}>\") OR (Assets:\"<{href}>\")))";

        string sqlCount = $@"
                SELECT COUNT(*)
                FROM ResourcesFullText
                WHERE ResourcesFullText MATCH @match
            ;"
        ;
        SqliteCommand countCommand = Welbetor.Models.Database.Instance.GetPooledCommand(connection, sqlCount);
        countCommand.Parameters.AddWithValue("@match", match);
        await CountOrbitalsFromQuery(countCommand, ring);
        sw.Restart();
        Welbetor.Models.Database.Instance.PutPooledCommand(countCommand);

        // Rows come straight from the full-text table ordered by status, highest first, limited to
        // MaxOrbitalCount.
        string sqlQuery = @"
                SELECT Id, Name, Href, Url, Type, Status, NoRobots
                FROM ResourcesFullText
                WHERE ResourcesFullText MATCH @match
                ORDER BY Status DESC
                LIMIT @limit
                
            ;";

        SqliteCommand queryCommand = Welbetor.Models.Database.Instance.GetPooledCommand(connection, sqlQuery);
        queryCommand.Parameters.AddWithValue("@match", match);
        queryCommand.Parameters.AddWithValue("@limit", MaxOrbitalCount);
        await AddOrbitalsFromQuery(queryCommand, resourceOrbitals, ring);
        Welbetor.Models.Database.Instance.PutPooledConnection(connection);
        Welbetor.Models.Database.Instance.PutPooledCommand(queryCommand);

        return resourceOrbitals;

    }

    /// <summary>
    /// Takes the loaded resource and populates the initial Orbitals View Models.
    /// </summary>
    public async Task UpdateOrbitals()
    {
        // Fills the rings in order: assets, outlinks, then inlinks. Each ring's collection is
        // replaced in one Clear and AddRange after its query finishes.
        if (resource == null)
        {
            return;
        }

        await Task.Delay(100);

        Stopwatch sw1 = new Stopwatch();
        Stopwatch sw2 = new Stopwatch();
        sw1.Start();
        sw2.Start();
        // Asset hrefs come from the stored full-text record and go to the inner ring.
        string[] assetHrefs = await resource.GetAssetsFromFulltext();
        List<ResourceOrbital> assetOrbitals = await ResourceOrbitalsByHrefs(ResourceOrbitalRing.Inner, assetHrefs);
        AssetOrbitals.Clear();
        AssetOrbitals.AddRange(assetOrbitals);
        sw1.Restart();

        // The page's own links go to the middle ring.
        string[] outlinks = await resource.GetLinksFromFulltext();
        List<ResourceOrbital> outlinksOrbitals = await ResourceOrbitalsByHrefs(ResourceOrbitalRing.Middle, outlinks);
        OutlinksOrbitals.Clear();
        OutlinksOrbitals.AddRange(outlinksOrbitals);
        sw1.Restart();

        // Inlinks are found by searching other resources for this resource's Href, not by reading
        // a list of hrefs.
        List<ResourceOrbital> inlinksOrbitals = await ResourceOrbitalsByReference(ResourceOrbitalRing.Outer, resource.Href);
        ResourceOrbital.OuterRingOverflow = inlinksOrbitals.Count > 50;
        InlinksOrbitals.Clear();
        InlinksOrbitals.AddRange(inlinksOrbitals);
    }

    /// <summary>
    /// Hands every orbital in the three rings back to orbitalPool, then empties the rings, so later
    /// queries reuse those objects.
    /// </summary>
    public void RepoolOrbitals()
    {
        List<ObservableCollection<ResourceOrbital>> collections = new List<ObservableCollection<ResourceOrbital>>();
        collections.Add(this.AssetOrbitals);
        collections.Add(this.OutlinksOrbitals);
        collections.Add(this.InlinksOrbitals);

        foreach (ObservableCollection<ResourceOrbital> collection in collections)
        {
            foreach (ResourceOrbital ro in collection)
            {
                orbitalPool.PutObject(ro);
            }
            collection.Clear();
        }
    }

    public void Dispose()
    {
        // Orbitals are repooled before the model resource is disposed and the references are
        // dropped.
        RepoolOrbitals();
        if (this.resource != null)
        {
            this.resource.Dispose();
            this.resource = null;
        }
        project = null;
        GC.SuppressFinalize(this);
    }
}
