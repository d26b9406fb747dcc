/*
 * Holds per-property storage settings that can be serialized: a set of storage windows, plus a
 * switch for compacting on small changes with its maximum difference and its maximum interval in
 * seconds.
 */
using System.Runtime.Serialization;

namespace IoT
{
    [DataContract]
    public class IotPropertyConfiguration
    {
        [DataMember]
        public StorageWindow[] StorageWindows { get; set; }

        [DataMember]
        public bool UseCompactingOnSmallChanges { get; set; }

        [DataMember]
        public double CompactingOnSmallChangesMaxDifference { get; set; }

        [DataMember]
        public long CompactingOnSmallChangesMaxIntervalInSeconds { get; set; }
    }
}
