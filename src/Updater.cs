/*
 * Keeps Lucene listing indexes in step with a MySQL listing table, in two roles. Update reads
 * changed listings 100 at a time in updated order and routes each to a state index and an "all_"
 * index by status. It applies updates, deletes and batched adds, and writes each pass as an XML
 * DataSet with add, update and delete tables into the configured target folders.
 * UpdateFromaPackage reads those files from a network share, lowest name first, replays them on
 * its local indexes and deletes each file. Both loops run until stop is set, share fdirectorys and
 * the IndexQueue singleton, and build documents with IndexDefinition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lucene.Net.Documents;
using Lucene.Net.Store;
using SimpleLucene;
using SimpleLucene.IndexManagement;
using System.Text;
using SimpleLucene.Impl;
using MySql.Data.MySqlClient;
using Lucene.Net.Analysis.Standard;
using Version = Lucene.Net.Util.Version;
using Directory = Lucene.Net.Store.Directory;
using Lucene.Net.Index;
using Lucene.Net.Search;
using System.Data;
using System.Security.Principal;
namespace QuameZa
{
    /// <summary>
    /// All state is static and shared by both loops; each loop starts by clearing and refilling
    /// fdirectorys from its own index root.
    /// </summary>
    class Updater
    {
        /// <summary>
        /// Public so other code can end the loops. It is checked at the end of each pass, once a
        /// second during the idle waits, and in the batch retry loops, where it turns a retry into
        /// a thrown error.
        /// </summary>
        public static bool stop = false;
        /// <summary>
        /// Maps an index folder name, such as "CA_active" or "all_inactive", to an opened Lucene
        /// directory. The routing code tests only the keys to learn which indexes exist; searches
        /// and writers open the folder again by its path.
        /// </summary>
        static Dictionary<string, Directory> fdirectorys = new Dictionary<string, Directory>();
        /// <summary>
        /// Runs the exporting loop until stop is set. Each pass reads at most 100 listings at or
        /// after the saved sync point and decides for each whether it is new, changed, unchanged or
        /// moved between active and inactive. It then writes the indexes, exports a package and
        /// saves the new sync point. An error inside a pass is reported and the pass is tried again
        /// from its starting point; an error before the loop ends the method.
        /// </summary>
        public static void Update()
        {
            fdirectorys.Clear();
            // Tick 0 as the start point means that a first run with no state file reads the table
            // from its oldest updated value.
            var syncTime = new DateTime(0);
            // Holds the ids already handled at the current sync timestamp, each written with a
            // leading comma and space, such as ", 7, 9"; the parser below drops the empty entries
            // and trims each id.
            var reindexed = new StringBuilder();
            try
            {
                // The first two non-empty lines of the state file give the sync time and the
                // handled id list, because the split drops blank lines.
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "/syncstate.txt"))
                {
                    string state = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "/syncstate.txt");
                    var data = state.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    syncTime = DateTime.Parse(data[0]);
                    reindexed.Append(data[1]);
                }

                // Each line names a target folder for the package files. The file is read once,
                // before the loop, so edits take effect only on the next call of Update.
                var updateModeFolderTargets = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "/SyncModeTargets.txt");
                var baseIndexDir = IndexManager.INDEX_DIRlistings;
                // Always true after the Clear above. Every subfolder of the index root is opened
                // and registered under its folder name, so indexes that already exist are not
                // created again.
                if (fdirectorys.Count == 0)
                {
                    var baseDirs = System.IO.Directory.GetDirectories(baseIndexDir);
                    foreach (var dir in baseDirs)
                    {
                        var folder = new FileInfo(dir);
                        Directory d = FSDirectory.Open(folder);
                        var key = Path.GetFileName(dir);
                        fdirectorys.Add(key, d);
                    }
                }
                // One pass per iteration. When a pass reads 50 or more rows the loop repeats with
                // no wait, so a backlog is worked through in batches of 100.
                do
                {
                    MySqlConnection connection = null;
                    // Copies taken before the reader moves syncTime and reindexed; the catch below
                    // uses them.
                    var passTime = syncTime;
                    var passReindexed = reindexed.ToString();
                    try
                    {
                        DateTime now = DateTime.Now;
                        // The connection string comes from the IndexDBConnection app setting, and
                        // each pass opens and closes its own connection.
                        string connectionString = System.Configuration.ConfigurationManager.AppSettings["IndexDBConnection"];
                        connection = new MySqlConnection(connectionString);
                        connection.Open();
                        // Turns the stored list into bare ids. Each id becomes its own @idN
                        // parameter, so the ids are sent as values and are not spliced into the
                        // SQL text.
                        var reindexedIds = reindexed.ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(idValue => idValue.Trim()).ToArray();
                        // Pages by "updated >= @updated" in batches of 100. Rows sharing the last
                        // timestamp would be read again on the next pass, so ids already handled
                        // at that timestamp are excluded through the @idN list. Example: if the
                        // last batch ended at 10:00:05 with ids 7 and 9, the next query asks for
                        // updated >= 10:00:05 and, at 10:00:05 itself, id not in (@id0, @id1).
                        var q = "\r\nSET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED ;\r\nselect rs.name state\r\n,rs.abbreviated\r\n,rz.zip zip\r\n,rc.name city\r\n,rn.name neighborhood\r\n,r.name region\r\n\r\n,lt.name listing_type\r\n,ltp.name listing_parent_type \r\n\r\n,ag.original_name agent_name\r\n,ag.address \t\tagent_address\r\n,ag.phone \t\t\tagent_phone\r\n,ag.phone_office \tagent_phone_office\r\n,ag.phone_fax \t\tagent_phone_fax\r\n,ag.email \t\t\tagent_email\r\n,ag.summary\t\t\tagent_summary\r\n,ag.url\t\t\t\tagent_url\r\n,ag.donotdisplay\tagent_dontdisplay\r\n,ag.comments\t\tagent_comments\r\n,ag.image\t\t\tagent_image\r\n,ag.points\t\t\tagent_points\r\n\r\n,ag1.original_name agent1_name\r\n,ag1.address \t\tagent1_address\r\n,ag1.phone \t\t\tagent1_phone\r\n,ag1.phone_office agent1_phone_office\r\n,ag1.phone_fax \tagent1_phone_fax\r\n,ag1.email \t\t\tagent1_email\r\n,ag1.summary\t\tagent1_summary\r\n,ag1.url\t\t\t\tagent1_url\r\n,ag1.donotdisplay\tagent1_dontdisplay\r\n,ag1.comments\t\tagent1_comments\r\n,ag1.image\t\t\tagent1_image\r\n,ag1.points\t\t\tagent1_points\r\n\r\n,of.original_name\toffice_name\r\n,of.phone\t\t\toffice_phone\r\n,of.phone_fax\t\toffice_phone_fax\r\n,of.url\t\t\t\toffice_url\r\n,of.slogan\t\t\toffice_slogen\r\n,of.address_normalized office_address\r\n\r\n,of1.original_name\toffice1_name\r\n,of1.phone\t\t\toffice1_phone\r\n,of1.phone_fax\t\toffice1_phone_fax\r\n,of1.url\t\t\t\toffice1_url\r\n,of1.slogan\t\t\toffice1_slogen\r\n,of1.address_normalized office1_address\r\n\r\n,l.* \r\nfrom (select * from listing   \r\nwhere updated>=@updated \r\n" + (reindexedIds.Length > 0 ? " and (updated>@updated or id not in (" + string.Join(",", reindexedIds.Select((idValue, idPosition) => "@id" + idPosition)) + "))" : "") + "\r\norder by updated limit 100) l\r\ninner join region rs on rs.id=l.region_state_id\r\nleft outer join region_zip rz on rz.id=l.region_zip_id\r\nleft outer join region rc on rc.id=l.region_city_id\r\nleft outer join region rn on rn.id=l.region_neighborhood_id\r\nleft outer join region r on r.id=l.region_id\r\nleft outer join listing_type lt on lt.id=l.listing_type_id\r\nleft outer join listing_type ltp on ltp.id=l.listing_type_parent_id\r\nleft outer join agent ag on ag.id=l.listing_agent_primary_id\r\nleft outer join agent ag1 on ag1.id=l.listing_agent_1_id\r\nleft outer join office of on of.id=l.listing_office_primary_id\r\nleft outer join office of1 on of1.id=l.listing_office_1_id\r\norder by updated limit 100;\r\nCOMMIT ;";
                        Log(q);
                        MySqlCommand cmd = connection.CreateCommand();
                        cmd.CommandText = q;
                        // The sync point is sent as text with whole seconds, so any fraction is
                        // dropped; for example, a syncTime of 10:00:05.7 is sent as 10:00:05.
                        cmd.Parameters.AddWithValue("@updated", syncTime.ToString("yyyy-MM-dd HH:mm:ss"));
                        for (int idIndex = 0; idIndex < reindexedIds.Length; idIndex++)
                        {
                            cmd.Parameters.AddWithValue("@id" + idIndex, reindexedIds[idIndex]);
                        }
                        // The limit of 100 is applied both inside the subquery and after the
                        // joins, so at most 100 rows come back.
                        MySqlDataReader rdr = cmd.ExecuteReader();
                        // stats collects the time of each phase in milliseconds and ends up in the
                        // state file.
                        string stats = "sql ms:" + DateTime.Now.Subtract(now).TotalMilliseconds + "\r\n";
                        now = DateTime.Now;
                        // Tasks go to the shared IndexQueue singleton and run only when the queue
                        // is drained after the read loop, so every update and delete happens after
                        // all rows are read.
                        Action<IIndexTask> queue = t => IndexQueue.Instance.Queue(t);

                        // Maps an index folder path to the new listings that are added there in
                        // one batch.
                        var fullIndex = new Dictionary<string, List<Dictionary<string, string>>>();
                        int rowcount = 0;
                        // This is the package written to each target. Rows new to the state index
                        // go to "add", rows whose stored hash differs go to "update", and rows
                        // found under the opposite status go to "delete"; one row can land in more
                        // than one table.
                        var ds = new DataSet();
                        var adata = new DataTable("add");
                        var udata = new DataTable("update");
                        var ddata = new DataTable("delete");
                        ds.Tables.Add(adata);
                        ds.Tables.Add(udata);
                        ds.Tables.Add(ddata);

                        while (rdr.Read())
                        {
                            // Columns are taken from the first row only, so all three tables share
                            // one schema, with the row's hash last. Rows added later with row.Values
                            // depend on the dictionary holding the same names in the same order.
                            if (rowcount == 0)
                            {
                                for (int i = 0; i < rdr.FieldCount; i++)
                                {
                                    var name = rdr.GetName(i).ToLower();
                                    if (!adata.Columns.Contains(name))
                                    {
                                        adata.Columns.Add(name);
                                        udata.Columns.Add(name);
                                        ddata.Columns.Add(name);
                                    }
                                }
                                adata.Columns.Add("hash");
                                udata.Columns.Add("hash");
                                ddata.Columns.Add("hash");
                            }
                            // Counts every row read, including rows skipped below; the count
                            // decides the idle wait and is written to the state file.
                            rowcount++;

                            // Holds the row's values as strings keyed by lowercase column name.
                            // The same dictionary is the document source for IndexDefinition and
                            // the values of the DataTable row.
                            var row = new Dictionary<string, string>();
                            // Builds the text that feeds the change hash: every value except those
                            // of columns whose name contains _date, updated, created or crawled. A
                            // row whose only change is one of those timestamps keeps the same hash
                            // and counts as unchanged.
                            var rowdata = new StringBuilder();
                            var id = "";
                            var state = "";
                            var status = "";
                            for (int i = 0; i < rdr.FieldCount; i++)
                            {
                                var name = rdr.GetName(i).ToLower();
                                // Only the first column with a given lowercase name is kept; a
                                // later column with the same name is ignored in the row, in the
                                // hash text and in the special fields.
                                if (!row.ContainsKey(name))
                                {
                                    row.Add(name, rdr.GetValue(i).ToString());
                                    if (name == "id")
                                    {
                                        id = rdr.GetValue(i).ToString();
                                    }
                                    if (name == "updated")
                                    {
                                        // Ends as the "updated" of the last row read. Because rows
                                        // come ordered by updated, this becomes the start point of
                                        // the next pass. The exclusion list keeps only the ids
                                        // read at that point, so it starts anew when the time moves.
                                        var rowTime = DateTime.Parse(rdr.GetValue(i).ToString());
                                        if (rowTime != syncTime)
                                            reindexed.Clear();
                                        syncTime = rowTime;
                                    }
                                    if (name == "abbreviated")
                                    {
                                        state = rdr.GetValue(i).ToString();
                                    }
                                    if (name == "active")
                                    {
                                        // The active flag "1" maps to "active". Any other value,
                                        // including the empty string a NULL gives, maps to
                                        // "inactive".
                                        status = rdr.GetValue(i).ToString() == "1" ? "active" : "inactive";
                                    }
                                    if (!name.Contains("_date") && !name.Contains("updated") && !name.Contains("created") && !name.Contains("crawled"))
                                    {
                                        rowdata.Append(rdr.GetValue(i));
                                    }
                                }
                            }


                            Log("parsed listing id:" + id + ", updated: " + syncTime + "<br/>");
                            // Rows without an id, a state abbreviation or an active column are
                            // left out of the indexes, the package and the handled list.
                            if (id == "" || state == "" || status == "")
                            {
                                continue;
                            }
                            // Records the id as handled at the current syncTime, so the next query
                            // excludes it when the next pass starts at that same time.
                            reindexed.Append(", " + id);

                            Log("got state:" + state + "<br/>");
                            // Takes the MD5 hex of the row text plus a trailing "z". The result is
                            // stored in the document and compared with the stored value the next
                            // time the listing is read.
                            var hash = CalculateMD5Hash(rowdata.ToString()) + "z";
                            row.Add("hash", hash);

                            // Builds the index name from state and status, such as "CA_active".
                            var key = state + "_" + status;
                            var unchanged = false;
                            var upd = false;
                            var listingExistsFull = false;
                            Log("key:" + key + "<br/>");
                            // The inactive test comes first because "inactive" also contains
                            // "active": replacing "active" in "CA_inactive" would give
                            // "CA_ininactive", while this order gives "CA_active".
                            var oposit = key.Contains("inactive") ? key.Replace("inactive", "active") : key.Replace("active", "inactive");
                            // Two passes: z=0 uses the state index (for example "CA_active"), and
                            // z=1 uses the combined one, because key is set to "all_"+status and
                            // oposit to the combined opposite at the end of the first pass.
                            for(int z=0;z<2;z++)
                            {
                                // An index not seen yet is created empty. The writer, opened with
                                // create set to true, writes an empty index, so the search below
                                // has an index to open; the name is then registered.
                                if (!fdirectorys.ContainsKey(key))
                                {
                                    Log("index does not exist:" + key + "<br/>");
                                    var fileName = baseIndexDir + "/" + key;
                                    System.IO.Directory.CreateDirectory(fileName);
                                    var folder = new FileInfo(fileName);
                                    Directory d = FSDirectory.Open(folder);
                                    var wr = new IndexWriter(FSDirectory.Open(folder), new StandardAnalyzer(Version.LUCENE_CURRENT), true, IndexWriter.MaxFieldLength.UNLIMITED);
                                    var rd = IndexReader.Open(FSDirectory.Open(folder), true);
                                    wr.Flush();
                                    wr.Optimize();
                                    wr.Close();
                                    rd.Close();
                                    fdirectorys.Add(key, d);
                                    Log("created index:" + key + "<br/>");
                                }

                                if (fdirectorys.ContainsKey(key))
                                {
                                    Log("index exists:" + key + "<br/>");
                                    var hashFound = "";
                                    // Opens a searcher on the folder by path for this one lookup
                                    // and disposes it right after, so it sees what is on disk and
                                    // not the tasks still queued in this pass.
                                    using (var search = new SearchService(new DirectoryIndexSearcher(new DirectoryInfo(baseIndexDir + "/" + key), true)))
                                    {
                                        // Uses a term query on the id field as IndexDefinition
                                        // writes it; when there are several hits, only the first
                                        // hit's stored hash is compared.
                                        var dupDocs = search.SearchIndex(new TermQuery(new Term("id", id))).Results;
                                        listingExistsFull = dupDocs.Count() > 0;
                                        if (listingExistsFull)
                                        {
                                            hashFound = dupDocs.First().GetValues("hash").First();
                                        }
                                    }
                                    Log("Found:" + listingExistsFull + " <br/>");
                                    // unchanged and upd are never reset between the two passes, so a hit
                                    // in the state index also stops the insert into the combined
                                    // index on the second pass.
                                    if (listingExistsFull)  //this listing already exists in one of the folders active/inactive
                                    {
                                        if (hashFound == hash)  //the stored hash matches, so the listing is unchanged
                                        {
                                            unchanged = true;
                                            Log("listing unchanged:" + id + "<br/>");
                                        }
                                        else //if the document exists but was changed, then this code is executed.
                                        {
                                            upd = true;
                                            Log("listing changed:" + id + "<br/>");
                                            // The task carries the row, the definition and the
                                            // index folder; nothing is written until the queue is
                                            // drained after the read loop.
                                            var updateTask = new EntityUpdateTask<Dictionary<string, string>>
                                                                 (row,
                                                                  new IndexDefinition(),
                                                                  new FileSystemIndexLocation(new DirectoryInfo(baseIndexDir + "/" + key)));
                                            // Only the state pass adds the row to the package; the
                                            // mirror applies it to the state and the "all_" index.
                                            if (z == 0)
                                                udata.Rows.Add(row.Values.ToArray());
                                            queue(updateTask);
                                            Log("listing updated:" + id + "<br/>");
                                        }
                                    }

                                }
                                // Checked on both passes, so a listing that changed status gets a
                                // delete task for the opposite state index and then for the
                                // opposite "all_" index.
                                if (fdirectorys.ContainsKey(oposit)) //listings switches either from active to inactive or visa/versa, so we have to find them and delete from opposite index
                                {
                                    Log("oposit index exists:" + key + "<br/>");
                                    using (var search = new SearchService(new DirectoryIndexSearcher(new DirectoryInfo(baseIndexDir + "/" + oposit), true)))
                                    {
                                        var dupDocs = search.SearchIndex(new TermQuery(new Term("id", id))).Results;
                                        // Reuses listingExistsFull. The value from the search of
                                        // the listing's own index has already been used in the
                                        // decisions above.
                                        listingExistsFull = dupDocs.Count() > 0;
                                    }
                                    Log("Found:" + listingExistsFull + " <br/>");
                                    if (listingExistsFull) //if exists in opposite index, then it has to be deleted from there
                                    {
                                        Log("listing exists in the oposit status:" + id + "<br/>");
                                        var deleteOposit = new EntityDeleteTask<Dictionary<string, string>>
                                                              (new FileSystemIndexLocation(new DirectoryInfo(baseIndexDir + "/" + (oposit))),"id",id);
                                        if (z == 0)
                                            ddata.Rows.Add(row.Values.ToArray());
                                        queue(deleteOposit);
                                        Log("listing deleted from oposit status:" + id + "<br/>");
                                    }
                                }
                                // The batch is keyed by the full folder path, so the batch loop
                                // below can open a writer straight from the key.
                                if (!unchanged && !upd) //this is new listing so create  file with listings to be indexed, will index it after the loop is finished
                                {
                                    if (!fullIndex.ContainsKey(baseIndexDir + "/" + key))
                                    {
                                        fullIndex.Add(baseIndexDir + "/" + key, new List<Dictionary<string, string>>());
                                    }
                                    fullIndex[baseIndexDir + "/" + key].Add(row);
                                    if (z == 0)
                                        adata.Rows.Add(row.Values.ToArray());
                                    Log("listing inserted:" + id + "<br/>");
                                }
                                // Switches both names to the combined indexes for the second pass;
                                // after that pass the values are not used again.
                                key = "all_" + status;
                                oposit = "all_" + (status == "active" ? "inactive" : "active");
                            }
                        }
                        stats += "proc loop ms:" + DateTime.Now.Subtract(now).TotalMilliseconds + "\r\n";
                        now = DateTime.Now;

                        // New listings are added in one batch per index after the read loop. A
                        // failing batch is retried every 5 seconds until it is written or stop is
                        // set, which fails the pass.
                        foreach (var list in fullIndex) 
                        {
                            // Stays false until IndexEntities returns. The writer's second
                            // argument is the same recreate flag that tasks pass below, here
                            // false, so the batch is added to the existing index.
                            var doingIndexBatch = false;
                            while (!doingIndexBatch)
                            {
                                try
                                {
                                    // Disposing the service closes the writer, so each attempt opens its own.
                                    var writer = new DirectoryIndexWriter(new DirectoryInfo(list.Key), false);
                                    using (var index = new IndexService(writer))
                                    {
                                        index.IndexEntities(list.Value, new IndexDefinition());
                                    }
                                    doingIndexBatch = true;
                                }
                                catch (Exception ec)
                                {
                                    // Each failed attempt is reported before the 5-second wait.
                                    NCKO.StatUtil.HandleException(ec);
                                    if (stop)
                                        throw;
                                    System.Threading.Thread.Sleep(5000);
                                }
                            }
                        }
                        stats += "added listings ms:" + DateTime.Now.Subtract(now).TotalMilliseconds + "\r\n";
                        now = DateTime.Now;
                        IIndexTask task;
                        // Services are reused by options: when WithOptions finds no service for a
                        // task's options, a new one is made and kept, so later tasks with matching
                        // options use the same writer.
                        var services = new HashSet<IIndexService>();

                        try
                        {
                            while (IndexQueue.Instance.TryDequeue(out task))
                            {
                                var service = services.WithOptions(task.IndexOptions);

                                if (service == null)
                                {
                                    // The writer is opened on the task's own folder with the
                                    // task's recreate flag.
                                    service = new IndexService(new DirectoryIndexWriter(task.IndexOptions.IndexLocation.GetDirectory(), task.IndexOptions.RecreateIndex));

                                    services.Add(service);
                                }

                                task.Execute(service);
                                Log("executed:" + task.ToString() + " on " + service.ToString() + "<br/>");
                            }

                            stats += "updated listings ms:" + DateTime.Now.Subtract(now).TotalMilliseconds + "\r\n";
                            now = DateTime.Now;
                        }
                        finally
                        {
                            // A task that throws still releases the writers, so later passes can open them.
                            foreach (var service in services)
                            {
                                service.Dispose();
                            }
                        }
                        stats += "disposed ms:" + DateTime.Now.Subtract(now).TotalMilliseconds + "\r\n";

                        // Closed before the file work; the finally below calls Close again, which
                        // a closed connection allows.
                        connection.Close();

                        foreach (var target in updateModeFolderTargets)
                        {
                            // Target names become folder names by turning /, \, : and $ into
                            // dashes and trimming dashes at both ends. For example,
                            // "srv/E/index_active_full" gives "srv-E-index_active_full", the form
                            // UpdateFromaPackage looks for under its own machine name.
                            var dir = baseIndexDir + "/" + target.Replace('/', '-').Replace('\\', '-').Replace(':', '-').Replace('$', '-').Trim('-');
                            if (!System.IO.Directory.Exists(dir))
                            {
                                System.IO.Directory.CreateDirectory(dir);
                            }
                            // The file name is a timestamp with milliseconds, so names sort oldest
                            // first; the mirror side takes the lowest name.
                            ds.WriteXml(dir + "/" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt");
                        } 

                        // Saves the new sync point and handled ids as the first two lines, then
                        // the timings and row count. If this write throws, the catch puts the
                        // in-memory sync point back to where the pass began.
                        File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "/syncstate.txt", syncTime + "\r\n" + reindexed.ToString() + "\r\n\r\n" + stats + "\r\n\r\nRowcount:" + rowcount);
                        // Fewer than 50 rows means the table has nearly been read up to date, so
                        // the loop waits up to 60 seconds, and stop can end the wait within a
                        // second.
                        if (rowcount < 50) //easier to make a loop with a counter of 60 and sleep 1000, than to sleep 60000
                        {
                            for (int i = 0; i < 60 && !stop; i++)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // After the report, the loop goes on with the next pass unless stop is
                        // set.
                        NCKO.StatUtil.HandleException(ex);
                        // A failed pass leaves the sync point where the pass found it.
                        syncTime = passTime;
                        reindexed.Clear().Append(passReindexed);
                    }
                    finally
                    {
                        // Closing the connection closes its reader too, also when the pass fails.
                        if (connection != null)
                            connection.Close();
                    }
                }
                while (!stop);
            }
            catch (Exception ex)
            {
                // Errors outside the pass loop, such as a missing SyncModeTargets.txt, a missing
                // index root or a state file whose time does not parse, are reported and end
                // Update.
                NCKO.StatUtil.HandleException(ex);
            }
        }
        /// <summary>
        /// Has no body, so every Log call only builds its message string and writes nothing.
        /// </summary>
        private static void Log(string msg)
        {
        }
        /// <summary>
        /// Returns the MD5 of the input as 32 uppercase hex characters. The text is encoded as
        /// ASCII, so each character outside ASCII becomes "?" before hashing.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // X2 gives two uppercase hex digits per byte and keeps leading zeros, so the 16
                // hash bytes make 32 characters.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Runs the importing loop until stop is set. Each pass lists the package folder for this
        /// machine on the share and reads the lowest-named file. It queues updates and deletes and
        /// batches adds for both the state and "all_" indexes, writes them, then deletes the file.
        /// With no file it waits up to 60 seconds; a pass that throws leaves its file in place, so
        /// the same file is read again on the next pass.
        /// </summary>
        public static void UpdateFromaPackage()
        {
            fdirectorys.Clear();
            Log("Child mode entered");
            try
            {
                // Sets the local index root; every subfolder is registered below by name, as in
                // Update.
                var baseIndexDir = "E:/index_active_full/";

                if (fdirectorys.Count == 0)
                {
                    var baseDirs = System.IO.Directory.GetDirectories(baseIndexDir);
                    foreach (var dir in baseDirs)
                    {
                        var folder = new FileInfo(dir);
                        Directory d = FSDirectory.Open(folder);
                        var key = Path.GetFileName(dir);
                        fdirectorys.Add(key, d);
                    }
                }


                /* Loop: get the packages from the shared storage, then reindex with the imported data.
                   Goes to sleep if there are no packages. */
                Log("got " + fdirectorys.Count + " indexes from: " + baseIndexDir);
                do
                {
                    try
                    {
                        DateTime now = DateTime.Now;
                        string stats = "load ms:" + DateTime.Now.Subtract(now).TotalMilliseconds + "\r\n";
                        now = DateTime.Now;
                        Action<IIndexTask> queue = t => IndexQueue.Instance.Queue(t);
                        var fullIndex = new Dictionary<string, List<Dictionary<string, string>>>();
                        int rowcount = 0;

                        string[] files = null;
                        IntPtr p = new IntPtr();
                        // The logon type is new-credentials, so the token keeps the local identity
                        // for local work and uses the given account, whose password comes from the
                        // FileServerPassword app setting, only for network access.
                        bool returnValue = Updater.LogonUser("administrator", "FILESERVER", System.Configuration.ConfigurationManager.AppSettings["FileServerPassword"], Updater.LOGON32_LOGON_NEW_CREDENTIALS,
                                                 Updater.LOGON32_PROVIDER_DEFAULT, ref p);
                        WindowsIdentity newId = new WindowsIdentity(p);
                        // Impersonation is undone inside the try right after the listing; the
                        // finally disposes the context, which also reverts impersonation if
                        // GetFiles threw.
                        WindowsImpersonationContext impersonatedUser = newId.Impersonate();

                        try
                        {
                            var path = @"//fileserver.example/C/IndexBase/index_active_full/";
                            // Gives the machine name the same dash mapping the exporter applies to
                            // target names, so the folder read is the machine name followed by
                            // "-E-index_active_full".
                            var prefix = Environment.MachineName.Replace('/', '-').Replace('\\', '-').Replace(':', '-').Replace('$', '-').Trim('-');
                            files = System.IO.Directory.GetFiles(path + prefix + "-E-index_active_full");
                            impersonatedUser.Undo();
                        }
                        finally
                        {
                            if (impersonatedUser != null)
                            {
                                impersonatedUser.Dispose();
                            }
                        }

                        // With no package, the loop waits up to 60 seconds in one-second steps;
                        // continue goes to the loop condition, so stop still ends the loop.
                        if (files == null || files.Count() == 0) 
                        {
                            for (int i = 0; i < 60 && !stop; i++)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                            continue;
                        }
                        else
                        { 
                            // Take the oldest date 
                            var file = files.OrderBy(pn => pn).First();

                            var ds = new DataSet();
                            // The logon is repeated for each access to the share; each time a new
                            // token and a new context are made, and the context is disposed after
                            // use.
                            Updater.LogonUser("administrator", "FILESERVER", System.Configuration.ConfigurationManager.AppSettings["FileServerPassword"], Updater.LOGON32_LOGON_NEW_CREDENTIALS,
                                                 Updater.LOGON32_PROVIDER_DEFAULT, ref p);
                            newId = new WindowsIdentity(p);
                            impersonatedUser = newId.Impersonate();
                            try
                            {
                                // ReadXml rebuilds the tables with the exporter's columns, hash
                                // included, so the documents written here store the same hash as
                                // on the exporting side.
                                ds.ReadXml(file);
                                impersonatedUser.Undo();
                            }
                            finally
                            {
                                if (impersonatedUser != null)
                                {
                                    impersonatedUser.Dispose();
                                }
                            }


                            // With no schema in the file the tables are inferred from the XML, so
                            // a table that had no rows can be absent; ds.Tables then gives null
                            // for it, and no table compares equal to it below.
                            var tAdata = ds.Tables["add"];
                            var tUpdata = ds.Tables["update"];
                            var tDdata = ds.Tables["delete"];


                            // Every table is walked the same way; the table a row came from,
                            // compared by reference, picks the action.
                            foreach (DataTable dtable in ds.Tables)
                            {
                                foreach (DataRow drow in dtable.Rows)
                                {
                                    // Counts every row of every table, for the state file only.
                                    rowcount++;

                                    var row = new Dictionary<string, string>();
                                    var id = "";
                                    var state = "";
                                    var status = "";
                                    foreach (DataColumn dcolumn in dtable.Columns)
                                    { 
                                        // Lowercased as on the exporting side. hash comes along as
                                        // an ordinary column and ends up as a stored field in the
                                        // document.
                                        var name = dcolumn.ColumnName.ToLower();
                                        if (!row.ContainsKey(name))
                                        {
                                            row.Add(name, drow[dcolumn].ToString());
                                            if (name == "id")
                                            {
                                                id = drow[dcolumn].ToString();
                                            }
                                            if (name == "abbreviated")
                                            {
                                                state = drow[dcolumn].ToString();
                                            }
                                            if (name == "active")
                                            {
                                                status = drow[dcolumn].ToString() == "1" ? "active" : "inactive";
                                            }
                                        }
                                    }
                                    // The row is routed once, after all its columns are read. Each
                                    // table holds a listing once; it is applied to the state index
                                    // and to the "all_" index of the same status.

                                    Log("got state:" + state + "<br/>");

                                    var key = state + "_" + status;
                                    var fullKey = "all_" + status;
                                    var oposit = key.Contains("inactive") ? key.Replace("inactive", "active") : key.Replace("active", "inactive");
                                    // Updates need the state index to exist locally. When it does,
                                    // the row gets one update task for the state index and one for
                                    // the "all_" index of the same status.
                                    if (fdirectorys.ContainsKey(key))
                                    {
                                        Log("index exists:" + key + "<br/>");
                                        if (dtable == tUpdata) //if the document exists but was changed, then this code is executed.
                                        {
                                            var updateTask = new EntityUpdateTask<Dictionary<string, string>>
                                                                 (row,
                                                                  new IndexDefinition(),
                                                                  new FileSystemIndexLocation(new DirectoryInfo(baseIndexDir + "/" + key)));
                                            queue(updateTask);
                                            //also update it in the complete index
                                            var fullUpdateTask = new EntityUpdateTask<Dictionary<string, string>>
                                                             (row,
                                                              new IndexDefinition(),
                                                              new FileSystemIndexLocation(new DirectoryInfo(baseIndexDir + "/" + fullKey)));
                                            queue(fullUpdateTask);
                                        }
                                    }
                                    // Deletes need the opposite state index to exist locally. When
                                    // it does, the opposite state index and the opposite "all_"
                                    // index each get a delete task by id.
                                    if (fdirectorys.ContainsKey(oposit)) //listings switches either from active to inactive or visa/versa, so we have to find them and delete from opposite index
                                    {
                                        Log("oposit index exists:" + key + "<br/>");
                                        if (dtable == tDdata)
                                        {
                                            Log("listing exists in the oposit status:" + id + "<br/>");
                                            var deleteOposit = new EntityDeleteTask<Dictionary<string, string>>
                                                                  (new FileSystemIndexLocation(new DirectoryInfo(baseIndexDir + "/" + (oposit))),"id",id);
                                            queue(deleteOposit);
                                            //also delete it from the complete index of the opposite status
                                            var fullDeleteTask = new EntityDeleteTask<Dictionary<string, string>>
                                                                    (new FileSystemIndexLocation(new DirectoryInfo(baseIndexDir + "/all_" + (status == "active" ? "inactive" : "active"))), "id",id);
                                            queue(fullDeleteTask);
                                            Log("listing deleted from oposit status:" + id + "<br/>");
                                        }
                                    }
                                    // Adds are queued whatever fdirectorys holds, and the same row
                                    // object goes into both the state batch and the "all_" batch.
                                    if (dtable == tAdata) //this is new listing so create  file with listings to be indexed, will index it after the loop is finished
                                    {
                                        if (!fullIndex.ContainsKey(baseIndexDir + "/" + key))
                                        {
                                            fullIndex.Add(baseIndexDir + "/" + key, new List<Dictionary<string, string>>());
                                        }
                                        fullIndex[baseIndexDir + "/" + key].Add(row);
                                        //new listings go to the complete index too
                                        if (!fullIndex.ContainsKey(baseIndexDir + "/" + fullKey))
                                        {
                                            fullIndex.Add(baseIndexDir + "/" + fullKey, new List<Dictionary<string, string>>());
                                        }
                                        fullIndex[baseIndexDir + "/" + fullKey].Add(row);
                                        Log("listing inserted:" + id + "<br/>");
                                    }
                                }
                            }
                            stats += "proc loop ms:" + DateTime.Now.Subtract(now).TotalMilliseconds + "\r\n";
                            now = DateTime.Now;

                            foreach (var list in fullIndex)
                            {
                                // An index the adds create is known to the updates and deletes of later packages.
                                fdirectorys[Path.GetFileName(list.Key)] = FSDirectory.Open(new FileInfo(list.Key));
                                // As in Update, a failed batch is reported and tried again every 5
                                // seconds. Once stop is set the error is rethrown, which ends the
                                // pass with the file still on the share.
                                var doingIndexBatch = false;
                                while (!doingIndexBatch)
                                {
                                    try
                                    {
                                        // Disposing the service closes the writer, so each attempt opens its own.
                                        var writer = new DirectoryIndexWriter(new DirectoryInfo(list.Key), false);
                                        using (var index = new IndexService(writer))
                                        {
                                            index.IndexEntities(list.Value, new IndexDefinition());
                                        }
                                        doingIndexBatch = true;
                                    }
                                    catch (Exception ec)
                                    {
                                        NCKO.StatUtil.HandleException(ec);
                                        if (stop)
                                            throw;
                                        System.Threading.Thread.Sleep(5000);
                                    }
                                }
                            }

                            stats += "added listings ms:" + DateTime.Now.Subtract(now).TotalMilliseconds + "\r\n";
                            now = DateTime.Now;
                            IIndexTask task;
                            var services = new HashSet<IIndexService>();


                            try
                            {
                                // Drains the shared queue, making one service per distinct set of
                                // index options as in Update.
                                while (IndexQueue.Instance.TryDequeue(out task))
                                {

                                    var service = services.WithOptions(task.IndexOptions);

                                    if (service == null)
                                    {
                                        service = new IndexService(new DirectoryIndexWriter(task.IndexOptions.IndexLocation.GetDirectory(), task.IndexOptions.RecreateIndex));

                                        services.Add(service);
                                    }

                                    task.Execute(service);
                                    Log("executed:" + task.ToString() + " on " + service.ToString() + "<br/>");
                                }

                                stats += "updated listings ms:" + DateTime.Now.Subtract(now).TotalMilliseconds + "\r\n";
                                now = DateTime.Now;
                            }
                            finally
                            {
                                // A task that throws still releases the writers, so later passes can open them.
                                foreach (var service in services)
                                {
                                    service.Dispose();
                                }
                            }
                            stats += "disposed ms:" + DateTime.Now.Subtract(now).TotalMilliseconds + "\r\n";


                            // The first three lines are left blank, so this state file holds no
                            // sync point, only the timings and the row count.
                            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "/syncstate.txt", "\r\n\r\n\r\n" + stats + "\r\n\r\nRowcount:" + rowcount);

                            Updater.LogonUser("administrator", "FILESERVER", System.Configuration.ConfigurationManager.AppSettings["FileServerPassword"], Updater.LOGON32_LOGON_NEW_CREDENTIALS,
                                                 Updater.LOGON32_PROVIDER_DEFAULT, ref p);
                            newId = new WindowsIdentity(p);
                            impersonatedUser = newId.Impersonate();
                            try
                            {
                                // Removing the package from the share means the next pass reads
                                // the next lowest-named file.
                                File.Delete(file);
                                impersonatedUser.Undo();
                            }
                            finally
                            {
                                if (impersonatedUser != null)
                                {
                                    impersonatedUser.Dispose();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // After the report, the loop goes on unless stop is set, and the package
                        // that failed is read again on the next pass.
                        NCKO.StatUtil.HandleException(ex);
                    }
                }
                while (!stop);
            }
            catch (Exception ex)
            {
                // Errors outside the loop, such as a missing local index root, are reported and
                // end the method.
                NCKO.StatUtil.HandleException(ex);
            }
        }
        
	// Impersonation used to access the shared storage holding the exported updates.
	const int LOGON32_LOGON_INTERACTIVE = 2;
        const int LOGON32_LOGON_NETWORK = 3;
        /// <summary>
        /// Logon type 9 makes a token whose new credentials apply only to outbound network
        /// connections; it and the default provider 0 are the values passed to LogonUser.
        /// </summary>
        const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        const int LOGON32_PROVIDER_DEFAULT = 0;
        const int LOGON32_PROVIDER_WINNT50 = 3;
        const int LOGON32_PROVIDER_WINNT40 = 2;
        const int LOGON32_PROVIDER_WINNT35 = 1;

        /// <summary>
        /// Declares the Win32 logon call; on success phToken receives a token handle, which this
        /// class wraps in a WindowsIdentity.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LogonUser(String lpszUsername, string lpszDomain, string lpszPassword, int dwLogon32LogonType, int dwLogon32Provider, ref IntPtr phToken);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool DuplicateToken(IntPtr existingTokenHandle,
        int SECURITY_IMPERSONATION_LEVEL, ref IntPtr duplicateTokenHandle);

        /// <summary>
        /// Maps a listing row to a Lucene document. Numeric columns become float numeric fields,
        /// ids and a few other fields are searchable as terms, and the rest are only stored.
        /// Three combined search fields are added at the end.
        /// </summary>
        public class IndexDefinition : IIndexDefinition<Dictionary<string, string>>
        {

            /// <summary>
            /// Walks the row once, adding one field per column while building three text
            /// accumulations. For example, a row with price "350000" and region_city_id "12" gives
            /// a numeric price field of 350000, a stored and matchable region_city_id field "12",
            /// and regionids "12 ".
            /// </summary>
            public Document Convert(Dictionary<string, string> entity)
            {
                var doc = new Document();

                string content = "";
                string regions = "";
                string textSearch = "";
                foreach (var field in entity)
                {
                    var value = field.Value;
                    var name = field.Key.ToLower();
                    // content takes every value whose name does not end in _id and that does not
                    // start with http, plus mls_id in all cases, each followed by " . ". The id
                    // column is included because "id" does not end in "_id".
                    if (value != null && (name == "mls_id" || (!value.StartsWith("http") && !name.EndsWith("_id"))))
                    {
                        content = content + value + " . ";
                    }
                    // Region columns with a value feed regionids; empty values and "0" mean no
                    // region and are left out.
                    if (name.ToLower().StartsWith("region_"))
                    {
                        if (value != null && value != "" && value != "0")
                        {
                            regions = regions + value + " ";
                        }
                    }
                    // Location fields are joined with spaces into regiontext, empty values
                    // included.
                    if (name == "address" || name == "address_normalized" || name == "state" || name == "abbreviated" || name == "city" || name == "neighborhood" || name == "zip" || name == "mls_id" ||
                        name == "county" || name == "subdivision" || name == "neighborhood" || name == "school_district" || name == "area")
                    {
                        textSearch = textSearch + value + " ";
                    }
                    // These five columns become stored float numeric fields that can be used in
                    // range queries. A value that does not parse, such as the empty string from a
                    // NULL, is indexed as 0.
                    if (name != "mls_id" && (name == "beds" || name == "baths" || name == "price" || name == "square_feet" || name == "year_built"))
                    {
                        var field1 = new NumericField(name, Field.Store.YES, true);
                        var val = 0f;
                        if (!float.TryParse(value, out val))
                        {
                            val = 0;
                        }
                        field1.SetFloatValue(val);
                        doc.Add(field1);
                    }
                    else
                    {
                        // updated is stored as a DateTools string at hour resolution, in
                        // yyyyMMddHH form, so sorting the text follows time order; a value that
                        // does not parse becomes tick 0.
                        if (name == "updated")
                        {
                            var val = DateTime.Now;
                            if (!DateTime.TryParse(value, out val))
                            {
                                val = new DateTime(0);
                            }
                            value = DateTools.DateToString(val, DateTools.Resolution.HOUR);
                            doc.Add(new Field(name, value, Field.Store.YES, Field.Index.ANALYZED_NO_NORMS));
                        }
                        else
                        {
                            // Flag, type and id columns are indexed for matching without norms.
                            // Every other column is stored only and cannot be searched on its own.
                            if (name == "active" || name == "listing_type" || name == "mls_id" || name == "id" || name.EndsWith("_id"))
                            {
                                doc.Add(new Field(name, value, Field.Store.YES, Field.Index.ANALYZED_NO_NORMS));
                            }
                            else
                            {
                                doc.Add(new Field(name, value, Field.Store.YES, Field.Index.NO));
                            }
                        }
                    }
                }
                // A row with no region ids still gets the token "0", so regionids is never empty.
                if (regions == "")
                {
                    regions = "0";
                }
                // The three combined fields are indexed but not stored, so they serve search only
                // and are not returned with hits.
                doc.Add(new Field("content", content, Field.Store.NO, Field.Index.ANALYZED_NO_NORMS));
                doc.Add(new Field("regionids", regions, Field.Store.NO, Field.Index.ANALYZED_NO_NORMS));
                doc.Add(new Field("regiontext", textSearch, Field.Store.NO, Field.Index.ANALYZED_NO_NORMS));
                return doc;
            }
            /// <summary>
            /// Gives the id term for a listing's document. A row without an "id" key makes the
            /// dictionary indexer throw KeyNotFoundException.
            /// </summary>
            public Term GetIndex(Dictionary<string, string> entity)
            {
                return new Term("id", entity["id"]);
            }
        }
    }

}
