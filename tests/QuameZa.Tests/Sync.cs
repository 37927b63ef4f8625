/*
 * Holds the tests' own data helpers. Exec runs one SQL statement on the IndexDBConnection
 * database, and Reset and Listing use it to seed fixed regions, types, agent, office and listings.
 * Connections counts the index user's server connections. Count and Value open an index folder
 * read-only and look documents up by their id term.
 */
using System;
using System.Configuration;
using System.IO;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using MySql.Data.MySqlClient;

namespace QuameZa.Tests
{
    /// <summary>The test's own rows in MariaDB (the IndexDBConnection setting) and a look into an index folder.</summary>
    public static class Sync
    {
        /// <summary>
        /// Master is the folder of the master's indexes and packages, and Mirror is the child's
        /// copy; Target, built from the machine name, is the package folder under Master.
        /// </summary>
        public const string Master = "C:/IndexBase/index_active_full/";
        public const string Mirror = "E:/index_active_full/";
        public static readonly string Target = Environment.MachineName + "-E-index_active_full";

        public static void Exec(string sql, params object[] values)
        {
            // Under Mono a WCF call leaves an ambient transaction on the test's thread; the test's own rows
            // must not join it.
            using (var connection = new MySqlConnection(ConfigurationManager.AppSettings["IndexDBConnection"] + ";AutoEnlist=false"))
            {
                connection.Open();
                var command = new MySqlCommand(sql, connection);
                // Values bind to @p0, @p1 and so on in order, which is how Listing's values line
                // up with the @p names in its SQL.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        public static long Connections()
        {
            using (var connection = new MySqlConnection(ConfigurationManager.AppSettings["IndexDBConnection"] + ";AutoEnlist=false"))
            {
                connection.Open();
                // COUNT(*) comes back as a 64-bit value, hence the cast to long.
                return (long)new MySqlCommand("SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE USER = 'indexuser'", connection).ExecuteScalar();
            }
        }

        public static void Reset()
        {
            foreach (var table in new[] { "listing", "region", "region_zip", "listing_type", "agent", "office" })
                Exec("DELETE FROM " + table);
            // Region 4 has a NULL abbreviation, which the sync tests use for a listing the indexes
            // leave out.
            Exec("INSERT INTO region (id, name, abbreviated) VALUES (2, 'Texas', 'TX'), (3, 'New York', 'NY'), (4, 'Nowhere', NULL), (10, 'San Jose', NULL)");
            Exec("INSERT INTO region_zip (id, zip) VALUES (30, '95125')");
            Exec("INSERT INTO listing_type (id, name) VALUES (1, 'Single-Family'), (2, 'Condo')");
            Exec("INSERT INTO agent (id, original_name, phone) VALUES (5, 'Maria Lopez', '408-555-0100')");
            Exec("INSERT INTO office (id, original_name, phone) VALUES (6, 'Bay Realty', '408-555-0101')");
        }

        public static void Listing(int id, int state, int active, string description, string updated)
        {
            // Every listing shares city 10, zip 30, type 1, agent 5 and office 6 from Reset; only
            // id, updated time, active flag, state and description vary.
            Exec("INSERT INTO listing (id, updated, active, region_state_id, region_city_id, region_zip_id, listing_type_id, listing_agent_primary_id, listing_office_primary_id, address, price, beds, baths, description) " +
                 "VALUES (@p0, @p1, @p2, @p3, 10, 30, 1, 5, 6, '1 Main St', 500000, 3, 2, @p4)", id, updated, active, state, description);
        }

        public static int Count(string index, string id)
        {
            // A missing folder counts as 0 hits instead of throwing.
            if (!System.IO.Directory.Exists(index))
                return 0;
            var reader = IndexReader.Open(FSDirectory.Open(new FileInfo(index)), true);
            // At most ten hits are collected, so any count above ten reads as ten.
            var hits = new IndexSearcher(reader).Search(new TermQuery(new Term("id", id)), 10).scoreDocs.Length;
            reader.Close();
            return hits;
        }

        public static string Value(string index, string id, string field)
        {
            var reader = IndexReader.Open(FSDirectory.Open(new FileInfo(index)), true);
            var searcher = new IndexSearcher(reader);
            // Takes the first stored value of the field on the first hit; unlike Count, there is
            // no check, so a missing folder or id throws.
            var value = searcher.Doc(searcher.Search(new TermQuery(new Term("id", id)), 1).scoreDocs[0].doc).GetValues(field)[0];
            reader.Close();
            return value;
        }
    }
}
