using System.Collections.Generic;
using IoT;

namespace StorageManagerMongoDb
{
    /// <summary>
    /// Two readings are the same when their value, phenomenon time and result time are.
    /// </summary>
    public class IotStateObservationComparer : IEqualityComparer<IotStateObservation>
    {
        public bool Equals(IotStateObservation x, IotStateObservation y)
        {
            return x.Value == y.Value && x.PhenomenonTime == y.PhenomenonTime && x.ResultTime == y.ResultTime;
        }

        public int GetHashCode(IotStateObservation obj)
        {
            return (obj.Value + "|" + obj.PhenomenonTime + "|" + obj.ResultTime).GetHashCode();
        }
    }
}
