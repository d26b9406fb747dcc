/*
 * Declares the contracts for exchanging observations: ObservationDto carries one reading with its
 * context, property and source identifiers, and ObservationQuery describes which readings to
 * fetch. Both are plain property bags with no logic, so any filtering by time range, calendar
 * fields or identifiers happens in whatever code consumes a query.
 */
using System;
using System.Runtime.Serialization;

namespace TypeLibrary.LinkSmart.EU
{
    public class ObservationDto
    {
        [DataMember]
        public string ContextPID { get; set; }
        
        // e.g. temperature, energyConsumption.
        [DataMember]
        public string ObservablePropertyPID { get; set; }
        
        // e.g. sensorID.
        [DataMember]
        public string SourcePID { get; set; }

        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public string ComplexValue { get; set; }

        [DataMember]
        public string Unit { get; set; }
        
        // dataType.
        [DataMember]
        public string DataType { get; set; }

        // timestamp in dateTime format
        [DataMember]
        public DateTime Timestamp { get; set; }

        // timestamp in dateTime format
        [DataMember]
        public DateTime ObservationTimestamp { get; set; }
    }

    [DataContract]    
    public class ObservationQuery
    {
        [DataMember]
        public string Starttime { get; set; }

        [DataMember]
        public string Endtime { get; set; }

        /// <summary>
        /// These flags say whether each bound of the Starttime to Endtime range counts as inside
        /// it; both are false unless set.
        /// </summary>
        [DataMember]
        public bool IsStarttimeIncusive { get; set; }

        [DataMember]
        public bool IsEndtimeIncusive { get; set; }

        /// <summary>
        /// The calendar filters are ints, so a query that leaves them unset sends zero.
        /// </summary>
        [DataMember]
        public int WeekDay { get; set; }

        [DataMember]
        public int Month { get; set; }

        [DataMember]
        public int Year { get; set; }

        [DataMember]
        public string StartTimeOfDay { get; set; }

        [DataMember]
        public string EndTimeOfDay { get; set; }
        
        [DataMember]
        public string ObservablePropertyId { get; set; }

        [DataMember]
        public string ObservablePropertyType { get; set; }

        [DataMember]
        public string SourceId { get; set; }

        [DataMember]
        public string ContextId { get; set; }

        [DataMember]
        public int ResultsCount { get; set; }

        [DataMember]
        public bool ShouldReturnOnlyLatestValues { get; set; }

        [DataMember]
        public bool ShouldExcludeEarlierVersions { get; set; }

        /// <summary>
        /// Unlike the other members this is a public field, and DataMember applies to fields too,
        /// so it is serialized just like the properties.
        /// </summary>
        [DataMember]
        public int SubContextLevelToBeIncluded;
    }
}
