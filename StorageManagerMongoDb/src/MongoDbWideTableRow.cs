/*
 * Models a MongoDB document that batches one datastream's observations into an array spanning
 * StartOfRow to EndOfRow.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;

namespace StorageManagerMongoDb
{
    public class MongoDbWideTableRow
    {
        public String DataStreamId { get; set; }
        public ObjectId _id { get; set; }
        public DateTime EndOfRow { get; set; }
        public DateTime StartOfRow { get; set; }
        public MongoDbObservation[] Observations { get; set; }

        /// <summary>
        /// Returns true while StartOfRow still holds its default DateTime.MinValue, meaning it was
        /// never set.
        /// </summary>
        internal bool IsNew()
        {
 	        return this.StartOfRow.Equals(DateTime.MinValue);
        }
    }
}
