/*
 * Plain record for one stored observation: entity and property ids, result and phenomenon times,
 * and the value as text, keyed by an ObjectId.
 */
using System;
using IoT;
using MongoDB.Bson;

namespace StorageManagerMongoDb
{
	public class IotObservationMongoDbContainer
	{
		public ObjectId _id { get; set; }

		public string EntityPid { get; set; }

		public string PropertyPid { get; set; }

		public DateTime ResultTime { get; set; }

		public DateTime PhenomenonTime { get; set; }

		public string Value { get; set; }
	}
}
