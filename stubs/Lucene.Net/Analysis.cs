// Stand-in for Lucene.Net 2.9's analyzers, handing on to Lucene.Net 4.8.
extern alias L48;

namespace Lucene.Net.Analysis
{
    public abstract class Analyzer
    {
        internal L48::Lucene.Net.Analysis.Analyzer Inner;
    }
}

namespace Lucene.Net.Analysis.Standard
{
    public class StandardAnalyzer : Analyzer
    {
        public StandardAnalyzer(Lucene.Net.Util.Version version)
        {
            // The version argument is ignored here, while Lucene.Net 2.9's StandardAnalyzer
            // adjusts its behavior to it.
            Inner = new L48::Lucene.Net.Analysis.Standard.StandardAnalyzer(Lucene.Net.Util.Map.Current);
        }
    }
}

namespace Lucene.Net.QueryParsers
{
    public class QueryParser
    {
        readonly L48::Lucene.Net.QueryParsers.Classic.QueryParser inner;

        public QueryParser(string field, Lucene.Net.Analysis.Analyzer analyzer)
        {
            inner = new L48::Lucene.Net.QueryParsers.Classic.QueryParser(Lucene.Net.Util.Map.Current, field, analyzer.Inner);
        }

        public Lucene.Net.Search.Query Parse(string query)
        {
            return new Lucene.Net.Search.Query(inner.Parse(query));
        }
    }
}
