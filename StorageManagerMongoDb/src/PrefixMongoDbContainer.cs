/*
 * Plain record pairing one prefix with the namespace it stands for.
 */
#region

using MongoDB.Bson;

#endregion

namespace StorageManagerMongoDb
{
    public class PrefixMongoDbContainer
    {
        public string Prefix { get; set; }
        public string Namespace { get; set; }
    }
}
