// Stand-in for Lucene.Net 2.9's Lucene.Net.Search, handing on to Lucene.Net 4.8.
extern alias L48;
using System;
using System.Linq;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Util;
using S48 = L48::Lucene.Net.Search;

namespace Lucene.Net.Search
{
    public class Query
    {
        internal readonly S48.Query Inner;

        internal Query(S48.Query inner)
        {
            Inner = inner;
        }
    }

    public class BooleanClause
    {
        public enum Occur { MUST, SHOULD }
    }

    public class BooleanQuery : Query
    {
        public BooleanQuery() : base(new S48.BooleanQuery()) { }

        public void Add(Query query, BooleanClause.Occur occur)
        {
            ((S48.BooleanQuery)Inner).Add(query.Inner, Map.To<S48.Occur>(occur));
        }

        public void SetMinimumNumberShouldMatch(int min)
        {
            ((S48.BooleanQuery)Inner).MinimumNumberShouldMatch = min;
        }
    }

    public class TermQuery : Query
    {
        public TermQuery(Term term) : base(new S48.TermQuery(term.Inner)) { }
    }

    public class NumericRangeQuery : Query
    {
        NumericRangeQuery(S48.Query inner) : base(inner) { }

        public static NumericRangeQuery NewFloatRange(string field, float min, float max, bool minInclusive, bool maxInclusive)
        {
            return new NumericRangeQuery(S48.NumericRangeQuery.NewSingleRange(field, min, max, minInclusive, maxInclusive));
        }
    }

    public abstract class Filter
    {
        internal S48.Filter Inner;
    }

    public class QueryFilter : Filter
    {
        /// <summary>
        /// Lucene.Net 2.9's QueryFilter caches its matches per reader, but this wrapper reruns the
        /// query each time it filters.
        /// </summary>
        public QueryFilter(Query query)
        {
            Inner = new S48.QueryWrapperFilter(query.Inner);
        }
    }

    public class FilteredQuery : Query
    {
        public FilteredQuery(Query query, Filter filter) : base(new S48.FilteredQuery(query.Inner, filter.Inner)) { }
    }

    public abstract class Similarity
    {
        public abstract float Tf(float freq);
    }

    public class DefaultSimilarity : Similarity
    {
        public override float Tf(float freq)
        {
            return (float)Math.Sqrt(freq);
        }
    }

    // Scores with 4.8's default similarity, asking the 2.9 Similarity given for the term frequency factor.
    class SimilarityAdapter : S48.Similarities.DefaultSimilarity
    {
        readonly Similarity similarity;

        public SimilarityAdapter(Similarity similarity)
        {
            this.similarity = similarity;
        }

        public override float Tf(float freq)
        {
            return similarity.Tf(freq);
        }
    }

    public abstract class Searcher
    {
        internal S48.IndexSearcher Inner;

        /// <summary>
        /// Only Tf is taken from the given Similarity, and every other scoring factor stays at
        /// 4.8's default, while 2.9 asks the given Similarity for all of them.
        /// </summary>
        public void SetSimilarity(Similarity similarity)
        {
            Inner.Similarity = new SimilarityAdapter(similarity);
        }

        public void Search(Query query, TopDocsCollector results)
        {
            Inner.Search(query.Inner, results.Inner);
        }

        public TopDocs Search(Query query, int n)
        {
            return new TopDocs(Inner.Search(query.Inner, n));
        }

        public Document Doc(int docId)
        {
            return new Document(Inner.Doc(docId));
        }
    }

    public class IndexSearcher : Searcher
    {
        readonly IndexReader reader;

        public IndexSearcher(IndexReader reader)
        {
            this.reader = reader;
            Inner = new S48.IndexSearcher(reader.Inner);
        }

        public IndexReader GetIndexReader()
        {
            return reader;
        }
    }

    public class SortField
    {
        public const int STRING = 3;
        public const int FLOAT = 5;

        internal readonly S48.SortField Inner;

        public SortField(string field, int type, bool reverse)
        {
            // Any type other than FLOAT sorts as STRING here, while Lucene.Net 2.9 honors each of
            // its type constants, such as INT or DOC.
            Inner = new S48.SortField(field, type == FLOAT ? S48.SortFieldType.SINGLE : S48.SortFieldType.STRING, reverse);
        }
    }

    public class Sort
    {
        internal readonly S48.Sort Inner;

        public Sort(SortField field)
        {
            Inner = new S48.Sort(field.Inner);
        }
    }

    public class ScoreDoc
    {
        public int doc;
        public float score;
    }

    public class TopDocs
    {
        public ScoreDoc[] scoreDocs;

        public ScoreDoc[] ScoreDocs { get { return scoreDocs; } }

        internal TopDocs(S48.TopDocs inner)
        {
            scoreDocs = inner.ScoreDocs.Select(d => new ScoreDoc { doc = d.Doc, score = d.Score }).ToArray();
        }
    }

    public class TopDocsCollector
    {
        internal readonly S48.ITopDocsCollector Inner;

        internal TopDocsCollector(S48.ITopDocsCollector inner)
        {
            Inner = inner;
        }

        public TopDocs TopDocs()
        {
            return new TopDocs(Inner.GetTopDocs());
        }

        public TopDocs TopDocs(int start, int howMany)
        {
            return new TopDocs(Inner.GetTopDocs(start, howMany));
        }

        public int GetTotalHits()
        {
            return Inner.TotalHits;
        }
    }

    public static class TopScoreDocCollector
    {
        public static TopDocsCollector create(int numHits, bool docsScoredInOrder)
        {
            return new TopDocsCollector(S48.TopScoreDocCollector.Create(numHits, docsScoredInOrder));
        }
    }

    public static class TopFieldCollector
    {
        public static TopDocsCollector create(Sort sort, int numHits, bool fillFields, bool trackDocScores, bool trackMaxScore, bool docsScoredInOrder)
        {
            return new TopDocsCollector(S48.TopFieldCollector.Create(sort.Inner, numHits, fillFields, trackDocScores, trackMaxScore, docsScoredInOrder));
        }
    }
}
