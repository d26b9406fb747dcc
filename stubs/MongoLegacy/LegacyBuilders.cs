// Stand-in for the legacy MongoDB C# driver builders (MongoDB.Driver.Builders) that 011 calls.
// Each builder is the BsonDocument of the query, update, sort or index it describes; typed
// builders take element names and value serializers from the BSON class maps.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoDB.Driver.Builders
{
    public static class Query
    {
        public static IMongoQuery And(params IMongoQuery[] queries)
        {
            return And((IEnumerable<IMongoQuery>)queries);
        }

        /// <summary>
        /// No query at all matches every document.
        /// </summary>
        public static IMongoQuery And(IEnumerable<IMongoQuery> queries)
        {
            // This stub always nests the queries in a $and array. The legacy driver merges queries
            // on distinct fields into one document instead, and both forms match the same
            // documents.
            return Combine("$and", queries);
        }

        public static IMongoQuery Or(params IMongoQuery[] queries)
        {
            return Or((IEnumerable<IMongoQuery>)queries);
        }

        public static IMongoQuery Or(IEnumerable<IMongoQuery> queries)
        {
            return Combine("$or", queries);
        }

        private static IMongoQuery Combine(string op, IEnumerable<IMongoQuery> queries)
        {
            var list = queries.Select(q => LegacyDocuments.Doc(q)).ToList();
            return list.Count == 0 ? new QueryDocument() : new QueryDocument(op, new BsonArray(list));
        }
    }

    public static class Query<T>
    {
        public static IMongoQuery EQ<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            var field = Field.Of(member);
            return new QueryDocument(field.Name, field.Value(value));
        }

        public static IMongoQuery GT<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            return Compare("$gt", member, value);
        }

        public static IMongoQuery GTE<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            return Compare("$gte", member, value);
        }

        public static IMongoQuery LT<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            return Compare("$lt", member, value);
        }

        public static IMongoQuery Matches<TMember>(Expression<Func<T, TMember>> member, BsonRegularExpression regex)
        {
            return new QueryDocument(Field.Of(member).Name, regex);
        }

        private static IMongoQuery Compare<TMember>(string op, Expression<Func<T, TMember>> member, TMember value)
        {
            var field = Field.Of(member);
            return new QueryDocument(field.Name, new BsonDocument(op, field.Value(value)));
        }
    }

    public class QueryBuilder<T>
    {
        public IMongoQuery And(IEnumerable<IMongoQuery> queries)
        {
            return Query.And(queries);
        }
    }

    public class ReplacementDocument : BsonDocument, IMongoUpdate
    {
        public ReplacementDocument(BsonDocument document) : base(document.Elements) { }
    }

    public class UpdateBuilder : BsonDocument, IMongoUpdate
    {
        public UpdateBuilder Set(string name, BsonValue value)
        {
            if (!Contains("$set")) Add("$set", new BsonDocument());
            this["$set"].AsBsonDocument[name] = value;
            return this;
        }
    }

    public class UpdateBuilder<T> : UpdateBuilder
    {
        public UpdateBuilder<T> Set<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            var field = Field.Of(member);
            Set(field.Name, field.Value(value));
            return this;
        }
    }

    public static class Update
    {
        public static UpdateBuilder Set(string name, BsonValue value)
        {
            return new UpdateBuilder().Set(name, value);
        }

        public static IMongoUpdate Replace<TDocument>(TDocument document)
        {
            return new ReplacementDocument(document.ToBsonDocument());
        }
    }

    public static class Update<T>
    {
        public static UpdateBuilder<T> Set<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            return new UpdateBuilder<T>().Set(member, value);
        }
    }

    public class SortByBuilder : BsonDocument, IMongoSortBy
    {
        public SortByBuilder Ascending(params string[] keys)
        {
            foreach (var key in keys) Add(key, 1);
            return this;
        }

        public SortByBuilder Descending(params string[] keys)
        {
            foreach (var key in keys) Add(key, -1);
            return this;
        }
    }

    public static class SortBy
    {
        public static SortByBuilder Null
        {
            get { return new SortByBuilder(); }
        }

        public static SortByBuilder Ascending(params string[] keys)
        {
            return new SortByBuilder().Ascending(keys);
        }

        public static SortByBuilder Descending(params string[] keys)
        {
            return new SortByBuilder().Descending(keys);
        }
    }

    public class IndexKeysBuilder : BsonDocument, IMongoIndexKeys
    {
        public IndexKeysBuilder Ascending(params string[] names)
        {
            foreach (var name in names) Add(name, 1);
            return this;
        }

        public IndexKeysBuilder Descending(params string[] names)
        {
            foreach (var name in names) Add(name, -1);
            return this;
        }

        public IndexKeysBuilder GeoSpatialSpherical(string name)
        {
            Add(name, "2dsphere");
            return this;
        }
    }

    public class IndexOptionsBuilder : BsonDocument, IMongoIndexOptions
    {
        public IndexOptionsBuilder SetSparse(bool value)
        {
            this["sparse"] = value;
            return this;
        }

        public IndexOptionsBuilder SetUnique(bool value)
        {
            this["unique"] = value;
            return this;
        }
    }

    public static class IndexOptions
    {
        public static IndexOptionsBuilder SetUnique(bool value)
        {
            return new IndexOptionsBuilder().SetUnique(value);
        }
    }

    public class CollectionOptionsBuilder : BsonDocument
    {
        public CollectionOptionsBuilder SetCapped(bool value)
        {
            this["capped"] = value;
            return this;
        }

        public CollectionOptionsBuilder SetMaxDocuments(long value)
        {
            this["max"] = value;
            return this;
        }
    }

    public static class CollectionOptions
    {
        public static CollectionOptionsBuilder SetCapped(bool value)
        {
            return new CollectionOptionsBuilder().SetCapped(value);
        }
    }

    /// <summary>
    /// The element name and value serializer of a mapped member.
    /// </summary>
    internal class Field
    {
        public string Name;
        private IBsonSerializer serializer;

        public static Field Of(LambdaExpression member)
        {
            var body = member.Body;
            while (body is UnaryExpression) body = ((UnaryExpression)body).Operand;
            var info = ((MemberExpression)body).Member;
            var map = BsonClassMap.LookupClassMap(info.DeclaringType).GetMemberMap(info.Name);
            return map == null
                ? new Field { Name = info.Name }
                : new Field { Name = map.ElementName, serializer = map.GetSerializer() };
        }

        public BsonValue Value(object value)
        {
            if (value == null) return BsonNull.Value;
            if (serializer == null) return BsonValue.Create(value);
            var document = new BsonDocument();
            using (var writer = new BsonDocumentWriter(document))
            {
                writer.WriteStartDocument();
                writer.WriteName("v");
                serializer.Serialize(BsonSerializationContext.CreateRoot(writer), value);
                writer.WriteEndDocument();
            }
            return document["v"];
        }
    }
}
