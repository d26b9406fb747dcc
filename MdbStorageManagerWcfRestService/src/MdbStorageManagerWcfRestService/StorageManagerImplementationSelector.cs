/*
 * Maps a storage backend name to a new IRemoteStorageManager instance. The two public names select
 * the Azure Table Store or the MongoDb implementation.
 */
using IoT;
using StorageManagerAzureTableStore;
using StorageManagerMongoDb;
using System;

namespace MdbStorageManagerWcfRestService
{
    public class StorageManagerImplementationSelector
    {
        public static string AzureTableStore = "AzureTableStore";
        public static string MongoDb = "MongoDb";

        /// <summary>
        /// Names are matched exactly and case-sensitively. Any other name, such as "mongodb", falls
        /// back to the MongoDb implementation. A null name throws NullReferenceException. Each call
        /// returns a new object.
        /// </summary>
        public static IRemoteStorageManager GetStorageManager(string smName)
        {

            if (smName.Equals(AzureTableStore))
            {


                return new StorageManagerAzureTableStore.StorageManagerImplementation();

            }
            else if (smName.Equals(MongoDb))
            {

                return new StorageManagerMongoDb.StorageManagerMongoDbImplementation();

            }
            else
            {


                return new StorageManagerMongoDb.StorageManagerMongoDbImplementation();
            }
        }
    }
}
