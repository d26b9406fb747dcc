/*
 * Holds per-datastream bookkeeping for MongoDB, keyed by the datastream id through BsonId, plus
 * its latest row and observation.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson;

namespace StorageManagerMongoDb
{
    public class MongoDbDatastream
    {
        [BsonId]
        public String DataStreamId { get; set; }

        public String LastRowId { get; set; }
        public int LastRowSegment { get; set; }
        public MongoDbObservation LastObservation { get; set; }
    }
}
