/*
 * Calls IndexManager.Search and OldSearch directly, not over WCF, on the listings that
 * ServiceFixture writes, and checks which ids come back, in what order and with what paging meta.
 * Expected orders follow the fixture's prices: in CA, 103 is at 650000, 101 at 850000 and 102 at
 * 1200000, while 201 in Texas is at 450000 and the inactive 104 at 700000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace QuameZa.Tests
{
    /// <summary>The filter, range, paging, sort and index-choice rules of IndexManager.Search, on the fixture's indexes.</summary>
    [Collection("service")]
    public class SearchRuleTests
    {
        /// <summary>
        /// The listings directory is a static field shared by every test in the collection, so each
        /// test sets it to Sync.Mirror before searching.
        /// </summary>
        public SearchRuleTests()
        {
            IndexManager.INDEX_DIRlistings = Sync.Mirror;
        }

        static List<string> Ids(string query, Dictionary<string, string> filters, string sortby = "price", string sortorder = "asc", int page = 1, int perpage = 10)
        {
            // The id is read as the three characters after the six-character marker "id":" which
            // fits the fixture's three-digit ids; by default the results are sorted by price
            // ascending, on page 1, with ten per page.
            return ServiceTests.Fields(IndexManager.Search("property", query, filters, sortby, sortorder, page, perpage))
                .Select(f => f.Substring(f.IndexOf("\"id\":\"") + 6, 3)).ToList();
        }

        static Dictionary<string, string> F(params string[] pairs)
        {
            // Arguments are read as key, value, key, value; an odd count makes pairs[i + 1] throw,
            // and a repeated key makes Add throw.
            var filters = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
                filters.Add(pairs[i], pairs[i + 1]);
            return filters;
        }

        [Fact]
        public void RegionFiltersChooseTheStateIndexAndMatchTheRegionIds()
        {
            Assert.Equal(new[] { "103", "101", "102" }, Ids("", F("regionid", "1")));
            Assert.Equal(new[] { "102" }, Ids("", F("region_city_id", "11")));
            Assert.Equal(new[] { "103", "101", "102" }, Ids("", F("region_id", "1")));
            // With no filter the search must reach listings of every state: "pool" matches 201 and
            // 103, cheapest first.
            Assert.Equal(new[] { "201", "103" }, Ids("pool", F()));
        }

        [Fact]
        public void ActiveZeroSearchesTheInactiveIndex()
        {
            // Only 104 was written with active "0", and only to the inactive indexes, so both the
            // region filter and the text query must find it alone.
            Assert.Equal(new[] { "104" }, Ids("", F("regionid", "1", "active", "0")));
            Assert.Equal(new[] { "104" }, Ids("condo", F("active", "0")));
        }

        [Fact]
        public void RangesTakeBothEndsAndAnyLeavesThemOpen()
        {
            // The range 700000 to 1000000 keeps only 101 at 850000; with "any" as the upper end,
            // 102 at 1200000 joins it, and from_beds 4 leaves only 103.
            Assert.Equal(new[] { "101" }, Ids("", F("regionid", "1", "from_price", "700000", "to_price", "1000000")));
            Assert.Equal(new[] { "101", "102" }, Ids("", F("regionid", "1", "from_price", "700000", "to_price", "any")));
            Assert.Equal(new[] { "103" }, Ids("", F("regionid", "1", "from_beds", "4")));
        }

        [Fact]
        public void ListingTypeIdAndRegionTextFilters()
        {
            Assert.Equal(new[] { "101" }, Ids("", F("regionid", "1", "listing_type", "condo")));
            // Residential must match the Condo 101 as well as both Single-Family homes, while
            // condo above matches only 101.
            Assert.Equal(new[] { "103", "101", "102" }, Ids("", F("regionid", "1", "listing_type", "residential")));
            Assert.Equal(new[] { "102" }, Ids("", F("regionid", "1", "id", "102")));
            Assert.Equal(new[] { "103", "101" }, Ids("", F("regionid", "1", "regiontext", "san jose")));
            // The fixture gives listing_type_id 2 only to Condo rows, so 101 is the one match.
            Assert.Equal(new[] { "101" }, Ids("", F("regionid", "1", "listing_type_id", "2")));
        }

        [Fact]
        public void SortAndPaging()
        {
            Assert.Equal(new[] { "102", "101", "103" }, Ids("", F("regionid", "1"), "price", "desc"));
            // Page 2 with one result per page is the second cheapest listing, 101.
            Assert.Equal(new[] { "101" }, Ids("", F("regionid", "1"), page: 2, perpage: 1));
            // Page 9 at 2 per page would start past the 3 hits; the asserts require the first page
            // instead, with fromhits 1, two rows and totalHits 3.
            var last = IndexManager.Search("property", "", F("regionid", "1"), "price", "asc", 9, 2);
            Assert.Equal("1", last.Tables["meta"].Rows[0]["fromhits"]);
            Assert.Equal(2, last.Tables["results"].Rows.Count);
            Assert.Equal("3", last.Tables["meta"].Rows[0]["totalHits"]);
        }

        [Fact]
        public void ConcurrentSearchesEachGetTheirResults()
        {
            var counts = new System.Collections.Concurrent.ConcurrentBag<int>();
            // Eight threads each run 500 searches, 4000 in all; a null DataSet is recorded as 0
            // and an exception as -1, so any failure or lost row breaks the final check that every
            // count is 3.
            var threads = Enumerable.Range(0, 8).Select(n => new System.Threading.Thread(() =>
            {
                for (int i = 0; i < 500; i++)
                {
                    try
                    {
                        var ds = IndexManager.Search("property", "", F("regionid", "1"), "price", "asc", 1, 10);
                        counts.Add(ds == null ? 0 : ds.Tables["results"].Rows.Count);
                    }
                    catch (Exception)
                    {
                        counts.Add(-1);
                    }
                }
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            Assert.All(counts, count => Assert.Equal(3, count));
        }

        [Fact]
        public void OldSearchLeavesNoIndexOpen()
        {
            // Counts the lines of /proc/self/maps naming a CA_active path, which are the index
            // files this process has mapped, so the test needs a /proc file system; after ten
            // OldSearch calls the count may not exceed the one taken before.
            Func<int> mapped = () => System.IO.File.ReadAllLines("/proc/self/maps").Count(line => line.Contains("/CA_active/"));
            var before = mapped();
            for (int i = 0; i < 10; i++)
                IndexManager.OldSearch("property", "", F("regionid", "1"), "", "", 1, 10);
            Assert.InRange(mapped(), 0, before);
        }

        [Fact]
        public void AnUnknownRegionIdIsRefused()
        {
            // Assert.Throws demands exactly Exception, not a subclass, and 999 is not among the
            // fixture's region ids.
            var ex = Assert.Throws<Exception>(() => IndexManager.Search("property", "", F("regionid", "999"), "", "", 1, 10));
            Assert.Contains("region id 999 missing", ex.Message);
        }
    }
}
