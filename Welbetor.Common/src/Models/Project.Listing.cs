namespace Welbetor.Models;

/// <summary>
/// What the project list shows beside each project: the robots.txt rules kept with it and its
/// icon, each fetched once and then read from the row.
/// </summary>
public partial class Project
{
    /// <summary>
    /// The robots.txt rules last stored for the project, read against its URL. Nothing stored
    /// allows everything.
    /// </summary>
    public Robots.Robots GetRobots()
    {
        Robots.Robots robots = new();
        robots.LoadContent(RobotsText ?? string.Empty, Url);
        return robots;
    }

    /// <summary>
    /// Fetches robots.txt again when the stored copy is older than the robots cache keeps one
    /// (ViewModels.SiteRoboto.Ttl) and stores it with the time. True when it was fetched.
    /// </summary>
    public async Task<bool> UpdateRobotsLazy()
    {
        if (RobotsUpdated > DateTimeOffset.UtcNow - ViewModels.SiteRoboto.Ttl)
        {
            return false;
        }

        ViewModels.SiteRoboto site = await ViewModels.Roboto.Instance.GetSiteRoboto(Url);
        string now = DateTime.UtcNow.ToString("o");
        using var connection = await Database.Instance.GetPooledConnection();
        using var updateCommand = Database.Instance.GetPooledCommand(connection,
            "UPDATE Projects SET RobotsText = @text, RobotsUpdated = @now WHERE Id = @id;");
        updateCommand.Parameters.AddWithValue("@text", site.GetRobotsTxt());
        updateCommand.Parameters.AddWithValue("@now", now);
        updateCommand.Parameters.AddWithValue("@id", Id);
        await updateCommand.ExecuteNonQueryAsync();

        RobotsText = site.GetRobotsTxt();
        RobotsUpdated = Iso8601ToDateTime(now);
        return true;
    }

    /// <summary>
    /// Fetches the site's /favicon.ico and stores it as the project's icon. A site without one, or
    /// a file that is no image, leaves the icon empty.
    /// </summary>
    public async Task GetInitialIcon()
    {
        using Crawler.Client client = new(this);
        byte[] bytes = await client.GetContentBytes(new Uri(Url, "/favicon.ico").AbsoluteUri, null);
        if (bytes.Length == 0)
        {
            return;
        }

        try
        {
            await UpdateField("Icon", ProcessIconBytes(bytes));
        }
        catch (ArgumentException)
        {
            // not an image the decoder reads
        }
    }
}
