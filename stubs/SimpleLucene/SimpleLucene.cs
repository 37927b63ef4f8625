// Stand-in for SimpleLucene (not served): the index tasks, writers and searchers that QuameZa's Updater
// calls, written on the Lucene.Net 2.9 stand-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using SimpleLucene.Impl;

namespace SimpleLucene
{
    public interface IIndexDefinition<T>
    {
        Document Convert(T entity);
        Term GetIndex(T entity);
    }

    public interface IIndexLocation
    {
        DirectoryInfo GetDirectory();
    }

    public class IndexOptions
    {
        public IIndexLocation IndexLocation { get; set; }
        public bool RecreateIndex { get; set; }
    }

    public interface IIndexService : IDisposable
    {
        string Location { get; }
        int IndexEntities<T>(IEnumerable<T> entities, IIndexDefinition<T> definition);
        void IndexEntity<T>(T entity, IIndexDefinition<T> definition);
        void Delete(Term term);
    }
}

namespace SimpleLucene.Impl
{
    public class FileSystemIndexLocation : IIndexLocation
    {
        readonly DirectoryInfo directory;

        public FileSystemIndexLocation(DirectoryInfo directory)
        {
            this.directory = directory;
        }

        public DirectoryInfo GetDirectory()
        {
            return directory;
        }
    }

    public class DirectoryIndexWriter
    {
        internal readonly string Location;
        internal readonly IndexWriter Writer;

        public DirectoryIndexWriter(DirectoryInfo directory, bool recreateIndex)
        {
            Location = directory.FullName;
            Writer = new IndexWriter(FSDirectory.Open(new FileInfo(Location)), new StandardAnalyzer(Lucene.Net.Util.Version.LUCENE_CURRENT), recreateIndex, IndexWriter.MaxFieldLength.UNLIMITED);
        }
    }

    /// <summary>Writes to one index; Dispose commits and closes the writer.</summary>
    public class IndexService : IIndexService
    {
        readonly DirectoryIndexWriter writer;

        public IndexService(DirectoryIndexWriter writer)
        {
            this.writer = writer;
        }

        public string Location { get { return writer.Location; } }

        public int IndexEntities<T>(IEnumerable<T> entities, IIndexDefinition<T> definition)
        {
            int count = 0;
            foreach (var entity in entities)
            {
                writer.Writer.AddDocument(definition.Convert(entity));
                count++;
            }
            return count;
        }

        public void IndexEntity<T>(T entity, IIndexDefinition<T> definition)
        {
            writer.Writer.UpdateDocument(definition.GetIndex(entity), definition.Convert(entity));
        }

        public void Delete(Term term)
        {
            writer.Writer.DeleteDocuments(term);
        }

        public void Dispose()
        {
            writer.Writer.Flush();
            writer.Writer.Close();
        }
    }

    public class DirectoryIndexSearcher : IDisposable
    {
        internal readonly IndexReader Reader;

        public DirectoryIndexSearcher(DirectoryInfo directory, bool readOnly)
        {
            Reader = IndexReader.Open(FSDirectory.Open(new FileInfo(directory.FullName)), readOnly);
        }

        public void Dispose()
        {
            Reader.Close();
        }
    }

    public class SearchResult
    {
        public IEnumerable<Document> Results { get; internal set; }
    }

    public class SearchService : IDisposable
    {
        readonly DirectoryIndexSearcher searcher;

        public SearchService(DirectoryIndexSearcher searcher)
        {
            this.searcher = searcher;
        }

        public SearchResult SearchIndex(Query query)
        {
            var indexSearcher = new IndexSearcher(searcher.Reader);
            var hits = indexSearcher.Search(query, Math.Max(1, searcher.Reader.MaxDoc())).scoreDocs;
            return new SearchResult { Results = hits.Select(hit => indexSearcher.Doc(hit.doc)).ToList() };
        }

        public void Dispose()
        {
            searcher.Dispose();
        }
    }
}

namespace SimpleLucene.IndexManagement
{
    public interface IIndexTask
    {
        IndexOptions IndexOptions { get; }
        void Execute(IIndexService service);
    }

    public class EntityUpdateTask<T> : IIndexTask
    {
        readonly T entity;
        readonly IIndexDefinition<T> definition;

        public EntityUpdateTask(T entity, IIndexDefinition<T> definition, IIndexLocation location)
        {
            this.entity = entity;
            this.definition = definition;
            IndexOptions = new IndexOptions { IndexLocation = location };
        }

        public IndexOptions IndexOptions { get; private set; }

        public void Execute(IIndexService service)
        {
            service.IndexEntity(entity, definition);
        }
    }

    public class EntityDeleteTask<T> : IIndexTask
    {
        readonly Term term;

        public EntityDeleteTask(IIndexLocation location, string field, string value)
        {
            term = new Term(field, value);
            IndexOptions = new IndexOptions { IndexLocation = location };
        }

        public IndexOptions IndexOptions { get; private set; }

        public void Execute(IIndexService service)
        {
            service.Delete(term);
        }
    }

    public class IndexQueue
    {
        public static readonly IndexQueue Instance = new IndexQueue();

        readonly ConcurrentQueue<IIndexTask> tasks = new ConcurrentQueue<IIndexTask>();

        public void Queue(IIndexTask task)
        {
            tasks.Enqueue(task);
        }

        public bool TryDequeue(out IIndexTask task)
        {
            return tasks.TryDequeue(out task);
        }
    }

    public static class IndexServiceExtensions
    {
        /// <summary>The service already writing to the options' index location, or null.</summary>
        public static IIndexService WithOptions(this IEnumerable<IIndexService> services, IndexOptions options)
        {
            var location = options.IndexLocation.GetDirectory().FullName;
            return services.FirstOrDefault(service => service.Location == location);
        }
    }
}
