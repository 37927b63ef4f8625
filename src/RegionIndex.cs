using System.Collections.Generic;

namespace QuameZa
{
    /// <summary>
    /// One node of the region-name word tree: each following word of a name leads to the next node, and
    /// RegionIDmeta holds, by region id, the fields of the regions whose name ends at this node.
    /// </summary>
    public class RegionIndex : Dictionary<string, RegionIndex>
    {
        public Dictionary<string, Dictionary<string, string>> RegionIDmeta = new Dictionary<string, Dictionary<string, string>>();
    }
}
