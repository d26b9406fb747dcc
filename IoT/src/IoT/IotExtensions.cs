using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace IoT
{
    public static class IotExtensions
    {
        /// <summary>
        /// ISO 8601 UTC text with seven fraction digits, so text order is time order.
        /// </summary>
        public static string ToLsString(this DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads ISO 8601 text as a UTC time; text without a zone is taken as UTC.
        /// </summary>
        public static DateTime ToLsTime(this string time)
        {
            return DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// The message of the exception followed by those of its inner exceptions.
        /// </summary>
        public static string ToRecursiveErrorString(this Exception exception)
        {
            string result = exception.Message;
            for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                result += " -> " + inner.Message;
            }
            return result;
        }
    }

    public static class AssemblyResolver
    {
        private static bool handling;

        /// <summary>
        /// Lets the runtime find assemblies it cannot resolve in the application folder or its bin
        /// folder.
        /// </summary>
        public static void HandleUnresolvedAssemblies()
        {
            if (handling) return;
            handling = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string file = new AssemblyName(args.Name).Name + ".dll";
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                foreach (string dir in new[] { baseDir, Path.Combine(baseDir, "bin") })
                {
                    if (File.Exists(Path.Combine(dir, file)))
                        return Assembly.LoadFrom(Path.Combine(dir, file));
                }
                return null;
            };
        }
    }
}
