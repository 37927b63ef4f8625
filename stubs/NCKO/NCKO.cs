// Stand-in for NCKO, the maker's shared library: the WCF contract QuameZa serves and the status helpers it calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.ServiceModel;

namespace NCKO
{
    [ServiceContract]
    public interface IQuameZa
    {
        [OperationContract]
        DataSet Search(string searchtype, string plainquery, Dictionary<string, string> Filters, string sortby, string sortorder, int page, int perpage);

        [OperationContract]
        DataSet OldSearch(string searchtype, string plainquery, Dictionary<string, string> Filters, string sortby, string sortorder, int page, int perpage);

        [OperationContract]
        DataSet AddOrUpdateItem(string itemtype, string itemfields);

        [OperationContract]
        Dictionary<string, int> GetEnts(string text, int len);

        [OperationContract]
        Dictionary<string, int> GetRegion(ref string text, ref string dbg, out string bestid, out string besttext);
    }

    public static class StatUtil
    {
        /// <summary>The answer of a call that succeeded: one table "status" with the row "OK".</summary>
        public static DataSet OKDataset()
        {
            var ds = new DataSet();
            var status = ds.Tables.Add("status");
            status.Columns.Add("status");
            status.Rows.Add("OK");
            return ds;
        }

        /// <summary>Logs the exception to the event log, the way the service logs its own errors.</summary>
        public static void HandleException(Exception ex)
        {
            EventLog.WriteEntry("Application Error", ex.Message + "\r\n" + ex.StackTrace, EventLogEntryType.Error);
        }
    }
}
