/*
 * Calls IndexManager's static GetRegion and GetEnts directly, without the service client, to check
 * how places are picked and phrases counted.
 */
using Xunit;

namespace QuameZa.Tests
{
    /// <summary>The place and phrase rules of GetRegion and GetEnts, on the shipped region and term files.</summary>
    [Collection("service")]
    public class TextRuleTests
    {
        /// <summary>
        /// Returns the best region id and hands out its display text, and drops the text and dbg
        /// that GetRegion may rewrite.
        /// </summary>
        static string Region(string text, out string besttext)
        {
            var dbg = "";
            string bestid;
            IndexManager.GetRegion(ref text, ref dbg, out bestid, out besttext);
            return bestid;
        }

        [Fact]
        public void RegionsResolveToTheMostSpecificPlace()
        {
            string besttext;
            Assert.Equal("20", Region("Willow Glen", out besttext));
            Assert.Equal("Willow Glen, San Jose, California", besttext);
            Assert.Equal("22", Region("Hyde Park, Austin TX", out besttext));
            Assert.Equal("Hyde Park, Austin, Texas", besttext);
            Assert.Equal("2", Region("texas", out besttext));
            // A place named twice still resolves to its one id.
            Assert.Equal("10", Region("Homes in San Jose. Condos in San Jose", out besttext));
        }

        [Fact]
        public void AnEmptyTextFindsNoPlace()
        {
            string besttext;
            Assert.Equal("", Region("", out besttext));
            Assert.Equal("", besttext);
        }

        [Fact]
        public void PhrasesAreCountedAndCut()
        {
            var ents = IndexManager.GetEnts("Updated kitchen w/ stainless steel appliances, vaulted ceilings, 3 car garage; walk in closet.", 4);
            // Phrases come back normalized, with "w/" spelled out and the first letter
            // capitalized, in the order they appear.
            Assert.Equal(new[] { "Kitchen with stainless steel appliances", "Vaulted ceilings", "3 car garage", "Walk in closet" }, ents.Keys);
            // A repeated phrase is counted rather than listed twice.
            Assert.Equal(2, IndexManager.GetEnts("A pool. A pool.", 4)["Pool"]);
            Assert.Empty(IndexManager.GetEnts("", 4));
        }
    }
}
