// Stand-in for Lucene.Net 2.9's Lucene.Net.Util and Lucene.Net.Store, handing on to Lucene.Net 4.8.
extern alias L48;
using System;
using System.IO;

namespace Lucene.Net.Util
{
    public enum Version { LUCENE_CURRENT }

    internal static class Map
    {
        internal const L48::Lucene.Net.Util.LuceneVersion Current = L48::Lucene.Net.Util.LuceneVersion.LUCENE_48;

        // The 2.9 enums carry the same member names as their 4.8 counterparts.
        internal static T To<T>(Enum value)
        {
            return (T)Enum.Parse(typeof(T), value.ToString());
        }
    }
}

namespace Lucene.Net.Store
{
    public abstract class Directory
    {
        internal L48::Lucene.Net.Store.Directory Inner;
    }

    public class FSDirectory : Directory
    {
        public static FSDirectory Open(FileInfo path)
        {
            return new FSDirectory { Inner = L48::Lucene.Net.Store.FSDirectory.Open(path.FullName) };
        }
    }
}
