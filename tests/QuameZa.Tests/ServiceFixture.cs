/*
 * Prepares one shared test environment. It deletes the folders, state files and event log an
 * earlier run left, sends Mono's event log to files under LogDir, empties the share folder, and
 * writes six small indexes through Updater.IndexDefinition. It then starts the service through
 * IndexManager.OnStart and waits until the log reports "done init II". Tests reach the running
 * service either directly through IndexManager or over net.tcp with Client, and read its log with
 * Log and WaitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using NCKO;
using SimpleLucene.Impl;
using Xunit;

namespace QuameZa.Tests
{
    /// <summary>
    /// Builds the test indexes beside the test assembly, then starts the service the way mono-service does
    /// (IndexManager.OnStart), with the event log written to files the tests read.
    /// </summary>
    public class ServiceFixture
    {
        public static readonly string LogDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eventlog");
        public IndexManager Manager;

        public ServiceFixture()
        {
            // Setting the current directory first makes the relative names below resolve beside
            // the test assembly; these include syncstate.txt and the "E:" and "C:" folders
            // wherever those are not drive letters.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Deleting earlier indexes and logs keeps a previous run from leaking into this one;
            // an old "done init II" left in LogDir would end the wait below at once.
            foreach (var dir in new[] { "E:", "C:", LogDir })
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            File.Delete("syncstate.txt");
            File.Delete("SyncModeTargets.txt");
            // Mono reads this variable to keep event log entries as files under LogDir, and Log
            // reads those files.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + LogDir);
            // The share folder is created if absent and then emptied, so the service starts with
            // no files left there by an earlier run.
            Directory.CreateDirectory(Share);
            foreach (var file in Directory.GetFiles(Share))
                File.Delete(file);

            // Each AddListings call recreates its index, so the state index and the all-states
            // index each get their own copy of the same rows; 201 in Texas is written only to
            // all_active, and 104 with active "0" only to the inactive indexes.
            AddListings("E:/index_active_full/CA_active",
                Listing("101", "CA", "1", "San Jose", "10", "95125", "30", "850000", "3", "2", "Condo with granite countertops near downtown", "Condo"),
                Listing("102", "CA", "1", "San Francisco", "11", "94110", "31", "1200000", "2", "1", "Victorian single family home with hardwood floors", "Single-Family"),
                Listing("103", "CA", "1", "San Jose", "10", "95125", "30", "650000", "4", "3", "Single family home with a pool and granite kitchen", "Single-Family"));
            AddListings("E:/index_active_full/all_active",
                Listing("101", "CA", "1", "San Jose", "10", "95125", "30", "850000", "3", "2", "Condo with granite countertops near downtown", "Condo"),
                Listing("102", "CA", "1", "San Francisco", "11", "94110", "31", "1200000", "2", "1", "Victorian single family home with hardwood floors", "Single-Family"),
                Listing("103", "CA", "1", "San Jose", "10", "95125", "30", "650000", "4", "3", "Single family home with a pool and granite kitchen", "Single-Family"),
                Listing("201", "TX", "2", "Austin", "13", "78704", "32", "450000", "3", "2", "Ranch home with a pool", "Single-Family"));
            AddListings("E:/index_active_full/CA_inactive",
                Listing("104", "CA", "1", "San Jose", "10", "95125", "30", "700000", "3", "2", "Sold condo with vaulted ceilings", "Condo", "0"));
            AddListings("E:/index_active_full/all_inactive",
                Listing("104", "CA", "1", "San Jose", "10", "95125", "30", "700000", "3", "2", "Sold condo with vaulted ceilings", "Condo", "0"));
            AddListings("E:/index_agents", new Dictionary<string, string> { { "id", "7" }, { "name", "Maria Lopez" }, { "city", "San Jose" } });
            AddListings("E:/index_offices", new Dictionary<string, string> { { "id", "8" }, { "name", "Bay Realty" }, { "city", "San Jose" } });

            // The wait polls the event log for up to 60 seconds, and the assertion inside WaitFor
            // fails the fixture if initialization never logs "done init II".
            Start();
            WaitFor(() => Log().Contains("done init II"));
        }

        /// <summary>
        /// The folder name carries the machine name, so each machine gets its own share folder.
        /// </summary>
        public static readonly string Share = "//fileserver.example/C/IndexBase/index_active_full/" + Environment.MachineName + "-E-index_active_full";

        public void Start()
        {
            // Closing the host kept in the static serviceHost releases the one an earlier Start
            // opened before OnStart runs again.
            if (IndexManager.serviceHost != null)
                IndexManager.serviceHost.Close();
            Manager = new IndexManager();
            // OnStart and OnStop are protected members of ServiceBase, so they are reached by
            // reflection; OnStart gets an empty argument array, as when no start parameters are
            // given.
            typeof(IndexManager).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Manager, new object[] { new string[0] });
        }

        public void Stop()
        {
            // OnStop takes no parameters, hence the null argument list.
            typeof(IndexManager).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Manager, null);
        }

        public IQuameZa Client()
        {
            // WCF's default MaxReceivedMessageSize is 65536 bytes, and raising it lets the client
            // accept larger DataSet replies; the address comes from the NCTCPLogicURIBase app
            // setting.
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue };
            return new ChannelFactory<IQuameZa>(binding, System.Configuration.ConfigurationManager.AppSettings["NCTCPLogicURIBase"]).CreateChannel();
        }

        public static string Log()
        {
            // Files are ordered by their numeric names, so 10.log comes after 9.log rather than
            // between 1.log and 2.log; a file whose name is not a number makes int.Parse throw.
            return string.Join("\n", Directory.GetFiles(LogDir, "*.log", SearchOption.AllDirectories)
                .OrderBy(file => int.Parse(Path.GetFileNameWithoutExtension(file))).Select(File.ReadAllText));
        }

        public static void WaitFor(Func<bool> done, int seconds = 60)
        {
            // Polls every 100 ms, at most seconds * 10 times, so the default 60 gives 600 tries,
            // about a minute; the final check lets a condition that turns true after the last try
            // still pass.
            for (int i = 0; i < seconds * 10 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }

        public static Dictionary<string, string> Listing(string id, string state, string stateId, string city, string cityId, string zip, string zipId,
            string price, string beds, string baths, string description, string type, string active = "1")
        {
            // listing_type_id is 2 for "Condo" and 1 for every other type, and active defaults to
            // "1", so a listing is marked inactive only by passing "0".
            return new Dictionary<string, string>
            {
                { "abbreviated", state }, { "city", city }, { "zip", zip }, { "listing_type", type },
                { "id", id }, { "region_state_id", stateId }, { "region_city_id", cityId }, { "region_zip_id", zipId },
                { "listing_type_id", type == "Condo" ? "2" : "1" }, { "price", price }, { "beds", beds }, { "baths", baths },
                { "description", description }, { "active", active }, { "updated", "2026-12-01 10:00:00" },
            };
        }

        public static void AddListings(string index, params Dictionary<string, string>[] rows)
        {
            // Passing true recreates the index and wipes earlier documents; disposing the service
            // commits and closes the writer, so the index can be opened as soon as this returns.
            using (var service = new IndexService(new DirectoryIndexWriter(new DirectoryInfo(index), true)))
                service.IndexEntities(rows, new Updater.IndexDefinition());
        }
    }

    /// <summary>
    /// xUnit builds one ServiceFixture for all classes marked [Collection("service")] and runs
    /// those classes one after another, so they all share the started service and its indexes.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
