using System.Collections.Generic;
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

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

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
            service.Client().GetRegion(ref text, ref dbg, out bestid, out besttext);
            Assert.Equal("30", bestid);
            Assert.Contains("done init II", ServiceFixture.Log());
            Assert.Contains("NC Index - child role", ServiceFixture.Log());
        }

        [Fact]
        public void Job02_SearchListings()
        {
            var ds = service.Client().Search("property", "granite", new Dictionary<string, string> { { "regionid", "1" } }, "price", "asc", 1, 10);
            var fields = Fields(ds);
            Assert.Equal(2, fields.Count);
            Assert.Contains("\"id\":\"103\"", fields[0]);
            Assert.Contains("\"id\":\"101\"", fields[1]);
            Assert.Equal("2", ds.Tables["meta"].Rows[0]["totalHits"]);
        }

        [Fact]
        public void Job03_SearchAgentsAndOffices()
        {
            var client = service.Client();
            Assert.Contains("Maria Lopez", Fields(client.Search("agent", "maria", new Dictionary<string, string>(), "", "", 1, 10)).Single());
            Assert.Contains("Bay Realty", Fields(client.Search("office", "bay", new Dictionary<string, string>(), "", "", 1, 10)).Single());
        }

        [Fact]
        public void Job04_OldSearch()
        {
            var fields = Fields(service.Client().OldSearch("property", "granite", new Dictionary<string, string> { { "regionid", "1" }, { "from_price", "700000" } }, "", "", 1, 10));
            Assert.Contains("\"id\":\"101\"", fields.Single());
        }

        [Fact]
        public void Job05_GetEnts()
        {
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
            Assert.Contains("city: 1200\t10\tsan jose ", matches.Keys);
        }

        [Fact]
        public void Job07_AddOrUpdateItem()
        {
            var ds = service.Client().AddOrUpdateItem("listing", "{\"id\":\"105\"}");
            Assert.Equal("OK", ds.Tables["status"].Rows[0]["status"]);
        }

        [Fact]
        public void Job10_StopEndsTheLoops()
        {
            var mirror = new Thread(Updater.UpdateFromaPackage);
            mirror.Start();
            Thread.Sleep(1000);
            service.Stop();
            Assert.True(mirror.Join(5000));
        }
    }

    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name, System.StringComparer.Ordinal);
        }
    }
}
