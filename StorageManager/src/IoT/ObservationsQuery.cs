/*
 * Holds a serializable query for observations of one property, with paging, ordering, a time
 * range, property type filters and a latest-only flag. The constructor fills in defaults for the
 * range and page size.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IoT
{
    [DataContract]
    public class ObservationsQuery
    {
        public ObservationsQuery()
        {
            // The default range runs from midnight today minus one year to midnight today plus one
            // year. This is narrower than the 20 years used by IoTStateObservationsQuery.
            After = DateTime.Today.AddYears(-1);
            Before = DateTime.Today.AddYears(1);
            // By default the first 500 rows are returned with nothing skipped.
            Take = 500;
            Skip = 0;
        }

        #region Device Query fields
        [DataMember]
        public string PropertyId { get; set; }

        [DataMember]
        public bool OrderByAscending { get; set; }

        [DataMember]
        public int Take { get; set; }

        [DataMember]
        public int Skip { get; set; }

        [DataMember]
        public DateTime After { get; set; }

        [DataMember]
        public DateTime Before { get; set; }

        [DataMember]
        public List<string> PropertyTypeOf { get; set; }

        [DataMember]
        public bool QueryLatestOnly { get; set; }
        #endregion
    }
}
