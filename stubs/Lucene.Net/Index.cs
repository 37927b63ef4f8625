// Stand-in for Lucene.Net 2.9's Lucene.Net.Index, handing on to Lucene.Net 4.8.
extern alias L48;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Store;
using Lucene.Net.Util;
using I48 = L48::Lucene.Net.Index;

namespace Lucene.Net.Index
{
    public class Term
    {
        internal readonly I48.Term Inner;

        public Term(string field, string text)
        {
            Inner = new I48.Term(field, text);
        }
    }

    public class IndexReader
    {
        internal I48.DirectoryReader Inner;

        /// <summary>
        /// The readOnly flag is ignored, and a 4.8 DirectoryReader is always read-only, while
        /// Lucene.Net 2.9 lets a reader opened with false delete documents.
        /// </summary>
        public static IndexReader Open(Directory directory, bool readOnly)
        {
            return new IndexReader { Inner = I48.DirectoryReader.Open(directory.Inner) };
        }

        public int MaxDoc()
        {
            return Inner.MaxDoc;
        }

        public void Close()
        {
            Inner.Dispose();
        }
    }

    public class IndexWriter
    {
        public class MaxFieldLength
        {
            public static readonly MaxFieldLength UNLIMITED = new MaxFieldLength();
        }

        readonly I48.IndexWriter inner;

        public IndexWriter(Directory directory, Analyzer analyzer, bool create, MaxFieldLength maxFieldLength)
        {
            var config = new I48.IndexWriterConfig(Map.Current, analyzer.Inner)
            {
                OpenMode = create ? I48.OpenMode.CREATE : I48.OpenMode.CREATE_OR_APPEND
            };
            inner = new I48.IndexWriter(directory.Inner, config);
            // A 2.9 writer that creates an index leaves it openable at once.
            if (create)
                inner.Commit();
        }

        public void AddDocument(Document doc)
        {
            inner.AddDocument(doc.Inner);
        }

        public void UpdateDocument(Term term, Document doc)
        {
            inner.UpdateDocument(term.Inner, doc.Inner);
        }

        public void DeleteDocuments(Term term)
        {
            inner.DeleteDocuments(term.Inner);
        }

        public void Flush()
        {
            inner.Commit();
        }

        public void Optimize()
        {
            inner.ForceMerge(1);
        }

        public void Close()
        {
            inner.Dispose();
        }
    }
}
