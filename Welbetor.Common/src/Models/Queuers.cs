#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Welbetor.Models;

public class Queuers : BaseModelObjects {
  private const int UrlColumn = 5;

  // The two lane queries: next queued items by type family, each gathered
  // through a LIMIT so SQLite stops early rather than sorting the whole table.
  internal static readonly string PageLaneQuery = LaneQuery(
    QueuerTypes.Page, QueuerTypes.PageSeedDeep, QueuerTypes.PageSeedShallow);
  internal static readonly string AssetLaneQuery = LaneQuery(
    QueuerTypes.Asset, QueuerTypes.Sitemap);

  public Queuers() {}

  public override string ToString() => "{{ queuers }}";

  public async Task Delete(Queuer queuer) {
    string deleteCommandText = @"
                DELETE FROM Queuers WHERE Id=@id
            ;";

    int deleted = 0;
    await Database.Instance.Write(async (SqliteConnection connection, SqliteTransaction transaction) => {
      var deleteCommand = Database.Instance.GetPooledCommand(
        connection,
        deleteCommandText,
        transaction);
      using (deleteCommand) {
        deleteCommand.Parameters.AddWithValue("@id", queuer.Id);
        deleted = await deleteCommand.ExecuteNonQueryAsync();
      }
    });

    // net queue change.
    ProjectCounts.Tally.For(queuer.Project)?.Queue(-deleted);
  }

  public async Task LoadInitialQueue(Project project) {
    // Filter out invalid URIs first.
    var validUris = project.GetValidUris();

    // These initial queuers are marked as not External (external directly
    // from the project seed is currently unsupported) and at project
    // creation time the retry priority is implicitly 0.
    bool isExternal = false;
    var batch = new QueuersBatchInserter();

    switch (project.Type) {
      case ProjectType.CrawledList:
        // Crawl from each provided URI.
        foreach (var uri in validUris) {
          // A trailing '*' in the path requests a deep seed. The star is stripped so the queued
          // URI is fetchable, and a URI without it becomes a shallow seed.
          bool hasStar = uri.AbsolutePath.EndsWith('*');
          Uri seedUri = uri;
          if (hasStar) {
            UriBuilder builder = new UriBuilder(uri);
            builder.Path = builder.Path.TrimEnd('*');
            seedUri = builder.Uri;
          }

          QueuerTypes type = (
            hasStar ? QueuerTypes.PageSeedDeep : QueuerTypes.PageSeedShallow);
          batch.AddQueuer(
            project.Id,
            project.Crawl,
            seedUri,
            type,
            isExternal,
            ResourceType.Page);
        }
        break;
      default:
        // Use the first valid URI as the seed and for deducing or locating
        // the sitemap.
        var seed = validUris.First();

        // Crawl the seed URI first.
        batch.AddQueuer(
          project.Id,
          project.Crawl,
          seed,
          QueuerTypes.PageSeedDeep,
          isExternal,
          ResourceType.Page);

        // Then process the sitemap of the foremost URI in the project.
        Uri? sitemapUri = project.SettingsObject.GetSitemapUri(seed);
        // The sitemap queuer is added only when settings yield a sitemap URI. Unlike the seeds,
        // its external flag is computed.
        if (sitemapUri is not null) {
          batch.AddQueuer(
            project.Id,
            project.Crawl,
            sitemapUri,
            QueuerTypes.Sitemap,
            project.UriIsExternal(sitemapUri),
            ResourceType.Sitemap);
        }
        break;
    }

    // Nothing is written until this call, so every queued seed is inserted in this single call.
    await batch.BatchInsert();
  }

  // One per lane: the next queued items of that type family, gathered
  // through a LIMIT so SQLite stops reading once it has found enough
  // rather than sorting every queued item. The outer query re-sorts the
  // combined branches into FIFO.
  private static string LaneQuery(params QueuerTypes[] types) {
    // Each type gets its own limited branch so every type can contribute its oldest rows before
    // the outer sort merges them.
    var branches = types.Select(type => @"
                SELECT * FROM (
                    SELECT Id, " + Queuer.SqlOrderedColumns() + @"
                    FROM Queuers
                    WHERE Project=@project AND Type=" + ((int)type) + @"
                    ORDER BY Created ASC
                    LIMIT @requestCount
                )");
    // The outer ORDER BY and LIMIT apply to the UNION ALL as a whole, keeping only the oldest rows
    // across all branches.
    return string.Join("\r\n                UNION ALL", branches) + @"
                ORDER BY Created ASC
                LIMIT @requestCount
            ;";
  }

  // The worker's refill-on-empty batch read. The claim is pushed into
  // the scan (tryClaimUrl) and each lane query is limited, so SQLite materializes
  // only what the batch needs, in two phases: the PAGE lane fills docThreads of
  // the batch first, and the ASSET lane tops it up to totalThreads.
  public async Task<List<Queuer>> GetNextBatch(
    uint project,
    int totalThreads,
    int docThreads,
    Func<string, byte, bool> tryClaimUrl) {
    var queuers = new List<Queuer>();
    // Each lane reads up to twice the batch size because some rows are rejected by tryClaimUrl;
    // with totalThreads 8, each branch and each lane returns at most 16 rows.
    int requestCount = totalThreads * 2;

    await using PooledConnection connection = await Database.Instance.GetPooledConnection();
    await FillLane(PageLaneQuery, docThreads);
    // The asset lane runs only when pages left the batch short of totalThreads.
    if (queuers.Count < totalThreads)
      await FillLane(AssetLaneQuery, totalThreads);

    return queuers;

    // Runs one lane query and adds the claimed items it yields until the lane's
    // batchCapacity is reached or the lane is exhausted.
    async Task FillLane(string laneQuery, int batchCapacity) {
      var laneCommand = Database.Instance.GetPooledCommand(connection, laneQuery);
      using (laneCommand) {
        laneCommand.Parameters.AddWithValue("@project", project);
        laneCommand.Parameters.AddWithValue("@requestCount", requestCount);
        using var reader = await laneCommand.ExecuteReaderAsync();
        // Capacity counts items already in the shared list, so the asset lane only adds
        // totalThreads minus the pages already claimed. With 8 threads and 5 pages claimed, at
        // most 3 assets are added.
        while (queuers.Count < batchCapacity && await reader.ReadAsync()) {
          // Only claimed items join the batch. A rejected row is skipped and the loop reads the
          // next one, still counting against the lane's row limit.
          if (tryClaimUrl(reader.GetString(UrlColumn), 0))
            queuers.Add(new Queuer(reader));
        }
      }
    }
  }
}
