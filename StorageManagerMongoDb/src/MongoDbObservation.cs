/*
 * Plain data class for one observation as kept in MongoDB: a string result value with feature,
 * sensor, id and time.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.IdGenerators;

namespace StorageManagerMongoDb
{
    public class MongoDbObservation
    {
        public String ResultValue { get; set; }
        public String FeatureOfInterestId { get; set; }
        public String SensorId { get; set; }
    
        public String Id { get; set; }
        public DateTime Time { get; set; }
    }
}
