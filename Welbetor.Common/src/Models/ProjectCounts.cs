/*
 * Keeps one project's crawl counts: pages and assets, each split into internal or external and
 * into ok, error or robots-excluded, plus its number of queuers rows. The counts are loaded from
 * the database either for one project through Get or for a list of projects at once through
 * GetForProjects, which runs a grouped Resources query and a grouped queuers query on one pooled
 * connection. GetProjectState returns Unknown until one of these loads has run. The nested Tally
 * holds one process-wide live copy of a single project's counts, seeded by Get. Callers change it
 * with Move, using bucket numbers from Bucket, and with Queue, and read it back through Snapshot.
 */
namespace Welbetor.Models
{
    public class ProjectCounts
    {
        private readonly Project project;

        /// <summary>
        /// Set only by Get, by GetForProjects after both of its queries, and by Tally.Snapshot.
        /// Until then GetProjectState returns Unknown even if the counters were filled by hand.
        /// </summary>
        private bool loaded = false;

        public ProjectCounts(Project project)
        {
            this.project = project;
        }

        /// <summary>
        /// Number of queuers rows for the project, as counted by Get or by the second query in
        /// GetForProjects.
        /// </summary>
        public uint TotalQueuerQueued { get; set; } = 0;

        /// <summary>
        /// Ok counts statuses from 200 up to but not including 300, and error counts statuses of
        /// 400 or more. NoRobots rows are counted whatever their status, so a 3xx or sub-200 row
        /// that is not NoRobots falls into none of the three.
        /// </summary>
        public uint PagesInternalOk { get; set; } = 0;
        public uint PagesInternalError { get; set; } = 0;
        public uint PagesInternalNoRobots { get; set; } = 0;

        public uint PagesExternalOk { get; set; } = 0;
        public uint PagesExternalError { get; set; } = 0;
        public uint PagesExternalNoRobots { get; set; } = 0;


        public uint AssetsInternalOk { get; set; } = 0;
        public uint AssetsInternalError { get; set; } = 0;
        public uint AssetsInternalNoRobots { get; set; } = 0;

        public uint AssetsExternalOk { get; set; } = 0;
        public uint AssetsExternalError { get; set; } = 0;
        public uint AssetsExternalNoRobots { get; set; } = 0;


        /// <summary>
        /// These derived totals are recomputed on every read with unchecked uint addition. They
        /// always reflect the current setter values.
        /// </summary>
        public uint InternalPagesIndexed => PagesInternalOk + PagesInternalError + PagesInternalNoRobots;
        public uint InternalAssetsIndexed => AssetsInternalOk + AssetsInternalError + AssetsInternalNoRobots;

        public uint ExternalPagesIndexed => PagesExternalOk + PagesExternalError + PagesExternalNoRobots;
        public uint ExternalAssetsIndexed => AssetsExternalOk + AssetsExternalError + AssetsExternalNoRobots;


        public uint TotalPagesIndexed => PagesInternalOk + PagesInternalError + PagesInternalNoRobots + PagesExternalOk + PagesExternalError + PagesExternalNoRobots;
        public uint TotalPagesNoRobots => PagesInternalNoRobots + PagesExternalNoRobots;
        public uint TotalPagesOk => PagesInternalOk + PagesExternalOk;
        public uint TotalPagesError => PagesInternalError + PagesExternalError;

        public uint TotalAssetsIndexed => AssetsInternalOk + AssetsInternalError + AssetsInternalNoRobots + AssetsExternalOk + AssetsExternalError + AssetsExternalNoRobots;
        public uint TotalAssetsNoRobots => AssetsInternalNoRobots + AssetsExternalNoRobots;
        public uint TotalAssetsOk => AssetsInternalOk + AssetsExternalOk;
        public uint TotalAssetsError => AssetsInternalError + AssetsExternalError;

        /// <summary>
        /// Equals TotalPagesIndexed plus TotalAssetsIndexed. GetProjectState uses it to tell
        /// Completed from Uninitialized.
        /// </summary>
        public uint TotalPagesOrAssetsIndexed => PagesInternalOk + PagesInternalError + PagesInternalNoRobots + PagesExternalOk + PagesExternalError + PagesExternalNoRobots + AssetsInternalOk + AssetsInternalError + AssetsInternalNoRobots + AssetsExternalOk + AssetsExternalError + AssetsExternalNoRobots;


        /// <summary>
        /// The order of the checks decides the state. For example, a loaded project that is not
        /// being indexed, with 0 queued and 5 indexed, gets past the Active and Paused checks and
        /// returns Completed. If the crawler is indexing it, Active wins even when rows are still
        /// queued.
        /// </summary>
        public ProjectState GetProjectState()
        {
            if (!loaded) return ProjectState.Unknown;
            if (Crawler.Crawler.Instance.IsIndexing(project.Id)) return ProjectState.Active;
            if (TotalQueuerQueued > 0) return ProjectState.Paused;
            if (TotalPagesOrAssetsIndexed > 0) return ProjectState.Completed;
            return ProjectState.Uninitialized;
        }

        public override string ToString()
        {
            return $@"{{ 
                sitePagesIndexed: {TotalPagesIndexed}, 
                siteAssetsIndexed: {TotalAssetsIndexed}, 
                siteQueuerQueued: {TotalQueuerQueued}, 
                pagesTotalOk: {PagesInternalOk}, 
                assetsTotalOk: {AssetsInternalOk},
                pagesTotalError: {PagesInternalError}, 
                assetsTotalError: {AssetsInternalError} }}";
        }

        /// <summary>
        /// Builds one ProjectCounts per project id. If the list holds the same id twice, the later
        /// entry replaces the earlier one.
        /// </summary>
        public static async Task<Dictionary<uint, ProjectCounts>> GetForProjects(List<Project> projects)
        {
            var countsByProject = new Dictionary<uint, ProjectCounts>();
            foreach (var project in projects)
            {
                countsByProject[project.Id] = new ProjectCounts(project);
            }
            // An empty list returns the empty dictionary at once without opening a connection, and
            // no entries exist to be marked loaded.
            if (countsByProject.Count == 0) return countsByProject;

            string queryCommandText;

            // This groups the whole Resources table by Project, so rows for projects not in the
            // list are read and then discarded by the TryGetValue check below.
            queryCommandText = $@"
                SELECT
                Project,

                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 0 AND External = 0 AND Status >= @ok AND Status < @redirection THEN 1 ELSE 0 END) pagesInternalOk,
                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 0 AND External = 0 AND Status >= @notok THEN 1 ELSE 0 END) pagesInternalError,
                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 1 AND External = 0 THEN 1 ELSE 0 END) pagesInternalNoRobots,

                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 0 AND External = 1 AND Status >= @ok AND Status < @redirection THEN 1 ELSE 0 END) pagesExternalOk,
                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 0 AND External = 1 AND Status >= @notok THEN 1 ELSE 0 END) pagesExternalError,
                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 1 AND External = 1 THEN 1 ELSE 0 END) pagesExternalNoRobots,

                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 0 AND External = 0 AND Status >= @ok AND Status < @redirection THEN 1 ELSE 0 END) assetsInternalOk,
                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 0 AND External = 0 AND Status >= @notok THEN 1 ELSE 0 END) assetsInternalError,
                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 1 AND External = 0 THEN 1 ELSE 0 END) assetsInternalNoRobots,

                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 0 AND External = 1 AND Status >= @ok AND Status < @redirection THEN 1 ELSE 0 END) assetsExternalOk,
                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 0 AND External = 1 AND Status >= @notok THEN 1 ELSE 0 END) assetsExternalError,
                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 1 AND External = 1 THEN 1 ELSE 0 END) assetsExternalNoRobots

                FROM Resources
                GROUP BY Project
            ;";

            using (var connection = await Database.Instance.GetPooledConnection())
            {
                using (var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText))
                {
                    // The thresholds 200, 300 and 400 give the status ranges that the CASE
                    // expressions test. The same values are bound in Get, so both paths classify
                    // rows alike.
                    queryCommand.Parameters.AddWithValue("@collectionPages", (int)ResourceCollection.Page);
                    queryCommand.Parameters.AddWithValue("@collectionAssets", (int)ResourceCollection.Asset);
                    queryCommand.Parameters.AddWithValue("@ok", 200);
                    queryCommand.Parameters.AddWithValue("@redirection", 300);
                    queryCommand.Parameters.AddWithValue("@notok", 400);
                    using (var reader = await queryCommand.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // A NULL Project becomes id 0. That row only lands if a project with
                            // id 0 was requested.
                            uint projectId = (uint)(reader.IsDBNull(0) ? 0 : reader.GetInt32(0));
                            // A project with no Resources rows returns no group here, so its
                            // counts stay 0. It is still marked loaded further down.
                            if (countsByProject.TryGetValue(projectId, out var counts))
                            {
                                // Ordinals 1 to 12 follow the SELECT list order, pagesInternalOk
                                // through assetsExternalNoRobots. Reordering the query columns
                                // means reordering these reads.
                                counts.PagesInternalOk = (uint)(reader.IsDBNull(1) ? 0 : reader.GetInt32(1));
                                counts.PagesInternalError = (uint)(reader.IsDBNull(2) ? 0 : reader.GetInt32(2));
                                counts.PagesInternalNoRobots = (uint)(reader.IsDBNull(3) ? 0 : reader.GetInt32(3));
                                counts.PagesExternalOk = (uint)(reader.IsDBNull(4) ? 0 : reader.GetInt32(4));
                                counts.PagesExternalError = (uint)(reader.IsDBNull(5) ? 0 : reader.GetInt32(5));
                                counts.PagesExternalNoRobots = (uint)(reader.IsDBNull(6) ? 0 : reader.GetInt32(6));
                                counts.AssetsInternalOk = (uint)(reader.IsDBNull(7) ? 0 : reader.GetInt32(7));
                                counts.AssetsInternalError = (uint)(reader.IsDBNull(8) ? 0 : reader.GetInt32(8));
                                counts.AssetsInternalNoRobots = (uint)(reader.IsDBNull(9) ? 0 : reader.GetInt32(9));
                                counts.AssetsExternalOk = (uint)(reader.IsDBNull(10) ? 0 : reader.GetInt32(10));
                                counts.AssetsExternalError = (uint)(reader.IsDBNull(11) ? 0 : reader.GetInt32(11));
                                counts.AssetsExternalNoRobots = (uint)(reader.IsDBNull(12) ? 0 : reader.GetInt32(12));
                            }
                        }
                    }
                }

                // The second command reuses the same connection after the first reader has been
                // disposed, so the two queries run one after the other.
                queryCommandText = $@"
                SELECT Project, COUNT(*)
                FROM queuers
                GROUP BY Project
            ;";

                using (var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText))
                {
                    using (var reader = await queryCommand.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            uint projectId = (uint)(reader.IsDBNull(0) ? 0 : reader.GetInt32(0));
                            if (countsByProject.TryGetValue(projectId, out var counts))
                            {
                                // Projects with no queuers rows get no group back and keep
                                // TotalQueuerQueued at 0.
                                counts.TotalQueuerQueued = (uint)(reader.IsDBNull(1) ? 0 : reader.GetInt32(1));
                            }
                        }
                    }
                }
            }

            // Flags are set only after both queries finish. If either one throws, the dictionary
            // is never returned, so callers never see partly loaded entries flagged as loaded.
            foreach (var counts in countsByProject.Values)
            {
                counts.loaded = true;
            }

            return countsByProject;
        }

        /// <summary>
        /// Loads this instance in place and returns it, which lets Tally.Open seed from the result
        /// directly.
        /// </summary>
        public async Task<ProjectCounts> Get()
        {
            string queryCommandText;

            // Column 0 is the queuers subquery and columns 1 to 12 are the sums. An aggregate
            // without GROUP BY yields one row even when the project has no Resources rows, and its
            // SUMs are then NULL, which the reads below turn into 0.
            queryCommandText = $@"
                SELECT
                (SELECT COUNT(*) FROM queuers WHERE Project = @project) as totalQueuerQueued,

                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 0 AND External = 0 AND Status >= @ok AND Status < @redirection THEN 1 ELSE 0 END) pagesInternalOk,
                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 0 AND External = 0 AND Status >= @notok THEN 1 ELSE 0 END) pagesInternalError,
                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 1 AND External = 0 THEN 1 ELSE 0 END) pagesInternalNoRobots,

                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 0 AND External = 1 AND Status >= @ok AND Status < @redirection THEN 1 ELSE 0 END) pagesExternalOk,
                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 0 AND External = 1 AND Status >= @notok THEN 1 ELSE 0 END) pagesExternalError,
                SUM(CASE WHEN Collection = @collectionPages AND NoRobots = 1 AND External = 1 THEN 1 ELSE 0 END) pagesExternalNoRobots,

                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 0 AND External = 0 AND Status >= @ok AND Status < @redirection THEN 1 ELSE 0 END) assetsInternalOk,
                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 0 AND External = 0 AND Status >= @notok THEN 1 ELSE 0 END) assetsInternalError,
                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 1 AND External = 0 THEN 1 ELSE 0 END) assetsInternalNoRobots,

                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 0 AND External = 1 AND Status >= @ok AND Status < @redirection THEN 1 ELSE 0 END) assetsExternalOk,
                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 0 AND External = 1 AND Status >= @notok THEN 1 ELSE 0 END) assetsExternalError,
                SUM(CASE WHEN Collection = @collectionAssets AND NoRobots = 1 AND External = 1 THEN 1 ELSE 0 END) assetsExternalNoRobots

                FROM Resources WHERE Project = @project;
            ;";

            using (var connection = await Database.Instance.GetPooledConnection())
            {
                using (var queryCommand = Database.Instance.GetPooledCommand(connection, queryCommandText))
                {
                    queryCommand.Parameters.AddWithValue("@project", project.Id);
                    queryCommand.Parameters.AddWithValue("@collectionPages", (int)ResourceCollection.Page);
                    queryCommand.Parameters.AddWithValue("@collectionAssets", (int)ResourceCollection.Asset);
                    queryCommand.Parameters.AddWithValue("@ok", 200);
                    queryCommand.Parameters.AddWithValue("@redirection", 300);
                    queryCommand.Parameters.AddWithValue("@notok", 400);
                    using (var reader = await queryCommand.ExecuteReaderAsync())
                    {
                        if (reader.HasRows)
                        {
                            // Only the first row is read, and the break stops the loop after it.
                            while (await reader.ReadAsync())
                            {
                                TotalQueuerQueued = (uint)(reader.IsDBNull(0) ? 0 : reader.GetInt32(0));
                                PagesInternalOk = (uint)(reader.IsDBNull(1) ? 0 : reader.GetInt32(1));
                                PagesInternalError = (uint)(reader.IsDBNull(2) ? 0 : reader.GetInt32(2));
                                PagesInternalNoRobots = (uint)(reader.IsDBNull(3) ? 0 : reader.GetInt32(3));
                                PagesExternalOk = (uint)(reader.IsDBNull(4) ? 0 : reader.GetInt32(4));
                                PagesExternalError = (uint)(reader.IsDBNull(5) ? 0 : reader.GetInt32(5));
                                PagesExternalNoRobots = (uint)(reader.IsDBNull(6) ? 0 : reader.GetInt32(6));
                                AssetsInternalOk = (uint)(reader.IsDBNull(7) ? 0 : reader.GetInt32(7));
                                AssetsInternalError = (uint)(reader.IsDBNull(8) ? 0 : reader.GetInt32(8));
                                AssetsInternalNoRobots = (uint)(reader.IsDBNull(9) ? 0 : reader.GetInt32(9));
                                AssetsExternalOk = (uint)(reader.IsDBNull(10) ? 0 : reader.GetInt32(10));
                                AssetsExternalError = (uint)(reader.IsDBNull(11) ? 0 : reader.GetInt32(11));
                                AssetsExternalNoRobots = (uint)(reader.IsDBNull(12) ? 0 : reader.GetInt32(12));
                                break;
                            }
                        }
                        // Marked loaded even when no row came back, so a project with nothing
                        // stored reports Uninitialized instead of Unknown.
                        loaded = true;
                        return this;
                    }
                }
            }
        }

        // The bucket a resource falls into, -1 when it falls into none.
        // 0..5 Pages, 6..11 Assets,
        // non external internal,
        // non internal external
        internal static int Bucket(ResourceCollection collection, bool external, bool norobots, int status)
        {
            int b;

            // Trace: an external asset with status 404 that is not NoRobots starts at 6, becomes 9
            // after the external step, and returns 10. Index 10 is AssetsExternalError in the
            // order the Tally constructor and Snapshot use.
            if (collection == ResourceCollection.Page)
                b = 0;
            else if (collection == ResourceCollection.Asset)
                b = 6;
            else
                return -1;

            // Pages use indices 0 to 5 and assets use 6 to 11. Within each, indices 0 to 2 are
            // internal and 3 to 5 are external.
            if (external) b += 3;

            // NoRobots is checked before status, matching the queries, where a NoRobots row counts
            // regardless of its status.
            if (norobots) return b + 2;
            if (status >= 200 && status < 300) return b;
            if (status >= 400) return b + 1;
            // Statuses below 200 and from 300 to 399 reach this line and land in no bucket.
            // Tally.Move then skips that side.
            return -1;
        }

        /// <summary>
        /// Live counters for the one project currently open. They are kept as ints so they can be
        /// changed with Interlocked operations from many threads.
        /// </summary>
        internal sealed class Tally
        {
            /// <summary>
            /// Only one tally exists per process. Opening a second project replaces the first, and
            /// For then returns null for the earlier project.
            /// </summary>
            private static Tally? open;

            private readonly uint project;

            // 12 Page/Asset buckets according to Bucket
            private readonly int[] buckets;

            // queued queuer rows
            private int queued;

            /// <summary>
            /// Copies the loaded counts into ints in the same order as Bucket's indices, so a
            /// bucket number from Bucket points at the matching counter.
            /// </summary>
            private Tally(ProjectCounts seed)
            {
                project = seed.project.Id;
                queued = (int)seed.TotalQueuerQueued;
                buckets = new int[]
                {
                (int)seed.PagesInternalOk,
                (int)seed.PagesInternalError,
                (int)seed.PagesInternalNoRobots,
                (int)seed.PagesExternalOk,
                (int)seed.PagesExternalError,
                (int)seed.PagesExternalNoRobots,
                (int)seed.AssetsInternalOk,
                (int)seed.AssetsInternalError,
                (int)seed.AssetsInternalNoRobots,
                (int)seed.AssetsExternalOk,
                (int)seed.AssetsExternalError,
                (int)seed.AssetsExternalNoRobots
                };
            }

            /// <summary>
            /// Loads from the database first and publishes the new tally only after that, so For
            /// never returns a tally that is still being filled.
            /// </summary>
            public static async Task Open(Project project)
            {
                var seed = await new ProjectCounts(project).Get();
                Volatile.Write(ref open, new Tally(seed));
            }

            /// <summary>
            /// After this, For returns null for every project until Open is called again.
            /// </summary>
            public static void Close() => Volatile.Write(ref open, null);

            // The open tally when it belongs to that project, otherwise null.
            public static Tally? For(uint project)
            {
                // The field is read once, so the project check and the returned tally refer to the
                // same instance even if Open or Close runs in between.
                var tally = Volatile.Read(ref open);
                return tally is null || tally.project != project ? null : tally;
            }

            /// <summary>
            /// Moves one resource between buckets, and a -1 on either side skips that side. For
            /// example, an internal page re-fetched from 500 to 200 is Move(1, 0), and a new
            /// resource is Move(-1, b).
            /// </summary>
            public void Move(int fromBucket, int toBucket)
            {
                if (fromBucket >= 0) Interlocked.Decrement(ref buckets[fromBucket]);
                if (toBucket >= 0) Interlocked.Increment(ref buckets[toBucket]);
            }

            /// <summary>
            /// Change may be negative when rows leave the queue.
            /// </summary>
            public void Queue(int change) => Interlocked.Add(ref queued, change);

            /// <summary>
            /// Builds a detached, loaded ProjectCounts from the current counters. Each counter is
            /// read on its own, so the copy is not a single atomic moment across all twelve.
            /// </summary>
            public ProjectCounts Snapshot(Project project) => new ProjectCounts(project)
            {
                loaded = true,
                TotalQueuerQueued = (uint)Math.Max(0, Volatile.Read(ref queued)),
                PagesInternalOk = (uint)Bucket(0),
                PagesInternalError = (uint)Bucket(1),
                PagesInternalNoRobots = (uint)Bucket(2),
                PagesExternalOk = (uint)Bucket(3),
                PagesExternalError = (uint)Bucket(4),
                PagesExternalNoRobots = (uint)Bucket(5),
                AssetsInternalOk = (uint)Bucket(6),
                AssetsInternalError = (uint)Bucket(7),
                AssetsInternalNoRobots = (uint)Bucket(8),
                AssetsExternalOk = (uint)Bucket(9),
                AssetsExternalError = (uint)Bucket(10),
                AssetsExternalNoRobots = (uint)Bucket(11)
            };

            /// <summary>
            /// Inside Tally this name resolves to this reader, not to the outer classification
            /// method. It clamps negative values to 0 so the uint casts in Snapshot do not wrap
            /// around to huge numbers.
            /// </summary>
            private int Bucket(int bucket) => Math.Max(0, Volatile.Read(ref buckets[bucket]));
        }
    }
}
