using Welbetor.Utils;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Data.Common;

namespace Welbetor.Models;

public class Database
{
    /// <summary>
    /// Created when the class is first used; the models reach the database through Instance.
    /// </summary>
    private static readonly Database SingletonInstance = new Database();
    public static Database Instance { get { return SingletonInstance; } }

    public readonly static int MaxParameters = 999;

    /// <summary>
    /// Eviction starts only once more than this many connections are cached, and even then only
    /// stale ones go, so the cache can stay larger than this.
    /// </summary>
    private static readonly int ConnectionTargetInstances = 5; // only a suggestion
    /// <summary>
    /// A cached connection becomes evictable after one minute without a Stamp.
    /// </summary>
    private static readonly TimeSpan ConnectionTtl = new TimeSpan(0, 1, 0);

    /// <summary>
    /// Maps a managed thread id to that thread's idle connection; a connection sits here only while
    /// nobody is using it.
    /// </summary>
    private ConcurrentDictionary<int, TimeStampedConnection> connectionThreadAffinityDictionary = new ConcurrentDictionary<int, TimeStampedConnection>();
    /// <summary>
    /// The factory makes a blank command whenever the pool has none free.
    /// </summary>
    private Pool<SqliteCommand> commandPool = new Pool<SqliteCommand>(() => new SqliteCommand());
    /// <summary>
    /// The '#' is replaced with a version tag, so "v2" gives "welbetor.v2.db".
    /// </summary>
    private static readonly string FileNameReplacer = "welbetor.#.db";
    private static readonly string CurrentVersion = "v2";
    private static readonly string ApplicationDataDirectory = Settings.ApplicationLocalApplicationData;
    /// <summary>
    /// Static, so every instance shares it; while it is true, the next GetPooledConnection runs
    /// setup and upgrades.
    /// </summary>
    private static bool firstRun = true;
    /// <summary>
    /// Lets one Write unit run at a time in this process; other processes are kept apart only by
    /// SQLite file locks.
    /// </summary>
    private readonly SemaphoreSlim writeSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// One first try plus at most four retries.
    /// </summary>
    private const int WriteAttempts = 5;
    
    
    public Database ()
    {
    }

    /// <summary>
    /// Closes every idle cached connection and empties the cache. It then clears
    /// Microsoft.Data.Sqlite's own pools and forces a collection with finalizers, so no lingering
    /// handle keeps the files open when they are deleted next. Connections that are checked out at
    /// that moment are not in the cache and are left alone.
    /// </summary>
    private void Disconnect()
    {
        foreach (KeyValuePair<int, TimeStampedConnection> item in connectionThreadAffinityDictionary)
        {
            item.Value.Dispose();
        }

        connectionThreadAffinityDictionary.Clear();

        SqliteConnection.ClearAllPools();
        // https://learn.microsoft.com/en-us/dotnet/standard/garbage-collection/fundamentals
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// Binds the pooled command to the connection, and sets text and transaction only when they are
    /// given; PutPooledCommand has already cleared both, so any that are left out stay empty.
    /// </summary>
    public PooledCommand GetPooledCommand(SqliteConnection connection, string? commandText = null, SqliteTransaction? transaction = null)
    {
        SqliteCommand command = commandPool.GetObject();

        command.Connection = connection;

        if (commandText != null)
        {
            command.CommandText = commandText;
        }

        if (transaction != null)
        {
            command.Transaction = transaction;
        }

        return new PooledCommand(command, this);
    }

    /// <summary>
    /// Resets everything GetPooledCommand may set, plus the parameters, so the next borrower does
    /// not inherit old parameters or a finished transaction. The caller must not touch the command
    /// after this.
    /// </summary>
    public void PutPooledCommand(SqliteCommand command)
    {
        command.Connection = null;
        command.CommandText = string.Empty;
        command.Parameters.Clear();
        command.Transaction = null;
        commandPool.PutObject(command);
    }

    /// <summary>
    /// The order matters. Connections are released first so the old file and its -shm and -wal
    /// files can be deleted, then the upload is copied in. Finally firstRun is raised, so the next
    /// connection request initializes and upgrades the imported file.
    /// </summary>
    public async Task ImportDatabase(IBrowserFile file)
    {
        Disconnect();
        DeleteDatabaseFiles(CurrentVersion);

        // 20,000,000,000 bytes (20 GB); OpenReadStream throws when the upload is larger.
        long maxAllowedSize = 20000000000;
        string path = DatabaseFilePath;
        // FileMode.Create makes the file, or truncates it if it exists again.
        await using FileStream fs = new FileStream(path, FileMode.Create);
        await file.OpenReadStream(maxAllowedSize).CopyToAsync(fs);
        firstRun = true;        
    }

    /// <summary>
    /// Two separate steps that can be repeated; returns true when either one changed something. On
    /// a file that is already current, both checks find nothing to do and it returns false.
    /// </summary>
    public async Task<bool> UpdateSchemaTwoToTwo(SqliteConnection connection)
    {
        bool modified = false;

        // Upgrades DB from v2.0 to v2.1
        string hasProjectSettingsColumnQueryText = "SELECT COUNT(*) FROM pragma_table_info('Projects') WHERE name = 'Settings'";
        SqliteCommand hasProjectSettingsCommand = GetPooledCommand(connection, hasProjectSettingsColumnQueryText);
        Object? hasProjectSettingsColumnCount = (await hasProjectSettingsCommand.ExecuteScalarAsync());
        bool hasProjectSettingsColumn = hasProjectSettingsColumnCount != null && hasProjectSettingsColumnCount.ToString() == "1";
        Instance.PutPooledCommand(hasProjectSettingsCommand);
        if (!hasProjectSettingsColumn)
        {
            // SQLite accepts a NOT NULL column on an existing table only with a non-null default,
            // so existing projects get an empty Settings string.
            string addProjectSettingsColumnText = "ALTER TABLE Projects ADD COLUMN Settings TEXT NOT NULL DEFAULT ''";
            SqliteCommand addProjectSettingsCommand = GetPooledCommand(connection, addProjectSettingsColumnText);
            await addProjectSettingsCommand.ExecuteNonQueryAsync();
            Instance.PutPooledCommand(addProjectSettingsCommand);
            modified = true;
        }

        string hasFulltextBodyColumnQueryText = "SELECT COUNT(*) FROM pragma_table_info('ResourcesFulltext') WHERE name = 'Body'";
        SqliteCommand hasFulltextBodyCommand = GetPooledCommand(connection, hasFulltextBodyColumnQueryText);
        Object? hasFulltextBodyColumnCount = (await hasFulltextBodyCommand.ExecuteScalarAsync());
        bool hasFulltextBodyColumn = hasFulltextBodyColumnCount != null && hasFulltextBodyColumnCount.ToString() == "1";
        Instance.PutPooledCommand(hasFulltextBodyCommand);
        // The full-text table still has the old Body column, so it is rebuilt with Content in its
        // place. All rows are read into memory, the table is dropped and recreated, and the rows
        // are reinserted with Body's value stored as Content.
        if (hasFulltextBodyColumn) {
            // "To remove a table or column from an FTS4 table, the table must be dropped and recreated. There is no other way."
            // https://www.sqlite.org/fts3.html#fts4_aux
            List<List<Object>> rows = new List<List<Object>>();
            string rowsQueryText = @"SELECT Id, Project, Name, NameExploded, Href, HrefExploded, Url, 
                    Collection, Type, Status, External, Redirect, NoRobots, Headers, Body, Time, Links, Assets, 
                    LinksHealth, AssetsHealth FROM ResourcesFulltext";
            SqliteCommand pseudoSelectCommand = GetPooledCommand(connection, rowsQueryText);

            using (SqliteDataReader reader = await pseudoSelectCommand.ExecuteReaderAsync())
            {
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        // Values are read by their position in the SELECT list and stored in the
                        // same order, at indexes 0 to 19; the insert loop casts them back by those
                        // indexes.
                        int id = reader.GetInt32(0);
                        int project = reader.GetInt32(1);
                        string name = reader.GetString(2);
                        string nameExploded = reader.GetString(3);
                        string href = reader.GetString(4);
                        string hrefExploded = reader.GetString(5);
                        string url = reader.GetString(6);
                        int collection = reader.GetInt32(7);
                        int type = reader.GetInt32(8);
                        int status = reader.GetInt32(9);
                        int external = reader.GetInt32(10);
                        int redirect = reader.GetInt32(11);
                        int noRobots = reader.GetInt32(12);
                        string headers = reader.GetString(13);
                        string body = reader.GetString(14);
                        int time = reader.GetInt32(15);
                        string links = reader.GetString(16);
                        string assets = reader.GetString(17);
                        int linksHealth = reader.GetInt32(18);
                        int assetsHealth = reader.GetInt32(19);

                        rows.Add(new List<Object> {
                            id, project, name, nameExploded,
                            href, hrefExploded, url, collection,
                            type, status, external, redirect,
                            noRobots, headers, body, time,
                            links, assets, linksHealth, assetsHealth
                        });
                    }
                }

                reader.Close();
            }

            Instance.PutPooledCommand(pseudoSelectCommand);

            // Duplicate of necessary portion of `SqlFtsTableCreateCommand`
            // otherwise would only include bodies that don't already have the new `Content`
            // column applied.
            string dropTableCommandText = "DROP TABLE IF EXISTS ResourcesFulltext;";
            SqliteCommand dropTableCommand = GetPooledCommand(connection, dropTableCommandText);
            await dropTableCommand.ExecuteNonQueryAsync();    
            Instance.PutPooledCommand(dropTableCommand);

            // The column list is unchanged except that Body is now Content. The tokenizer counts
            // the characters in Resource.FtsNonstandardTokens as part of words, and the doubled
            // quote in the verbatim string becomes a plain double quote. SQLite matches table
            // names without regard to case, so this is the table dropped above.
            string createTableCommandText = @"CREATE VIRTUAL TABLE IF NOT EXISTS ResourcesFullText USING fts5(Id, 
                    Project, Name, NameExploded, Href, HrefExploded, Url, Collection, Type, Status, 
                    External, Redirect, NoRobots, Headers, Content, Time, Links, Assets, LinksHealth, 
                    AssetsHealth, tokenize=""unicode61 tokenchars '" + Resource.FtsNonstandardTokens + "'\");";
            SqliteCommand createTableCommand = GetPooledCommand(connection, createTableCommandText);
            await createTableCommand.ExecuteNonQueryAsync();
            Instance.PutPooledCommand(createTableCommand);

            string insertFtsRow = @"INSERT INTO ResourcesFullText (Id, Project, Name, NameExploded,
                        Href, HrefExploded, Url, Collection, Type, Status, 
                            External, Redirect, NoRobots, Headers, Content, Time, 
                            Links, Assets, LinksHealth, AssetsHealth)
                        VALUES (@id, @project, @name, @nameExploded,
                            @href, @hrefExploded, @url, @collection, @type, @status, 
                            @external, @redirect, @noRobots, @headers, @content, @time, 
                            @links, @assets, @linksHealth, @assetsHealth);";
            // All reinserts share one transaction and commit together; a failure before
            // CommitAsync rolls them all back on dispose.
            using (SqliteTransaction transaction = connection.BeginTransaction())
            {
                foreach (List<Object> row in rows)
                {
                    SqliteCommand insertsCommand = GetPooledCommand(connection, insertFtsRow, transaction);
                    // Each cast unboxes a value stored above, so its type must match what was
                    // read: int for integer columns, string for text.
                    insertsCommand.Parameters.AddWithValue("@id", (int)row[0]);
                    insertsCommand.Parameters.AddWithValue("@project", (int)row[1]);
                    insertsCommand.Parameters.AddWithValue("@name", (string)row[2]);
                    insertsCommand.Parameters.AddWithValue("@nameExploded", (string)row[3]);
                    insertsCommand.Parameters.AddWithValue("@href", (string)row[4]);
                    insertsCommand.Parameters.AddWithValue("@hrefExploded", (string)row[5]);
                    insertsCommand.Parameters.AddWithValue("@url", (string)row[6]);
                    insertsCommand.Parameters.AddWithValue("@collection", (int)row[7]);
                    insertsCommand.Parameters.AddWithValue("@type", (int)row[8]);
                    insertsCommand.Parameters.AddWithValue("@status", (int)row[9]);
                    insertsCommand.Parameters.AddWithValue("@external", (int)row[10]);
                    insertsCommand.Parameters.AddWithValue("@redirect", (int)row[11]);
                    insertsCommand.Parameters.AddWithValue("@noRobots", (int)row[12]);
                    insertsCommand.Parameters.AddWithValue("@headers", (string)row[13]);
                    insertsCommand.Parameters.AddWithValue("@content", (string)row[14]);
                    insertsCommand.Parameters.AddWithValue("@time", (int)row[15]);
                    insertsCommand.Parameters.AddWithValue("@links", (string)row[16]);
                    insertsCommand.Parameters.AddWithValue("@assets", (string)row[17]);
                    insertsCommand.Parameters.AddWithValue("@linksHealth", (int)row[18]);
                    insertsCommand.Parameters.AddWithValue("@assetsHealth", (int)row[19]);
                    await insertsCommand.ExecuteNonQueryAsync();
                    Instance.PutPooledCommand(insertsCommand);
                }

                await transaction.CommitAsync();
            }

            modified = true;
        }

        return modified;
    }

    /// <summary>
    /// Copies data from an older v1 file into the current file. This runs only when the v1 file
    /// exists and the current Projects table is empty. It returns true when the copy succeeded,
    /// and only then are the v1 files deleted afterwards.
    /// </summary>
    public async Task<bool> UpdateSchemaOneToTwo(SqliteConnection connection)
    {
        // Upgrades DB from v1 to v2
        string versionOneDbFilepath = Path.Combine(ApplicationDataDirectory, GetVersionedFilename("v1"));

        if (!File.Exists(versionOneDbFilepath)) {
            return false;
        }

        string projectCountQueryCommandText = "SELECT COUNT(*) FROM Projects";
        SqliteCommand projectCountQueryCommand = GetPooledCommand(connection, projectCountQueryCommandText);
        uint projectsCount = 0;

        using (SqliteDataReader reader = await projectCountQueryCommand.ExecuteReaderAsync())
        {
            if (reader.HasRows)
            {
                // COUNT(*) always yields exactly one row, and only its value is needed.
                while (await reader.ReadAsync())
                {
                    projectsCount = (uint)reader.GetInt32(0);
                    break;
                }
            }

            reader.Close();
        }

        PutPooledCommand(projectCountQueryCommand);

        // Rows in Projects mean the v2 file already holds data, so v1 is not copied over it.
        if (projectsCount != 0) {
            return false;
        }

        string copyDatabaseCommandText = $@"
            
            ATTACH DATABASE @versionOneDbFilepath AS versionOne;
            PRAGMA foreign_keys = OFF;

            BEGIN TRANSACTION;
            
            INSERT INTO Projects
            SELECT Id, Crawl, Created, Modified, Url, Status, Icon, RobotsText, RobotsUpdated, ValidatedFile FROM versionOne.Projects;

            INSERT INTO Crawls
            SELECT Id, Project, UniqueId, Created, Modified, Complete, Timer, Report, Log FROM versionOne.Crawls;
            
            INSERT INTO Queuers
            SELECT Id, Project, Crawl, Created, Modified, Url, Type, External FROM versionOne.Queuers;

            INSERT INTO Resources
            SELECT Id, Project, Crawl, Created, Modified, Name, Href, Url, Collection, Type, Status, External, Redirect, NoRobots, Ip, Size, Time, LinksHealth, AssetsHealth FROM versionOne.Resources;

            INSERT INTO ResourcesFullText
            SELECT Id, Project, Name, NameExploded, Href, HrefExploded, Url, Collection, Type, Status, External, Redirect, NoRobots, Headers, Content, Time, Links, Assets, LinksHealth, AssetsHealth FROM versionOne.ResourcesFullText;
            
            COMMIT;
            
            PRAGMA foreign_keys = ON;
            DETACH versionOne;
            ";
        SqliteCommand copyDatabaseCommand = GetPooledCommand(connection, copyDatabaseCommandText);
        copyDatabaseCommand.Parameters.AddWithValue("@versionOneDbFilepath", versionOneDbFilepath);

        bool copied = true;

        try
        {
            // Errors here are swallowed; the v1 files are kept when the copy fails.
            await copyDatabaseCommand.ExecuteNonQueryAsync();
        }
        catch
        {
            // "Not an issue if this fails; it means the first time.
            copied = false;
        }

        PutPooledCommand(copyDatabaseCommand);

        // It is not known where the script stopped, so each undo step runs alone and ignores its
        // own error. For example, if ATTACH failed there is no transaction to roll back and
        // nothing to detach, yet foreign keys are still switched back on.
        if (!copied)
        {
            await ExecuteIgnoringErrors(connection, "ROLLBACK;");
            await ExecuteIgnoringErrors(connection, "PRAGMA foreign_keys = ON;");
            await ExecuteIgnoringErrors(connection, "DETACH versionOne;");
            return false;
        }

        // The v1 file and its side files are removed only after a successful copy, so a failed
        // copy can be tried again on a later first run.
        DeleteDatabaseFiles("v1");
        return true;
    }

    /// <summary>
    /// Only SqliteException is swallowed; any other exception reaches the caller.
    /// </summary>
    private async Task ExecuteIgnoringErrors(SqliteConnection connection, string commandText)
    {
        SqliteCommand command = GetPooledCommand(connection, commandText);

        try
        {
            await command.ExecuteNonQueryAsync();
        }
        catch (SqliteException)
        {
        }

        PutPooledCommand(command);
    }

    /// <summary>
    /// Takes this thread's cached connection out of the cache, opened, and creates one if there is
    /// none; PutPooledConnection caches it again. On the first call, or after an import, it also
    /// creates tables and runs the upgrades.
    /// </summary>
    public async Task<PooledConnection> GetPooledConnection()
    {
        string dbPath = Path.Combine(ApplicationDataDirectory, GetCurrentVersionedFilename());
        int currentThreadId = Environment.CurrentManagedThreadId;

        // The key is the managed thread id. A connection in use is out of the cache, so another
        // operation that runs on this thread while the first awaits gets a connection of its own.
        connectionThreadAffinityDictionary.TryRemove(currentThreadId, out TimeStampedConnection? tsConnection);

        SqliteConnection connection;

        // A reused connection is stamped so its idle time counts from now; a new one is created
        // unopened.
        if (tsConnection != null)
        {
            connection = tsConnection.Connection;
            tsConnection.Stamp();
        }
        else
        {
            connection = new SqliteConnection($"Filename={dbPath}");
            tsConnection = new TimeStampedConnection(connection);
        }

        if (firstRun)
        {
            int firstRunErrorCode = 0;
            SqliteException? firstRunException = null;

            try
            {
                await InitializeDatabase(connection);
                await UpdateSchemaOneToTwo(connection);
                await UpdateSchemaTwoToTwo(connection);
            }
            catch (SqliteException firstRunExceptionCaught)
            {
                firstRunException = firstRunExceptionCaught;
                firstRunErrorCode = 1;
            }

            // Any SqliteException from setup or the upgrades ends up here, but only code 26
            // (SQLITE_NOTADB, not a database) triggers recovery. Recovery closes this and every
            // cached connection, deletes the v2 files and initializes a fresh empty file. Other
            // errors are dropped. firstRun is cleared either way, so setup does not run again
            // until ImportDatabase sets it.
            switch (firstRunErrorCode)
            {
                case 1:
                    if (firstRunException != null && firstRunException.SqliteErrorCode == 26)
                    {
                        tsConnection.Dispose();
                        Disconnect();
                        DeleteDatabaseFiles(CurrentVersion);
                        connection = new SqliteConnection($"Filename={dbPath}");
                        tsConnection = new TimeStampedConnection(connection);
                        await InitializeDatabase(connection);
                    }

                    break;
            }

            firstRun = false;
        }

        await connection.OpenAsync();

        // For example, with 7 cached and two idle for 90 seconds, both are disposed and 5 remain;
        // if none is older than a minute, all 7 stay. ConcurrentDictionary allows removal while it
        // is being enumerated.
        if (connectionThreadAffinityDictionary.Count > ConnectionTargetInstances)
        {
            foreach (KeyValuePair<int, TimeStampedConnection> item in connectionThreadAffinityDictionary)
            {
                if (item.Value.Accessed < DateTimeOffset.UtcNow - ConnectionTtl)
                {
                    connectionThreadAffinityDictionary.TryRemove(item.Key, out TimeStampedConnection? removedConnection);
                    removedConnection?.Dispose();
                }
            }
        }

        return new PooledConnection(connection, this);
    }

    /// <summary>
    /// Runs one unit of writing in a transaction of its own. Writers in this process take turns;
    /// when another process holds the file locked past the busy timeout, the whole unit is rolled
    /// back and run again, so the work must set its own state afresh on each run.
    /// </summary>
    public async Task Write(Func<SqliteConnection, SqliteTransaction, Task> work)
    {
        // Each attempt gets a fresh connection and transaction. The semaphore is held only during
        // the attempt and released in finally before the back-off, so other writers can run in
        // between.
        for (int attempt = 1; ; attempt++)
        {
            await writeSemaphore.WaitAsync();
            try
            {
                using PooledConnection connection = await GetPooledConnection();
                using SqliteTransaction transaction = connection.Connection.BeginTransaction();
                // If work throws, the transaction is disposed without Commit, which rolls it back.
                // The exception then leaves the loop unless the filter below matches.
                await work(connection.Connection, transaction);
                transaction.Commit();
                return;
            }
            catch (SqliteException e) when ((e.SqliteErrorCode == 5 || e.SqliteErrorCode == 6) && attempt < WriteAttempts)
            {
                // SQLITE_BUSY or SQLITE_LOCKED: try the unit again below.
            }
            finally
            {
                writeSemaphore.Release();
            }

            // The wait grows by 100 ms per failed attempt: 100, 200, 300, then 400 ms. On the
            // fifth failure the filter no longer matches and the exception reaches the caller.
            await Task.Delay(100 * attempt);
        }
    }

    /// <summary>
    /// Caches the returned connection for the thread that returns it; when that thread has one
    /// already, the returned one is closed.
    /// </summary>
    public void PutPooledConnection(SqliteConnection connection)
    {
        // GetOrAdd caches this connection only when the current thread has none cached; otherwise
        // the returned one is disposed. The thread is the one returning the connection, which
        // after an await can differ from the one that took it. For example, a connection taken on
        // thread 4 and returned on thread 7, which already has one cached, is closed.
        if (connectionThreadAffinityDictionary.GetOrAdd(Environment.CurrentManagedThreadId, id => new TimeStampedConnection(connection)).Connection != connection)
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// Fills a temporary table, which only this connection can see, with the given strings in one
    /// transaction. The table is created if absent and emptied first, so each call replaces its
    /// earlier contents. Callers must query it on the same connection.
    /// </summary>
    public async void BuildSimpleTemporaryTable(SqliteConnection connection, string tableName, List<string> items)
    {
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            string createTemporaryTableCommandText = $"CREATE TEMPORARY TABLE IF NOT EXISTS {tableName} (Item VARCHAR(2048)); DELETE FROM {tableName};";
            SqliteCommand createTemporaryCommand = GetPooledCommand(connection, createTemporaryTableCommandText, transaction);
            await createTemporaryCommand.ExecuteNonQueryAsync();
            PutPooledCommand(createTemporaryCommand);

            foreach (string item in items)
            {
                string insertIntoTemporaryCommandText = $"INSERT INTO {tableName} (Item) VALUES (@item);";
                SqliteCommand insertCommand = GetPooledCommand(connection, insertIntoTemporaryCommandText, transaction);
                insertCommand.Parameters.AddWithValue("@item", item);
                await insertCommand.ExecuteNonQueryAsync();
                PutPooledCommand(insertCommand);
            }

            transaction.Commit();
        }
    }

    private static string GetCurrentVersionedFilename()
    {
        return GetVersionedFilename(CurrentVersion);
    }

    /// <summary>
    /// Swaps in the version tag, so "v1" gives "welbetor.v1.db".
    /// </summary>
    private static string GetVersionedFilename(string version)
    {
        return FileNameReplacer.Replace("#", version);
    }

    /// <summary>
    /// The same path as DatabaseFilePath, built fresh on each read.
    /// </summary>
    public static string DatabaseFile
    {
        get { return Path.Combine(ApplicationDataDirectory, GetCurrentVersionedFilename()); }
    }

    private static string DatabaseFilePath
    {
        get { return Path.Combine(ApplicationDataDirectory, GetCurrentVersionedFilename()); }
    }

    /// <summary>
    /// SQLite keeps -shm and -wal files beside the main file in WAL mode; all three are removed so
    /// no journal state outlives the main file, and any that are absent are skipped.
    /// </summary>
    private void DeleteDatabaseFiles(string version)
    {
        string databasePath = Path.Combine(ApplicationDataDirectory, GetVersionedFilename(version));
        string[] databaseFiles = [databasePath, $"{databasePath}-shm", $"{databasePath}-wal"];

        foreach (string dbFile in databaseFiles)
        {
            if (File.Exists(dbFile))
            {
                File.Delete(dbFile);
            }
        }
    }

    private async Task InitializeDatabase(SqliteConnection connection)
    {
        await connection.OpenAsync();
        List<string> pragmaCommandTexts = new List<string>();

        // https://www.sqlite.org/pragma.html#pragma_busy_timeout
        // Max 214748364 (24 days), docs say it is int value in milliseconds
        // but "if the argument is negative or zero".
        // https://www.sqlite.org/c3ref/busy_timeout.html
        // https://www.sqlite.org/limits.html
        int busyTimeoutMs = Convert.ToInt32(new TimeSpan(0, 3, 0).TotalMilliseconds);
        pragmaCommandTexts.Add($"PRAGMA busy_timeout={busyTimeoutMs};");

        // These will run on every initialization because per the manual
        // they must be immediately set after opening but before any actions.
        // https://www.sqlite.org/pragma.html
        pragmaCommandTexts.Add($"PRAGMA cache=shared;");
        pragmaCommandTexts.Add($"PRAGMA journal_mode=WAL;");
        // The WAL journal mode is stored in the file itself. synchronous=OFF skips syncing to
        // disk, so a power loss can lose recent commits in exchange for faster writes.
        pragmaCommandTexts.Add($"PRAGMA synchronous=OFF;");
        // 2 selects MEMORY for temporary tables and indexes.
        pragmaCommandTexts.Add($"PRAGMA temp_store=2;");
        // Single quotes in the path are doubled for the SQL literal, so a folder named a'b becomes
        // 'a''b'.
        pragmaCommandTexts.Add($"PRAGMA temp_store_directory='{ApplicationDataDirectory.Replace("'", "''")}';");

        foreach (string pragmaCommandText in pragmaCommandTexts)
        {
            SqliteCommand pragmaCommand = GetPooledCommand(connection, pragmaCommandText);
            await pragmaCommand.ExecuteNonQueryAsync();
            PutPooledCommand(pragmaCommand);
        }

        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            List<string> SqlTableCreateCommandTexts = [
                Project.SqlTableCreateCommand(),        // [FK-to-Project]
                Resource.SqlTableCreateCommand(),       // [FK-to-Project, FK-to-Crawl]
                Queuer.SqlTableCreateCommand(),         // [FK-to-Project, FK-to-Crawl]
                Crawl.SqlTableCreateCommand(),          // [FK-to-Project]
                Option.SqlTableCreateCommand(),
                Plugin.SqlTableCreateCommand(),
                ResourceAuxiliary.SqlTableCreateCommand(),
                ResourceInspection.SqlTableCreateCommand(),
                ResourceRedirect.SqlTableCreateCommand()
            ];

            List<SqliteCommand> tableCommands = [];

            // Each statement's SqliteException is ignored, so one failing table stops neither the
            // others nor the commit.
            foreach (string sqlTableCreateCommandText in SqlTableCreateCommandTexts)
            {
                SqliteCommand tableCommand = GetPooledCommand(connection, sqlTableCreateCommandText, transaction);

                try
                {
                    await tableCommand.ExecuteNonQueryAsync();
                }
                catch (SqliteException)
                {
                }                             

                PutPooledCommand(tableCommand);
            }

            List<string> sqlAllIndexCreateCommandTexts =
            [
                ..Project.SqlIndexCreateCommands(),
                ..Resource.SqlIndexCreateCommands(),
                ..Queuer.SqlIndexCreateCommands(),
                ..Crawl.SqlIndexCreateCommands(),
                ..Option.SqlIndexCreateCommands(),
                ..Plugin.SqlIndexCreateCommands(),
                ..ResourceAuxiliary.SqlIndexCreateCommands(),
                ..ResourceInspection.SqlIndexCreateCommands(),
                ..ResourceRedirect.SqlIndexCreateCommands()
            ];

            // Indexes are created only after every table exists, and their errors are ignored in
            // the same way.
            foreach (string sqlIndexCreateCommandText in sqlAllIndexCreateCommandTexts)
            {
                SqliteCommand indexCommand = GetPooledCommand(connection, sqlIndexCreateCommandText, transaction);

                try
                {
                    await indexCommand.ExecuteNonQueryAsync();
                }
                catch (SqliteException)
                {
                }                

                PutPooledCommand(indexCommand);
            }

            transaction.Commit();
        }
    }   
}
