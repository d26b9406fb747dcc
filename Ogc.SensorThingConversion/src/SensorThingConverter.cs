using System;
using System.Collections.Generic;
using System.Linq;
using Ogc.SensorThing;
using IoT;

namespace Ogc.SensorThingConversion {
  public static class SensorThingConverter {
    #region to Ogc
    /// <summary>
    /// "metas" are converted into "locations".
    /// All those in geo:point converted into location.
    /// Following the convention in http://ogc-iot.github.io/ogc-iot-api/api.html#charging-station-location.
    /// </summary>
    public static Thing ToOgcThing(this IotEntity e) {
      Thing ret = new Thing();
      ret.ID = e.Pid;
      ret.Description = e.Description;
      // The property match ignores case, but the value must be space-separated numbers, e.g. "45.1
      // 7.6" gives [45.1, 7.6]. double.Parse reads them with a dot under any culture and throws on
      // any non-numeric token.
      ret.Locations = e.Metas.Where(m => m.property.ToLower().Equals("geo:point")).Select(m =>{
        Location l = new Location();
        l.Time = m.Time.ToLsTime();
        l.Geometry = new Geometry{coordinates = m.Value.Split(new string[]{" "}, StringSplitOptions.RemoveEmptyEntries).Select(c => double.Parse(c, System.Globalization.CultureInfo.InvariantCulture)).ToList(), type = "Point"};
        return l;
      } ).ToList();
      return ret;
    }
    /// <summary>
    /// In STA Data stream is based on IoT Property.
    /// </summary>
    public static Datastream ToOgcDataStream(this IotProperty p) {
      Datastream ret = new Datastream();
      ret.ID = p.Id;
      ret.Description = p.Description;
      // The ID comes from the first matching meta or is null, and the meta key must match exactly.
      // The type list is joined with commas, e.g. ["a","b"] gives "a,b".
      ret.ObservedProperty = new ObservedProperty(){ID = p.Meta.Where(m => m.property.Equals("ogc.sensorthings.observedpropety.id")).Select(m => m.Value).FirstOrDefault(), 
        URI = string.Join(",", p.TypeOf), UnitOfMeasurement = p.UnitOfMeasure.property};
      return ret;
    }
    /// <summary>
    /// it converts "ogc.sensorthings.observation.resulttype" and "ogc.sensorthings.featureofinterest.id" in keyvalues
    /// </summary>
    public static Observation ToOgcObservation(this IotStateObservation o) {
      Observation ret = new Observation();
      ret.ID = o.Id;
      ret.Datastream = new Datastream(){ID = o.IotPropertyId };
      ret.ResultValue = o.Value;
      ret.Time = o.PhenomenonTime.ToLsTime();
      if(!string.IsNullOrEmpty(o.SensorId)) {
        ret.Sensor = new Sensor(){ID = o.SensorId};
      }
      if(o.KeyValues != null) {
        var foi = o.KeyValues.Where(kv => kv.Key.Equals("ogc.sensorthings.featureofinterest.id")).FirstOrDefault();
        if(foi != null) {
          ret.FeatureOfInterest = new FeatureOfInterest(){ ID = foi.Value };
        }
        // The result type is only copied when KeyValues is non-null; otherwise ResultType stays
        // unset.
        // Keys are matched case-sensitively and only the first match is used; later duplicates are
        // ignored.
        var resulttype = o.KeyValues.Where(kv => kv.Key.Equals("ogc.sensorthings.observation.resulttype")).FirstOrDefault();
        if(resulttype != null) {
            ret.ResultType = resulttype.Value;
        } else {
            // With no result type key present, "Measure" is used, so a round trip through
            // ToIotStateObservation always writes a result type back.
            ret.ResultType = "Measure";
        }
      }
      return ret;
    }
    #endregion
    #region to IoT
    public static IotProperty ToIotProperty(this Datastream d) {
      IotProperty ret = new IotProperty();
      ret.Id = d.ID;
      ret.Description = d.Description;
      if(d.ObservedProperty != null) {
        // TypeOf and Meta are only built when ObservedProperty exists, so a datastream without one
        // leaves them null.
        ret.UnitOfMeasure = new UnitOfMeasure(){property = d.ObservedProperty.UnitOfMeasurement, TypeId = "ogc.sensorthings"};
        ret.TypeOf = new List<string>();
        ret.TypeOf.Add(d.ObservedProperty.URI);
        ret.Meta = new List<Meta>();
        ret.Meta.Add(new Meta(){property = "ogc.sensorthings.observedpropety.id", Value = d.ObservedProperty.ID});
      }
      return ret;
    }
    /// <summary>
    /// it converts "ogc.sensorthings.observation.resulttype", "ogc.sensorthings.featureofinterest.id" in keyvalues
    /// </summary>
    public static IotStateObservation ToIotStateObservation(this Observation o) {
      IotStateObservation ret = new IotStateObservation();
      ret.Id = o.ID;
      //IotProperty ID is used as "datastream ID"
      // Datastream must be non-null or this throws.
      ret.IotPropertyId = o.Datastream.ID;
      ret.Value = o.ResultValue;
      ret.PhenomenonTime = o.Time.ToLsString();
      ret.KeyValues = new List<IotKeyedValue>();
      ret.KeyValues.Add(new IotKeyedValue("ogc.sensorthings.observation.resulttype", o.ResultType));
      // Null or empty sensor and feature-of-interest IDs are skipped, so no empty keys are stored.
      if(o.Sensor != null && !string.IsNullOrEmpty(o.Sensor.ID)) {
        ret.SensorId = o.Sensor.ID;
      }
      if(o.FeatureOfInterest != null && !string.IsNullOrEmpty(o.FeatureOfInterest.ID)) {
        ret.KeyValues.Add(new IotKeyedValue("ogc.sensorthings.featureofinterest.id", o.FeatureOfInterest.ID));
      }
      return ret;
    }
    #endregion
    #region from Observation to ArrayOfIotStateObservation
    public static ArrayOfIoTStateObservation ToArrayOfIoTStateObservation(this ObservationsContainer observations) {
      return new ArrayOfIoTStateObservation(){TheList = ToIotStateObservationList(observations.Observations)};
    }
    public static ArrayOfIoTStateObservation ToArrayOfIoTStateObservation(this List<Observation> observations) {
      return new ArrayOfIoTStateObservation(){TheList = ToIotStateObservationList(observations)};
    }
    public static List<IotStateObservation> ToIotStateObservationList(this List<Observation> observations) {
      // A null list throws; an empty list gives an empty result.
      return observations.Select(o => ToIotStateObservation(o)).ToList();
    }
    #endregion
    #region from "ArrayOfIoTStateObservation" to ObservationsContainer
    public static ObservationsContainer ToObservations(this ArrayOfIoTStateObservation observations) {
      return new ObservationsContainer(){Observations = ToObservationList(observations.TheList)};
    }
    public static ObservationsContainer ToObservations(this List<IotStateObservation> observations) {
      return new ObservationsContainer(){Observations = ToObservationList(observations)};
    }
    public static List<Observation> ToObservationList(this List<IotStateObservation> observations) {
      return observations.Select(o => ToOgcObservation(o)).ToList();
    }    
    #endregion
  }
}
