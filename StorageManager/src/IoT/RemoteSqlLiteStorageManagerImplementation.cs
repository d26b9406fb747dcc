/*
 * Serves storage requests from a folder of SQLite files, one "*.db3" file per device, with the
 * file name as the device Pid. Each operation lists the files or takes the Pid from the entity. It
 * then builds a StorageManagerSqliteImplementation for that folder and Pid and delegates to it.
 * Query and DeleteObservations run over every file that matches. The event operations and
 * ListObservations throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Configuration;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.ServiceModel.Description;

namespace IoT
{
    public class RemoteSqlLiteStorageManagerImplementation : IRemoteStorageManager
    {
        private string databaseFolder;

        public RemoteSqlLiteStorageManagerImplementation()
        {
            // The parameterless constructor reads the folder from the "DeviceDBPath" app setting.
            databaseFolder = ConfigurationSettings.AppSettings["DeviceDBPath"];
        }

        public RemoteSqlLiteStorageManagerImplementation(string deviceDBPath)
        {
            databaseFolder = deviceDBPath;
        }

        private List<string> GetEntityPids()
        {
            // The Pid is the file name with the extension and folder removed. For example,
            // "/data/pump1.db3" in folder "/data" gives "pump1".
            return Directory.EnumerateFiles(databaseFolder, "*.db3").Select(f => Path.GetFileNameWithoutExtension(f)).ToList();
        }

        public List<IotEntity> Query(DeviceQuery query)
        {
            List<IotEntity> result = new List<IotEntity>();
            List<IotEntity> deviceItems = GetEntityPids().Select(pid => new IotEntity() { Pid = pid }).ToList();
            foreach (IotEntity device in deviceItems)
            {
                // Because && binds tighter than ||, a device is picked in three cases. Its Pid
                // matches the DeviceIdLike regex anywhere in the string. Or its Pid equals
                // DeviceId, ignoring case. Or both are empty, which picks every file. For example,
                // DeviceIdLike "^pump" picks "pump1" and "pump2".
                if (!string.IsNullOrEmpty(query.DeviceIdLike) && new Regex(query.DeviceIdLike).IsMatch(device.Pid) || !string.IsNullOrEmpty(query.DeviceId) && device.Pid.ToLower().Equals(query.DeviceId.ToLower()) || string.IsNullOrEmpty(query.DeviceId) && string.IsNullOrEmpty(query.DeviceIdLike))
                {
                    Console.WriteLine("Query Sqlite " + device.Pid + ".");
                    StorageManagerSqliteImplementation storage = new StorageManagerSqliteImplementation(databaseFolder, device.Pid);
                    // Results are joined in the order the files are listed.
                    result.AddRange(storage.Query(query));
                }
            }
            return result;
        }

        public void Store(IotEntity state)
        {
            // Store writes to the file named by state.Pid in the folder.
            StorageManagerSqliteImplementation storage = new StorageManagerSqliteImplementation(databaseFolder, state.Pid);
            storage.Store(state);
        }

        public void StoreEvent(IotEventItem eventItem) { throw new NotImplementedException(); }
        public List<IotEventItem> QueryEvent(EventQuery query) { throw new NotImplementedException(); }

        public void Delete(IotEntity state)
        {
            StorageManagerSqliteImplementation storage = new StorageManagerSqliteImplementation(databaseFolder, state.Pid);
            storage.Delete(state);
        }

        public void DeleteObservations(IoTStateObservationsQuery query)
        {
            List<IotEntity> deviceItems = GetEntityPids().Select(pid => new IotEntity() { Pid = pid }).ToList();
            foreach (IotEntity device in deviceItems)
            {
                // Here only DeviceId picks files, and the match is case-sensitive, unlike Query.
                // An empty DeviceId runs the delete against every device file.
                if (device.Pid.Equals(query.DeviceId) || string.IsNullOrEmpty(query.DeviceId))
                {
                    StorageManagerSqliteImplementation storage = new StorageManagerSqliteImplementation(databaseFolder, device.Pid);
                    storage.DeleteObservations(query);
                }
            }
        }

        public List<IotStateObservation> ListObservations(DeviceQuery query) { throw new NotImplementedException(); }
    
}
}
