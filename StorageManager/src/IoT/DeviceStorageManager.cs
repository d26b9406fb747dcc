/*
 * Hands out StorageManagerSqliteImplementation objects as local or remote storage managers; every
 * method constructs a new one instead of reusing an existing object.
 */
namespace IoT
{
    public class DeviceStorageManager
    {
        /// <summary>
        /// Written only by the parameterless overload; no method here reads it.
        /// </summary>
        static ILocalStorageManager instance = null;

        private static ILocalStorageManager GetDeviceStorageManager()
        {
            DeviceStorageManager.instance = new StorageManagerSqliteImplementation();
            return DeviceStorageManager.instance;
        }


        /// <summary>
        /// Intialize a device storage manager with an id
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public static ILocalStorageManager GetDeviceStorageManager(string deviceId)
        {
            return new StorageManagerSqliteImplementation(deviceId);
        }


        public static IRemoteStorageManager GetRemoteStorageManager()
        {
            // Passes the fixed id "GlobalStorageManager" instead of a caller's device id.
            return new StorageManagerSqliteImplementation("GlobalStorageManager");
        }


    }
}
