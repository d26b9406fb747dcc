/*
 * Reads observations of one data stream by id, either the current ones or those within an
 * after-to-before time range.
 */
using IoT;

namespace StorageManager
{
    public interface IIotDataStreamQuery
    {
       System.Collections.Generic.List<IoT.IotStateObservation> GetCurrentObservation(string datastreamId);

       System.Collections.Generic.List<IoT.IotStateObservation> GetHistoricalObservations(string datastreamId, System.DateTime after, System.DateTime before);
    }
}
