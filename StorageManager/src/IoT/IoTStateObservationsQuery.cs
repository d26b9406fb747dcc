/*
 * Holds the filters, paging and ordering for a query over state observations, in a form that can
 * be serialized. The constructor sets defaults so that an empty query still has a bounded time
 * range and a page size. Any property left unset keeps its default, or null for strings, lists and
 * nullable times.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IoT
{
    [DataContract]
    public class IoTStateObservationsQuery
    {
         public IoTStateObservationsQuery()
        {
            // Without explicit dates, the range runs from midnight today minus 20 years to
            // midnight today plus 20 years. In practice this takes in any stored time.
            After = DateTime.Today.AddYears(-20);
            Before = DateTime.Today.AddYears(20);
            // Paging defaults to the first 500 rows. Skip counts rows before Take applies.
            Take = 500;
            Skip = 0;
        }

        #region Device Query fields
        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public string DeviceLike { get; set; }

        [DataMember]
        public string PropertyId { get; set; }

        [DataMember]
        public string PropertyLike { get; set; }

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
        public List<string> EntityTypeOf { get; set; }

        [DataMember]
        public List<string> PropertyTypeOf { get; set; }

        [DataMember]
        public DateTime? ResultTime { get; set; }

        [DataMember]
        public bool UseLatestResultTime { get; set; }

        [DataMember]
        public DateTime? PhenomenonTime { get; set; }
        #endregion
    }
}
