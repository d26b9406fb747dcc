// Stand-in for the legacy MongoDB C# driver classes (MongoServer, MongoDatabase, MongoCollection,
// MongoCursor, bulk writes) that 011 calls; each member hands on to MongoDB.Driver 2.30.0. Queries,
// updates, sorts and index keys are BsonDocuments (see LegacyBuilders.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using static MongoDB.Driver.LegacyDocuments;

namespace MongoDB.Driver
{
    public interface IMongoQuery { }

    public interface IMongoUpdate { }

    public interface IMongoSortBy { }

    public interface IMongoIndexKeys { }

    public interface IMongoIndexOptions { }

    public static class LegacyDocuments
    {
        /// <summary>
        /// The plain BsonDocument of a builder, as the driver serializes it.
        /// </summary>
        public static BsonDocument Doc(object builder)
        {
            return new BsonDocument(((BsonDocument)builder).Elements);
        }
    }

    public class QueryDocument : BsonDocument, IMongoQuery
    {
        public QueryDocument() { }

        public QueryDocument(string name, BsonValue value) : base(name, value) { }
    }

    public enum InsertFlags
    {
        None,
        ContinueOnError
    }

    public class MongoInsertOptions
    {
        public InsertFlags Flags { get; set; }
    }

    public class WriteConcernException : MongoException
    {
        public WriteConcernException(string message, Exception innerException) : base(message, innerException) { }

        public BsonDocument CommandResult { get; set; }
    }

    public static class MongoClientLegacyExtensions
    {
        public static MongoServer GetServer(this MongoClient client)
        {
            return new MongoServer(client);
        }
    }

    public class MongoServer
    {
        private readonly MongoClient client;

        internal MongoServer(MongoClient client)
        {
            this.client = client;
        }

        public MongoDatabase GetDatabase(string databaseName)
        {
            return new MongoDatabase(client, client.GetDatabase(databaseName));
        }

        public bool DatabaseExists(string databaseName)
        {
            return client.ListDatabaseNames().ToList().Contains(databaseName);
        }
    }

    public class MongoDatabase
    {
        private readonly MongoClient client;
        private readonly IMongoDatabase database;

        internal MongoDatabase(MongoClient client, IMongoDatabase database)
        {
            this.client = client;
            this.database = database;
        }

        public MongoCollection<T> GetCollection<T>(string collectionName)
        {
            return new MongoCollection<T>(database, collectionName);
        }

        public MongoCollection<BsonDocument> GetCollection(string collectionName)
        {
            return GetCollection<BsonDocument>(collectionName);
        }

        public bool CollectionExists(string collectionName)
        {
            return GetCollectionNames().Contains(collectionName);
        }

        public IEnumerable<string> GetCollectionNames()
        {
            return database.ListCollectionNames().ToList();
        }

        public void Drop()
        {
            client.DropDatabase(database.DatabaseNamespace.DatabaseName);
        }
    }

    public abstract class MongoCollection
    {
        protected readonly IMongoDatabase database;
        protected readonly IMongoCollection<BsonDocument> documents;

        protected MongoCollection(IMongoDatabase database, string name)
        {
            this.database = database;
            Name = name;
            documents = database.GetCollection<BsonDocument>(name);
        }

        public string Name { get; private set; }

        public void Drop()
        {
            database.DropCollection(Name);
        }
    }

    public class MongoCollection<T> : MongoCollection
    {
        private readonly IMongoCollection<T> collection;

        internal MongoCollection(IMongoDatabase database, string name) : base(database, name)
        {
            collection = database.GetCollection<T>(name);
        }

        internal static FilterDefinition<T> Filter(IMongoQuery query)
        {
            return query == null ? FilterDefinition<T>.Empty : new BsonDocumentFilterDefinition<T>(Doc(query));
        }

        public MongoCursor<T> Find(IMongoQuery query)
        {
            return new MongoCursor<T>(collection, Filter(query));
        }

        public T FindOne(IMongoQuery query)
        {
            return collection.Find(Filter(query)).FirstOrDefault();
        }

        public T FindOneById(BsonValue id)
        {
            return FindOne(new QueryDocument("_id", id));
        }

        public long Count()
        {
            return collection.CountDocuments(FilterDefinition<T>.Empty);
        }

        public long Count(IMongoQuery query)
        {
            return collection.CountDocuments(Filter(query));
        }

        public void Insert(T document)
        {
            Insert(document, new MongoInsertOptions());
        }

        public void Insert(T document, MongoInsertOptions options)
        {
            try
            {
                collection.InsertOne(document);
            }
            catch (MongoWriteException e)
            {
                // Every write error becomes a plain WriteConcernException with CommandResult left
                // null. The legacy driver carries the server's reply in CommandResult and raises
                // its MongoDuplicateKeyException subclass for duplicate keys, so a catch for that
                // subclass never fires here.
                throw new WriteConcernException(e.Message, e);
            }
        }

        /// <summary>
        /// Inserts a document whose id is still empty (the driver generates one), else replaces or
        /// inserts the document with that id.
        /// </summary>
        public void Save(T document)
        {
            var idMap = BsonClassMap.LookupClassMap(typeof(T)).IdMemberMap;
            var id = idMap.Getter(document);
            if (idMap.IdGenerator != null && idMap.IdGenerator.IsEmpty(id))
            {
                collection.InsertOne(document);
                return;
            }
            var filter = new BsonDocumentFilterDefinition<T>(new BsonDocument("_id", BsonValue.Create(id)));
            collection.ReplaceOne(filter, document, new ReplaceOptions { IsUpsert = true });
        }

        public WriteConcernResult Update(IMongoQuery query, IMongoUpdate update)
        {
            var replacement = update as Builders.ReplacementDocument;
            long matched = replacement != null
                ? documents.ReplaceOne(Doc(query), Doc(replacement)).MatchedCount
                : documents.UpdateOne(Doc(query), Doc(update)).MatchedCount;
            return new WriteConcernResult(new BsonDocument { { "ok", 1 }, { "n", matched } });
        }

        public void Remove(IMongoQuery query)
        {
            collection.DeleteMany(Filter(query));
        }

        public void EnsureIndex(IMongoIndexKeys keys, IMongoIndexOptions options)
        {
            CreateIndex(keys, options);
        }

        public void CreateIndex(IMongoIndexKeys keys, IMongoIndexOptions options)
        {
            // Only sparse and unique reach the driver, and any other key in the options document
            // is dropped. The legacy driver sends the whole options document with the index.
            var o = (BsonDocument)options;
            var indexOptions = new CreateIndexOptions
            {
                Sparse = o.Contains("sparse") ? o["sparse"].AsBoolean : (bool?)null,
                Unique = o.Contains("unique") ? o["unique"].AsBoolean : (bool?)null
            };
            documents.Indexes.CreateOne(new CreateIndexModel<BsonDocument>(Doc(keys), indexOptions));
        }

        public bool IndexExists(IMongoIndexKeys keys)
        {
            return IndexName(keys) != null;
        }

        public void DropIndex(IMongoIndexKeys keys)
        {
            documents.Indexes.DropOne(IndexName(keys));
        }

        private string IndexName(IMongoIndexKeys keys)
        {
            return documents.Indexes.List().ToList()
                .Where(i => i["key"].AsBsonDocument.Equals(Doc(keys)))
                .Select(i => i["name"].AsString).FirstOrDefault();
        }

        public BulkWriteOperation InitializeUnorderedBulkOperation()
        {
            return new BulkWriteOperation(documents);
        }
    }

    public class MongoCursor<T> : IEnumerable<T>
    {
        private readonly IMongoCollection<T> collection;
        private readonly FilterDefinition<T> filter;
        private BsonDocument sort;

        internal MongoCursor(IMongoCollection<T> collection, FilterDefinition<T> filter)
        {
            this.collection = collection;
            this.filter = filter;
        }

        public MongoCursor<T> SetSortOrder(IMongoSortBy sortBy)
        {
            sort = (BsonDocument)sortBy;
            return this;
        }

        public IEnumerator<T> GetEnumerator()
        {
            var find = collection.Find(filter);
            if (sort != null && sort.ElementCount > 0)
                find = find.Sort(new BsonDocumentSortDefinition<T>(Doc(sort)));
            return find.ToEnumerable().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class BulkWriteOperation
    {
        private readonly IMongoCollection<BsonDocument> documents;
        private readonly List<WriteModel<BsonDocument>> requests = new List<WriteModel<BsonDocument>>();

        internal BulkWriteOperation(IMongoCollection<BsonDocument> documents)
        {
            this.documents = documents;
        }

        public BulkWriteRequestBuilder Find(IMongoQuery query)
        {
            return new BulkWriteRequestBuilder(requests, Doc(query));
        }

        /// <summary>
        /// This returns nothing, unlike the legacy Execute, which returns a BulkWriteResult.
        /// </summary>
        public void Execute()
        {
            if (requests.Count > 0)
                documents.BulkWrite(requests, new BulkWriteOptions { IsOrdered = false });
        }
    }

    public class BulkWriteRequestBuilder
    {
        private readonly List<WriteModel<BsonDocument>> requests;
        private readonly BsonDocument query;
        private bool upsert;

        internal BulkWriteRequestBuilder(List<WriteModel<BsonDocument>> requests, BsonDocument query)
        {
            this.requests = requests;
            this.query = query;
        }

        public BulkWriteRequestBuilder Upsert()
        {
            upsert = true;
            return this;
        }

        public void UpdateOne(IMongoUpdate update)
        {
            requests.Add(new UpdateOneModel<BsonDocument>(query, Doc(update)) { IsUpsert = upsert });
        }
    }
}
