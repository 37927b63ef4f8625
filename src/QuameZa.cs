/*
 * Serves as the class behind the WCF contract and keeps no state, so each call's result depends
 * only on IndexManager's static members; arguments and results pass through unchanged.
 */
using System.Collections.Generic;
using System.Data;

namespace QuameZa
{
    /// <summary>The service that OnStart hosts on the net.tcp endpoint; each operation hands on to IndexManager.</summary>
    public class QuameZa : NCKO.IQuameZa
    {
        public DataSet Search(string searchtype, string plainquery, Dictionary<string, string> Filters, string sortby, string sortorder, int page, int perpage)
        {
            return IndexManager.Search(searchtype, plainquery, Filters, sortby, sortorder, page, perpage);
        }

        public DataSet OldSearch(string searchtype, string plainquery, Dictionary<string, string> Filters, string sortby, string sortorder, int page, int perpage)
        {
            return IndexManager.OldSearch(searchtype, plainquery, Filters, sortby, sortorder, page, perpage);
        }

        public DataSet AddOrUpdateItem(string itemtype, string itemfields)
        {
            return IndexManager.AddOrUpdateItem(itemtype, itemfields);
        }

        public Dictionary<string, int> GetEnts(string text, int len)
        {
            return IndexManager.GetEnts(text, len);
        }

        /// <summary>
        /// Because text and dbg are passed by reference, any change IndexManager makes to them
        /// reaches the caller; bestid and besttext carry whatever IndexManager assigns.
        /// </summary>
        public Dictionary<string, int> GetRegion(ref string text, ref string dbg, out string bestid, out string besttext)
        {
            return IndexManager.GetRegion(ref text, ref dbg, out bestid, out besttext);
        }
    }
}
