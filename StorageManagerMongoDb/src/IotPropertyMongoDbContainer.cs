/*
 * Plain record that ties an IotProperty to the id of its entity and the id of the property, keyed
 * by an ObjectId.
 */
using IoT;
using MongoDB.Bson;

namespace StorageManagerMongoDb
{
    public class IotPropertyMongoDbContainer
    {
        public ObjectId Id { get; set; }

        public IotPropertyMongoDbContainer()
        {

        }

        /// <summary>
        /// Sets the three fields in one step, and Id keeps its default until it is assigned; the
        /// parameterless constructor leaves every field at its default.
        /// </summary>
        public IotPropertyMongoDbContainer(string entityPid, string propertyPid, IotProperty iotProperty)
        {
            EntityPid = entityPid;
            PropertyPid = propertyPid;
            IotProperty = iotProperty;
        }

        public string EntityPid { get; set; }
        public string PropertyPid { get; set; }
        public IotProperty IotProperty { get; set; }
    }
}
