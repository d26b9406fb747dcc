/*
 * Stores IoT observations in MongoDB and reads them back. Each data stream has a document in the
 * "datastreams" collection that records its last observation, the id of its current wide-table row
 * and how many slots of that row are filled. Incoming observations are grouped by day of
 * phenomenon time and appended into rows of up to 500 observations, kept in one collection per day
 * named from year and day of year; a full row is closed and a new one started. Historical queries
 * search each day collection in the range in parallel and merge the results, while latest-value
 * queries read only the data stream documents. Class maps and the data stream index are set up in
 * the constructor before any read or write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IoT;
using log4net;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Driver.GeoJsonObjectModel;
using StorageManager;
using StorageManagerMongoDb.Properties;

namespace StorageManagerMongoDb
{
    class StorageManagerMongoDbProxy2
    {
        /// <summary>
        /// Also the length of each new row's placeholder array and the ceiling for a data stream's
        /// LastRowSegment; a row with that many filled slots is closed.
        /// </summary>
        private const int TABLEROWLENGTH = 500; // number of observations per widetable row

        // mongo client is thread safe and only one instance should be used per application
        // http://docs.mongodb.org/ecosystem/drivers/csharp/
        // http://docs.mongodb.org/ecosystem/faq/
        private static MongoClient client = null;

        // the database is not required to get thead safe access to mongodb - it could be retrieved when it is used.
        MongoDatabase database = null;

        ILog Log = LogManager.GetLogger("MongoDbLog");


        /// <summary>
        /// Connects with the configured connection string and database name, then registers class
        /// maps and the datastreams index, which needs database set first. Every constructor
        /// replaces the shared static client.
        /// </summary>
        public StorageManagerMongoDbProxy2()
        {
            string connectionString = Settings.Default.ConnectionString;
            client = new MongoClient(connectionString);
            var server = client.GetServer();

            database = server.GetDatabase(Settings.Default.DatabaseName);

            RegisterClassMaps();

            server.DatabaseExists(Settings.Default.DatabaseName);
        }

        /// <summary>
        /// Same as the default constructor but opens the named database; the existence check still
        /// uses the configured name.
        /// </summary>
        public StorageManagerMongoDbProxy2(string databaseName)
        {
            string connectionString = Settings.Default.ConnectionString;
            client = new MongoClient(connectionString);
            var server = client.GetServer();

            database = server.GetDatabase(databaseName);

            RegisterClassMaps();

            server.DatabaseExists(Settings.Default.DatabaseName);
        }

        /// <summary>
        /// Drops the whole open database, with its datastreams collection and every day collection.
        /// </summary>
        public void DropDatabase()
        {
            database.Drop();
        }

        private void RegisterClassMaps()
        {
            // Class maps are process-wide in the BSON library, so registration is guarded and done
            // only once. The lock is on the class, shared by all instances whatever client each
            // constructor made.
            lock (typeof(StorageManagerMongoDbProxy2))
            {
                if (!BsonClassMap.IsClassMapRegistered(typeof(MongoDbDatastream)))
                {
                    BsonClassMap.RegisterClassMap<MongoDbDatastream>(iot =>
                    {
                        iot.AutoMap();
                        // DataStreamId becomes the document id, so a Save of a data stream inserts
                        // a new stream or replaces the stored one by that id.
                        iot.SetIdMember(iot.GetMemberMap(d => d.DataStreamId));
                        // These fields are not written while null, as for a data stream that has
                        // no observation yet.
                        iot.GetMemberMap(e => e.LastObservation).SetIgnoreIfNull(true);
                        iot.GetMemberMap(e => e.LastRowId).SetIgnoreIfNull(true);
                        iot.GetMemberMap(e => e.LastRowSegment).SetIgnoreIfNull(true);
                        // Stored fields that have no matching member are skipped on read instead
                        // of raising an error.
                        iot.SetIgnoreExtraElements(true);
                    });
                }

                if (!BsonClassMap.IsClassMapRegistered(typeof(MongoDbWideTableRow)))
                {
                    BsonClassMap.RegisterClassMap<MongoDbWideTableRow>(iot =>
                    {
                        iot.AutoMap();
                        iot.SetIgnoreExtraElements(true);
                    });
                }

                if (!BsonClassMap.IsClassMapRegistered(typeof(MongoDbObservation)))
                {
                    BsonClassMap.RegisterClassMap<MongoDbObservation>(iot =>
                    {
                        iot.AutoMap();
                        iot.SetIgnoreExtraElements(true);
                    });
                }

                // A unique, sparse, descending index on DataStreamId is created once if missing;
                // it runs inside the lock, so instances create it one at a time.
                var collection = database.GetCollection<MongoDbDatastream>("datastreams");
                var datastreamIndKeys = new IndexKeysBuilder();
                datastreamIndKeys = datastreamIndKeys.Descending("DataStreamId");
                var datastreamIndexOptions = new IndexOptionsBuilder();
                datastreamIndexOptions = datastreamIndexOptions.SetSparse(true).SetUnique(true);

                if (!collection.IndexExists(datastreamIndKeys))
                {
                    collection.CreateIndex(datastreamIndKeys, datastreamIndexOptions);
                }
            }

        }


        private static DateTime? GetLatestResultTime(MongoCollection<IotObservationMongoDbContainer> observations, DeviceQuery query)
        {
            List<IMongoQuery> observationsQuery = new List<IMongoQuery>();
            
            // Both conditions are joined with And, so only observations of this device and this
            // property count.
            observationsQuery.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.EntityPid, query.DeviceId));

            observationsQuery.Add(Query<IotObservationMongoDbContainer>.EQ(x => x.PropertyPid, query.PropertyId));

            var newestFirst = observations.Find(new QueryBuilder<IotObservationMongoDbContainer>().And(observationsQuery)).SetSortOrder(SortBy.Descending("ResultTime"));

            // This returns the ResultTime of the newest observation for the device and property,
            // or DateTime.MinValue if there is none.
            return newestFirst.Select(x => x.ResultTime).Take(1).FirstOrDefault();
        }

        /// <summary>
        /// Rewrites each observation's PhenomenonTime and ResultTime by parsing and reformatting
        /// them, so all times in the entity share one string format. Entities without properties
        /// and properties without observations are left as they are.
        /// </summary>
        static void FixForDateFormat(IotEntity result)
        {
            if (result.Properties != null)
            {
                foreach (var iotProperty in result.Properties)
                {
                    if (iotProperty.Observations != null)
                    {
                        foreach (var observation in iotProperty.Observations)
                        {
                            observation.PhenomenonTime = observation.PhenomenonTime.ToLsTime().ToLsString();
                            observation.ResultTime = observation.ResultTime.ToLsTime().ToLsString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works out a position for the entity and stores it as a GeoJSON point. The first property
        /// whose TypeOf contains almanac:location gives its first observation value; a geo:point
        /// meta, when present, replaces it. Any failure, such as a null property list, a value with
        /// no space or a number that does not parse, is written to the console and the entity is
        /// left unchanged.
        /// </summary>
        private void UpdateGeoInfo(MongoCollection<IotEntity> iotentities, IotEntity state)
        {
            try
            {
                string gpsPos = null;

                var almanacProp = state.Properties.Where(p => p.TypeOf.Contains("almanac:location")).FirstOrDefault();
                if (almanacProp != null)
                {
                    gpsPos = almanacProp.Observations.Any() ? almanacProp.Observations.FirstOrDefault().Value : null;
                }

                if (state.Metas != null)
                {
                    if (state.Metas.Where(m => "geo:point".Equals(m.property)).Any())
                    {
                        gpsPos = state.Metas.Where(m => "geo:point".Equals(m.property)).FirstOrDefault().Value;
                    }
                }

                if (gpsPos != null)
                {
                    // The position is "lat lon" separated by a space. Each part is normalised so
                    // double.Parse works in the current culture. For example, "12.500" becomes
                    // "12.5" and "12.000" becomes "12"; a whole number such as "10" keeps its zeros.
                    var lat = gpsPos.Split(' ')[0];
                    var latNoZero = lat.IndexOfAny(new[] { '.', ',' }) < 0 ? lat : lat.TrimEnd(new char[] { '0' });
                    var localLat = latNoZero.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                        .Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                    var latNoComma = localLat.TrimEnd(new char[] { '.' });
                    var latitudeText = latNoComma.TrimEnd(new char[] { ',' });

                    var lon = gpsPos.Split(' ')[1];
                    var lonNoZero = lon.IndexOfAny(new[] { '.', ',' }) < 0 ? lon : lon.TrimEnd(new char[] { '0' });
                    var localLon = lonNoZero.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                                .Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                    var lonNoComma = localLon.TrimEnd(new char[] { '.' });
                    var longitudeText = lonNoComma.TrimEnd(new char[] { ',' });

                    double longitude = double.Parse(longitudeText);
                    double latitude = double.Parse(latitudeText);

                    // GeoJSON coordinates go longitude first, so the parsed values are passed in
                    // reverse of the lat lon text; the document matched by Pid gets its
                    // iotEntityPosition field set.
                    iotentities.Update(Query<IotEntity>.EQ(x => x.Pid, state.Pid), Update.Set(
                        "iotEntityPosition", new GeoJsonPoint<GeoJson2DGeographicCoordinates>(new GeoJson2DGeographicCoordinates(longitude, latitude)).ToBsonDocument()));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("GeoPoint update failed {0}", e.Message);
            }
        }

        /// <summary>
        /// Builds the reply from the data stream document only, using its one stored time for both
        /// PhenomenonTime and ResultTime. Returns null for an unknown stream, since GetDatastream
        /// then gives a new document without a last observation.
        /// </summary>
        public IotStateObservation GetLastObservation(string datastreamId)
        {
            IotStateObservation lastObservation = null;
            MongoDbDatastream d = GetDatastream(datastreamId);

            if (d != null && d.LastObservation != null)
            {
                lastObservation = new IotStateObservation()
                {
                    IotPropertyId = datastreamId,
                    Value = d.LastObservation.ResultValue,
                    PhenomenonTime = d.LastObservation.Time.ToLsString(),
                    ResultTime = d.LastObservation.Time.ToLsString()
                };
            }

            return lastObservation;
        }

        public void StoreObservations(List<IotStateObservation> list)
        {
            // Observations are keyed by the calendar year and day of their PhenomenonTime; for
            // example, times at 23:59 and 00:01 of the next day fall in two groups and so go into
            // two collections.
            var dayGroups = list.GroupBy(o => { DateTime time = o.PhenomenonTime.ToLsTime(); return new { Year = time.Year, Day = time.DayOfYear }; });

            // Days are written one after the other, oldest first, since each day updates the same
            // data stream documents; different data streams of a day are written in parallel.
            foreach (var dayGroup in dayGroups.OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Day))
            {
                var year = dayGroup.Key.Year;
                var day = dayGroup.Key.Day;
                List<IotStateObservation> dayObservations = dayGroup.ToList();

                // Fetches or creates that day's collection with its index before the parallel
                // writes use it.
                var wideTableCollection = GetWideTableCollection(year, day);

                var groups = dayObservations.GroupBy(g => g.IotPropertyId);

                // Each task handles one IotPropertyId, so no two tasks load or save the same data
                // stream document.
                Parallel.ForEach(groups, datastreamObservations =>
                {
                    StoreObservationsForDatastream(wideTableCollection, datastreamObservations.ToList());
                });
            }
        }

        /// <summary>
        /// Appends one data stream's observations for one day into wide-table rows. It loads the
        /// stream document, drops observations not newer than its last one, continues the row named
        /// by LastRowId when it is in this day's collection and otherwise starts a new row, then
        /// fills rows in batches that fit the free slots, saving row and stream after each batch.
        /// </summary>
        private void StoreObservationsForDatastream(MongoCollection<MongoDbWideTableRow> wideTableCollection, List<IotStateObservation> list)
        {
            var firstObservation = list.FirstOrDefault();
            // list is a non-empty group from StoreObservations, so the first observation exists;
            // an unknown stream comes back as a new unsaved document.
            MongoDbDatastream datastream = GetDatastream(firstObservation.IotPropertyId);

            // For example, with a last observation at 10:00, new observations at 09:59 and 10:00
            // are dropped and one at 10:01 is kept; the sort then puts the kept ones in time
            // order.
            var lastInsertedTime = datastream.LastObservation == null ? DateTime.MinValue : datastream.LastObservation.Time;

            // all observations later than the latest
            var observations = list.Select(o => new MongoDbObservation() { ResultValue = o.Value, Time = o.PhenomenonTime.ToLsTime(),
                SensorId = o.SensorId, Id = o.Id }).Where(o => o.Time > lastInsertedTime).OrderBy(o => o.Time).ToList();
            // Nothing newer than the data stream's last observation: nothing to store.
            if (observations.Count == 0) return;

            // row to store into
            var row = GetWideTableRow(wideTableCollection, datastream);

            // A null row means LastRowId is empty or points into another day's collection, so the
            // stream starts a fresh row here and its fill count restarts at zero.
            if(row == null)
            {
                row = CreateWideTableRow(datastream);
                
                // fields reset since these are not included in observations part of the rows
                datastream.LastRowId = row._id.ToString();
                datastream.LastRowSegment = 0;
            }

            // fix start and end time for new rows
            if (row.StartOfRow == DateTime.MinValue)
            {
                // Only a row that has never been written still has StartOfRow at MinValue; it
                // takes the time of the first new observation.
                row.StartOfRow = observations.FirstOrDefault().Time;
                datastream.LastRowId = row._id.ToString();
            }

            // LastRowSegment counts the slots already filled, so this is the number still free in
            // the current row.
            int rowCapacity = Math.Max(0, TABLEROWLENGTH - datastream.LastRowSegment);
            // no capacity left => start a new row
            if (rowCapacity == 0)
            {
                // The full row is closed with EndOfRow set to the last stored time and saved, and
                // the stream now points to an empty row.
                row = StartNewWideTableRow(wideTableCollection, datastream, row);
                // fix start of row
                row.StartOfRow = observations.FirstOrDefault().Time;

                rowCapacity = Math.Max(0, TABLEROWLENGTH - datastream.LastRowSegment);
            }

            // The first batch fits the free slots and the rest waits for later rows. For example,
            // with 498 slots filled and 5 new observations, 2 go here and 3 stay in wideTableRest.
            var wideTableCandidates = observations.Take(Math.Min(rowCapacity, list.Count)).ToList();
            var wideTableRest = observations.Skip(Math.Min(rowCapacity, list.Count)).ToList();

            while (wideTableCandidates.Count() > 0)
            {
                // Keeps the filled slots and appends the batch, so the stored array holds only
                // real observations; a new row's placeholders are dropped on its first write
                // because LastRowSegment is 0 then.
                row.Observations = row.Observations.Take(datastream.LastRowSegment).Concat(wideTableCandidates).ToArray();
                
                // udpate endtime for row
                var lastObservation = row.Observations.LastOrDefault();
                row.EndOfRow = lastObservation.Time;
                // The stream advances to the newest stored observation and its fill count grows by
                // the batch size; in the example LastRowSegment goes from 498 to 500.
                datastream.LastObservation = lastObservation;
                datastream.LastRowSegment += wideTableCandidates.Count;

                // Row and stream are saved after every batch, so the next call finds the stream in
                // step with the stored row.
                SaveWideTableRow(wideTableCollection, row);
                SaveDatastream(datastream);

                // A new row is opened only when the current one is full and observations remain;
                // in the example the 3 left start a fresh row whose StartOfRow is the first of
                // them.
                if (datastream.LastRowSegment >= TABLEROWLENGTH && wideTableRest.Count > 0)
                {
                    //start new wide table row
                    row = StartNewWideTableRow(wideTableCollection, datastream, row);
                    row.StartOfRow = wideTableRest.FirstOrDefault().Time;
                }

                // more observations to insert, work in batches of up to 500 observations
                rowCapacity = Math.Max(0, TABLEROWLENGTH - datastream.LastRowSegment);
                // In the example capacity is now 500, so all 3 form the next batch and the rest is
                // empty; the loop ends once a batch comes out empty.
                wideTableCandidates = wideTableRest.Take(Math.Min(rowCapacity, wideTableRest.Count())).ToList();
                wideTableRest = wideTableRest.Skip(Math.Min(rowCapacity, wideTableRest.Count())).ToList();
            }
        }

        /// <summary>
        /// Closes the given row with the stream's last observation time as EndOfRow, saves it, and
        /// returns a new unsaved row that the stream now points to with no slots filled. The
        /// stream's LastObservation must be set.
        /// </summary>
        private MongoDbWideTableRow StartNewWideTableRow(MongoCollection<MongoDbWideTableRow> wideTableCollection, MongoDbDatastream datastream, MongoDbWideTableRow row)
        {
            row.EndOfRow = datastream.LastObservation.Time;
            SaveWideTableRow(wideTableCollection, row);

            row = CreateWideTableRow(datastream);

            // fields reset since these are not included in observations part of the rows
            datastream.LastRowId = row._id.ToString();
            datastream.LastRowSegment = 0;
            return row;
        }

        private void SaveWideTableRow(MongoCollection<MongoDbWideTableRow> wideTableCollection, MongoDbWideTableRow row)
        {
            // Save inserts the row or replaces the stored one with the same _id.
            wideTableCollection.Save(row);
        }

        /// <summary>
        /// Looks the row up by the ObjectId in LastRowId within the given day's collection only;
        /// returns null when the stream has no row id or the row lives in another day's collection.
        /// </summary>
        private MongoDbWideTableRow GetWideTableRow(MongoCollection<MongoDbWideTableRow> wideTableCollection, MongoDbDatastream datastream)
        {
            MongoDbWideTableRow row = null;
            
            if(datastream != null && !string.IsNullOrEmpty(datastream.LastRowId))
            {
                row = wideTableCollection.FindOneById(ObjectId.Parse(datastream.LastRowId));
            }

            return row;
        }

        private static string GetWideTableCollectionName(int year, int dayOfYear)
        {
            // The name is widetable, the year and the day of year joined by underscores, so day 7
            // gives a name ending in _7 with no leading zero; GetCollectionsToArchive parses the
            // two numbers back.
            return string.Format("widetable_{0}_{1}", year, dayOfYear);
        }

        /// <summary>
        /// Returns null for a day with no collection, so a query does not create an empty
        /// collection and index as GetWideTableCollection would.
        /// </summary>
        private MongoCollection<MongoDbWideTableRow> GetWideTableCollectionForQuery(int year, int dayOfYear)
        {
            var collectionName = GetWideTableCollectionName(year, dayOfYear);

            if (database.CollectionExists(collectionName))
            {
                return GetWideTableCollection(year, dayOfYear);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// An existing collection is returned as is; otherwise the compound index on DataStreamId,
        /// EndOfRow and StartOfRow, all descending, is created for the row lookups by stream and
        /// time range.
        /// </summary>
        private MongoCollection<MongoDbWideTableRow> GetWideTableCollection(int year, int dayOfYear)
        {
            var collectionName = GetWideTableCollectionName(year, dayOfYear);

            if (database.CollectionExists(collectionName))
            {
                return database.GetCollection<MongoDbWideTableRow>(collectionName);
            }

            var wideTableCollection = database.GetCollection<MongoDbWideTableRow>(collectionName);

            //DatastreamId,  EndOfRow desc, StartOfRow desc
            var wideTableIndKeys = new IndexKeysBuilder();
            wideTableIndKeys.Descending("DataStreamId");
            wideTableIndKeys.Descending("EndOfRow");
            wideTableIndKeys.Descending("StartOfRow");

            var wideTableIndexOptions = new IndexOptionsBuilder();
            wideTableIndexOptions = wideTableIndexOptions.SetSparse(true).SetUnique(false);

            if (!wideTableCollection.IndexExists(wideTableIndKeys))
            {
                wideTableCollection.CreateIndex(wideTableIndKeys, wideTableIndexOptions);
            }

            return wideTableCollection;
        }

        /// <summary>
        /// Builds an unsaved row for the stream with a new ObjectId, StartOfRow at MinValue to mark
        /// it unwritten, EndOfRow at MaxValue so an open row matches any EndOfRow-at-or-after
        /// query, and 500 placeholder observations whose Time is MaxValue.
        /// </summary>
        private static MongoDbWideTableRow CreateWideTableRow(MongoDbDatastream datastream)
        {
            var newRow = new MongoDbWideTableRow()
            {
                _id = ObjectId.GenerateNewId(),
                DataStreamId = datastream.DataStreamId,
                Observations = new MongoDbObservation[TABLEROWLENGTH],
                EndOfRow = DateTime.MaxValue,
                StartOfRow = DateTime.MinValue
            };

            // Select replaces the null array entries with separate placeholder objects.
            newRow.Observations = newRow.Observations.Select(empty => new MongoDbObservation()
            {
                FeatureOfInterestId = string.Empty,
                SensorId = string.Empty,
                Time = DateTime.MaxValue,
                ResultValue = string.Empty
            }).ToArray();

            return newRow;
        }

        private void SaveDatastream(MongoDbDatastream datastream)
        {
            var datastreamWriteCollection = database.GetCollection<MongoDbDatastream>("datastreams");
            datastreamWriteCollection.Save(datastream);
        }

        /// <summary>
        /// Returns the stored document or, for an unknown id, a new one with no row and no last
        /// observation that is only stored once SaveDatastream runs.
        /// </summary>
        private MongoDbDatastream GetDatastream(string datastreamId)
        {
            var datastreamCollection = database.GetCollection<MongoDbDatastream>("datastreams");

            var datastream = datastreamCollection.FindOne(Query<MongoDbDatastream>.EQ(d => d.DataStreamId, datastreamId));

            if (datastream == null)
            {
                datastream = new MongoDbDatastream()
                {
                    DataStreamId = datastreamId,
                    // start inserting in the beginning of the an empty row
                    LastRowSegment = 0
                };
            }

            return datastream;
        }

        /// <summary>
        /// Reads each data stream's last observation rather than the wide tables. Only the
        /// PropertyId filter runs in the database; the time window, newest-first sort and paging
        /// run in memory over the cursor, with After inclusive and Before exclusive.
        /// </summary>
        public List<IotStateObservation> QueryLatestObservations(ObservationsQuery query)
        {
            var datastreamCollection = database.GetCollection<MongoDbDatastream>("datastreams");

            List<IMongoQuery> queries = new List<IMongoQuery>();
            if (!string.IsNullOrEmpty(query.PropertyId))
            {
                queries.Add(Query<MongoDbDatastream>.EQ(x => x.DataStreamId, query.PropertyId));
            }
            var datastreamCursor = datastreamCollection.Find(new QueryBuilder<MongoDbDatastream>().And(queries));

            var ret = datastreamCursor.
                    Where(d => d.LastObservation.Time >= query.After.ToUniversalTime() && d.LastObservation.Time < query.Before.ToUniversalTime())
                    .Select(i => new IotStateObservation
                    {
                        IotPropertyId = i.DataStreamId,
                        Value = i.LastObservation.ResultValue,
                        PhenomenonTime = i.LastObservation.Time.ToLsString(),
                        ResultTime = i.LastObservation.Time.ToLsString(),
                        SensorId = i.LastObservation.SensorId,
                        IotEntityId = i.LastObservation.FeatureOfInterestId
                    });

            // Sorting is on the formatted PhenomenonTime string, after which Skip and Take page
            // the result.
            return ret.OrderByDescending(o => o.PhenomenonTime).Skip(query.Skip).Take(query.Take).ToList();
        }

        /// <summary>
        /// Unset After and Before default to five years before and after now, and the query object
        /// itself is changed. Matches from all days are merged, sorted newest first by
        /// PhenomenonTime and cut to Take; Skip is not applied here.
        /// </summary>
        public List<IotStateObservation> QueryHistoricalObservations(ObservationsQuery query)
        {
            var resultBag = new ConcurrentBag<List<IotStateObservation>>();

            query.After = query.After == default(DateTime) ? DateTime.UtcNow.AddYears(-5) : query.After;
            query.Before = query.Before == default(DateTime) ? DateTime.UtcNow.AddYears(5) : query.Before;

            // Every day from the day of After to the day of Before has its collection searched.
            // For example, After on the 1st at 23:00 and Before on the 2nd at 01:00 check both days.
            var dayCount = (query.Before.Date - query.After.Date).Days + 1;
            Parallel.For(0, dayCount, d =>
            {
                // AddDays keeps After's time of day, but only Year and DayOfYear are used, so just
                // the day counts.
                var queryDay = query.After.AddDays(d);
                var wideTableCollection = GetWideTableCollectionForQuery(queryDay.Year, queryDay.DayOfYear);
                if (wideTableCollection != null)
                {
                    // ToList runs the lazy day query inside this task, so collections are read in
                    // parallel, and the ConcurrentBag gathers the per-day lists across threads.
                    var bagItem = QueryHistoricalObservationsInCollection(query, wideTableCollection);
                    resultBag.Add(bagItem.ToList());
                }
            });
            return resultBag.SelectMany(bagItem => bagItem).OrderByDescending(o => o.PhenomenonTime).Take(query.Take).ToList();
        }

        /// <summary>
        /// Selects rows of the data stream, or of every stream when PropertyId is empty, that
        /// overlap the window: EndOfRow at or after After and StartOfRow before Before. It then
        /// keeps observations with After &lt;= Time &lt; Before. For example, a row spanning 09:00
        /// to 11:00 matches a 10:00 to 12:00 window, and only its observations from 10:00 on are
        /// returned. The result is lazy and reads the cursor when enumerated.
        /// </summary>
        private static IEnumerable<IotStateObservation> QueryHistoricalObservationsInCollection(ObservationsQuery query, MongoCollection<MongoDbWideTableRow> wideTableCollection)
        {
            // filter by Datastream.Id and time range
            List<IMongoQuery> queries = new List<IMongoQuery>();
            if (!string.IsNullOrEmpty(query.PropertyId))
            {
                queries.Add(Query<MongoDbWideTableRow>.EQ(x => x.DataStreamId, query.PropertyId));
            }
            queries.Add(Query<MongoDbWideTableRow>.GTE(x => x.EndOfRow, query.After.ToUniversalTime()));
            if (query.Before != default(DateTime))
            {
                queries.Add(Query<MongoDbWideTableRow>.LT(x => x.StartOfRow, query.Before.ToUniversalTime()));
            }
            else
            {
                // An unset Before leaves rows unbounded above; QueryHistoricalObservations always
                // sets Before first, so it does not reach this branch. Placeholder slots with Time
                // MaxValue still fail the Time < Before test.
                query.Before = DateTime.MaxValue;
            }
            
            var wideTableCursor = wideTableCollection.Find(new QueryBuilder<MongoDbWideTableRow>().And(queries));

            var observations = wideTableCursor
                    .SelectMany(o => o.Observations
                        .Where(x => x.Time >= query.After.ToUniversalTime() && x.Time < query.Before.ToUniversalTime())
                        .Select(i => new IotStateObservation
                        {
                            IotPropertyId = o.DataStreamId,
                            Value = i.ResultValue,
                            PhenomenonTime = i.Time.ToLsString(),
                            ResultTime = i.Time.ToLsString(),
                            Id = i.Id,
                            SensorId = i.SensorId
                        }));
            return observations;
        }

        /// <summary>
        /// Returns at most one property when DataStreamId is given, found by exact id. Otherwise
        /// DeviceIdLike is escaped and matched case-insensitively anywhere in the id, so a.b
        /// matches only a literal a.b. Skip and Take page the ids.
        /// </summary>
        public List<IotProperty> QueryProperties(DeviceQuery query)
        {
            var datastreamCollection = database.GetCollection<MongoDbDatastream>("datastreams");
            if (!string.IsNullOrEmpty(query.DataStreamId)) {
                // the data stream identified by id
                var datastream = datastreamCollection.FindOne(Query<MongoDbDatastream>.EQ(d => d.DataStreamId, query.DataStreamId));
                if (datastream != null) {
                    return new List<IotProperty>() {
                        new IotProperty{Id = datastream.DataStreamId}};
                } else {
                    return new List<IotProperty>();
                }
            }

            List<IMongoQuery> queries = new List<IMongoQuery>();
            if (!string.IsNullOrEmpty(query.DeviceIdLike))
            {
                queries.Add(Query<MongoDbDatastream>.Matches(x => x.DataStreamId, new BsonRegularExpression(Regex.Escape(query.DeviceIdLike), "i")));
            }
            var datastreamCursor = datastreamCollection.Find(new QueryBuilder<MongoDbDatastream>().And(queries));

            var ret = datastreamCursor
                    .Select(p => new IotProperty { Id = p.DataStreamId });

            return ret.Skip(query.Skip).Take(query.Take).ToList();
        }

        internal void DropCollection(string collectionName)
        {
            // Drops the named collection with all its documents.
            database.GetCollection(collectionName).Drop();
        }

        /// <summary>
        /// Picks the day collections strictly before the day of archiveBefore. For example, with
        /// archiveBefore on day 45 of a year, day 44 of that year and any day of earlier years
        /// qualify, while day 45 does not. Names are split on underscores, so a name starting with
        /// widetable that lacks two numeric parts makes the parse throw.
        /// </summary>
        internal List<string> GetCollectionsToArchive(DateTime archiveBefore)
        {
            var year = archiveBefore.Year;
            var day = archiveBefore.DayOfYear;
            var collections = database.GetCollectionNames().Where(cn => cn.StartsWith("widetable"));
            var before = collections.Where(cn => {
                var parts = cn.Split(new char[] {'_'}, StringSplitOptions.RemoveEmptyEntries);
                var collectionYear = int.Parse(parts[1]);
                var collectionDay = int.Parse(parts[2]);
                return collectionYear < year || (collectionYear == year && collectionDay < day);
                }).ToList();

            return before;
        }
    }
}
