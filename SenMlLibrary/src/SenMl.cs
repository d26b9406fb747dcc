/*
 * Models a SenML document and its entries so the same objects can be written or read both as
 * data-contract members with short names and as XML attributes in the SenML namespace. Each entry
 * keeps one text Value, and its boolean, number and string views parse or format that text. The
 * XML side goes through string wrapper properties so that numbers are written and read with
 * invariant culture. Times are seconds after SenMlBaseTime in UTC, and a zero time converts to the
 * current time.
 */
namespace SenMlLibrary
{
    using System;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.Xml.Serialization;
    [DataContract()]
    [XmlSerializerFormat()]
    [XmlRootAttribute("senml", Namespace = "urn:ietf:params:xml:ns:senml", IsNullable = false)]
    public class SenMlObject
    {
        [DataMember(Name = "bn", IsRequired = false, EmitDefaultValue = false)]
        [XmlAttribute(AttributeName = "bn")]
        public string BaseName { get; set; }

        [DataMember(Name = "bt", IsRequired = false, EmitDefaultValue = false)]
        [XmlAttribute(AttributeName = "bt")]        
        public double BaseTime { get; set; }

        [DataMember(Name = "bu", IsRequired = false, EmitDefaultValue = false)]
        [XmlAttribute(AttributeName = "bu")]        
        public string BaseUnits { get; set; }

        [DataMember(Name = "ver", IsRequired = false, EmitDefaultValue = false)]
        [XmlAttribute(AttributeName = "ver")]
        public int Version { get; set; }

        [DataMember(Name = "e", IsRequired = false, EmitDefaultValue = false)]
        [XmlElement(ElementName = "e", IsNullable = false)]
        public MeasurementOrParameter[] MeasurementOrParameterEntries { get; set; }

        /// <summary>
        /// BaseTime starts at zero, so BaseTimeDateTime reads as the current time until a time is
        /// set.
        /// </summary>
        public SenMlObject()
        {
            this.Version = 1;
            this.BaseTime = 0.0;
        }

        [XmlIgnore]
        public DateTime BaseTimeDateTime
        {
            get
            {
                return ConvertToDateTime(this.BaseTime);
            }
            set
            {
                this.BaseTime = ConvertToSenMlTime(value);
            }
        }

        /// <summary>
        /// Zero is treated as unspecified, so it gives DateTime.UtcNow rather than SenMlBaseTime
        /// itself. Any other value counts from SenMlBaseTime; for example, 60 gives one minute past
        /// it.
        /// </summary>
        public static DateTime ConvertToDateTime(double senMlSeconds)
        {
            if (0.0 == senMlSeconds)
            {
                return DateTime.UtcNow; // if it's not specified, then this is a current value so we take the current time
            }

            return SenMlBaseTime.AddSeconds(senMlSeconds);
        }

        /// <summary>
        /// Subtract works on ticks and does not convert the input's Kind, so a local time is
        /// counted as if it were UTC.
        /// </summary>
        public static double ConvertToSenMlTime(DateTime time)
        {
            return time.Subtract(SenMlBaseTime).TotalSeconds;
        }

        public static DateTime SenMlBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    [DataContract()]
    [XmlSerializerFormat()]
    [XmlTypeAttribute(TypeName = "e", Namespace = "urn:ietf:params:xml:ns:senml")]
    public class MeasurementOrParameter
    {
        [DataMember(Name = "n", IsRequired = false, EmitDefaultValue = false)]
        [XmlAttribute(AttributeName = "n")]
        public string Name { get; set; }

        [DataMember(Name = "u", IsRequired = false, EmitDefaultValue = false)]
        [XmlAttribute(AttributeName = "u")]
        public string Units { get; set; }

        /// <summary>
        /// This is the single store behind BoolValue, NumberValue and StringValue, so setting any
        /// one of them replaces the others.
        /// </summary>
        [XmlIgnore]
        public string Value { get; set; }

        [DataMember(Name = "bv", IsRequired = false, EmitDefaultValue = false)]
        [XmlIgnore]
        public bool? BoolValue
        {
            get
            {
                bool value;
                if (bool.TryParse(this.Value, out value))
                {
                    return value;
                }

                return null;
            }
            set
            {
                this.Value = value.ToString();
            }
        }

        /// <summary>
        /// A null getter result makes XmlSerializer omit the bv attribute. bool.Parse throws on
        /// text other than true or false in any letter case.
        /// </summary>
        [XmlAttribute(AttributeName = "bv")]
        public string XmlBoolValue
        {
            get
            {
                return this.BoolValue?.ToString();
            }
            set
            {
                this.BoolValue = bool.Parse(value);
            }
        }

        [XmlIgnore]
        [DataMember(Name = "v", IsRequired = false, EmitDefaultValue = false)]
        public double? NumberValue
        {
            get
            {
                double value;
                if (double.TryParse(this.Value, out value))
                {
                    return value;
                }

                return null;
            }
            set
            {
                this.Value = value.ToString();
            }
        }

        [XmlAttribute(AttributeName = "v")]
        public string XmlNumberValue
        {
            get
            {
                return this.NumberValue?.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                // The attribute is read with a dot under any culture. double.Parse throws on text
                // that is not a number, so a malformed v attribute makes deserialization fail.
                this.NumberValue = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The getter returns null when the text parses as a number or a boolean. For example,
        /// setting "42" here makes the value appear as v and not as sv.
        /// </summary>
        [DataMember(Name = "sv", IsRequired = false, EmitDefaultValue = false)]
        [XmlAttribute(AttributeName = "sv")]
        public string StringValue
        {
            get
            {
                double doubleValue;
                bool boolValue;
                if (double.TryParse(this.Value, out doubleValue) ||
                    bool.TryParse(this.Value, out boolValue))
                {
                    // Only fill in the string value if it isn't a double or boolean.
                    return null;
                }

                return this.Value;
            }
            set
            {
                this.Value = value;
            }
        }

        /// <summary>
        /// EmitDefaultValue leaves a zero Sum, Time or UpdateTime out of the data-contract output.
        /// </summary>
        [DataMember(Name = "s", IsRequired = false, EmitDefaultValue = false)]
        [XmlAttribute(AttributeName = "s")]
        public double Sum { get; set; }

        [XmlAttribute(AttributeName = "t")]
        [DataMember(Name = "t", IsRequired = false, EmitDefaultValue = false)]
        public double Time { get; set; }

        [XmlAttribute(AttributeName = "ut")]
        [DataMember(Name = "ut", IsRequired = false, EmitDefaultValue = false)]
        public double UpdateTime { get; set; }

        /// <summary>
        /// This converts Time as an absolute time and ignores the document's BaseTime. A zero Time
        /// yields the current time.
        /// </summary>
        [XmlIgnore]
        public DateTime TimeWithBaseTimeZero
        {
            get
            {
                return SenMlObject.ConvertToDateTime(this.Time);
            }
            set
            {
                this.Time = SenMlObject.ConvertToSenMlTime(value);
            }
        }
    }
}
