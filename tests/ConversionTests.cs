/*
 * Round-trips IoT entities, properties and observations through the OGC SensorThings and SenML
 * model conversions, and through DataContract JSON and XmlSerializer, checking which fields
 * survive each hop. Each test builds an input model in memory and converts it with extension
 * methods such as ToOgcThing, ToSenMlObject and ToIotEntity. It then asserts on the converted or
 * re-converted values. Nothing is shared between tests except the thread culture, which the last
 * test changes and restores in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Serialization;
using IoT;
using Ogc.SensorThing;
using Ogc.SensorThingConversion;
using SenMlLibrary;
using SenMlLinkSmartConversion;
using Xunit;

namespace Backend.Tests
{
    public class ConversionTests
    {
        [Fact]
        public void J18_ConvertsEntitiesPropertiesAndObservationsToOgcAndBack()
        {
            // The Geo:Point meta carries "latitude longitude" as one space-separated string plus a
            // timestamp, while the owner meta has neither, so exactly one location should come out
            // of the conversion.
            var entity = new IotEntity { Pid = "dev1", Description = "pump", Metas = new List<Meta> {
                new Meta { property = "Geo:Point", Value = "45.5 7.25", Time = "2026-01-02T03:04:05Z" },
                new Meta { property = "owner", Value = "x" } } };
            var thing = entity.ToOgcThing();
            Assert.Equal("dev1", thing.ID);
            var location = thing.Locations.Single();
            // The point string "45.5 7.25" is split at the space and each part is parsed as a
            // double in the same order, giving the coordinates [45.5, 7.25].
            Assert.Equal(new[] { 45.5, 7.25 }, location.Geometry.coordinates);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), location.Time);

            // TypeOf entries are joined with commas into the observed property URI, so ["a", "b"]
            // becomes "a,b". The meta key below, spelled as it stands, supplies the observed
            // property ID.
            var property = new IotProperty { Id = "temp", Description = "t", TypeOf = new List<string> { "a", "b" },
                UnitOfMeasure = new UnitOfMeasure { property = "Cel" },
                Meta = new List<Meta> { new Meta { property = "ogc.sensorthings.observedpropety.id", Value = "op1" } } };
            var stream = property.ToOgcDataStream();
            Assert.Equal("op1", stream.ObservedProperty.ID);
            Assert.Equal("a,b", stream.ObservedProperty.URI);
            // Converting the datastream back must restore the id, the unit and that single meta
            // entry, which shows the observed property ID is carried back into Meta.
            var back = stream.ToIotProperty();
            Assert.Equal("temp", back.Id);
            Assert.Equal("Cel", back.UnitOfMeasure.property);
            Assert.Equal("op1", back.Meta.Single().Value);

            // The feature-of-interest id travels as a keyed value, and a numeric value such as
            // 21.5 gives the result type Measure.
            var observation = new IotStateObservation { Id = "o1", IotPropertyId = "temp", Value = "21.5", PhenomenonTime = "2026-01-02T03:04:05Z",
                KeyValues = new List<IotKeyedValue> { new IotKeyedValue("ogc.sensorthings.featureofinterest.id", "room") } };
            var ogc = observation.ToOgcObservation();
            Assert.Equal("Measure", ogc.ResultType);
            Assert.Equal("room", ogc.FeatureOfInterest.ID);
            // One observation goes through a JSON string and back with no sensor and no phenomenon
            // time, so the list mixes a sparse observation with a full one.
            var json = new Observation { ID = "o1", ResultValue = "21.5", Datastream = new Datastream { ID = "temp" } }.ToJsonString();
            var list = new List<Observation> { json.ToOgcSensorThingObject<Observation>(), ogc }.ToArrayOfIoTStateObservation().TheList;
            Assert.Equal(new[] { "temp", "temp" }, list.Select(o => o.IotPropertyId));
            // With no sensor on the OGC side, SensorId stays null, and converting back yields no
            // Sensor object rather than an empty one.
            Assert.Null(list[0].SensorId);
            Assert.Null(list[0].ToOgcObservation().Sensor);
            // Phenomenon times are normalised to seven fractional digits with a trailing Z, so an
            // input ending 03:04:05Z returns ending 03:04:05.0000000Z.
            Assert.Equal("2026-01-02T03:04:05.0000000Z", list[1].PhenomenonTime);
            Assert.Equal("room", list[1].KeyValues.Single(k => k.Key == "ogc.sensorthings.featureofinterest.id").Value);
            Assert.Equal(new[] { "21.5", "21.5" }, list.ToObservations().Observations.Select(o => o.ResultValue));
            // The DataContractSerializer output of the observation must not wrap the key values in
            // an element named after the observation type.
            var contract = new MemoryStream();
            new System.Runtime.Serialization.DataContractSerializer(typeof(IotStateObservation)).WriteObject(contract, observation);
            Assert.DoesNotContain("<KeyValues><IoTStateObservation>", Encoding.UTF8.GetString(contract.ToArray()));
        }

        [Fact]
        public void J19_ConvertsEntitiesToSenMlJsonAndXmlAndBack()
        {
            // Three properties cover three cases: a unit with a category, a property whose two
            // observations must keep their order, and a boolean-looking value. The times are 90,
            // 120, 180 and 240 seconds after the Unix epoch.
            var entity = new IotEntity { Pid = "dev1", Properties = new List<IotProperty> {
                new IotProperty { Id = "temp", UnitOfMeasure = new UnitOfMeasure { property = "temperature", TypeId = "SI" },
                    Observations = new List<IotStateObservation> { new IotStateObservation { Value = "21.5", PhenomenonTime = "1970-01-01T00:01:30Z" } } },
                new IotProperty { Id = "state", Observations = new List<IotStateObservation> {
                    new IotStateObservation { Value = "on", PhenomenonTime = "1970-01-01T00:02:00Z" },
                    new IotStateObservation { Value = "off", PhenomenonTime = "1970-01-01T00:03:00Z" } } },
                new IotProperty { Id = "switch", Observations = new List<IotStateObservation> { new IotStateObservation { Value = "true", PhenomenonTime = "1970-01-01T00:04:00Z" } } } } };
            var senml = entity.ToSenMlObject();

            // The DataContract JSON uses the short SenML member names n and u, and joins the unit
            // property and TypeId with a colon, giving "temperature:SI".
            var jsonSerializer = new DataContractJsonSerializer(typeof(SenMlObject));
            var stream = new MemoryStream();
            jsonSerializer.WriteObject(stream, senml);
            var json = Encoding.UTF8.GetString(stream.ToArray());
            Assert.Contains("\"n\":\"temp\"", json);
            Assert.Contains("\"u\":\"temperature:SI\"", json);
            var fromJson = (SenMlObject)jsonSerializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));

            // The same object also round-trips through XmlSerializer, so both parsed copies feed
            // the identical checks in the loop below.
            var xmlSerializer = new XmlSerializer(typeof(SenMlObject));
            var writer = new StringWriter();
            xmlSerializer.Serialize(writer, senml);
            var fromXml = (SenMlObject)xmlSerializer.Deserialize(new StringReader(writer.ToString()));

            foreach (var parsed in new[] { fromJson, fromXml })
            {
                // Reading back splits the unit at the colon into property and TypeId, and rebuilds
                // time strings from seconds since the epoch.
                var back = parsed.ToIotEntity();
                Assert.Equal("dev1", back.Pid);
                var temp = back.Properties.Single(p => p.Id == "temp");
                Assert.Equal("temperature", temp.UnitOfMeasure.property);
                Assert.Equal("SI", temp.UnitOfMeasure.TypeId);
                Assert.Equal("1970-01-01T00:01:30.0000000Z", temp.Observations.Single().PhenomenonTime);
                Assert.Equal(new[] { "on", "off" }, back.Properties.Single(p => p.Id == "state").Observations.Select(o => o.Value));
                // The value "true" comes back as "True", which is consistent with the switch value
                // being held as a boolean and formatted back with .NET's boolean formatting.
                Assert.Equal("True", back.Properties.Single(p => p.Id == "switch").Observations.Single().Value);
            }
        }

        [Fact]
        public void SenMl_UnitsWithoutACategoryAndTimesRelativeToTheBaseTime()
        {
            // Entry times are offsets from BaseTime, so 1000 + 5 = 1005 seconds after the epoch,
            // which is 16 minutes 45 seconds.
            var senml = new SenMlObject { BaseName = "dev", BaseTime = 1000, MeasurementOrParameterEntries = new[] {
                new MeasurementOrParameter { Name = "t", Units = "Cel", Time = 5, Value = "1" },
                new MeasurementOrParameter { Name = "p", Units = "a:b:c", Time = 0, Value = "2" } } };
            var entity = senml.ToIotEntity();
            var t = entity.Properties.Single(p => p.Id == "t");
            // A unit with no colon gets the fixed category "SemML" and is kept whole as TypeId.
            // With more than one colon, as in "a:b:c", only the first two parts are used.
            Assert.Equal("SemML", t.UnitOfMeasure.property);
            Assert.Equal("Cel", t.UnitOfMeasure.TypeId);
            Assert.Equal("1970-01-01T00:16:45.0000000Z", t.Observations.Single().PhenomenonTime);
            var p2 = entity.Properties.Single(p => p.Id == "p");
            Assert.Equal("a", p2.UnitOfMeasure.property);
            Assert.Equal("b", p2.UnitOfMeasure.TypeId);
            // Writing back rejoins category and TypeId, so "Cel" becomes "SemML:Cel" rather than
            // returning unchanged.
            Assert.Equal("SemML:Cel", entity.ToSenMlObject().MeasurementOrParameterEntries.Single(e => e.Name == "t").Units);
            // A time of zero does not mean the epoch: ConvertToDateTime(0) lands in the current
            // year.
            Assert.Equal(DateTime.UtcNow.Year, SenMlObject.ConvertToDateTime(0).Year);
            // The base unit member bu is read from JSON into BaseUnits.
            var withBaseUnits = (SenMlObject)new DataContractJsonSerializer(typeof(SenMlObject)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes("{\"bn\":\"dev\",\"bu\":\"Cel\"}")));
            Assert.Equal("Cel", withBaseUnits.BaseUnits);
        }

        [Fact]
        public void Conversions_ReadDotDecimalsUnderACommaCulture()
        {
            // The thread culture is switched to German, whose decimal separator is a comma, to
            // check that parsing does not follow the thread culture. The old culture is saved so
            // it can be put back.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                // Under a comma culture, a culture-sensitive parse of "45.5" would not give 45.5,
                // so this passes only if the point string is read with a dot separator. The
                // lowercase geo:point key is recognised too.
                var thing = new IotEntity { Pid = "d", Metas = new List<Meta> { new Meta { property = "geo:point", Value = "45.5 7.25", Time = "2026-01-02T03:04:05Z" } } }.ToOgcThing();
                Assert.Equal(new[] { 45.5, 7.25 }, thing.Locations.Single().Geometry.coordinates);
                // The v attribute must be parsed into NumberValue as 21.5 under the same German
                // culture.
                var senml = (SenMlObject)new XmlSerializer(typeof(SenMlObject)).Deserialize(new StringReader(
                    "<senml xmlns=\"urn:ietf:params:xml:ns:senml\" bn=\"d\"><e n=\"t\" v=\"21.5\" /></senml>"));
                Assert.Equal(21.5, senml.MeasurementOrParameterEntries.Single().NumberValue);
            }
            finally
            {
                // Restoring in finally keeps a failed assertion from leaving the comma culture on
                // the thread for later tests.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
