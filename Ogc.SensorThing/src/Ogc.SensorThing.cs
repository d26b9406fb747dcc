/*
 * Defines data classes for sensor entities: things, locations, datastreams, observations, sensors,
 * observed properties and features of interest. They reference each other through object
 * properties and lists. Two extension methods turn any such object into JSON text and back. Every
 * entity except Geometry and ObservationsContainer inherits string ID and link fields from
 * CommonOgcClass, and every class except ObservationsContainer derives from BaseOgcClass, which
 * the extension methods require. The DataMember attributes mark each member optional and leave
 * defaults out of DataContract-based output, but the extension methods use JavaScriptSerializer,
 * which matches JSON keys to property names.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Runtime.Serialization;

namespace Ogc.SensorThing
{ 
    #region OGC Classes/Types

    /// <summary>
    /// Has no members of its own; it is the base that the generic constraint on ExtensionMethods
    /// checks, so only types derived from it can use ToJsonString and ToOgcSensorThingObject.
    /// </summary>
    [DataContract()]
    public class BaseOgcClass
    {

    }

    /// <summary>
    /// Holds the identifier and link fields shared by entity types; each is a string that stays
    /// null when absent, and with EmitDefaultValue false a DataContract serializer does not write a
    /// null value.
    /// </summary>
    [DataContract()]
    public class CommonOgcClass : BaseOgcClass
    {
        /// <summary>
        /// ID of the entity
        /// </summary>
        /// <remarks>
        /// As defined by the Sensoring Service.
        /// </remarks>
        [DataMember(Name = "ID", IsRequired = false, EmitDefaultValue = false)]
        public string ID { get; set; }

        /// <summary>
        /// Entity URI
        /// </summary>
        [DataMember(Name = "Self-Link", IsRequired = false, EmitDefaultValue = false)]
        public string Self_Link { get; set; }

        /// <summary>
        /// Path to the collection containing this entity
        /// </summary>
        [DataMember(Name = "Association-Link", IsRequired = false, EmitDefaultValue = false)]
        public string Association_Link { get; set; }

        /// <summary>
        /// Navigation link of the entity.
        /// </summary>

        [DataMember(Name = "Navigation-Link", IsRequired = false, EmitDefaultValue = false)]
        public string Navigation_Link { get; set; }
    }

    #region Class Extension Methods

    public static class ExtensionMethods
    {
        /// <summary>
        /// Creates a new JavaScriptSerializer on each call, so no serializer state is shared
        /// between calls. Nested entities are written through their properties. A graph where a
        /// Datastream's Thing lists that same Datastream forms a cycle, and JavaScriptSerializer
        /// throws when it detects a circular reference.
        /// </summary>
        public static string ToJsonString<T>(this T ogcSensorThingObject)
            where T : BaseOgcClass
        {
            return new JavaScriptSerializer().Serialize(ogcSensorThingObject);
        }

        /// <summary>
        /// Builds a new T from the JSON by matching keys to public property names such as
        /// Self_Link, not to DataMember names such as Self-Link.
        /// </summary>
        public static T ToOgcSensorThingObject<T>(this string ogcSensorThingJson)
            where T : BaseOgcClass
        {
            return new JavaScriptSerializer().Deserialize<T>(ogcSensorThingJson);
        }
    }

    #endregion Class Extension Methods

    [DataContract()]
    public class ObservedProperty : CommonOgcClass
    {
        [DataMember(Name = "URI", IsRequired = false, EmitDefaultValue = false)]
        public string URI { get; set; }

        [DataMember(Name = "UnitOfMeasurement", IsRequired = false, EmitDefaultValue = false)]
        public string UnitOfMeasurement { get; set; }

        /// <summary>
        /// Mirrors Datastream.ObservedProperty from the other side; the two are set independently
        /// and nothing here keeps them in step.
        /// </summary>
        [DataMember(Name = "DataStreams", IsRequired = false, EmitDefaultValue = false)]
        public List<Datastream> DataStreams { get; set; }
    }

    /// <summary>
    /// Uses the lowercase member names type and coordinates; coordinates is a flat list of doubles,
    /// so nested coordinate arrays cannot be held.
    /// </summary>
    [DataContract()] 
    public class Geometry : BaseOgcClass
    {
        [DataMember(Name = "type", IsRequired = false, EmitDefaultValue = false)]
        public string type { get; set; }
        [DataMember(Name = "coordinates", IsRequired = false, EmitDefaultValue = false)]
        public List<Double> coordinates { get; set; }
    }
    
    [DataContract()]
    public class Location : CommonOgcClass
    {
        [DataMember(Name = "Things", IsRequired = false, EmitDefaultValue = false)]
        public List<Thing> Things { get; set; }

        /// <summary>
        /// DateTime is a value type, so an unset Time is DateTime.MinValue rather than null, and
        /// with EmitDefaultValue false a DataContract serializer leaves that default out.
        /// </summary>
        [DataMember(Name = "Time", IsRequired = false, EmitDefaultValue = false)]
        public DateTime Time { get; set; }

        [DataMember(Name = "Geometry", IsRequired = false, EmitDefaultValue = false)]
        public Geometry Geometry { get; set; }
    }

    [DataContract()]
    public class Thing : CommonOgcClass
    {
        [DataMember(Name = "Description", IsRequired = false, EmitDefaultValue = false)]
        public string Description { get; set; }

        [DataMember(Name = "Locations", IsRequired = false, EmitDefaultValue = false)]
        public List<Location> Locations { get; set; }

        [DataMember(Name = "DataStreams", IsRequired = false, EmitDefaultValue = false)]
        public List<Datastream> DataStreams { get; set; }

    }

    [DataContract()]
    public class Datastream : CommonOgcClass
    {
        [DataMember(Name = "Thing", IsRequired = false, EmitDefaultValue = false)]
        public Thing Thing { get; set; }

        [DataMember(Name = "ObservedProperty", IsRequired = false, EmitDefaultValue = false)]
        public ObservedProperty ObservedProperty { get; set; }

        [DataMember(Name = "Description", IsRequired = false, EmitDefaultValue = false)]
        public string Description { get; set; }

        [DataMember(Name = "Observations", IsRequired = false, EmitDefaultValue = false)]
        public List<Observation> Observations { get; set; }
    }

    [DataContract()]
    public class FeatureOfInterest : CommonOgcClass
    {
        [DataMember(Name = "Description", IsRequired = false, EmitDefaultValue = false)]
        public string Description { get; set; }
        
        /// <summary>
        /// Unlike Location.Geometry, this geometry is held as a plain string, so its content is
        /// never parsed into a Geometry object.
        /// </summary>
        [DataMember(Name = "Geometry", IsRequired = false, EmitDefaultValue = false)]
        public string Geometry { get; set; }

        [DataMember(Name = "Observations", IsRequired = false, EmitDefaultValue = false)]
        public List<Observation> Observations { get; set; }

    }

    [DataContract()]
    public class Observation : CommonOgcClass
    {
        [DataMember(Name = "Datastream", IsRequired = false, EmitDefaultValue = false)]
        public Datastream Datastream { get; set; }

        /// <summary>
        /// Follows the same rule as Location.Time: an unset value is DateTime.MinValue.
        /// </summary>
        [DataMember(Name = "Time", IsRequired = false, EmitDefaultValue = false)]
        public DateTime Time { get; set; }

        /// <summary>
        /// The result is kept as text; ResultType is a separate string, and nothing here converts
        /// ResultValue according to it.
        /// </summary>
        [DataMember(Name = "ResultValue", IsRequired = false, EmitDefaultValue = false)]
        public string ResultValue { get; set; }

        [DataMember(Name = "ResultType", IsRequired = false, EmitDefaultValue = false)]
        public string ResultType { get; set; }

        [DataMember(Name = "FeatureOfInterest", IsRequired = false, EmitDefaultValue = false)]
        public FeatureOfInterest FeatureOfInterest { get; set; }

        [DataMember(Name = "Sensor", IsRequired = false, EmitDefaultValue = false)]
        public Sensor Sensor { get; set; }

    }

    /// <summary>
    /// Wraps a list of observations under a single Observations member; it does not derive from
    /// BaseOgcClass, so the ToJsonString and ToOgcSensorThingObject extensions do not accept it.
    /// </summary>
    [DataContract()]
    public class ObservationsContainer
    {
        public ObservationsContainer()
        {

        }

        [DataMember(Name = "Observations", IsRequired = false, EmitDefaultValue = false)]
        public List<Observation> Observations { get; set; }
    }

    #region Class Property Extensions

    /// <summary>
    /// Declares no members of its own and carries only the inherited ID and link fields;
    /// Thing.Locations is a List of Location, not this type.
    /// </summary>
    [DataContract()]
    public class Locations : CommonOgcClass
    {
        public Locations() { }
    }

    /// <summary>
    /// Like Locations, it adds nothing beyond the inherited fields; the DataStreams properties on
    /// Thing and ObservedProperty are lists of Datastream, not this type.
    /// </summary>
    [DataContract()]
    public class DataStreams : CommonOgcClass
    {
        public DataStreams() { }

    }

    /// <summary>
    /// Adds nothing beyond the inherited ID and link fields.
    /// </summary>
    [DataContract()]
    public class TaskingCapabilities : CommonOgcClass
    {
        public TaskingCapabilities() { }
    }

    [DataContract()]
    public class Sensor : CommonOgcClass
    {
        [DataMember(Name = "Metadata", IsRequired = false, EmitDefaultValue = false)]
        public string Metadata { get; set; }

        /// <summary>
        /// Observation.Sensor points the other way; the two sides are set independently and nothing
        /// here keeps them in step.
        /// </summary>
        [DataMember(Name = "Observations", IsRequired = false, EmitDefaultValue = false)]
        public List<Observation> Observations { get; set; }
    }

    #endregion Class Property Extensions
    #endregion OGC Classes
}
