using IoT;
using SenMlLibrary;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SenMlLinkSmartConversion
{
    /// <summary>
    /// Translates to and from LinkSmart and SenML
    /// These are simply translation routines. They do not in themselves
    /// fulfill any SensorMl standard.
    /// 
    /// NOTE UNITS. LinkSmart units are specified as two parts separated by a ":" where the
    /// first is a LinkSmart categerintion of a useful unit types such as "temperature" and the
    /// second is a standard or custom name.
    /// e.g.
    /// "temperature:degreeCelsius"
    /// "temperature:degreeKelvin"
    /// "temperature:degreeFahrenheit"
    /// "temperature:degreeReaumur"
    /// "temperature:SI"
    /// "path:SI"
    /// "length:SI"
    /// SenML units follow the UCUM naming. E.g.
    /// 
    /// Cel Celsius temperature (ucum degrees Celsius)
    /// Hz Hertz (ucum one per second)
    /// kat katal mol / s
    /// mol mole mol
    /// Pa Pascal N / m2
    /// [ft_i] International Foot (foot)
    /// [ft_us] US survey foot (foot US) 
    /// </summary>
    public static class SenMlConverter
    {

        /// <summary>
        /// Flattens every observation of every property into one SenML entry named by the property
        /// Id. A property with no observations yields no entries.
        /// </summary>
        public static SenMlObject ToSenMlObject(this IotEntity theEntity)
        {
            var senmlobj = new SenMlObject();
            // The entity Pid becomes BaseName, and entry times are stored relative to a base time
            // of zero.
            senmlobj.BaseName = theEntity.Pid;
            var list = new List<MeasurementOrParameter>();
            foreach (var item in theEntity.Properties)
            {
                foreach (var obs in item.Observations)
                {

                    list.Add(new MeasurementOrParameter()
                    {
                        Name = item.Id,
                        Units = ConvertToSenMLUnit(item.UnitOfMeasure),
                        TimeWithBaseTimeZero = obs.PhenomenonTime.ToLsTime(),
                        Value = obs.Value

                    });

                }
            }
            senmlobj.MeasurementOrParameterEntries = list.ToArray();
            return senmlobj;
        }

        /// <summary>
        /// A null unit gives null Units. Otherwise the result is "property:TypeId", e.g. property
        /// "temperature" with TypeId "SI" gives "temperature:SI".
        /// </summary>
        static string ConvertToSenMLUnit(UnitOfMeasure unit)
        {
            if (unit == null)
                return null;
            return unit.property + ":" + unit.TypeId;
        }
        static UnitOfMeasure ConvertToIotUnit(string unit)
        {

            // A null unit yields no parts. RemoveEmptyEntries drops empty segments, so ":SI" gives
            // one part and goes to the fallback.
            var parts = unit?.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries) ?? new string[] { };
            // Only the first two parts are kept, so "a:b:c" gives property "a" and TypeId "b".
            if (parts.Length > 1)
                return new UnitOfMeasure() { property = parts[0], TypeId = parts[1] };
            // A unit without a category keeps the whole string as TypeId under property "SemML". A
            // null unit keeps a null TypeId.
            return new UnitOfMeasure() { property = "SemML", TypeId = unit };
        }

        public static IotEntity ToIotEntity(this SenMlObject theSenMlObject)
        {


            var theEntity = new IotEntity() { Pid = theSenMlObject.BaseName };
            var list = new List<IotProperty>();
            foreach (var item in theSenMlObject.MeasurementOrParameterEntries)
            {
                // One property per distinct Name. Its unit comes from the first entry with that
                // name, and later entries' units are not compared.
                if (!list.Where(x => x.Id.Equals(item.Name)).Any())
                {
                    list.Add(new IotProperty() { Id = item.Name, UnitOfMeasure = ConvertToIotUnit(item.Units), Observations = new List<IotStateObservation>() });

                }
                var property = list.Where(x => x.Id.Equals(item.Name)).FirstOrDefault();
                // The absolute time is BaseTime plus the entry's relative Time, e.g. base 1000
                // plus time 5 gives 1005 before conversion.
                var obsTime = SenMlObject.ConvertToDateTime(theSenMlObject.BaseTime + item.Time).ToLsString();

                property.Observations.Add(new IotStateObservation() { PhenomenonTime = obsTime, ResultTime = obsTime, Value = item.Value });

            }
            theEntity.Properties = list;
            return theEntity;

        }
      
    }
}
