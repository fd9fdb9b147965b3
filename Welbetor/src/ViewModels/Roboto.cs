/*
 * A single process-wide cache of robots.txt state per host, keyed by scheme and authority, so
 * every URL on a host shares one SiteRoboto. Each lookup calls Freshen, which reloads the file
 * only when it is stale. IsCrawlable checks a URL's path against the "welbetor" agent. Once the
 * cache holds more than MaxHistory hosts, entries not accessed within SiteRoboto.Ttl are removed.
 */
using System.Collections.Concurrent;
using Welbetor.Events;

namespace Welbetor.ViewModels;

public class Roboto
{
    private static readonly Roboto SingletonInstance = new Roboto();
    private static readonly uint MaxHistory = 200;
    private ConcurrentDictionary<string, SiteRoboto> robotos = new ConcurrentDictionary<string, SiteRoboto>();

    public Roboto()
    {

    }

    public static Roboto Instance
    {
        get
        {
            return SingletonInstance;
        }
    }

    /// <summary>
    /// Public method to load a Robots stack for the given url.
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    public async Task<SiteRoboto> GetSiteRoboto(Uri url)
    {
        Uri host = new Uri($"{url.Scheme}://{url.Authority}");

        SiteRoboto? roboto;

        robotos.TryGetValue(host.AbsoluteUri, out roboto);

        if (roboto != null)
        {
            await roboto.Freshen();
        }
        else
        {
            // A new entry is freshened, and so loads its robots.txt, before it is stored.
            roboto = new SiteRoboto(host);
            await roboto.Freshen();
            robotos.GetOrAdd(host.AbsoluteUri, roboto);
        }

        // If we've exceeded history, delete the entries
        // that have gone stale.
        if (robotos.Count > MaxHistory)
        {
            foreach (KeyValuePair<string, SiteRoboto> pair in robotos)
            {
                if (pair.Value.Accessed < DateTimeOffset.UtcNow - SiteRoboto.Ttl)
                {
                    SiteRoboto? containedSiteRobot;
                    robotos.TryRemove(pair.Key, out containedSiteRobot);
                    if (containedSiteRobot != null)
                    {
                        containedSiteRobot.Dispose();
                    }
                }
            }
        }
        return roboto;
    }

    /// <summary>
    /// Only the path is checked, not the query. If the rules throw UriFormatException on it, the
    /// answer for "/" is used instead.
    /// </summary>
    public async Task<bool> IsCrawlable(Uri url)
    {
        SiteRoboto roboto = await this.GetSiteRoboto(url);
        string path = url.AbsolutePath;
        bool answer = false;

        try
        {
            answer = roboto.Robots.Allowed(path, "welbetor");
        }
        catch (UriFormatException)
        {
            answer = roboto.Robots.Allowed("/", "welbetor");
        }

        return answer;
    }
}
