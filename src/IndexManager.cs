/*
 * Hosts a Windows service that exposes a WCF endpoint over net.tcp and answers Lucene searches
 * over listing, agent and office indexes. OnStart fills the static lookup tables through
 * InitServer before opening the host, then starts an updater thread whose role depends on whether
 * SyncModeTargets.txt exists. Search turns a filter dictionary into one Lucene BooleanQuery, picks
 * an index folder from the search type, region state and active flag, and returns a DataSet
 * holding a "results" table and a "meta" table. GetEnts and GetRegion read the same static tables
 * to pull phrases and region names out of free text, so they need InitServer to have run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Lucene.Net.Store;
using System.ServiceProcess;
using System.ServiceModel;
using System.Configuration.Install;
using System.Reflection;
using System.Threading;
using System.IO;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;
using System.Data;
using System.Text;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;
using NCKO;

namespace QuameZa
{
	/// <summary>
	/// A Windows service whose lookup tables, index paths and reader caches are all static, so
	/// every caller in the process shares them once InitServer has filled them.
	/// </summary>
	public class IndexManager : ServiceBase
	{

		/// <summary>
		/// Holds the updater thread started in the master role; the child role starts its thread
		/// without keeping a reference.
		/// </summary>
		Thread tUpdate = null;
		bool stopped = false;
		System.ComponentModel.IContainer components = null;
		/// <summary>
		/// Lock object for the one-time load in InitServer.
		/// </summary>
		private static object syncRoot = new Object();
		/// <summary>
		/// Listing indexes live in subfolders named by appending "&lt;state
		/// abbreviation&gt;_active", "&lt;abbreviation&gt;_inactive", "all_active" or
		/// "all_inactive" to this path, so it must keep its trailing slash; the master role rebases
		/// it before the updater starts.
		/// </summary>
		public static string INDEX_DIRlistings = @"E:/index_active_full/";
		/// <summary>
		/// Agent and office indexes are single folders; these two are rebased together with the
		/// listing path in the master role.
		/// </summary>
		static FileInfo INDEX_DIRagents = new FileInfo(@"E:/index_agents");
		static FileInfo INDEX_DIRoffices = new FileInfo(@"E:/index_offices");
		
		/// <summary>
		/// Maps a lowercase property type name to a listing_type_id value or to an OR expression,
		/// e.g. "residential" gives "1 OR 2 OR 15 OR 9"; Search splits such expressions into
		/// separate term clauses.
		/// </summary>
		static Dictionary<string, string> PropertyTypes = new Dictionary<string, string>();
		/// <summary>
		/// Phrase to description map used by GetEnts; it is filled in order of descending key
		/// length from the staging dictionary lforcedincludes.
		/// </summary>
		static Dictionary<string, string> forcedincludes = new Dictionary<string, string>();
		static List<string> forcedincludesNoDesc = new List<string>();
		/// <summary>
		/// Staging map for forced phrases; InitServer copies it into forcedincludes sorted by key
		/// length and then clears it.
		/// </summary>
		static Dictionary<string, string> lforcedincludes = new Dictionary<string, string>();
		/// <summary>
		/// Linking words: GetEnts lets them extend an open phrase and trims them from the ends of
		/// finished phrases.
		/// </summary>
		static List<string> wordlinks = new List<string>();
		/// <summary>
		/// Words that close the phrase being built in GetEnts; the closing word itself is not kept.
		/// </summary>
		static List<string> lineenders = new List<string>();
		/// <summary>
		/// Spelled numbers plus day and month abbreviations that GetEnts treats the same as tokens
		/// containing digits.
		/// </summary>
		static List<string> stringnums = new List<string>();
		/// <summary>
		/// Words that mark a phrase as negative; GetEnts also prepends one to a phrase that starts
		/// right after it.
		/// </summary>
		static List<string> negatives = new List<string>();
		/// <summary>
		/// Single words that may stand alone as a result of GetEnts; InitServer adds each with and
		/// without a trailing "s".
		/// </summary>
		static List<string> allowdsingle = new List<string>();
		/// <summary>
		/// A cleaned GetEnts phrase whose first word is in this list is dropped.
		/// </summary>
		static List<string> removeiffirst = new List<string>();
		/// <summary>
		/// Each term goes into the forced phrase map twice, as written and with "s" appended, both
		/// with an empty description.
		/// </summary>
		static string[] forcedterms = { "model available", "golf course", "models open", "close to", "swim & tennis", "swim and tennis", "tennis and swim", "tennis & swim", "tennis", "patio", "garden", "elevator", "sauna", "music", "north", "south", "east", "west", "water", "exercise", "media", "library", "club", "villa", "custom", "car", "top", "central", "work", "year", "need", "room", "home", "kitchen", "master", "bedroom", "garage", "floor", "fireplace", "family", "granite", "dining", "pool", "yard", "house", "hardwood", "level", "window", "plan", "storage", "backyard", "parking", "laundry", "park", "basement", "office", "quite", "porch", "spa", "beach", "stone", "bright", "country", "balcony", "landscaping", "landscape", "school", "ocean", ",marble", "stove", "renovated", "deck" };
		static string[] singleterms = { "cul-de-sac", "exercise", "media", "model available", "golf course", "tennis", "patio", "garden", "elevator", "sauna", "library", "central", "kitchen", "garage", "fireplace", "granite", "pool", "yard", "hardwood", "storage", "backyard", "parking", "laundry", "park", "basement", "office", "quite", "porch", "spa", "beach", "stone", "bright", "country", "balcony", "landscaping", "landscape", "school", "ocean", ",marble", "stove", "renovated", "deck" };

        static bool inited = false;
		/// <summary>
		/// Set inside the lock before any table is filled, so a later call skips the load even if
		/// this one stopped part way.
		/// </summary>
		static bool binit = false;
	
		/// <summary>
		/// Root of a word tree over lowercase region names: each node maps the next word to a child
		/// node, and the node reached by a name's last word holds RegionIDmeta, mapping region id
		/// to its type, parent, parentStateID and size.
		/// </summary>
		public static RegionIndex FirstRegionWords = new RegionIndex();
		public static Dictionary<string, List<string>> FirstRegionChars = new Dictionary<string, List<string>>();
		/// <summary>
		/// Region id to region name, from the region.xml rows.
		/// </summary>
		public static Dictionary<string, string> RegionsById = new Dictionary<string, string>();
		/// <summary>
		/// Two-character abbreviation to region id, registered only for rows whose region_type_id
		/// is "3".
		/// </summary>
		public static Dictionary<string, string> RegionAbb = new Dictionary<string, string>();
		/// <summary>
		/// Reverse of RegionAbb: region id of a type "3" row to its abbreviation; Search uses it to
		/// name the listing index folder.
		/// </summary>
		public static Dictionary<string, string> StateID_Abbs = new Dictionary<string, string>();
		/// <summary>
		/// Region id to the row's state_id column; Search uses it to find the state of a requested
		/// region.
		/// </summary>
		public static Dictionary<string, string> RegionID_StateID = new Dictionary<string, string>();
		/// <summary>
		/// Five-digit zip to region id, from region_zip.xml; GetRegion returns at once on a zip it
		/// finds here.
		/// </summary>
		public static Dictionary<string, string> RegionZips = new Dictionary<string, string>();
		public static Dictionary<string, string> CityStateZips = new Dictionary<string, string>();
		/// <summary>
		/// Distinct "Name-With-Dashes_ABB" strings, one for each type "4" row.
		/// </summary>
		public static List<string> CityState = new List<string>();

		public IndexManager()
		{
			// Only sets ServiceName.
			InitializeComponent();
		}

		/// <summary>
		/// Disposes the designer container when one is present, then the base service.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ServiceName = "QuameZa";
		}

		/// <summary>
		/// The order matters: tables are filled by InitServer before serviceHost.Open, so no
		/// request can arrive before they are ready, and the role-specific index paths are set
		/// before the updater thread starts.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			// Each entry is written under the event source "Application Error" whatever its type.
			System.Diagnostics.EventLog.WriteEntry("Application Error", "Info: QuameZa stating", System.Diagnostics.EventLogEntryType.Information);
			try
			{

				// Binding with no transport or message security, one-day receive, send and
				// inactivity timeouts, and a 1 MiB cap on incoming messages and on string and
				// array contents.
				NetTcpBinding binding = new NetTcpBinding();
				binding.Security.Mode = SecurityMode.None;
				// TimeSpan(1, 0, 0, 0) is one day, zero hours, minutes and seconds.
				binding.ReceiveTimeout = new TimeSpan(1, 0, 0, 0);
				binding.SendTimeout = new TimeSpan(1, 0, 0, 0);
				if (binding.ReliableSession != null)
					binding.ReliableSession.InactivityTimeout = new TimeSpan(1, 0, 0, 0);
				// 1048576 bytes is 1 MiB; a larger incoming message is rejected by WCF before it
				// reaches the service.
				binding.MaxReceivedMessageSize = 1048576;
				binding.ReaderQuotas = new XmlDictionaryReaderQuotas()
				{
					MaxStringContentLength = 1048576, 
					MaxDepth = 32,
					MaxBytesPerRead = 4096,
					MaxNameTableCharCount = 16384,
					MaxArrayLength = 1048576
				};
				binding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;

				
				// Kept in a static field so the catch block below can abort it.
				serviceHost = new ServiceHost(typeof(QuameZa));

				// The endpoint address comes from the NCTCPLogicURIBase app setting; the service
				// type hosted is QuameZa and the contract NCKO.IQuameZa.
				serviceHost.AddServiceEndpoint(typeof(NCKO.IQuameZa), binding, System.Configuration.ConfigurationManager.AppSettings["NCTCPLogicURIBase"]);

				InitServer();
				serviceHost.Open();
				System.Diagnostics.EventLog.WriteEntry("Application Error", "NC Index On", System.Diagnostics.EventLogEntryType.Error);
				// The role is decided by whether SyncModeTargets.txt exists in the service's base
				// directory: without it the service pulls packages with Updater.UpdateFromaPackage
				// and keeps the E: paths; with it the service rebases all three index paths under
				// C:/IndexBase and runs Updater.Update.
				if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"/SyncModeTargets.txt"))
				{
					System.Diagnostics.EventLog.WriteEntry("Application Error", "NC Index - child role", System.Diagnostics.EventLogEntryType.Error);
					new Thread(new ThreadStart(Updater.UpdateFromaPackage)).Start();
				}
				else
				{
					System.Diagnostics.EventLog.WriteEntry("Application Error", "NC Index - master role", System.Diagnostics.EventLogEntryType.Error);
					INDEX_DIRlistings = @"C:/IndexBase/index_active_full/";
					INDEX_DIRagents = new FileInfo(@"C:/IndexBase/index_agents");
					INDEX_DIRoffices = new FileInfo(@"C:/IndexBase/index_offices");
					tUpdate = new Thread(new ThreadStart(Updater.Update));
					tUpdate.Start();
				}

			}
			catch (CommunicationException ce)
			{
				// Only a CommunicationException is caught; the host is aborted and the service
				// keeps running without an endpoint, while any other exception leaves OnStart.
				System.Diagnostics.EventLog.WriteEntry("Application Error", "ObdeRen abort. error: " + ce.Message + "\r\n" + ce.StackTrace, System.Diagnostics.EventLogEntryType.Error);
				serviceHost.Abort();
			}
		}

		/// <summary>
		/// Uses double-checked locking on binit and syncRoot so concurrent callers load the tables
		/// once; the files region.xml, region_zip.xml, reterms.txt and retermsdescs.txt are read
		/// from the base directory, and a missing file throws out of this method.
		/// </summary>
		void InitServer()
		{
			if (binit == false)
			{
            lock (syncRoot)
			{
				if (binit == false)
				{
					binit = true;

					// Keys are lowercased here and every lookup lowercases the user value, so
					// matching ignores case; a duplicate key would make Add throw.
					PropertyTypes.Add("Multi-Unit".ToLower(), "3");
					PropertyTypes.Add("Multi Unit".ToLower(), "3");
					PropertyTypes.Add("Commercial".ToLower(), "4");
					PropertyTypes.Add("Apartment".ToLower(), "7");
					PropertyTypes.Add("Farm".ToLower(), "8");
					PropertyTypes.Add("Mobile-Homes".ToLower(), "9");
					PropertyTypes.Add("Mobile Homes".ToLower(), "9");
					PropertyTypes.Add("Town Houses".ToLower(), "15");
					PropertyTypes.Add("Town-Houses".ToLower(), "15");
					PropertyTypes.Add("Single-Family".ToLower(), "1");
					PropertyTypes.Add("Single Family".ToLower(), "1");
					PropertyTypes.Add("Single".ToLower(), "1");
					PropertyTypes.Add("Condo".ToLower(), "2");
					// Combined categories are stored as OR expressions; OldSearch passes them
					// through the query parser, while Search splits them on " or " into separate
					// term clauses.
					PropertyTypes.Add("Residential".ToLower(), "1 OR 2 OR 15 OR 9");
					PropertyTypes.Add("Investment".ToLower(), "3 OR 7");
					PropertyTypes.Add("Land".ToLower(), "5 OR 8");
					PropertyTypes.Add("Recreational".ToLower(), "10 OR 6");
					PropertyTypes.Add("FractionalInterest".ToLower(), "6");
					PropertyTypes.Add("Fractional Interest".ToLower(), "6");


                    // Reads region.xml row by row; each child element of a row is read by moving
                    // once more to its text node, and only the first value seen for each column is
                    // kept.
                    XmlReader reader = XmlReader.Create(AppDomain.CurrentDomain.BaseDirectory + @"/region.xml");
					reader.MoveToContent();
					while (reader.Read())
					{
						if (reader.Name == "row")
						{
							#region row
							string name = "";
							string id = "";
							string stateID = "";
							string cityid = "";
							string abbreviated = "";
							string listing_count = "";
							string region_type_id = "";
							string parentstateid = "";
							// Reading stops at the next node named "row", which is this row's end
							// tag; an empty element leaves the reader on its end tag, whose Value
							// is "", so that column stays "".
							while (reader.Read())
							{
								if (reader.Name == "row")
									break;
								switch (reader.Name)
								{
									case "id":
										reader.Read();
										if (id == "")
											id = reader.Value;
										break;
									case "name":
										reader.Read();
										if (name == "")
											name = reader.Value;
										break;
									case "state_id":
										reader.Read();
										if (stateID == "")
											stateID = reader.Value;
										break;
									case "city_id":
										reader.Read();
										if (cityid == "")
											cityid = reader.Value;
										break;
									case "abbreviated":
										reader.Read();
										if (abbreviated == "")
											abbreviated = reader.Value;
										break;
									case "listing_count":
										reader.Read();
										if (listing_count == "")
											listing_count = reader.Value;
										break;
									case "region_type_id":
										reader.Read();
										if (region_type_id == "")
											region_type_id = reader.Value;
										break;

								}

							}
							// A type "4" row takes its state id as parent and adds
							// "Name-With-Dashes_ABB" to CityState; the lookup
							// StateID_Abbs[stateID] throws unless that state's type "3" row came
							// earlier in the file. A type "5" row takes its city_id as parent.
							switch (region_type_id)
							{
								case "4":
									parentstateid = stateID;
									string ending = (name.Trim().Replace(" ", "-") + "_" + StateID_Abbs[stateID]);
									if (!CityState.Contains(ending))
										CityState.Add(ending);
									break;
								case "5":
									parentstateid = cityid;
									break;
							}
							// Abbreviations are kept only when exactly two characters long;
							// anything else is cleared so it is never registered.
							if (abbreviated.Length != 2)
								abbreviated = "";

							// Add throws on a repeated id, so every region id in region.xml must
							// be unique.
							RegionsById.Add(id, name);

							RegionID_StateID.Add(id, stateID);
                            // Walks or grows the word tree along the name's words; e.g. "San
                            // Diego" goes root → "san" → "diego", and the id's meta is stored at
                            // the "diego" node, so names sharing a first word share a branch.
                            string[] words = name.Split(' ');

							RegionIndex runner = FirstRegionWords;
							for (int w = 0; w < words.Length; w++)
							{
								string word = words[w].ToLower();
								if (!runner.ContainsKey(word))
									runner.Add(word, new RegionIndex());
								runner = runner[word];
                                if (w == words.Length - 1)
								{
									// Meta is written only the first time an id reaches its leaf;
									// type is region_type_id, parent is the id chosen above,
									// parentStateID is the row's state_id and size is its
									// listing_count text.
									if (!runner.RegionIDmeta.ContainsKey(id))
									{
										runner.RegionIDmeta.Add(id, new Dictionary<string, string>());
										runner.RegionIDmeta[id].Add("type", region_type_id);
										runner.RegionIDmeta[id].Add("parent", parentstateid);

										runner.RegionIDmeta[id].Add("parentStateID", stateID);
										runner.RegionIDmeta[id].Add("size", listing_count);

										if (!string.IsNullOrEmpty(abbreviated))
										{
											// Only type "3" rows with a two-character abbreviation
											// go into both abbreviation maps, which GetRegion and
											// Search use to resolve states.
											if (region_type_id == "3")
											{
												RegionAbb.Add(abbreviated, id);
												StateID_Abbs.Add(id, abbreviated);
											}
										}

									}
								}
							}

							#endregion
						}


					}
					reader.Close();



                    // Reads region_zip.xml the same way, pairing each row's zip with its region
                    // id; Add throws on a repeated zip.
                    reader = XmlReader.Create(AppDomain.CurrentDomain.BaseDirectory + @"/region_zip.xml");
					
					while (reader.Read())
					{
						if (reader.Name == "row")
						{
							string zip = "";
							string id = "";

							while (reader.Read())
							{
								if (reader.Name == "row")
									break;
								switch (reader.Name)
								{
									case "id":
										reader.Read();
										if (id == "")
											id = reader.Value;
										break;
									case "zip":
										reader.Read();
										if (zip == "")
											zip = reader.Value;
										break;
								}

							}

							RegionZips.Add(zip, id);
						}
					}
					reader.Close();


					#region language

					// Word lists that GetEnts uses to decide where a phrase starts, continues,
					// ends and how it is cleaned.
					removeiffirst.AddRange(new string[] { "so", "call", "without" });
					negatives.AddRange(new string[] { "no", "not", "without" });

					wordlinks.AddRange(new string[] { "to", "for", "per", "from", "by", "de", "almost", "leads", "or", "as", "on" });

					lineenders.AddRange(new string[] { "an", "a", ".", "with", "across", "and", "&", "luxury", "will" });


					// These words go into forcedincludesNoDesc only.
					string[] nodescterms = {"house", "lock", "split", "roof", "ceilings", "maker", "de", "price", "area", "court", "location", "amp", "home", "yard", "family", "value", "paint", "level", "double", "access", "ceiling", "starter", "time", "co", "range", "estate", "square", "usage", "lights", "options", "security", "condition", "flat", "use", "it", "story", "offer", "level"};
				
					forcedincludesNoDesc.AddRange(nodescterms);

					// Base forced terms: each is stored plain and with "s" appended, with an empty
					// description.
					foreach (string forced in forcedterms)
					{
						lforcedincludes.Add(forced, "");
						lforcedincludes.Add(forced + "s", "");
					}

					// Each non-empty line of reterms.txt is lowercased and added plain and with
					// "s", with an empty description, unless that key is already present.
					string path = AppDomain.CurrentDomain.BaseDirectory + @"/reterms.txt";
					string[] termstemp = System.IO.File.ReadAllLines(path);
					foreach (var forced in termstemp)
					{
						if (!string.IsNullOrEmpty(forced))
						{
							if (!lforcedincludes.ContainsKey(forced.ToLower()))
								lforcedincludes.Add(forced.ToLower(), "");
							if (!lforcedincludes.ContainsKey(forced.ToLower() + "s"))
								lforcedincludes.Add(forced.ToLower() + "s", "");
						}
					}
					
					// In retermsdescs.txt an entry is "term:\tdescription" and may run over
					// several lines; lines are joined with no separator until a line holding ":\t"
					// arrives. E.g. "Pool:\tA heated", "pool area", "Spa:\tTub" store "pool" with
					// "A heatedpool area" when "Spa" arrives. Lines before the first entry are
					// glued onto that entry's term.
					path = AppDomain.CurrentDomain.BaseDirectory + @"/retermsdescs.txt";
					termstemp = System.IO.File.ReadAllLines(path);
					string stored = "";
					// An entry is added when the next one starts; the ":\t" line at the end hands on the last one.
					foreach (var temp in termstemp.Concat(new[] { ":\t" }))
					{
						if (stored.Contains(":\t") && temp.Contains(":\t"))
						{
							// Only the text between the first and a second ":\t" becomes the
							// description; hyphens in the term become spaces, and both the plain
							// and "s" keys are added or overwritten.
							string[] items = stored.Split(new string[] { ":\t" }, System.StringSplitOptions.None);
							stored = temp;

							string forced = items[0];
							if (items.Length > 1)
							{
								if (!lforcedincludes.ContainsKey(forced.ToLower().Replace("-", " ")))
									lforcedincludes.Add(forced.ToLower().Replace("-", " "), items[1]);
								else
									lforcedincludes[forced.ToLower().Replace("-", " ")] = items[1];
								if (!lforcedincludes.ContainsKey(forced.ToLower().Replace("-", " ") + "s"))
									lforcedincludes.Add(forced.ToLower().Replace("-", " ") + "s", items[1]);
								else
									lforcedincludes[forced.ToLower().Replace("-", " ") + "s"] = items[1];

							}
						}
						else
						{
							stored += temp;

						}
					}
					
					// Orders all staged phrases by descending key length before they are copied
					// into forcedincludes.
					var items2 = from pair in lforcedincludes
								 orderby pair.Key.Length descending
								 select pair;
					
					foreach (KeyValuePair<string, string> k in items2)
						forcedincludes.Add(k.Key, k.Value); 
					
					
					// The staging map is emptied once its content has been copied.
					lforcedincludes.Clear();


					// Allowed single words come from singleterms here and from their plural forms
					// further down.
					allowdsingle.AddRange(singleterms);


					stringnums.AddRange(new string[] { "sun", "mon", "thu", "thr", "wen", "fri", "sat", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec", "january", "february", "march", "april", "june", "july", "august", "september", "october", "november", "december", });


					foreach (string single in singleterms)
					{
						allowdsingle.Add(single + "s");
					}

					#endregion

				}

            }
			}
			// Written as an Error entry on every call, including calls that found the tables
			// already loaded.
			LogToEventLog(new Exception("done init II"), System.Diagnostics.EventLogEntryType.Error);
		}

        public static ServiceHost serviceHost;
        static Dictionary<string, IndexReader> Readers = new Dictionary<string, IndexReader>();
        static Dictionary<string, Queue<Searcher>> SearchersQueus = new Dictionary<string, Queue<Searcher>>();

        /// <summary>
        /// Sets the local stopped flag and Updater.stop, then returns.
        /// </summary>
        protected override void OnStop()
		{
			LogToEventLog(new Exception("stopping"), System.Diagnostics.EventLogEntryType.Error);
			stopped = true;
            Updater.stop = true;
		}
		
		static void AddRegionIDs(Dictionary<string, string> Listing)
		{
		}

        /// <summary>
        /// Callers often pass an exception built only to carry a message; such an exception has no
        /// stack trace, so the entry is the message followed by an empty line.
        /// </summary>
        private static void LogToEventLog(Exception ex, System.Diagnostics.EventLogEntryType et)
		{
			System.Diagnostics.EventLog.WriteEntry("Application Error", ex.Message + "\r\n" + ex.StackTrace, et);
		}

		public static DataSet AddOrUpdateItem(string itemtype, string itemfields)
		{
			return StatUtil.OKDataset();
		}

        /// <summary>
        /// Older search path: it opens a new IndexReader on every call and closes it at the end,
        /// restricts a text query with the filter query through a QueryFilter, and pages over the
        /// collected hits array rather than over the total hit count.
        /// </summary>
        internal static DataSet OldSearch(string searchtype, string plainquery, Dictionary<string, string> Filters, string sortby, string sortorder, int page, int perpage)
        {
            string dbg = "";

            int fromhits = 0;
            int tohits = 10;

            string name = "all";
            string zipstateid = "0";



            // Later checks overwrite earlier ones, so the precedence is region_id, then regionid,
            // region_city_id, region_neighborhood_id, region_zip_id; e.g. region_zip_id=10 with
            // region_city_id=20 yields 20. The result is written back into the caller's Filters
            // under "regionid".
            if (Filters.ContainsKey("region_zip_id") || Filters.ContainsKey("regionid") || Filters.ContainsKey("region_id") || Filters.ContainsKey("region_neighborhood_id") || Filters.ContainsKey("region_city_id"))
            {
                string regionid = "";

                if (Filters.ContainsKey("region_zip_id"))
                {
                    regionid = Filters["region_zip_id"];
                }
                if (Filters.ContainsKey("region_neighborhood_id"))
                {
                    regionid = Filters["region_neighborhood_id"];
                }
                if (Filters.ContainsKey("region_city_id"))
                {
                    regionid = Filters["region_city_id"];
                }
                if (Filters.ContainsKey("regionid"))
                {
                    regionid = Filters["regionid"];
                }
                if (Filters.ContainsKey("region_id"))
                {
                    regionid = Filters["region_id"];
                }
                if (!Filters.ContainsKey("regionid"))
                    Filters.Add("regionid", regionid);
                else
                    Filters["regionid"] = regionid;

                // An unknown region id throws; a known id whose state has no entry in StateID_Abbs
                // throws KeyNotFoundException on the next line.
                if (!RegionID_StateID.ContainsKey(regionid))
                    throw new Exception("region id " + Filters["regionid"] + " missing from RegionID_StateID");
                zipstateid = RegionID_StateID[regionid];
                name = StateID_Abbs[zipstateid];
            }



            dbg += "state abb resolved to: " + name + "(stateid:" + zipstateid + ")<br/>";




            Searcher searcher = null;

            // Only an "active" value of exactly "0" selects the inactive indexes; any other value,
            // or no key, keeps the active ones.
            string active = "1";
            if (Filters.ContainsKey("active") && Filters["active"] == "0")
            {
                active = "0";
            }
            // Agent and office searches use their fixed folders; other searches use the listing
            // folder of the resolved state abbreviation, or "all" when no region was given, with
            // an _active or _inactive suffix.
            if (searchtype == "office")
            {
                IndexReader indexoffices = IndexReader.Open(FSDirectory.Open(INDEX_DIRoffices), true);
                searcher = new IndexSearcher(indexoffices);

            }
            else if (searchtype == "agent")
            {
                IndexReader indexagents = IndexReader.Open(FSDirectory.Open(INDEX_DIRagents), true);
                searcher = new IndexSearcher(indexagents);

            }
            else
            {
                if (zipstateid != "0")
                {
                    if (active != "1")
                    {
                        FileInfo indexlistingsinactive = new FileInfo(INDEX_DIRlistings + name + "_inactive");
                        IndexReader indexlistings = IndexReader.Open(FSDirectory.Open(indexlistingsinactive), true);
                        searcher = new IndexSearcher(indexlistings);
                        dbg += "index selected: " + INDEX_DIRlistings + name + "_inactive (active:" + active + ", stateid:" + zipstateid + ")<br/>";
                    }
                    else
                    {
                        FileInfo indexlistingsactive = new FileInfo(INDEX_DIRlistings + name + "_active");
                        IndexReader indexlistings = IndexReader.Open(FSDirectory.Open(indexlistingsactive), true);
                        searcher = new IndexSearcher(indexlistings);
                        dbg += "index selected: " + INDEX_DIRlistings + name + "_active (active:" + active + ", stateid:" + zipstateid + ")<br/>";
                    }

                }
                else
                {
                    if (active != "1")
                    {

                        FileInfo indexlistingsinactive = new FileInfo(INDEX_DIRlistings + "all_inactive");
                        IndexReader indexlistings = IndexReader.Open(FSDirectory.Open(indexlistingsinactive), true);
                        searcher = new IndexSearcher(indexlistings);
                        dbg += "index selected: " + INDEX_DIRlistings + "all_inactive (active:" + active + ", stateid:" + zipstateid + ")<br/>";
                    }
                    else
                    {

                        FileInfo indexlistingsactive = new FileInfo(INDEX_DIRlistings + "all_active");

                        IndexReader indexlistings = IndexReader.Open(FSDirectory.Open(indexlistingsactive), true);
                        searcher = new IndexSearcher(indexlistings);
                        dbg += "index selected: " + INDEX_DIRlistings + "all_active (active:" + active + ", stateid:" + zipstateid + ")<br/>";
                    }
                }

            }

            if (searcher == null)
                return null;
            // Scoring uses the Similarity type referenced here; a new instance is set on every
            // call.
            searcher.SetSimilarity(new Similarity());
            Analyzer analyzer = new StandardAnalyzer(Lucene.Net.Util.Version.LUCENE_CURRENT);
            QueryParser parser = new QueryParser("content", analyzer);
            Query query = null;
            BooleanQuery boolquery = new BooleanQuery();

            List<string> UsedParams = new List<string>();
            bool hasid = false;
            bool hasfilter = false;
            // The "id" key sets hasid and is still processed, but the loop breaks on the next key,
            // so keys enumerated after "id" are ignored while those before it still add clauses.
            foreach (string key in Filters.Keys)
            {
                if (hasid)
                    break;
                var lkey = key.ToLower();
                if (lkey == "id")
                    hasid = true;
                var filtr = Filters[key].Trim();
                if (!string.IsNullOrEmpty(filtr))
                {
                    // Paging, transport and free-text keys are skipped, as are blank values and
                    // "any" in any case.
                    if (lkey != "page" && lkey != "mapstate" && lkey != "perpage" && lkey != "searchtype" && lkey != "q" && lkey != "ts" && filtr != "" && filtr.ToLower() != "any")
                    {
                        if (lkey != "cb" && lkey != "sort" && lkey != "q" && lkey != "ts" && filtr != "" && filtr.ToLower() != "any")
                        {
                            if (lkey == "regionid")
                            {
                                // A value such as "x_123" becomes "123": only the part after the
                                // first underscore is kept.
                                if (filtr.Contains("_"))
                                {
                                    filtr = filtr.Split('_')[1];
                                }

                                dbg += "<br/>regionid:" + filtr + " (must)";
                                QueryParser qp = new QueryParser("regionids", analyzer);
                                Query query2 = qp.Parse(filtr);
                                boolquery.Add(query2, BooleanClause.Occur.MUST);
                                hasfilter = true;
                            }
                            else if (lkey == "regiontext")
                            {

                                // Region text adds an optional phrase query with slop 999 over the
                                // words with commas removed, and a required query over the same
                                // words split at commas.
                                string words = filtr.Replace(",", " ");

                                filtr = "\"" + filtr.Replace(",", "") + "\"~999";
                                dbg += "<br/>regiontext:" + filtr + " (must)";
                                QueryParser qp = new QueryParser("regiontext", analyzer);
                                Query query2 = qp.Parse(filtr);
                                boolquery.Add(query2, BooleanClause.Occur.SHOULD);

                                dbg += "<br/>regiontext:" + filtr + " (must)";
                                Query query3 = qp.Parse(words);
                                boolquery.Add(query3, BooleanClause.Occur.MUST);

                                hasfilter = true;
                            }
                            else if (lkey == "listing_type")
                            {
                                // Only property searches filter by listing type; a known name is
                                // mapped through PropertyTypes onto the listing_type_id field and
                                // parsed, so "1 OR 2" matches either id, while an unknown name is
                                // parsed against listing_type.
                                if (searchtype == "property")
                                {
                                    string field = "listing_type";
                                    if (PropertyTypes.ContainsKey(filtr.ToLower()))
                                    {
                                        filtr = PropertyTypes[filtr.ToLower()];
                                        field = "listing_type_id";
                                    }
                                    dbg += "<br/>" + field + ":" + filtr + " (must)";
                                    QueryParser qp = new QueryParser(field, analyzer);
                                    Query query2 = qp.Parse(filtr);
                                    boolquery.Add(query2, BooleanClause.Occur.MUST);
                                    hasfilter = true;
                                }
                            }
                            else if (lkey == "id")
                            {
                                dbg += "<br/>id:" + filtr + " (must dedicated)";
                                QueryParser qp = new QueryParser("id", analyzer);
                                Query query2 = qp.Parse("\"" + filtr + "\"");
                                boolquery.Add(query2, BooleanClause.Occur.MUST);
                                hasfilter = true;
                            }
                            else if (lkey.StartsWith("from_") || lkey.StartsWith("to_"))
                            {
                                string limitfield = lkey.Substring(lkey.IndexOf('_') + 1);
                                if (!UsedParams.Contains(limitfield))
                                { // if it is a range, build the range using both params
                                    UsedParams.Add(limitfield);
                                    string from = Filters.ContainsKey("from_" + limitfield) ? Filters["from_" + limitfield] : "0";
                                    string to = Filters.ContainsKey("to_" + limitfield) ? Filters["to_" + limitfield] : "9999999999999";
                                    // && binds tighter than ||, so the range is built when either
                                    // bound holds a real value.
                                    if (!string.IsNullOrEmpty(from) && from.ToLower() != "any" || !string.IsNullOrEmpty(to) && to.ToLower() != "any")
                                    {
                                        if (string.IsNullOrEmpty(from) || from.ToLower() == "any")
                                            from = "0";
                                        if (string.IsNullOrEmpty(to) || to.ToLower() == "any")
                                            to = "9999999999999";

                                        float fromN = 0;
                                        float toN = 0;
                                        if (!float.TryParse(from, out fromN))
                                            fromN = 0;
                                        if (!float.TryParse(to, out toN))
                                            toN = 9999999999999f;
                                        dbg += "<br/>" + limitfield + ":{" + from + " TO " + to + "} (must range)";
                                        Query q3 = NumericRangeQuery.NewFloatRange(limitfield, fromN, toN, true, true);
                                        boolquery.Add(q3, BooleanClause.Occur.MUST); 
                                        hasfilter = true;
                                    }
                                }

                            }
                            else if (searchtype == "property" || key != "active")
                            {
                                if (key != "active")
                                {
                                    QueryParser qp = new QueryParser(key, analyzer);
                                    Query query2 = qp.Parse("\"" + filtr + "\"");
                                    boolquery.Add(query2, BooleanClause.Occur.MUST);
                                    hasfilter = true;
                                    dbg += "<br/>" + key + ":\"" + filtr + "\" (must)";
                                }
                            }

                        }
                    }
                }

            }

            Query fquery = null;
            // Free text is parsed against the "content" field with the standard analyzer.
            if (plainquery.Trim() != "")
            {

                query = parser.Parse(plainquery);

                dbg += "<br/>text search:\"" + plainquery + "\" (shoud 1)";
            }

            DataSet ds = new DataSet();

            DateTime start = System.DateTime.Now;
            // With text and filters the text query is restricted by the filter query; with no text
            // the filter query is restricted by itself; with text and no filters fquery stays null
            // and the raw text query runs.
            if (query != null && hasfilter)
            {
                Filter filter = new QueryFilter(boolquery);
                fquery = new FilteredQuery(query, filter);


            }
            else if (query == null)
            {
                Filter filter = new QueryFilter(boolquery);
                fquery = new FilteredQuery(boolquery, filter);
            }


            // Collects page × perpage × 10 hits, capped at 10000; e.g. page 2 with perpage 20
            // collects 400, and a product that overflows to a negative number is reset to 10000.
            int end = page * perpage * 10;
            if (end > 10000 || end < 0)
                end = 10000;
            TopDocsCollector coll;
            // Relevancy, or no sort field, uses a score collector; any other value sorts that
            // field as a float, descending when sortorder ends in "desc", and keeps the top 1000.
            if (string.IsNullOrEmpty(sortby) || sortby == "relevancy")
            {
                coll = TopScoreDocCollector.create(end, true);
            }
            else
            {
                coll = TopScoreDocCollector.create(end, false);

                Sort sor = new Sort(new SortField(sortby.ToLower(), SortField.FLOAT, sortorder.ToLower().Trim().EndsWith("desc")));
                coll = TopFieldCollector.create(sor, 1000, false, false, false, false);

            }


            if (fquery != null)
            {
                searcher.Search(fquery, coll);
            }
            else
            {
                searcher.Search(query, coll);
            }
            ScoreDoc[] hits = coll.TopDocs().scoreDocs;
            int totalhits = coll.GetTotalHits();
            dbg += "<br/>==>dbug time:" + System.DateTime.Now.Subtract(start).TotalMilliseconds;

            DataTable wholemeta = new DataTable();
            wholemeta.TableName = "meta";
            DataRowCollection meta = wholemeta.Rows;
            wholemeta.Columns.Add("totalHits");
            wholemeta.Columns.Add("dbg");
            wholemeta.Columns.Add("fromhits");
            wholemeta.Columns.Add("tohits");

            // Start is (page − 1) × perpage; past the last collected hit it slides to the final
            // page, e.g. 35 hits, perpage 10, page 5 gives 40, which becomes 25, and the end is
            // 35.
            fromhits = (page - 1) * perpage;
            if (!(fromhits < hits.Length))
                fromhits = Math.Max(hits.Length - perpage, 0);
            tohits = fromhits + perpage;

            meta.Add(totalhits, dbg, fromhits, tohits);

            DataTable whole = new DataTable();
            DataRowCollection rows;
            whole.TableName = "results";
            rows = whole.Rows;
            ds.Tables.Add(whole);

            whole.Columns.Add("index");
            whole.Columns.Add("relevancy");
            whole.Columns.Add("fields");

            ds.Tables.Add(wholemeta);




            for (int m = fromhits; m < hits.Length && m < fromhits + perpage; m++)
            {
                DataRow row = rows.Add();
                int docId = hits[m].doc;
                Document doc = searcher.Doc(docId);
                IList fields = doc.GetFields();

                row["index"] = m;
                row["relevancy"] = hits[m].score;

                var sb = new System.Text.StringBuilder();
                // Fields are written as "name":"value" pairs joined by commas with no braces;
                // price is parsed to a double and written as 0 when it does not parse. Backslashes
                // are escaped before quotes so added escapes are not doubled, and "\r\n" is
                // replaced before the lone "\n" and "\r" so a CRLF gives one <br/>.
                for (int s = 0; s < fields.Count; s++)
                {
                    var f = (Field)fields[s];
                    if (m >= tohits)
                        continue;

                    sb.Append("\"");
                    sb.Append(f.Name());
                    sb.Append("\":\"");
                    if (f.Name() == "price")
                    {
                        double price = 0d;
                        double.TryParse(f.StringValue(), out price);
                        sb.Append(price);
                    }
                    else
                        sb.Append(f.StringValue().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "&lsquo;")
                            .Replace("\r\n", "<br/>").Replace("\\r\\n", "<br/>").Replace("\n", "<br/>").Replace("\r", "<br/>")
                            );
                    sb.Append("\"");
                    if (s != fields.Count - 1)
                        sb.Append(",");
                }
                row["fields"] = sb.ToString();

            }
            ((IndexSearcher)searcher).GetIndexReader().Close();
            return ds;

        }

        /// <summary>
        /// Current search path: it keeps one open IndexReader per index folder in Readers and a
        /// pool of searchers per folder in SearchersQueus, puts every filter and the text query as
        /// required clauses into one BooleanQuery, and pages with TopDocs(start, count) over the
        /// collector.
        /// </summary>
        internal static DataSet Search(string searchtype, string plainquery, Dictionary<string, string> Filters, string sortby, string sortorder, int page, int perpage)
        {
            
            
            #region declare
            
            // Tables are added in the order results, then meta, and filled later.
            DataSet ds = new DataSet();

            DateTime dbgstart = System.DateTime.Now;
            DataTable wholemeta = new DataTable();
            wholemeta.TableName = "meta";
            wholemeta.Columns.Add("totalHits");
            wholemeta.Columns.Add("dbg");
            wholemeta.Columns.Add("fromhits");
            wholemeta.Columns.Add("tohits");

            DataTable whole = new DataTable();
            whole.TableName = "results";
            ds.Tables.Add(whole);

            whole.Columns.Add("index");
            whole.Columns.Add("relevancy");
            whole.Columns.Add("fields");

            ds.Tables.Add(wholemeta);

            string dbg = "";
            IndexReader reader = null;

            string name = "all";
            string zipstateid = "0";



            // Same region id precedence and write-back into Filters as in OldSearch, with the same
            // exceptions on an unknown id or on a state with no abbreviation.
            if (Filters.ContainsKey("region_zip_id") || Filters.ContainsKey("regionid") || Filters.ContainsKey("region_id") || Filters.ContainsKey("region_neighborhood_id") || Filters.ContainsKey("region_city_id"))
            {
                string regionid = "";

                if (Filters.ContainsKey("region_zip_id"))
                {
                    regionid = Filters["region_zip_id"];
                }
                if (Filters.ContainsKey("region_neighborhood_id"))
                {
                    regionid = Filters["region_neighborhood_id"];
                }
                if (Filters.ContainsKey("region_city_id"))
                {
                    regionid = Filters["region_city_id"];
                }
                if (Filters.ContainsKey("regionid"))
                {
                    regionid = Filters["regionid"];
                }
                if (Filters.ContainsKey("region_id"))
                {
                    regionid = Filters["region_id"];
                }
                if (!Filters.ContainsKey("regionid"))
                    Filters.Add("regionid", regionid);
                else
                    Filters["regionid"] = regionid;

                if (!RegionID_StateID.ContainsKey(regionid))
                    throw new Exception("region id " + Filters["regionid"] + " missing from RegionID_StateID");
                zipstateid = RegionID_StateID[regionid];
                name = StateID_Abbs[zipstateid];
            }



            dbg += "state abb resolved to: " + name + "(stateid:" + zipstateid + ")<br/>";




            Searcher searcher = null;

            #endregion

            string active = "1";
            if (Filters.ContainsKey("active") && Filters["active"] == "0")
            {
                active = "0";
            }

            dbg += "<br/>==>dbug time[filters]:" + System.DateTime.Now.Subtract(dbgstart).TotalMilliseconds;
            dbgstart = System.DateTime.Now;

            // The chosen folder path is the key for both the reader cache and the searcher pool.
            string choice = "";
            if (searchtype == "office")
            {

                choice = INDEX_DIRoffices.FullName;

            }
            else if (searchtype == "agent")
            {

                choice = INDEX_DIRagents.FullName;

            }
            else
            {
                if (zipstateid != "0")
                {
                    if (active != "1")
                    {
                        choice = INDEX_DIRlistings + name + "_inactive";
                    }
                    else
                    {
                        choice = INDEX_DIRlistings + name + "_active";
                    }

                }
                else
                {
                    if (active != "1")
                    {
                        choice = INDEX_DIRlistings + "all_inactive";
                    }
                    else
                    {
                        choice = INDEX_DIRlistings + "all_active";
                    }
                }

            }

            // The lock covers the whole if/else that follows, so opening and caching a reader is
            // serialized too; a pooled searcher is taken when one exists, otherwise a cached or
            // newly opened reader is used and a searcher is built on it after the lock.
            lock (SearchersQueus)
            if (SearchersQueus.ContainsKey(choice) && SearchersQueus[choice].Count > 0)
            {
                if (SearchersQueus[choice].Count > 0)
                {
                    searcher = SearchersQueus[choice].Dequeue();
                    dbg += "searcher from pool: " + choice + " (active:" + active + ", stateid:" + zipstateid + ", pool: " + SearchersQueus[choice].Count + ")<br/>";
                }
                
            }
            else
            {
                // A cached reader is opened read-only and is not closed or reopened here, so its
                // searches keep the view of the index from the moment it was opened.
                if (Readers.ContainsKey(choice))
                {
                    reader = Readers[choice];
                    dbg += "index from cache: " + choice + " (active:" + active + ", stateid:" + zipstateid + ")" + "<br/>";
                }
                else
                {

                    FileInfo indexfolder = new FileInfo(choice);
                    reader = IndexReader.Open(FSDirectory.Open(indexfolder), true);
                    if (!Readers.ContainsKey(choice))
                        Readers.Add(choice, reader);
                    dbg += "index opened: " + choice + " (active:" + active + ", stateid:" + zipstateid + ")" + "<br/>";
                }
            }
            dbg += "<br/>==>dbug time[reader]:" + System.DateTime.Now.Subtract(dbgstart).TotalMilliseconds;
            dbgstart = System.DateTime.Now;

            // Returns null only when neither a pooled searcher nor a reader was found.
            if (reader == null && searcher == null)
                return null;


            if (searcher == null)
                searcher = new IndexSearcher(reader);
            dbg += "<br/>==>dbug time[searcher]:" + System.DateTime.Now.Subtract(dbgstart).TotalMilliseconds;
            dbgstart = System.DateTime.Now;

            searcher.SetSimilarity(new Similarity());
            dbg += "<br/>==>dbug time[similarity]:" + System.DateTime.Now.Subtract(dbgstart).TotalMilliseconds;
            dbgstart = System.DateTime.Now;

            Analyzer analyzer = new StandardAnalyzer(Lucene.Net.Util.Version.LUCENE_CURRENT);
            dbg += "<br/>==>dbug time[analyzer]:" + System.DateTime.Now.Subtract(dbgstart).TotalMilliseconds;
            dbgstart = System.DateTime.Now;

            QueryParser parser = new QueryParser("content", analyzer);
            dbg += "<br/>==>dbug time[parser]:" + System.DateTime.Now.Subtract(dbgstart).TotalMilliseconds;
            dbgstart = System.DateTime.Now;

            List<string> UsedParams = new List<string>();

            #region build filters
            bool hasid = false;
            BooleanQuery boolquery = new BooleanQuery();
            foreach (string key in Filters.Keys)
            {
                if (hasid)
                    break;

                var lkey = key.ToLower();
                if (lkey == "id")
                    hasid = true;

                var filtr = Filters[key].Trim();
                if (!string.IsNullOrEmpty(filtr))
                {
                    // Besides the keys skipped in OldSearch, values "0" and "10000000" add no
                    // clause from that key; e.g. from_price=0 with to_price=500000 still gives [0,
                    // 500000], because the to_price key reads from_price from Filters.
                    if (lkey != "page" && lkey != "mapstate" && lkey != "perpage" && lkey != "searchtype" && lkey != "q" && lkey != "ts" && filtr != "" && filtr != "0" && filtr != "10000000" && filtr.ToLower() != "any")
                    {
                        if (lkey != "cb" && lkey != "sort" && lkey != "q" && lkey != "ts" && filtr != "" && filtr.ToLower() != "any")
                        {
                            if (lkey == "regionid")
                            {
                                if (filtr.Contains("_"))
                                {
                                    filtr = filtr.Split('_')[1];
                                }

                                dbg += "<br/>regionid:" + filtr + " (must)";
                                // A term query is not analyzed, so the region id must match the
                                // indexed regionids term exactly.
                                boolquery.Add(new TermQuery(new Term("regionids", filtr)), BooleanClause.Occur.MUST);
                            }
                            else if (lkey == "regiontext")
                            {

                                // Region text is one required phrase query with commas removed and
                                // slop 999, so its words must all appear but may be far apart.
                                filtr = "\"" + filtr.Replace(",", "") + "\"~999";
                                boolquery.Add(new QueryParser("regiontext", analyzer).Parse(filtr), BooleanClause.Occur.MUST);
                                dbg += "<br/>regiontext:" + filtr + " (must)";
                            }
                            else if (lkey == "listing_type")
                            {
                                // Known names are mapped first, then the value is lowercased and
                                // commas become " or "; e.g. "Residential" gives four SHOULD terms
                                // 1, 2, 15 and 9 on listing_type_id, and "condo,farm" gives 2 and
                                // 8, in a required group where at least one must match.
                                if (searchtype == "property")
                                {
                                    string orig = filtr;
                                    if(PropertyTypes.ContainsKey(filtr.ToLower()))
                                        filtr = PropertyTypes[filtr.ToLower()];
                                    filtr = filtr.ToLower().Replace(",", " or ");

                                    if (filtr.Contains(" or "))
                                    {
                                        BooleanQuery bq = new BooleanQuery();
                                        bq.SetMinimumNumberShouldMatch(1);
                                        string[] listingtypes = filtr.Split(new string[] { " or " }, StringSplitOptions.RemoveEmptyEntries);
                                        foreach (var listingtype in listingtypes)
                                        {
                                            var myprop = listingtype;
                                            if (PropertyTypes.ContainsKey(myprop))
                                                myprop = PropertyTypes[myprop];
                                            bq.Add(new TermQuery(new Term("listing_type_id", myprop)), BooleanClause.Occur.SHOULD);
                                            dbg += "<br/>listing_type_id:" + myprop + " (or - must converted)";
                                        }
                                        boolquery.Add(bq, BooleanClause.Occur.MUST);
                                    }
                                    else
                                    {
                                        // A single value takes listing_type_id when the original
                                        // name was known, else the lowercased text is matched
                                        // exactly against listing_type.
                                        if (PropertyTypes.ContainsKey(orig.ToLower()))
                                        {
                                            boolquery.Add(new TermQuery(new Term("listing_type_id", filtr)), BooleanClause.Occur.MUST);
                                            dbg += "<br/>listing_type_id:" + filtr + " (must converted)";
                                        }
                                        else
                                        {
                                            boolquery.Add(new TermQuery(new Term("listing_type", filtr)), BooleanClause.Occur.MUST);
                                            dbg += "<br/>listing_type:" + filtr + " (must)";
                                        }
                                    }
                                }
                            }
                            else if (lkey == "id")
                            {
                                dbg += "<br/>id:" + filtr + " (must dedicated)";
                                // The id filter is an exact term match; as in OldSearch, keys
                                // after it are not read.
                                boolquery.Add(new TermQuery(new Term("id", filtr)), BooleanClause.Occur.MUST);
                            }
                            else if (lkey.StartsWith("from_") || lkey.StartsWith("to_"))
                            {
                                // Same range construction as in OldSearch, built as a
                                // NumericRangeQuery with inclusive bounds.
                                string limitfield = lkey.Substring(lkey.IndexOf('_') + 1);
                                if (!UsedParams.Contains(limitfield))
                                { // if it is a range, build the range using both params
                                    UsedParams.Add(limitfield);
                                    string from = Filters.ContainsKey("from_" + limitfield) ? Filters["from_" + limitfield] : "0";
                                    string to = Filters.ContainsKey("to_" + limitfield) ? Filters["to_" + limitfield] : "9999999999999";
                                    if (!string.IsNullOrEmpty(from) && from.ToLower() != "any" || !string.IsNullOrEmpty(to) && to.ToLower() != "any")
                                    {
                                        if (string.IsNullOrEmpty(from) || from.ToLower() == "any")
                                            from = "0";
                                        if (string.IsNullOrEmpty(to) || to.ToLower() == "any")
                                            to = "9999999999999";

                                        float fromN = 0;
                                        float toN = 0;
                                        if (!float.TryParse(from, out fromN))
                                            fromN = 0;
                                        if (!float.TryParse(to, out toN))
                                            toN = 9999999999999f;
                                        dbg += "<br/>" + limitfield + ":{" + from + " TO " + to + "} (must range)";

                                        NumericRangeQuery numquery2 = NumericRangeQuery.NewFloatRange(limitfield, fromN, toN, true, true);
                                        boolquery.Add(numquery2, BooleanClause.Occur.MUST);
                                    }
                                }

                            }
                            else if (searchtype == "property" || key != "active")
                            {
                                // Unknown keys become required exact phrases on the field named by
                                // the key, except "active".
                                if (key != "active")
                                {
                                    // The region keys are matched through regionid above.
                                    if (!new[] { "region_id", "region_zip_id", "region_city_id", "region_neighborhood_id" }.Contains(lkey))
                                        boolquery.Add(new QueryParser(key, analyzer).Parse("\"" + filtr + "\""), BooleanClause.Occur.MUST);
                                    dbg += "<br/>" + key + ":\"" + filtr + "\" (must arbitary)";
                                }
                            }

                        }
                    }
                }

            }
            
            #endregion build filters
            
            Query query = null;

            // The free text becomes one more required clause, so a result must satisfy both the
            // filters and the text.
            if (plainquery.Trim() != "")
            {

                query = parser.Parse(plainquery);
                boolquery.Add(query, BooleanClause.Occur.MUST);
                dbg += "<br/>text search:\"" + plainquery + "\" (shoud 1)";
            }
            dbg += "<br/>==>dbug time[got query]:" + System.DateTime.Now.Subtract(dbgstart).TotalMilliseconds;
            dbgstart = System.DateTime.Now;

            

            int end = page * perpage * 10;
            if (end > 10000 || end < 0)
                end = 10000;

            dbg += "<br/>==>sort is:" + sortby;

            TopDocsCollector coll;


            if (string.IsNullOrEmpty(sortby) || sortby == "relevancy")
            {
                coll = TopScoreDocCollector.create(end, true);
            }
            else
            {
                // The "updated" field is sorted as a string and every other field as a float; the
                // field collector keeps 1000 documents whatever the page.
                Sort sor = new Sort(new SortField(sortby.ToLower(), sortby == "updated" ? SortField.STRING : SortField.FLOAT, sortorder.ToLower().Trim().EndsWith("desc")));
                coll = TopFieldCollector.create(sor, 1000, false, false, false, false);

            }
            dbg += "<br/>==>dbug time[sorted sort]:" + System.DateTime.Now.Subtract(dbgstart).TotalMilliseconds;
            dbgstart = System.DateTime.Now;

            // A BooleanQuery with no clauses matches no document, so a call with no filter and no
            // text returns an empty results table.
            searcher.Search(boolquery, coll);
            dbg += "<br/>==>dbug time[done search]:" + System.DateTime.Now.Subtract(dbgstart).TotalMilliseconds;
            dbgstart = System.DateTime.Now;

            int totalhits = coll.GetTotalHits();
            dbg += "<br/>==>dbug time[got total]:" + System.DateTime.Now.Subtract(dbgstart).TotalMilliseconds;
            dbgstart = System.DateTime.Now;

            // Paging is computed from the total hit count, which can exceed what the collector
            // kept; e.g. totalhits 35, perpage 10, page 5 gives start 25 and end 35.
            int fromhits = (page - 1) * perpage;
            if (!(fromhits < totalhits))
                fromhits = Math.Max(totalhits - perpage, 0);
            int tohits = fromhits + perpage;

            // Lucene's TopDocs(start, howMany) takes a count as its second argument, so up to
            // tohits documents come back from fromhits on; the loop below reads at most perpage of
            // them.
            TopDocs tdocs = coll.TopDocs(fromhits, tohits);
            
            
            dbg += "<br/>==>dbug time[got top docs]:" + System.DateTime.Now.Subtract(dbgstart).TotalMilliseconds;
            dbgstart = System.DateTime.Now;

            ScoreDoc[] hits = tdocs.ScoreDocs;

            StringBuilder sb = new StringBuilder();
            var price = 0d;


            
            // Stops at the first of the total hit count, one page of rows, or the end of the
            // returned array, which can be shorter than a page when the collector kept fewer
            // documents.
            for (int m = fromhits; m < totalhits && m < fromhits + perpage && m - fromhits < hits.Length; m++)
            {
                DataRow row = whole.Rows.Add();
                int docId = hits[m - fromhits].doc;
                Document doc = searcher.Doc(docId);
                IList fields = doc.GetFields();

                row["index"] = m;
                // Relevancy is written as a constant 1 for every row here.
                row["relevancy"] = 1;

                
                
                // One builder is reused for all rows and cleared before each row's fields are
                // written, with the same quoting and escaping as in OldSearch.
                sb.Clear();
                for (int s = 0; s < fields.Count; s++)
                {
                    var f = (Field)fields[s];
                    if (m >= tohits)
                        continue;

                    sb.Append("\"");
                    sb.Append(f.Name());
                    sb.Append("\":\"");
                    if (f.Name() == "price")
                    {

                        if (double.TryParse(f.StringValue(), out price))
                            sb.Append(price);
                        else
                            sb.Append(0);
                    }
                    else
                        sb.Append(f.StringValue().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "&lsquo;")
                            .Replace("\r\n", "<br/>").Replace("\\r\\n", "<br/>").Replace("\n", "<br/>").Replace("\r", "<br/>")
                            );
                    sb.Append("\"");
                    if (s != fields.Count - 1)
                        sb.Append(",");
                }
                row["fields"] = sb.ToString();
            }
            dbg += "<br/>==>dbug time[done]:" + System.DateTime.Now.Subtract(dbgstart).TotalMilliseconds;
            

            // Meta row values are written as strings in the column order totalHits, dbg, fromhits,
            // tohits.
            wholemeta.Rows.Add(totalhits.ToString(), dbg, fromhits.ToString(), tohits.ToString());

            // The searcher goes back into its folder's pool, so concurrent calls each hold their
            // own searcher and the pool grows to the highest concurrency seen; a call that throws
            // before this point does not return its searcher.
            lock (SearchersQueus)
            {
                if (!SearchersQueus.ContainsKey(choice))
                    SearchersQueus.Add(choice, new Queue<Searcher>());
                SearchersQueus[choice].Enqueue(searcher);
            }
            return ds;

        }


        /// <summary>
        /// Cuts a short suggestion out of lowered: text that is under 15 characters, less than 10
        /// characters longer than q, or holding fewer than two spaces is returned whole. Otherwise
        /// it returns from the first match of q through the two following words; e.g. "big house
        /// with pool near the beach" with q "with" returns "with pool near".
        /// </summary>
        private static string GetAutoSuggestBitFromLongerText(string q, string dblower, string lowered)
        {

            lowered = lowered.Trim();
            if (lowered.Length - q.Length < 10 || lowered.Length < 15 || lowered.IndexOf(' ') <= 0 || lowered.IndexOf(' ', lowered.IndexOf(' ') + 1) <= 0)
                return lowered;

            // q is used as a regular expression pattern, so characters with regex meaning in q
            // change what matches.
            var matchqpos = System.Text.RegularExpressions.Regex.Matches(lowered, q, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Commas and periods become spaces one for one, so match positions found before the
            // replacement stay valid.
            lowered = lowered.Replace(",", " ").Replace(".", " ");
            int qpos = 0;

            if (matchqpos.Count == 0)
            {

                // When q is absent from lowered but present in dblower, the cut starts at position
                // 0 of lowered; when it is in neither, the result is empty.
                matchqpos = System.Text.RegularExpressions.Regex.Matches(dblower, q, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (matchqpos.Count == 0)
                {
                    return "";
                }

            }
            else
            {
                qpos = matchqpos[0].Index;
            }

            // Finds the first, second and third spaces after the match start; if any is missing
            // the rest of the text from the match is returned instead.
            int xposstart = lowered.IndexOf(' ', qpos + 1);
            if (xposstart <= 0)
                return lowered.Substring(qpos);

            int xposend = lowered.IndexOf(' ', xposstart + 1);
            if (xposend <= 0)
                return lowered.Substring(qpos);

            xposend = lowered.IndexOf(' ', xposend + 1);
            if (xposend <= 0)
                return lowered.Substring(qpos);

            var between_q_and_xend = lowered.Substring(qpos, xposend - qpos);
            return between_q_and_xend;

        }


        /// <summary>
        /// Pulls short phrases out of free text and counts them. The text is rewritten into
        /// comma-separated tokens with bracketed placeholders protecting dots, slashes, hyphens,
        /// commas and known multi-word phrases; tokens are gathered into phrases of at most len
        /// words and flushed into a count map; the map is then cleaned, capitalized and filtered.
        /// An exception during gathering is logged and the phrases found so far are still cleaned
        /// and returned.
        /// </summary>
        public static Dictionary<string, int> GetEnts(string text, int len)
        {
            string dbg = "";
            Dictionary<string, int> keys = new Dictionary<string, int>();
            try
            {
                double tstdbl = 0;
                // A final "." makes the text end like a sentence, and repeated dots are collapsed
                // to one.
                string tstr = text.ToLower() + ".";
                while (tstr.Contains(".."))
                {
                    tstr = tstr.Replace("..", ".");
                }
                tstr = tstr.Replace("+/-", "");
                tstr = tstr.Replace("+-", "");
                // Characters inside a token are protected: a dot between digits becomes [dot]
                // ("2.5" → "2[dot]5"), and a slash or hyphen with no space on either side becomes
                // [sls] or [min], so later punctuation splitting leaves the token whole; ch then
                // jumps past the placeholder.
                for (int ch = 1; ch < tstr.Length - 1; ch++)
                {
                    if (tstr[ch] == '.' && double.TryParse(tstr[ch - 1] + "", out tstdbl) && double.TryParse(tstr[ch + 1] + "", out tstdbl))
                    {
                        tstr = tstr.Substring(0, ch) + "[dot]" + tstr.Substring(ch + 1);
                        ch += "[dot]".Length;
                    }
                    if (tstr[ch] == '/')
                        if (tstr[ch - 1] != ' ' && tstr[ch + 1] != ' ')
                        {
                            tstr = tstr.Substring(0, ch) + "[sls]" + tstr.Substring(ch + 1);
                            ch += "[sls]".Length;
                        }
                    if (tstr[ch] == '-')
                        if (tstr[ch - 1] != ' ' && tstr[ch + 1] != ' ')
                        {
                            tstr = tstr.Substring(0, ch) + "[min]" + tstr.Substring(ch + 1);
                            ch += "[min]".Length;
                        }

                }
                // Each multi-word forced phrase without "(" that stands between non-word
                // characters is joined with [space], e.g. "golf course" → "golf[space]course", so
                // it travels as one token.
                foreach (string k in forcedincludes.Keys)
                {
                    if (k.IndexOf(' ') > 0 && k.IndexOf('(') == -1)
                        if (System.Text.RegularExpressions.Regex.IsMatch(tstr, @"\W" + k + @"\W"))
                        {
                            tstr = System.Text.RegularExpressions.Regex.Replace(tstr, @"(\W)" + k + @"(\W)", @"$1" + k.Replace(" ", "[space]") + @"$2");
                        }
                }
                // Rewrites "a & b" between letters as "a[and]b", adds a space after a comma that
                // sits between a letter and a letter or digit, and adds one after a dot between
                // two letters.
                tstr = System.Text.RegularExpressions.Regex.Replace(tstr, @"([a-z])\s\&\s([a-z0-9])", @"$1[and]$2", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                tstr = System.Text.RegularExpressions.Regex.Replace(tstr, @"([a-z]),([a-z0-9])|([a-z0-9]),([a-z])", @"$1$3, $2$4", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                tstr = System.Text.RegularExpressions.Regex.Replace(tstr, @"([a-z])\.([a-z])", @"$1. $2", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                
                dbg += "text:" + tstr + "\r\n";

                // Abbreviations such as "w/o" are replaced before "w/", and "/" becomes "." only
                // after them; commas become [comma], each "." becomes ",.," so periods turn into
                // their own tokens, and spaces become commas. E.g. "pool, spa." ends as tokens
                // "pool[comma]", "spa", ".".
                tstr = tstr.ToLower().Replace("w/o", "[without]").Replace("a/c", "[aircond]").Replace("w/ own", "[withown]").Replace(" ft.", " ft[dot]").Replace("s.f.", "f[dot]t[dot]").Replace("s. f.", "s[dot]f[dot]").Replace("sq.", "sq[dot]").Replace("w/", "[with]").Replace("with out", "[without]").Replace("walk in closet", "[walk[space]in[space]closet]").Replace("hot tub", "hot[space]tub").Replace("/", ".")
                    .Replace(";", ".").Replace("!", ".").Replace(" - ", ".").Replace(",", "[comma]").Replace("?", ".").Replace(".", ",.,").Replace("make an offer", "make[an]offer").Replace(" ", ",").Replace(",,", ",").Replace(",,", ",").Replace(",,", ",");
				
                dbg += "text:" + tstr + "\r\n";

                string store = "";
                int l = 0;
                int totallen = 0;
                // Each word is recorded with 0 and wordcount is never changed from 0, so the
                // frequency tests below always see 0.
                var counts = new Dictionary<string, long>();
                var words = System.Text.RegularExpressions.Regex.Split(tstr.Trim().Trim('.').Trim(',').Trim(), ",");
                string lasquoted = "";
                string lasword = "";
                // lasquoted tracks an open bracket or quote: "(" waits for ")", "{" for "}", and a
                // quote sets the marker "[\"]", turned into "\"" on the next word so the opening
                // word does not close it. While it is set, words keep joining the phrase.
                foreach (string word in words)
                {
                    if (lasquoted == "[\"]")
                        lasquoted = "\"";
                    if (word.Contains("("))
                        lasquoted = ")";
                    if (word.Contains("{"))
                        lasquoted = "}";
                    if (word.Contains("\""))
                        lasquoted = "[\"]";
                    // cut1 marks a line ender; numere marks a token with a digit or a spelled
                    // number; include marks an "-ing" word or linking word; forced marks a token
                    // whose part before the first punctuation or digit is a forced phrase.
                    var cut1 = lineenders.Contains(word);
                    var numere = stringnums.Contains(word.ToLower().Replace("$", "").Replace(",", "").Replace(".", "").Replace(" ", "")) || System.Text.RegularExpressions.Regex.IsMatch(word, @"\d");
                    var include = word.ToLower().EndsWith("ing") || wordlinks.Contains(word.ToLower());
                    var forced = forcedincludes.Keys.Contains(word.ToLower().Split("/\\+-.1234567890,.?><=_!@#$%^&*()`~".ToCharArray())[0]);


                    // A non-numeric token ending in a comma closes the phrase and is kept in it;
                    // e.g. "new" then "granite[comma]" stores "new granite[comma]", later cleaned
                    // to "New granite".
                    if (word.Contains("[comma]") && !numere && l <= len)
                    {
                        store = store + " " + word;
                        
                        dbg += store + "\r\n";

                        store = store.Trim();
                        if (store.Length > 1)
                        {
                            if (keys.ContainsKey(store))
                                keys[store]++;
                            else
                                keys.Add(store, 1);
                        }
                        store = "";
                        l = 0;
                        totallen = 0;
                    }
                    else if ((lasquoted != "" || numere || forced) && !cut1)
                    {
                        long wordcount = 0;


                        if (!counts.ContainsKey(word))
                            counts.Add(word, wordcount);


                        // With wordcount at 0 this condition reduces to l <= len, so quoted,
                        // numeric and forced tokens extend the phrase until it holds more than len
                        // words.
                        if ((lasquoted != "" ||
                            (include && l > 0) ||//ing needs a prefix
                            (forced || numere || wordcount < 20000)) && !cut1 && l <= len)
                        {

                            // A phrase opened right after a negative word starts with that word,
                            // e.g. "no" then "pool" stores "no pool", later suffixed "(Negative)".
                            if (store == "")
                            {
                                if (negatives.Contains(lasword))
                                    store = lasword;
                            }
                            if (lasquoted != "")
                                if (word.Contains(lasquoted))
                                    lasquoted = "";
                            store = store + " " + word;
                            store = store.Trim();
                            l++;
                            totallen++;

                            dbg += "\tso far { " + store + "]}\r\n";

                            
                        }
                        else if ((include || word.Trim() == "." || wordcount > 250000 - (totallen * 30000) && store.Trim() != "") && l <= len)
                        {
                            if (wordcount < 20000)
                            {
                                store = store + " " + word;
                                store = store.Trim();
                                l++;
                                totallen++;
                            }

                            dbg += store + "\r\n";

                            if (store.Length > 1)
                            {
                                if (keys.ContainsKey(store))
                                    keys[store]++;
                                else
                                    keys.Add(store, 1);
                            }
                            store = "";
                            l = 0;
                            totallen = 0;

                        }
                        else if (l > 0)
                        {
                            if (word == "close" || word == "each")
                            {
                                store = store + " " + word;
                                store = store.Trim();
                                l++;
                                totallen++;
                                dbg += "\t{" + store + "\t[" + word + " " + counts[word] + "]}\r\n";
                            }
                            else
                            {
                                dbg += store + "\r\n";
                                if (store.Length > 1)
                                {
                                    if (keys.ContainsKey(store))
                                        keys[store]++;
                                    else
                                        keys.Add(store, 1);
                                }
                                store = "";
                                l = 0;
                                totallen = 0;
                            }

                        }




                    }
                    else if (cut1)
                    {
                        // A line ender flushes a non-empty phrase into the counts and starts a new
                        // one; the ender itself is dropped.
                        if (store.Trim() != "")
                        {
                            bool remove = false;
                            long trywordcount = 0;
                            if (!remove)
                            {
                                dbg += store + "\r\n";
                                if (store.Length > 1)
                                {
                                    if (keys.ContainsKey(store))
                                        keys[store]++;
                                    else
                                        keys.Add(store, 1);
                                }

                            }
                            else
                            {
                                dbg += "\t{" + store + "\t[" + word + " " + trywordcount + "]}\r\n";
                            }

                            store = "";
                            l = 0;
                            totallen = 0;
                        }
                    }
                    else
                    {
                        // An ordinary word joins an open phrase, or opens one if it carries a
                        // [space] or [min] placeholder, and is dropped otherwise.
                        if ((l > 0 || word.Contains("[space]") || word.Contains("[min]")) && l <= len)
                        {
                            store = store + " " + word;
                            l++;
                            totallen++;
                        }
                    }
                    lasword = word;



                }
                // A phrase left open at the end is kept only when it has more than one word.
                if (store != "" && l > 1)
                {
                    if (store.Length > 1)
                    {
                        dbg += store + "\r\n";
                        if (keys.ContainsKey(store))
                            keys[store]++;
                        else
                            keys.Add(store, 1);
                    }
                }

            }
            catch (Exception ex)
            {
				LogToEventLog(ex, System.Diagnostics.EventLogEntryType.Error);
            }

            // Cleans each phrase; phrases that clean to the same text keep the count of the first
            // one seen.
            Dictionary<string, int> tmpkeys2 = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> pk in keys)
            {
                var newkey = pk.Key;

                bool negative = false;

                // A phrase containing any negative word is marked negative, wherever that word
                // sits.
                foreach (string s in newkey.Split(' '))
                {
                    if (negatives.Contains(s.ToLower()))
                        negative = true;
                }


                // Strips placeholder and linking tokens from the end, scanning backwards until the
                // first other word, then does the same from the start; e.g. "pool to" becomes
                // "pool".
                var remove = true;
                var parts = newkey.Split(' ');
                for (int p = parts.Length - 1; p >= 0; p--)
                {
                    string s = parts[p];
                    if ((s == "[dot]" || s == "[and]" || s == "[comma]" || s == "&" || wordlinks.Contains(s.ToLower())) && remove)
                        newkey = newkey.Substring(0, newkey.Length - s.Length).Trim();
                    else
                        remove = false;
                }
                remove = true;
                foreach (string s in newkey.Split(' '))
                {
                    if ((s == "[dot]" || s == "[and]" || s == "[comma]" || s == "&" || wordlinks.Contains(s.ToLower())) && remove)
                        newkey = newkey.Substring(s.Length).Trim();
                    else
                        remove = false;
                }


                // Placeholders are turned back into plain text; [and] becomes " & " and any "&"
                // left at either end is trimmed.
                newkey = newkey.Replace("[comma]", ",");
                newkey = newkey.Replace("[space]", " ");
                newkey = newkey.Replace("[dot]", ".");
                newkey = newkey.Replace("[without]", "with out");
                newkey = newkey.Replace("[withown]", "with own");
                newkey = newkey.Replace("[with]", "with ").Replace("  ", " ");
                newkey = newkey.Replace("[aircond]", "air condition");
                newkey = newkey.Replace("[min]", "-");
                newkey = newkey.Replace("[sls]", "/");
                newkey = newkey.Replace("[an]", " an ").Replace("  ", " ");


                newkey = newkey.Replace("[and]", " & ").Trim().Trim('&');
                newkey = newkey.Trim().Trim(',');

                // Removes one layer of braces, parentheses or quotes when they wrap the whole
                // phrase.
                if (newkey.StartsWith("{") && newkey.EndsWith("}"))
                    newkey = newkey.TrimStart('{').TrimEnd('}');
                if (newkey.StartsWith("(") && newkey.EndsWith(")"))
                    newkey = newkey.TrimStart('(').TrimEnd(')');
                if (newkey.StartsWith("\"") && newkey.EndsWith("\""))
                    newkey = newkey.TrimStart('"').TrimEnd('"');

                // Leading filler such as "also ", "has ", "with " and "includes ", and trailing "
                // and", " with", " located", are cut off.
                if (newkey.StartsWith("also "))
                    newkey = newkey.Substring("also ".Length);
                if (newkey.StartsWith("has "))
                    newkey = newkey.Substring("has ".Length);
                if (newkey.StartsWith("w/"))
                    newkey = newkey.Substring("w/".Length);
                if (newkey.StartsWith("with "))
                    newkey = newkey.Substring("with ".Length);
                // "w/" and "/w" have the same length, so this cuts exactly the trailing "w/".
                if (newkey.EndsWith("w/"))
                    newkey = newkey.Substring(0, newkey.Length - "/w".Length);
                if (newkey.EndsWith(" and"))
                    newkey = newkey.Substring(0, newkey.Length - " and".Length);
                if (newkey.EndsWith(" with"))
                    newkey = newkey.Substring(0, newkey.Length - " with".Length);
                if (newkey.EndsWith(" located"))
                    newkey = newkey.Substring(0, newkey.Length - " located".Length);

                if (newkey.StartsWith("includes "))
                    newkey = newkey.Substring("includes ".Length);
                if (newkey.StartsWith("include "))
                    newkey = newkey.Substring("include ".Length);
                // A one-word phrase survives only when its part before any punctuation or digit is
                // an allowed single word; e.g. "kitchen" stays and "sunny" is dropped.
                if (newkey.Replace(" ", "").Length == newkey.Length)
                    if (!allowdsingle.Contains(newkey.ToLower().Split("/\\+-.1234567890,.?><=_!@#$%^&*()`~".ToCharArray())[0]))
                        newkey = "";
                // When a comma separates the last word from the rest, that word is dropped unless
                // allowed, and the phrase is emptied if only one disallowed word remains; the
                // block below does the same for the first word.
                if (newkey.Replace(" ", "").Length < newkey.Length)
                {
                    var strs = newkey.Split(' ');
                    var last = strs[strs.Length - 1];
                    var allbutlast = strs[strs.Length - 2];
                    if (allbutlast.Contains(","))
                    {
                        if (!allowdsingle.Contains(last))
                        {
                            newkey = newkey.Substring(0, newkey.Length - last.Length).Trim(',');
                            if (newkey.Replace(" ", "").Length == newkey.Length && !allowdsingle.Contains(newkey))
                                newkey = "";
                        }
                    }

                    if (newkey.Replace(" ", "").Length < newkey.Length)
                    {
                        var strs2 = newkey.Split(' ');
                        var first = strs2[0];
                        var allbutfirst = strs2[1];
                        if (allbutfirst.Trim().StartsWith(",") || first.Trim().EndsWith(","))
                        {
                            if (!allowdsingle.Contains(first.Trim(',')))
                            {
                                newkey = newkey.Substring(first.Length + 1).Trim(',').Trim();
                                if (newkey.Replace(" ", "").Length == newkey.Length && !allowdsingle.Contains(newkey))
                                    newkey = "";
                            }
                        }

                    }

                }
                newkey = newkey.Trim().Trim(',');
                newkey += negative ? " (Negative)" : "";
                // Rejoins decimals split by the punctuation rewriting, e.g. "2. 5" → "2.5".
                newkey = System.Text.RegularExpressions.Regex.Replace(newkey, @"([0-9]). ([0-9])", @"$1.$2"); //fix decimal areas from the ","/"." replace logic
                if (newkey != "")
                {

                    // The first letter is upper-cased; phrases already present, or whose first
                    // word is in removeiffirst, are skipped.
                    newkey = newkey[0].ToString().ToUpper() + newkey.Substring(1);
                    if (!tmpkeys2.ContainsKey(newkey) && !removeiffirst.Contains(newkey.Split(' ')[0].ToLower()))
                    {
                        tmpkeys2.Add(newkey, pk.Value);
                    }
                }
            }

            Dictionary<string, int> ents = new Dictionary<string, int>();

            // Keeps phrases with more than two characters once spaces, square brackets and dots
            // are removed, so "Spa" stays.
            foreach (KeyValuePair<string, int> k in tmpkeys2)
            {
                if (k.Key.Replace(" ", "").Replace("[", "").Replace("]", "").Replace(".", "").Trim().Length > 2)
                    if (!ents.ContainsKey(k.Key))
                        ents.Add(k.Key, k.Value);
            }
            return ents;
        }



        /// <summary>
        /// Finds the state, city and neighborhood named in text by walking each sentence through
        /// the region word tree, then narrows the candidates by parent links and size. The out
        /// values give the most specific region id and a "neighborhood, city, state" text, text is
        /// changed in place with matched names replaced by ".", and the returned map lists the
        /// candidates as diagnostics, capped at about a hundred per level.
        /// </summary>
        public static Dictionary<string, int> GetRegion(ref string text, ref string dbg, out string bestid, out string besttext)
        {

            Dictionary<string, int> ret = new Dictionary<string, int>();

            Dictionary<string, KeyValuePair<string, Dictionary<string, string>>> states = new Dictionary<string, KeyValuePair<string, Dictionary<string, string>>>();
            Dictionary<string, KeyValuePair<string, Dictionary<string, string>>> cities = new Dictionary<string, KeyValuePair<string, Dictionary<string, string>>>();
            Dictionary<string, KeyValuePair<string, Dictionary<string, string>>> nhs = new Dictionary<string, KeyValuePair<string, Dictionary<string, string>>>();

            string selectedstate = "";

            // Commas are turned into periods so sentences and comma-separated parts are walked
            // separately.
            text = text.Replace(",", ".");
            foreach (string sentence in text.Split('.'))
            {

                string[] split = sentence.Split(' ');

                RegionIndex runner = FirstRegionWords;
                int found = 0;
                string precheck = "";
                for (int w = 0; w < split.Length; w++)
                {

                    // A two-letter word other than "in", "de", "hi", "or" and "me" that is a known
                    // abbreviation, in any case, selects that state and is removed from text; e.g.
                    // "tx" in "austin tx" is looked up as "TX".
                    if ((split[w].Length == 2 && split[w] != "in" && split[w] != "de" && split[w] != "hi" && split[w] != "or" && split[w] != "me" && RegionAbb.ContainsKey(split[w].ToUpper())))
                    {
                        selectedstate = RegionAbb[split[w].ToUpper()];
                        if (selectedstate != "")
                            text = System.Text.RegularExpressions.Regex.Replace(text, @"\b" + split[w] + @"\b", ".", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        continue;
                    }

                    int zipcheck = 0;
                    // A five-digit known zip ends the search at once: bestid is the zip's region
                    // id, besttext is the name stored for that region's state id plus the zip, and
                    // the map holds only the zip entry.
                    if (int.TryParse(split[w], out zipcheck) && split[w].Length == 5 && RegionZips.ContainsKey(split[w]))
                    {
                        bestid = RegionZips[split[w]];
                        string zipstateref = RegionID_StateID[bestid];
                        string zipstate = RegionsById[zipstateref];
                        besttext = zipstate + ", " + split[w];
                        ret.Add("zip: " + split[w], 0);
                        return ret;
                    }

                    string word = split[w].ToLower();
                    // One-letter words are skipped, and two-letter words are skipped until a name
                    // match is under way.
                    if (word.Length < 2)
                        continue;
                    if (word.Length < 3 && found == 0)
                        continue;
                    if (runner.ContainsKey(word))
                    {
                        runner = runner[word];
                        found++;
                        precheck = precheck + word + " ";
                    }

                    // At the end of a sentence, or when the next word does not continue from the
                    // current node, the node's ids are sorted by type into the state, city and
                    // neighborhood candidates keyed "size\tid\tmatched words", and the walk
                    // restarts at the root; e.g. "near san diego beach" collects the "diego" node.
                    if (w == split.Length - 1 || !runner.ContainsKey(split[w + 1].ToLower()))
                    {
                        if (found > 0)
                        {
                            foreach (KeyValuePair<string, Dictionary<string, string>> d in runner.RegionIDmeta)
                            {
                                var id = d.Key;
                                var type = d.Value["type"];

                                var size = d.Value["size"];

                                switch (type)
                                {
                                    case "3":
                                        states[size + "\t" + id + "\t" + precheck] = d;
                                        break;
                                    case "4":
                                        cities[size + "\t" + id + "\t" + precheck] = d;
                                        break;

                                    case "5":
                                        nhs[size + "\t" + id + "\t" + precheck] = d;
                                        break;

                                }

                            }
                        }
                        precheck = "";
                        runner = FirstRegionWords;
                    }


                }

            }

            string selectedcity = "";
            string selectednh = "";
            string citytext = "";
            string nhtext = "";

            string electtext = "";


            // The state whose name has the most words wins; a state found by abbreviation leaves
            // the compared text empty, which counts as one word, so a matched state name of two or
            // more words replaces it.
            foreach (KeyValuePair<string, KeyValuePair<string, Dictionary<string, string>>> item in states)
            {

                var splitcheck = RegionsById[item.Value.Key].Split(' ').Length;
                if (selectedstate == "" || splitcheck > electtext.Split(' ').Length)
                {
                    selectedstate = item.Value.Key;
                    electtext = RegionsById[selectedstate];
                }
                if (ret.Count > 100)
                    break;
                ret.Add("state: " + item.Key, 0);
            }

            var citycheck = new List<string>();
            var citychecksize = 999999;
            var selectedstate_abovecity = "";
            var selectedstatetext_abovecity = "";
            
            // Cities under another state than the selected one are skipped, as is a city named
            // like the chosen state; a larger size or longer name takes over. With no state known,
            // one-word cities with a size below 500 are ignored, and size must parse as an integer
            // or this throws.
            foreach (KeyValuePair<string, KeyValuePair<string, Dictionary<string, string>>> item in cities)
            {
                var secheck = RegionsById[item.Value.Key];
                var splitcheck = secheck.Split(' ').Length;

                if (selectedstate != "" && item.Value.Value["parent"] != selectedstate)
                    continue;

                if (secheck == electtext)
                    continue;
                
                var sizecheckend = int.Parse(item.Key.Split('\t')[0]);
                if (selectedcity == "" || sizecheckend > citychecksize || splitcheck > citytext.Split(' ').Length)
                {
                    if (selectedstate == "" && !secheck.Contains(' ') && int.Parse(item.Value.Value["size"]) < 500)
                        continue;

                    citychecksize = sizecheckend;
                    selectedcity = item.Value.Key;
                    citytext = RegionsById[selectedcity];

                    selectedstate_abovecity = item.Value.Value["parent"];
                    selectedstatetext_abovecity = RegionsById[selectedstate_abovecity];
                }
                if (!citycheck.Contains(item.Value.Value["parent"]))
                    citycheck.Add(item.Value.Value["parent"]);

                if (ret.Count > 100)
                    break;
                ret.Add("city: " + item.Key, 0);
            }

            // The chosen city's parent replaces the selected state, so the city's own state is
            // reported.
            if (selectedstate_abovecity != "")
            {
                selectedstate = selectedstate_abovecity;
                electtext = selectedstatetext_abovecity;
            }


            var nhcheck = new List<string>();

            var nhchecksize = 999999;
            // Neighborhoods must match the selected state through parentStateID and the selected
            // city through parent; the first one accepted with no city chosen sets the city to its
            // parent.
            foreach (KeyValuePair<string, KeyValuePair<string, Dictionary<string, string>>> item in nhs)
            {



                var secheck = RegionsById[item.Value.Key];
                var splitcheck = secheck.Split(' ').Length;

                if (selectedstate != "" && item.Value.Value["parentStateID"] != selectedstate)
                    continue;
                if (selectedcity != "" && item.Value.Value["parent"] != selectedcity)
                    continue;
                var sizecheckend = int.Parse(item.Key.Split('\t')[0]);
                if (selectednh == "" || sizecheckend > nhchecksize || splitcheck > nhtext.Split(' ').Length)
                {
                    nhchecksize = sizecheckend;
                    selectednh = item.Value.Key;
                    nhtext = RegionsById[selectednh];
                }
                if (selectedstate == "")
                {
                    if (!citycheck.Contains(item.Value.Value["parent"]))
                        nhcheck.Add(item.Value.Value["parentStateID"]);
                }




                if (selectedcity == "")
                {
                    selectedcity = item.Value.Value["parent"];
                    citytext = RegionsById[selectedcity];
                }

                if (ret.Count > 100)
                    break;

                ret.Add("nh: " + item.Key, 0);
            }
            // With no state chosen yet, it is taken from the ids shared by the neighborhood and
            // city lists, else from the first city parent, else from the first neighborhood state.
            if (selectedstate == "")
            {
                if (nhcheck.Count > 0 && citycheck.Count > 0)
                {
                    var or = nhcheck.Intersect(citycheck);
                    if (or.Count() > 0)
                        selectedstate = or.First();
                    else
                        selectedstate = citycheck.First();
                }
                else if (citycheck.Count > 0)
                    selectedstate = citycheck.First();
                else if (nhcheck.Count > 0)
                    selectedstate = nhcheck.First();

                if(selectedstate!="")
                    electtext = RegionsById[selectedstate];

            }





            // bestid ends as the most specific region found, and besttext reads from neighborhood
            // to state, e.g. "Mission Hills, San Diego, California".
            bestid = "";
            besttext = "";

            string bestbest = "";
            string besttotal = "";
            if (selectedstate != "")
            {
                besttotal += "State: " + RegionsById[selectedstate];
                bestid = selectedstate;
            }
            if (selectedcity != "")
            {
                besttotal += ", City: " + RegionsById[selectedcity];
                bestid = selectedcity;
            }
            if (selectednh != "")
            {
                besttotal += ", NH: " + RegionsById[selectednh];
                bestid = selectednh;
            }


            if (selectednh != "")
            {
                besttext = RegionsById[selectednh] + ", ";
                bestbest = RegionsById[selectednh];
            }
            if (selectedcity != "")
            {
                besttext += RegionsById[selectedcity] + ", ";

                if (bestbest == "")
                    bestbest = RegionsById[selectedcity];
            }
            if (selectedstate != "")
            {
                besttext += RegionsById[selectedstate];
                bestbest = RegionsById[selectedstate] + "/" + bestbest;
            }

            ret.Add("Final - " + besttotal, 0);

            // Each chosen name is replaced by "." in text, whole words only and ignoring case, so
            // callers can pass on the remaining text without the place names.
            if (selectedstate != "")
                text = System.Text.RegularExpressions.Regex.Replace(text, @"\b" + RegionsById[selectedstate] + @"\b", ".", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (selectedcity != "")
                text = System.Text.RegularExpressions.Regex.Replace(text, @"\b" + RegionsById[selectedcity] + @"\b", ".", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (selectednh != "")
                text = System.Text.RegularExpressions.Regex.Replace(text, @"\b" + RegionsById[selectednh] + @"\b", ".", System.Text.RegularExpressions.RegexOptions.IgnoreCase);


            return ret;
        }



    }
}
