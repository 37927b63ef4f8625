/*
 * Exercises each job of the index service through one shared ServiceFixture, so every test depends
 * on the state the earlier ones leave behind. Jobs 01 to 07 query the service in its child role.
 * The Job08 tests restart it in master role on seeded database rows and then drive Updater passes
 * directly. Job09 restarts it as a child that applies the packages the master wrote, and Job10
 * checks that Stop ends both loops. ByName fixes this order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Data;
using System.Linq;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace QuameZa.Tests
{
    /// <summary>One test a job, through the service that OnStart opens; they run in name order, as Job10 stops it.</summary>
    [Collection("service")]
    [TestCaseOrderer("QuameZa.Tests.ByName", "QuameZa.Tests")]
    public class ServiceTests
    {
        readonly ServiceFixture service;

        /// <summary>
        /// xUnit passes in the fixture of the "service" collection, and the field keeps it for
        /// every test method.
        /// </summary>
        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Returns the "fields" column of each results row, one JSON string per hit in result
        /// order, so tests can match ids with Contains on the raw text.
        /// </summary>
        public static List<string> Fields(DataSet ds)
        {
            return ds.Tables["results"].Rows.Cast<DataRow>().Select(r => (string)r["fields"]).ToList();
        }

        [Fact]
        public void Job01_StartOpensTheEndpointWithItsDataInTheChildRole()
        {
            var text = "homes in 95125";
            var dbg = "";
            string bestid, besttext;
            // GetRegion takes text and dbg by ref and returns the best match through the out
            // parameters.
            service.Client().GetRegion(ref text, ref dbg, out bestid, out besttext);
            Assert.Equal("30", bestid);
            Assert.Equal("California, 95125", besttext);
            // The log shows which role Start chose; Job09 gets this same role after deleting
            // SyncModeTargets.txt.
            Assert.Contains("NC Index - child role", ServiceFixture.Log());
            // The endpoint opens only once the region and term files are loaded.
            Assert.InRange(ServiceFixture.Log().IndexOf("done init II"), 0, ServiceFixture.Log().IndexOf("NC Index On"));
        }

        [Fact]
        public void Job02_SearchListings()
        {
            // The arguments are type, query, filters, sort field, sort order, page and page size;
            // with price ascending, 103 is expected before 101.
            var ds = service.Client().Search("property", "granite", new Dictionary<string, string> { { "regionid", "1" } }, "price", "asc", 1, 10);
            var fields = Fields(ds);
            Assert.Equal(2, fields.Count);
            Assert.Contains("\"id\":\"103\"", fields[0]);
            Assert.Contains("\"id\":\"101\"", fields[1]);
            // The meta table is expected to hold totalHits as a string, so the test compares it
            // with "2" and not the number 2.
            Assert.Equal("2", ds.Tables["meta"].Rows[0]["totalHits"]);
        }

        [Fact]
        public void Job03_SearchAgentsAndOffices()
        {
            var client = service.Client();
            // Single fails on zero or several hits, so each name must match exactly one agent or
            // office.
            Assert.Contains("Maria Lopez", Fields(client.Search("agent", "maria", new Dictionary<string, string>(), "", "", 1, 10)).Single());
            Assert.Contains("Bay Realty", Fields(client.Search("office", "bay", new Dictionary<string, string>(), "", "", 1, 10)).Single());
        }

        [Fact]
        public void Job04_OldSearch()
        {
            // Adding from_price to Job02's granite query leaves one of its two hits.
            var fields = Fields(service.Client().OldSearch("property", "granite", new Dictionary<string, string> { { "regionid", "1" }, { "from_price", "700000" } }, "", "", 1, 10));
            Assert.Contains("\"id\":\"101\"", fields.Single());
        }

        [Fact]
        public void Job05_GetEnts()
        {
            // Each key is a normalized phrase mapped to its count, and a negated phrase carries a
            // "(Negative)" suffix.
            var ents = service.Client().GetEnts("Beautiful home with granite countertops and hardwood floors. A pool and no garage.", 4);
            Assert.Equal(1, ents["Granite countertops"]);
            Assert.Equal(1, ents["Hardwood floors"]);
            Assert.Equal(1, ents["No garage (Negative)"]);
        }

        [Fact]
        public void Job06_GetRegion()
        {
            var text = "Condo in San Jose CA";
            var dbg = "";
            string bestid, besttext;
            var matches = service.Client().GetRegion(ref text, ref dbg, out bestid, out besttext);
            Assert.Equal("10", bestid);
            Assert.Equal("San Jose, California", besttext);
            // The keys of the returned matches start with the kind of place; this city key is
            // checked verbatim, including its trailing space.
            Assert.Contains("city: 1200\t10\tsan jose ", matches.Keys);
        }

        [Fact]
        public void Job07_AddOrUpdateItem()
        {
            var ds = service.Client().AddOrUpdateItem("listing", "{\"id\":\"105\"}");
            Assert.Equal("OK", ds.Tables["status"].Rows[0]["status"]);
        }

        Thread MasterLoop()
        {
            // Reads the private field tUpdate of the running IndexManager by reflection; if that
            // field is renamed, GetField returns null and these tests throw. Tests Join this
            // thread after Stop to show the master loop has ended.
            return (Thread)typeof(IndexManager).GetField("tUpdate", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service.Manager);
        }

        static DataSet Package(string file)
        {
            // A package is an XML file that ReadXml loads into tables such as add, update and
            // delete.
            var ds = new DataSet();
            using (var stream = File.OpenRead(file))
                ds.ReadXml(stream);
            return ds;
        }

        static string[] Ids(DataSet package, string table)
        {
            // A package without the named table yields an empty array rather than throwing.
            return package.Tables[table] == null ? new string[0] : package.Tables[table].Rows.Cast<DataRow>().Select(r => (string)r["id"]).ToArray();
        }

        [Fact]
        public void Job08_MasterSync()
        {
            // The service from Jobs 01 to 07 is stopped and given two seconds to wind down, then
            // restarted below in master role.
            service.Stop();
            Thread.Sleep(2000);
            // Clears the shared stop flag so the loops that Start begins keep running.
            Updater.stop = false;
            Sync.Reset();
            Sync.Listing(301, 3, 1, "Craftsman bungalow with hardwood floors", "2026-12-01 10:00:00");
            Sync.Listing(302, 3, 1, "Modern loft downtown", "2026-12-01 10:00:00");
            Sync.Listing(303, 2, 0, "Sold ranch", "2026-12-01 10:00:00");
            // 304's state has no abbreviation; the test expects it in no index and in no package.
            Sync.Listing(304, 4, 1, "A state without an abbreviation", "2026-12-01 10:00:00");
            // Writing the target name here makes the next Start take the master role, and packages
            // then land under Master plus Target.
            File.WriteAllText("SyncModeTargets.txt", Sync.Target);
            Directory.CreateDirectory(Sync.Master);
            // With the old state file removed, the wait below ends only after this run's first
            // pass writes a new one.
            File.Delete("syncstate.txt");

            service.Start();
            ServiceFixture.WaitFor(() => File.Exists("syncstate.txt"));

            Assert.Contains("NC Index - master role", ServiceFixture.Log());
            var client = service.Client();
            var ny = Fields(client.Search("property", "", new Dictionary<string, string> { { "regionid", "3" } }, "", "", 1, 10));
            Assert.Equal(2, ny.Count);
            Assert.Single(ny, f => f.Contains("\"id\":\"301\""));
            Assert.Single(Fields(client.Search("property", "bungalow", new Dictionary<string, string>(), "", "", 1, 10)));
            // 303 is inactive, so it appears only when the active filter is set to 0.
            Assert.Contains("\"id\":\"303\"", Fields(client.Search("property", "ranch", new Dictionary<string, string> { { "active", "0" } }, "", "", 1, 10)).Single());
            var package = Package(Directory.GetFiles(Sync.Master + Sync.Target).Single());
            Assert.Equal(new[] { "301", "302", "303" }, Ids(package, "add").OrderBy(id => id));
            Assert.Equal("Craftsman bungalow with hardwood floors", package.Tables["add"].Select("id = '301'").Single()["description"]);
            // The first line is the sync point, the newest updated time read, and the second line
            // holds the ids handled at that time. All three listings share that time. Trim and the
            // empty-entry filter allow spaces and a trailing comma.
            var state = File.ReadAllText("syncstate.txt").Split(new[] { "\r\n" }, System.StringSplitOptions.None);
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), DateTime.Parse(state[0]));
            Assert.Equal(new[] { "301", "302", "303" }, state[1].Split(',').Select(id => id.Trim()).Where(id => id != "").OrderBy(id => id));
        }

        [Fact]
        public void Job08_Rule_ChangedRowsReplaceFlippedRowsMoveOthersStay()
        {
            service.Stop();
            // Waits up to ten seconds for the master thread to end, so the passes below do not run
            // beside the service's loop.
            Assert.True(MasterLoop().Join(10000));
            Sync.Exec("UPDATE listing SET description = 'Craftsman bungalow, new roof', updated = '2026-12-01 11:00:00' WHERE id = 301");
            Sync.Exec("UPDATE listing SET active = 0, updated = '2026-12-01 11:00:00' WHERE id = 302");
            // Runs one pass synchronously on the test thread.
            Updater.Update();

            // 301 must appear once with its new text: a changed row replaces its document instead
            // of adding a second one.
            foreach (var index in new[] { "NY_active", "all_active" })
            {
                Assert.Equal(1, Sync.Count(Sync.Master + index, "301"));
                Assert.Equal("Craftsman bungalow, new roof", Sync.Value(Sync.Master + index, "301", "description"));
                Assert.Equal(0, Sync.Count(Sync.Master + index, "302"));
            }
            foreach (var index in new[] { "NY_inactive", "all_inactive" })
                Assert.Equal(1, Sync.Count(Sync.Master + index, "302"));
            // Rows untouched since the last pass stay as they were, including the left-out 304.
            Assert.Equal(1, Sync.Count(Sync.Master + "all_inactive", "303"));
            Assert.Equal(0, Sync.Count(Sync.Master + "all_active", "304"));
            // The newest package by write time belongs to this pass. It lists 301 as an update,
            // and 302 as both a delete and an add, which is its move between indexes.
            var package = Package(Directory.GetFiles(Sync.Master + Sync.Target).OrderBy(f => File.GetLastWriteTimeUtc(f)).Last());
            Assert.Equal(new[] { "301" }, Ids(package, "update"));
            Assert.Equal(new[] { "302" }, Ids(package, "delete"));
            Assert.Equal(new[] { "302" }, Ids(package, "add"));
        }

        [Fact]
        public void Job08_Rule_SyncPointLeavesOutOnlyTheRowsHandledAtIt()
        {
            // Both rows share one updated time, so after this pass the sync point holds 305 and
            // 306.
            Sync.Listing(305, 3, 1, "Brownstone with garden", "2026-12-01 12:00:00");
            Sync.Listing(306, 3, 1, "Studio near the park", "2026-12-01 12:00:00");
            Updater.Update();
            // 305 changes after its pass and a newer row comes in: both are read, 306 at the old sync point is not.
            Sync.Exec("UPDATE listing SET description = 'Brownstone, price cut', updated = '2026-12-01 12:00:10' WHERE id = 305");
            Sync.Listing(307, 3, 1, "Loft with terrace", "2026-12-01 12:00:12");
            Updater.Update();

            Assert.Equal("Brownstone, price cut", Sync.Value(Sync.Master + "all_active", "305", "description"));
            Assert.Equal(1, Sync.Count(Sync.Master + "all_active", "307"));
            // The state file ends with the last pass's row count: 305 and 307 make 2.
            Assert.EndsWith("Rowcount:2", File.ReadAllText("syncstate.txt"));

            // A pass with no change keeps the ids at the sync point, so the pass after it reads nothing either.
            Updater.Update();
            Updater.Update();
            Assert.EndsWith("Rowcount:0", File.ReadAllText("syncstate.txt"));
        }

        [Fact]
        public void Job08_Rule_TheRowsOfAFailedPassComeAgainAndItsConnectionCloses()
        {
            // A state folder that holds no index makes a pass fail while it reads its rows. The passes run on a thread
            // of their own, as in the service: on the test's thread the connection would join a WCF call's transaction.
            Directory.CreateDirectory(Sync.Master + "TX_active");
            // 308 is in state 2, so its pass needs the empty TX_active folder and fails.
            Sync.Listing(308, 2, 1, "Ranch with a barn", "2026-12-01 13:00:00");
            // Counts the index user's server connections; an equal count after the pass shows the
            // failed pass closed its connection.
            var connections = Sync.Connections();
            // The stop flag is not cleared before this call, and the plain Join relies on Update
            // returning after one pass in that case.
            var pass = new Thread(Updater.Update);
            pass.Start();
            pass.Join();
            Assert.Equal(connections, Sync.Connections());

            Updater.stop = false;
            // With the flag cleared, Update keeps making passes until the flag is set again.
            var loop = new Thread(Updater.Update);
            loop.Start();
            // The first sleep gives the loop time to fail before AddListings puts an index into
            // TX_active; the second leaves time for a pass that succeeds.
            Thread.Sleep(1000);
            ServiceFixture.AddListings(Sync.Master + "TX_active");
            Thread.Sleep(2000);
            Updater.stop = true;
            Assert.True(loop.Join(5000));
            // 308 now being indexed shows that the rows of the failed pass were read again.
            Assert.Equal(1, Sync.Count(Sync.Master + "all_active", "308"));
        }

        [Fact]
        public void Job09_MirrorApply()
        {
            foreach (var package in Directory.GetFiles(Sync.Master + Sync.Target))
                File.Copy(package, ServiceFixture.Share + "/" + Path.GetFileName(package));
            Updater.stop = false;
            File.Delete("SyncModeTargets.txt");
            service.Start();
            // The share empties once the child has taken in and removed every package.
            ServiceFixture.WaitFor(() => Directory.GetFiles(ServiceFixture.Share).Length == 0);

            Assert.Contains("NC Index - child role", ServiceFixture.Log());
            foreach (var index in new[] { "NY_active", "NY_inactive", "TX_inactive", "all_active", "all_inactive" })
                foreach (var id in new[] { "301", "302", "303" })
                    Assert.Equal(Sync.Count(Sync.Master + index, id), Sync.Count(Sync.Mirror + index, id));
            Assert.Equal("Craftsman bungalow, new roof", Sync.Value(Sync.Mirror + "all_active", "301", "description"));
            Assert.Equal("Sold ranch", Sync.Value(Sync.Mirror + "all_inactive", "303", "description"));
            Assert.Equal(0, Sync.Count(Sync.Mirror + "NY_active", "302"));
        }

        [Fact]
        public void Job10_StopEndsTheLoops()
        {
            Updater.stop = false;
            // Runs the child's package loop on its own thread; Stop must end it within five
            // seconds.
            var mirror = new Thread(Updater.UpdateFromaPackage);
            mirror.Start();
            Thread.Sleep(1000);
            service.Stop();
            Assert.True(mirror.Join(5000));

            Updater.stop = false;
            File.Delete("syncstate.txt");
            // Repeats Job08's setup so Start takes the master role and the wait sees its first
            // pass.
            File.WriteAllText("SyncModeTargets.txt", Sync.Target);
            service.Start();
            ServiceFixture.WaitFor(() => File.Exists("syncstate.txt"));
            service.Stop();
            Assert.True(MasterLoop().Join(5000));
        }
    }

    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            // Ordinal order by method name runs Job08_MasterSync before the Job08_Rule tests,
            // since 'M' sorts before 'R', and runs Job10 after Job09.
            return testCases.OrderBy(t => t.TestMethod.Method.Name, System.StringComparer.Ordinal);
        }
    }
}
