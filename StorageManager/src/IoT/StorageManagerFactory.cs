/*
 * Builds storage manager instances in four ways: a default SQLite one, ones loaded by reflection
 * from an assembly and class name, a device-scoped one, and a remote one picked by the endpoint's
 * form. Reflection failures are written to the console. They are then thrown again, wrapped in
 * ApplicationException with the original as inner exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace IoT
{
    public class StorageManagerFactory
    {
        public static IRemoteStorageManager GetStorageManager()
        {
            // The default manager uses the fixed storage id "GlobalStorageManager".
            return new StorageManagerSqliteImplementation("GlobalStorageManager");
        }

        public static IRemoteStorageManager GetStorageManager(string assemblyName, string className)
        {
            try
            {
                Assembly storageAssembly = Assembly.Load(assemblyName);
                // The type name is the assembly name, then ".", then className, so the class must
                // be in a namespace named after the assembly. Assembly.CreateInstance returns null
                // when the type is not found, so this can return null without throwing.
                return (IRemoteStorageManager)storageAssembly.CreateInstance(assemblyName + "." + className);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                throw new ApplicationException("Storage Manager assembly failed to load. ", exc);
            }
        }

        public static ILocalStorageManager GetLocalStorageManager(string assemblyName, string className)
        {

            try
            {
                Assembly storageAssembly = Assembly.Load(assemblyName);
                return (ILocalStorageManager)storageAssembly.CreateInstance(assemblyName + "." + className);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                throw new ApplicationException("Local Storage Manager assembly failed to load. ", exc);
            }
        }

        public static ILocalStorageManager GetDeviceStorageManager(string assemblyName, string className, string deviceId)
        {
            try
            {
                // If loading or SetStorageId fails, the error is wrapped and thrown. On success,
                // the manager returned is a new StorageManagerSqliteImplementation for deviceId,
                // not the loaded instance.
                ILocalStorageManager localStorageManager = GetLocalStorageManager(assemblyName, className);
                localStorageManager.SetStorageId(deviceId);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                throw new ApplicationException("GetDeviceStorageManager" + assemblyName + "," + className + "," + deviceId + " failed. Using StorageManagerSqliteImplementation.", exc);
            }
            return new StorageManagerSqliteImplementation(deviceId);
        }

        public static IRemoteStorageManager GetRemoteStorageManager(string endpoint)
        {
            IRemoteStorageManager result = null;
            Regex driveName = new Regex(@"^\w:\\\w+");
            if (driveName.IsMatch(endpoint))
            {
                Console.WriteLine("RemoteSqlLiteStorageManagerImplementation " + endpoint);
                result = new RemoteSqlLiteStorageManagerImplementation(endpoint);
            }
            else 
            {
                Console.WriteLine("RemoteStorageManagerProxy " + endpoint);
                result = new RemoteStorageManagerProxy(endpoint);
            }

            return result;
        }

        public static IRemoteStorageManager GetRemoteStorageManager(string implementationAssemblyName, Dictionary<string, string> configuration)
        {
            try
            {
                Assembly storageAssembly = Assembly.Load(implementationAssemblyName);
                // The class name is fixed: the assembly must contain
                // "<assembly>.StorageManagerImplementation".
                return (IRemoteStorageManager)storageAssembly.CreateInstance(implementationAssemblyName + ".StorageManagerImplementation");
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                throw new ApplicationException("Storage Manager assembly failed to load. ", exc);
            }
        }
    }
}
