/*
 * Stores IoT state observations in Azure Table storage and reads them back. StoreObservations
 * writes each reading as one row in a narrow observations table. It also packs the readings into
 * "wide" rows, each holding many readings as tick offsets from the row's start time. A per-stream
 * META row records which wide row is being filled, and a single latest-value row per stream is
 * refreshed when a newer reading arrives. Table references are cached in fields on first use, and
 * each table is created if absent. The readers turn a DeviceQuery into a filter string, map the
 * returned entities back into observations and sort them by phenomenon time.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using IoT;

namespace StorageManagerAzureTableStore
{
    /// <summary>
    /// The cached table fields are filled on first use without any locking, and every method reads
    /// or fills them through the getters below.
    /// </summary>
    public class AzureTableProxySingleTable
    {
        /// <summary>
        /// Created once in the constructor and shared by every table getter.
        /// </summary>
        private CloudTableClient tableClient;
        /// <summary>
        /// Each cached reference stays null until its getter first runs.
        /// </summary>
        private CloudTable observationsTable;
        private CloudTable wideObservationsTable;
        private CloudTable currentTable;
        private CloudTable datastreamTable;

        /// <summary>
        /// CloudStorageAccount.Parse throws if the "StorageConnectionString" setting is missing or
        /// is not a valid connection string. No table is contacted here; the first service call
        /// happens in a getter.
        /// </summary>
        public AzureTableProxySingleTable()
        {
            // Retrieve the storage account from the connection string.  
            CloudStorageAccount storageAccount = CloudStorageAccount.Parse(ConfigurationManager.AppSettings["StorageConnectionString"]);

            // Create the table client.
            tableClient = storageAccount.CreateCloudTableClient();
        }


        /// <summary>
        /// The first call builds the reference and issues CreateIfNotExists, which is a round trip
        /// to the service. Later calls return the cached reference without checking again.
        /// </summary>
        private CloudTable GetObservationTable()
        {
            if (observationsTable == null)
            {
                observationsTable = tableClient.GetTableReference("iotobservationstime");
                observationsTable.CreateIfNotExists();
            }
            return observationsTable;
        }

        /// <summary>
        /// Same lazy pattern. This table holds the wide data rows and also the META pointer rows.
        /// </summary>
        private CloudTable GetWideObservationTable()
        {
            if (wideObservationsTable == null)
            {
                wideObservationsTable = tableClient.GetTableReference("iotwideobservationstime");
                wideObservationsTable.CreateIfNotExists();
            }
            return wideObservationsTable;
        }

        /// <summary>
        /// Unlike the other getters, this one builds a fresh per-stream reference and calls
        /// CreateIfNotExists on every call.
        /// </summary>
        private CloudTable GetObservationTable(string datastreamId)
        {
            CloudTable t = tableClient.GetTableReference("iotobservationstimeX" + datastreamId);
            t.CreateIfNotExists();
            return t;
        }


        /// <summary>
        /// Holds one row per stream, with the stream id as both PartitionKey and RowKey.
        /// </summary>
        private CloudTable GetCurrentTable()
        {
            if (currentTable == null)
            {
                currentTable = tableClient.GetTableReference("iotlatestobservations");
                currentTable.CreateIfNotExists();
            }
            return currentTable;
        }

        /// <summary>
        /// Registry of known streams, one empty row per stream id.
        /// </summary>
        private CloudTable GetDataStreamTable()
        {
            if (datastreamTable == null)
            {
                datastreamTable = tableClient.GetTableReference("iotdatastream");
                datastreamTable.CreateIfNotExists();
            }
            return datastreamTable;
        }



        /// <summary>
        /// Returns before touching any table when the list is empty. The latest stored time is read
        /// first, so the later comparison uses the state from before this call. All narrow and wide
        /// rows written here share dataStreamId as their partition.
        /// </summary>
        public void StoreObservations(string dataStreamId, string entityPid, string propertyPid, List<IotStateObservation> observationsTotal)
        {
        

            // Azure table batches accept at most 100 operations, all in one partition, which this
            // slicing respects.
            int BatchSize = 100;
            if (observationsTotal.Count == 0) return;

            DateTime currentObservationTime = GetCurrentObservationTime(dataStreamId);

                CloudTable observationsTable = GetObservationTable();
                // The sort orders by the PhenomenonTime string, so the order is chronological only
                // as far as that string format sorts that way. Ascending order lets wide rows fill
                // forward and avoids the rollover triggered by a reading earlier than the row
                // start.
                observationsTotal = observationsTotal.OrderBy(s => s.PhenomenonTime).ToList();

                CloudTable wideTable = GetWideObservationTable();
                // This is an empty string when no META row exists. GetWideTable then finds
                // nothing, and a new wide row is started.
                string latestWideTableRowKey = GetLatestWideTableRowKey(dataStreamId);
                // The entity is loaded or created on the first StoreInWideTable call, then carried
                // by ref across every reading and batch.
                DynamicTableEntity latestWideTable = null;

                int index = 0;
                while (index < observationsTotal.Count)
                {
                    // Example: 250 readings give slices of 100, 100 and 50, starting at index 0,
                    // 100 and 200.
                    List<IotStateObservation> observations = observationsTotal.Skip(index).Take(BatchSize).ToList();
                    TableBatchOperation tableBatchOperation = new TableBatchOperation();
                    for (int i = 0; i < observations.Count; i++)
                    {

                        
                        IotStateObservation state = observations[i];
                        DynamicTableEntity tableEntity = new DynamicTableEntity();
                        tableEntity.ETag = "*";
                        tableEntity.PartitionKey = dataStreamId;
                        // The key begins with the phenomenon time, so the query's RowKey bounds
                        // can act on it. The index i restarts at 0 in each slice. Because the
                        // write is InsertOrReplace, a later reading with the same times at the
                        // same position overwrites the earlier row.
                        tableEntity.RowKey = state.PhenomenonTime + "_" + state.ResultTime + "_" + i;
                        tableEntity["EntityId"] = new EntityProperty(entityPid);
                        tableEntity["PropertyId"] = new EntityProperty(propertyPid);
                        tableEntity["Value"] = new EntityProperty(state.Value);
                        // ToLsTime turns the time string into the DateTime stored as a typed
                        // property, which GetCurrentObservationTime reads back.
                        tableEntity["PhenomenonTime"] = new EntityProperty(state.PhenomenonTime.ToLsTime());
                        tableEntity["ResultTime"] = new EntityProperty(state.ResultTime.ToLsTime());
                        // Each key-value pair becomes its own column prefixed "_KVP_", which the
                        // readers strip with Substring(5).
                        if (state.KeyValues != null && state.KeyValues.Count > 0)
                        {
                            foreach (IotKeyedValue kvp in state.KeyValues)
                            {
                                tableEntity["_KVP_" + kvp.Key] = new EntityProperty(kvp.Value);
                            }
                        }
                        tableBatchOperation.InsertOrReplace(tableEntity);

                        // The wide row is updated reading by reading in sorted order. If the row
                        // rolls over, StoreInWideTable writes it out at that point.
                        StoreInWideTable(dataStreamId, state.PhenomenonTime, state.Value, ref latestWideTableRowKey, ref latestWideTable);
                    }
                    // Each batch is atomic, but batches are independent, so if one throws, the
                    // earlier slices stay stored and the later ones are not written.
                    observationsTable.ExecuteBatch(tableBatchOperation);
                    index += BatchSize;
                }
                // Inside the loop the wide row in progress is only written when it rolls over, so
                // it is saved here, together with the pointer that names it.
                StoreWideTableData(dataStreamId, latestWideTableRowKey);
                wideTable.Execute(TableOperation.InsertOrReplace(latestWideTable));


                // The list is non-empty here, so this is never null. It is the reading with the
                // greatest PhenomenonTime string.
                IotStateObservation latestObs = observationsTotal.OrderByDescending(o => o.PhenomenonTime).FirstOrDefault();
                CloudTable currentTable = GetCurrentTable();
                TableBatchOperation tableBatchOper = new TableBatchOperation();
                // The latest row is replaced only when this reading is strictly newer. Example:
                // stored 10:00, incoming 09:59, so nothing is written. With no stored row the
                // comparison is against DateTime.MinValue.
                if (latestObs.PhenomenonTime.ToLsTime() > currentObservationTime)
                {
                    DynamicTableEntity tableEntity = new DynamicTableEntity();
                    tableEntity.ETag = "*";
                    tableEntity.PartitionKey = dataStreamId;
                    // Both keys are the stream id, so each stream keeps a single latest row that
                    // later writes replace.
                    tableEntity.RowKey = dataStreamId;
                    tableEntity["EntityId"] = new EntityProperty(entityPid);
                    tableEntity["PropertyId"] = new EntityProperty(propertyPid);
                    tableEntity["Value"] = new EntityProperty(latestObs.Value);
                    tableEntity["PhenomenonTime"] = new EntityProperty(latestObs.PhenomenonTime.ToLsTime());
                    tableEntity["ResultTime"] = new EntityProperty(latestObs.ResultTime.ToLsTime());
                    if (latestObs.KeyValues != null && latestObs.KeyValues.Count > 0)
                    {
                        foreach (IotKeyedValue kvp in latestObs.KeyValues)
                        {
                            tableEntity["_KVP_" + kvp.Key] = new EntityProperty(kvp.Value);
                        }
                    }
                    tableBatchOper.InsertOrReplace(tableEntity);
                    currentTable.ExecuteBatch(tableBatchOper);
                }
        }

        /// <summary>
        /// Wide rows are keyed by the phenomenon time of their first reading. Each reading becomes
        /// a property named "O" plus its tick offset from that time, and the LastRowKey property
        /// links each row to the row before it.
        /// </summary>
        private void StoreInWideTable(string dataStreamId, string phenomenonTime, string theValue, ref string latestWideTableRowKey, ref DynamicTableEntity latestWideTable)
        {
            // The lookup runs only while nothing is held in memory; afterwards the caller's ref
            // carries the entity.
            if (latestWideTable == null)
            {
                latestWideTable = GetWideTable(dataStreamId, latestWideTableRowKey);
                if (latestWideTable == null)
                {
                    // A row started here has no predecessor, so it records its own key as
                    // LastRowKey.
                    latestWideTableRowKey = GenerateWideTableRowKey(dataStreamId, phenomenonTime);
                    latestWideTable = new DynamicTableEntity() { ETag = "*", PartitionKey = dataStreamId, RowKey = latestWideTableRowKey };
                    latestWideTable["LastRowKey"] = new EntityProperty(latestWideTableRowKey);
                }
            }
            // A table entity can hold at most 252 custom properties. Rolling over after 240 leaves
            // headroom for LastRowKey and the reading added below. A full row, or one that starts
            // after the reading, is written out together with its pointer before a new row is
            // started, so offsets are never negative.
            if (latestWideTable.Properties.Count > 240 || System.DateTime.Parse(phenomenonTime) < System.DateTime.Parse(latestWideTable.RowKey))
            {
                CloudTable wideTable = GetWideObservationTable();
                StoreWideTableData(dataStreamId, latestWideTableRowKey);
                wideTable.Execute(TableOperation.InsertOrReplace(latestWideTable));
                // The old key is kept so the new row's LastRowKey points back to the row just
                // saved, forming a backward chain.
                string lastRowKey = latestWideTableRowKey;
                latestWideTableRowKey = GenerateWideTableRowKey(dataStreamId, phenomenonTime);
                latestWideTable = new DynamicTableEntity() { ETag = "*", PartitionKey = dataStreamId, RowKey = latestWideTableRowKey };
                latestWideTable["LastRowKey"] = new EntityProperty(lastRowKey);
            }

            // DateTime.Parse uses the current culture, so row keys and reading times must be in a
            // format it accepts. Example: row key 10:00:00 and reading 10:00:01.5 give 15,000,000
            // ticks, stored as "O15000000". A second reading with the same offset overwrites the
            // first.
            System.DateTime rowKeyTime = System.DateTime.Parse(latestWideTable.RowKey);
            long tickDiff = System.DateTime.Parse(phenomenonTime).Subtract(rowKeyTime).Ticks;
            latestWideTable["O" + tickDiff.ToString()] = new EntityProperty(theValue);


        }

        /// <summary>
        /// Returns the phenomenon time string unchanged, and dataStreamId is not used, so a wide
        /// row's key is its start time.
        /// </summary>
        private string GenerateWideTableRowKey(string dataStreamId, string phenomenonTime)
        {
            return phenomenonTime;
        }


        /// <summary>
        /// Point lookup on both keys. It returns null when no row matches, including when the key
        /// is empty.
        /// </summary>
        private DynamicTableEntity GetWideTable(string dataStreamId, string latestWideTableRowKey)
        {
            CloudTable table = GetWideObservationTable();
            TableQuery query = new TableQuery().Where(
                TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, dataStreamId), "and",
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, latestWideTableRowKey)));
            IEnumerable<DynamicTableEntity> entities = table.ExecuteQuery(query);
            return entities.FirstOrDefault();
        }


        /// <summary>
        /// Reads the pointer from the META row and returns an empty string when the stream has no
        /// META row yet.
        /// </summary>
        private string GetLatestWideTableRowKey (string dataStreamId)
        {
            DynamicTableEntity latestWideData = GetWideTableData(dataStreamId);
            if (latestWideData == null)
            {
                return string.Empty;
            }
            else
            {
                return latestWideData["latestWideTableRowKey"].StringValue;
            }
        }


        /// <summary>
        /// Returns the stored PhenomenonTime, or DateTime.MinValue when there is no row, no such
        /// property, or the property holds no DateTime. Returning MinValue lets the caller's
        /// newer-than test pass for any real time.
        /// </summary>
        private DateTime GetCurrentObservationTime(string dataStreamId)
        {
            CloudTable table = GetCurrentTable();
            TableQuery query = new TableQuery().Where(
                TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, dataStreamId), "and",
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, dataStreamId)));
            IEnumerable<DynamicTableEntity> entities = table.ExecuteQuery(query);
            if (entities.Count() > 0)
            {
                DynamicTableEntity latestObservation = entities.FirstOrDefault();
                if (latestObservation != null)
                {
                    if (latestObservation.Properties.Keys.Contains("PhenomenonTime"))
                    {
                        // The DateTime accessor is nullable and is null when the property is not
                        // of DateTime type.
                        if (latestObservation.Properties["PhenomenonTime"].DateTime != null)
                        {
                            return latestObservation.Properties["PhenomenonTime"].DateTime.Value;
                        }
                    }
                }
            }

            return DateTime.MinValue;
        }


        /// <summary>
        /// Rows are grouped by EntityId and then by PropertyId. Each observation's IotPropertyId is
        /// filled from PartitionKey, which holds the data stream id.
        /// </summary>
        public List<IotEntity> ListEntityObservations (DeviceQuery query)
        {
            CloudTable table = GetObservationTable();
            TableQuery<DynamicTableEntity> projectionQuery = GenerateTableQuery(query);
            IEnumerable<DynamicTableEntity> entities = table.ExecuteQuery(projectionQuery);

            // Example: rows with EntityId A, A, B and PropertyId p, q, p give entity A with
            // properties p and q, and entity B with property p.
            List<IotEntity> iotEntities = entities.GroupBy(a => a["EntityId"].StringValue).Select(aG => new IotEntity()
            {
                Pid = aG.Key,
                Properties = aG.GroupBy(b => b["PropertyId"].StringValue).Select(bG => new IotProperty()
                {
                    Id = bG.Key,
                    Observations = bG.Select(ao => new IotStateObservation
                            {
                                Value = ao["Value"].StringValue,
                                PhenomenonTime = ao["PhenomenonTime"].DateTime.Value.ToLsString(),
                                ResultTime = ao["ResultTime"].DateTime.Value.ToLsString(),
                                IotEntityId = ao["EntityId"].StringValue,
                                IotPropertyId = ao.PartitionKey,
                                KeyValues = ao.Properties.Where(kvp => kvp.Key.StartsWith("_KVP_")).Select(k => new IotKeyedValue(k.Key.Substring(5, k.Key.Length - 5), k.Value.StringValue)).ToList()
                            }).ToList()
                }).ToList()
            }).ToList();

            return iotEntities;
        }


        /// <summary>
        /// Returns a flat list. Unlike ListEntityObservations, it leaves IotEntityId unset.
        /// </summary>
        public List<IotStateObservation> ListObservations(DeviceQuery query)
        {
            CloudTable table = GetObservationTable();
            TableQuery<DynamicTableEntity> projectionQuery = GenerateTableQuery(query);
            IEnumerable<DynamicTableEntity> entities = table.ExecuteQuery(projectionQuery);
            var observations = entities.Select(ao => new IotStateObservation
            {
                Value = ao["Value"].StringValue,
                PhenomenonTime = ao["PhenomenonTime"].DateTime.Value.ToLsString(),
                ResultTime = ao["ResultTime"].DateTime.Value.ToLsString(),
                IotPropertyId = ao.PartitionKey,
                KeyValues = ao.Properties.Where(kvp => kvp.Key.StartsWith("_KVP_")).Select(k => new IotKeyedValue(k.Key.Substring(5, k.Key.Length - 5), k.Value.StringValue)).ToList()
            });

            // Sorting happens client side. Take has already limited the rows the server returned,
            // in its partition-key then row-key order, before this sort runs.
            if (query.OrderByAscending)
            {
                observations = observations.OrderBy(x => x.PhenomenonTime);
            }
            else
            {
                observations = observations.OrderByDescending(x => x.PhenomenonTime);
            }
            return observations.ToList();
        }

        /// <summary>
        /// Each id condition assigns finalFilter instead of combining with it. When several are
        /// set, only the last in the order DeviceIdLike, DeviceId, PropertyId, DataStreamId
        /// remains, and the time conditions are then ANDed onto it. With nothing set, the filter
        /// stays empty.
        /// </summary>
        private static TableQuery<DynamicTableEntity> GenerateTableQuery(DeviceQuery query)
        {
            string finalFilter = string.Empty;

            if (!string.IsNullOrEmpty(query.DeviceIdLike))
            {
                // The prefix match becomes a range with the last character incremented. Example:
                // "dev" gives EntityId >= "dev" and < "dew".
                char currentCharacterLast = query.DeviceIdLike[query.DeviceIdLike.Length - 1];
                string last = (query.DeviceIdLike.Substring(0, query.DeviceIdLike.Length - 1)) + (char)(currentCharacterLast + 1);
                finalFilter = TableQuery.CombineFilters(
                                        TableQuery.GenerateFilterCondition("EntityId", QueryComparisons.GreaterThanOrEqual, query.DeviceIdLike), "and",
                                        TableQuery.GenerateFilterCondition("EntityId", QueryComparisons.LessThan, last));
            }

            if (!string.IsNullOrEmpty(query.DeviceId))
            {
                finalFilter = TableQuery.GenerateFilterCondition("EntityId", QueryComparisons.Equal, query.DeviceId);
            }

            if (!string.IsNullOrEmpty(query.PropertyId))
            {
                finalFilter = TableQuery.GenerateFilterCondition("PropertyId", QueryComparisons.Equal, query.PropertyId);
            }

            if (!string.IsNullOrEmpty(query.DataStreamId))
            {
                finalFilter = TableQuery.CombineFilters("true", "and", TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, query.DataStreamId));
            }
            // MinValue and MaxValue both mean "no bound"; without an id filter, the literal "true" is
            // the left operand of the first bound. The bounds are compared against the row
            // key string, so they work only as far as the row key begins with the same time
            // format.
            if (query.After != DateTime.MaxValue && query.After != DateTime.MinValue)
            {
                finalFilter = TableQuery.CombineFilters(finalFilter.Length == 0 ? "true" : finalFilter, "and", TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.GreaterThanOrEqual, query.After.ToLsString()));
            }
            if (query.Before != DateTime.MaxValue && query.Before != DateTime.MinValue)
            {
                finalFilter = TableQuery.CombineFilters(finalFilter.Length == 0 ? "true" : finalFilter, "and", TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.LessThanOrEqual, query.Before.ToLsString()));
            }
            // The result time is matched within a window of one millisecond on each side,
            // exclusive. Example: 12:00:00.000 gives > 11:59:59.999 and < 12:00:00.001.
            if (query.ResultTime != null && query.ResultTime != DateTime.MaxValue && query.ResultTime != DateTime.MinValue)
            {
                finalFilter = TableQuery.CombineFilters(finalFilter.Length == 0 ? "true" : finalFilter, "and",
                        TableQuery.CombineFilters(
                                        TableQuery.GenerateFilterConditionForDate("ResultTime", QueryComparisons.GreaterThan, query.ResultTime.Value.AddMilliseconds(-1)), "and",
                                        TableQuery.GenerateFilterConditionForDate("ResultTime", QueryComparisons.LessThan, query.ResultTime.Value.AddMilliseconds(1))));
            }

            TableQuery<DynamicTableEntity> projectionQuery = new TableQuery<DynamicTableEntity>().Where(finalFilter);
            // A Take of zero means no row limit.
            if (query.Take != 0)
            {
                projectionQuery = projectionQuery.Take(query.Take);
            }
            return projectionQuery;
        }



        /// <summary>
        /// Uses the same filter builder against the latest table. There RowKey holds the stream id,
        /// so the After and Before conditions become string comparisons against that id.
        /// </summary>
        internal List<IotStateObservation> ListCurrentObservations(DeviceQuery query)
        {
            CloudTable table = GetCurrentTable();
            TableQuery<DynamicTableEntity> projectionQuery = GenerateTableQuery(query);
            IEnumerable<DynamicTableEntity> entities = table.ExecuteQuery(projectionQuery);
            var observations = entities.Select(ao => new IotStateObservation
            {
                Value = ao["Value"].StringValue,
                PhenomenonTime = ao["PhenomenonTime"].DateTime.Value.ToLsString(),
                ResultTime = ao["ResultTime"].DateTime.Value.ToLsString(),
                IotEntityId = ao["EntityId"].StringValue,
                IotPropertyId = ao.PartitionKey,
                KeyValues = ao.Properties.Where(kvp => kvp.Key.StartsWith("_KVP_")).Select(k => new IotKeyedValue(k.Key.Substring(5, k.Key.Length - 5), k.Value.StringValue)).ToList()
            });
            if (query.OrderByAscending)
            {
                observations = observations.OrderBy(x => x.PhenomenonTime);
            }
            else
            {
                observations = observations.OrderByDescending(x => x.PhenomenonTime);
            }
            return observations.ToList();
        }

        /// <summary>
        /// The stream id is the property id, or the entity id when the property id is empty.
        /// Example: entity "e1" with property "" goes to stream "e1"; with property "p1" it goes to
        /// stream "p1". Each group is stored and then registered.
        /// </summary>
        internal void StoreObservations(List<IotStateObservation> observations)
        {
            var groupedObservations = observations.GroupBy(o => new { DS = (string.IsNullOrEmpty(o.IotPropertyId)) ? o.IotEntityId : o.IotPropertyId, E = o.IotEntityId, P = o.IotPropertyId });
            foreach (var groupedObservation in groupedObservations)
            {
                StoreObservations(groupedObservation.Key.DS, groupedObservation.Key.E, groupedObservation.Key.P, groupedObservation.ToList());
                StoreDataStream(groupedObservation.Key.DS);
            }
        }

        /// <summary>
        /// Writes a row holding only its keys; repeated calls for the same stream replace it.
        /// </summary>
        internal void StoreDataStream(string dataStreamId)
        {
            CloudTable datastreamTable = GetDataStreamTable();
            dynamic tableEntity = new DynamicTableEntity();
            tableEntity.ETag = "*";
            tableEntity.PartitionKey = dataStreamId;
            tableEntity.RowKey = dataStreamId;
            TableOperation tableOperation = TableOperation.InsertOrReplace(tableEntity);
            datastreamTable.Execute(tableOperation);
        }


        /// <summary>
        /// Returns null when the stream was never registered.
        /// </summary>
        internal DynamicTableEntity GetDataStream(string dataStreamId)
        {
            CloudTable table = GetDataStreamTable();
            TableQuery query = new TableQuery().Where(
                TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, dataStreamId), "and",
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, dataStreamId)));
            IEnumerable<DynamicTableEntity> entities = table.ExecuteQuery(query);
            return entities.FirstOrDefault();
        }

        /// <summary>
        /// The pointer lives in the wide table under partition "META" plus the stream id, so it
        /// stays out of the data rows, which are partitioned by the bare stream id.
        /// </summary>
        internal void StoreWideTableData(string dataStreamId, string latestWideTableRowKey)
        {
            CloudTable datastreamTable = GetWideObservationTable();
            dynamic tableEntity = new DynamicTableEntity();
            tableEntity.ETag = "*";
            tableEntity.PartitionKey = "META" + dataStreamId;
            tableEntity.RowKey = dataStreamId;
            tableEntity["latestWideTableRowKey"] = new EntityProperty(latestWideTableRowKey);
            TableOperation tableOperation = TableOperation.InsertOrReplace(tableEntity);
            datastreamTable.Execute(tableOperation);

        }
        /// <summary>
        /// Returns null when no pointer was ever stored for the stream.
        /// </summary>
        internal DynamicTableEntity GetWideTableData(string dataStreamId)
        {
            CloudTable table = GetWideObservationTable();
            TableQuery query = new TableQuery().Where(
                TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, "META" + dataStreamId), "and",
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, dataStreamId)));
            IEnumerable<DynamicTableEntity> entities = table.ExecuteQuery(query);
            return entities.FirstOrDefault();
        }

        /// <summary>
        /// The server filter picks wide rows by start time. Each "O" property is then expanded into
        /// a reading at the row's start plus its offset. ResultTime repeats PhenomenonTime because
        /// wide rows keep only one time.
        /// </summary>
        public List<IotStateObservation> ListObservationsWideTable(DeviceQuery query)
        {
            CloudTable table = GetWideObservationTable();
            TableQuery<DynamicTableEntity> projectionQuery = GenerateWideTableQuery(query);
            List<DynamicTableEntity> entities = table.ExecuteQuery(projectionQuery).ToList();

            // The earliest returned row's LastRowKey names the row before it. That row starts
            // before After but can hold readings inside the range, so it is fetched and added as
            // well, unless it is one of the rows already returned (a first row names itself).
            string latestWideTableRowKey = entities.OrderBy(x => x.RowKey).Select(y => y.Properties["LastRowKey"].StringValue).FirstOrDefault();
            // Point lookup in the query's DataStreamId partition, limited to one row.
            IEnumerable<DynamicTableEntity> lastEntity = table.ExecuteQuery(new TableQuery<DynamicTableEntity>().Where(
                TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, query.DataStreamId), "and",
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, latestWideTableRowKey))).Take(1));
            List<IotStateObservation> writableObservations = new List<IotStateObservation>();
            if (lastEntity.Count() > 0 && !entities.Any(e => e.RowKey == latestWideTableRowKey))
            {
                entities.Add(lastEntity.FirstOrDefault());
            }
            foreach (DynamicTableEntity entity in entities)
            {
                DateTime tableRowKeyTime = System.DateTime.Parse(entity.RowKey);
                // Only reading properties start with "O"; LastRowKey starts with "L", so it is
                // skipped.
                IEnumerable<KeyValuePair<string, EntityProperty>> rawObservations = entity.Properties.Where(p => p.Key.StartsWith("O"));
                foreach (KeyValuePair<string, EntityProperty> kvp in rawObservations)
                {
                    // Removing the "O" leaves the tick count. Example: "O15000000" gives the row
                    // start plus 1.5 seconds.
                    DateTime currentDateTime = tableRowKeyTime.AddTicks(long.Parse(kvp.Key.Replace("O", "")));
                    // Both bounds are exclusive here, unlike the inclusive row-key bounds in the
                    // server filter; a bound the server filter leaves open is open here too.
                    if ((currentDateTime < query.Before || query.Before == DateTime.MinValue) && (currentDateTime > query.After || query.After == DateTime.MaxValue))
                    {
                        writableObservations.Add(new IotStateObservation()
                        {
                            IotPropertyId = entity.PartitionKey,
                            Value = kvp.Value.StringValue,
                            PhenomenonTime = currentDateTime.ToLsString(),
                            ResultTime = currentDateTime.ToLsString()
                        });
                    }
                }
            }
            // The readings from all rows are merged first, so this sort orders them across row
            // boundaries.
            if (query.OrderByAscending)
            {
                writableObservations = writableObservations.OrderBy(x => x.PhenomenonTime).ToList();
            }
            else
            {
                writableObservations = writableObservations.OrderByDescending(x => x.PhenomenonTime).ToList(); ;
            }
            return writableObservations;
        }

        /// <summary>
        /// Mirrors GenerateTableQuery, but the id conditions target PartitionKey because wide rows
        /// carry no EntityId or PropertyId columns. There is no ResultTime condition because wide
        /// rows store no result time.
        /// </summary>
        private TableQuery<DynamicTableEntity> GenerateWideTableQuery(DeviceQuery query)
        {
            string finalFilter = string.Empty;

            if (!string.IsNullOrEmpty(query.DeviceIdLike))
            {
                char currentCharacterLast = query.DeviceIdLike[query.DeviceIdLike.Length - 1];
                string last = (query.DeviceIdLike.Substring(0, query.DeviceIdLike.Length - 1)) + (char)(currentCharacterLast + 1);
                finalFilter = TableQuery.CombineFilters(
                                        TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.GreaterThanOrEqual, query.DeviceIdLike), "and",
                                        TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.LessThan, last));
            }

            if (!string.IsNullOrEmpty(query.DeviceId))
            {
                finalFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, query.DeviceId);
            }

            if (!string.IsNullOrEmpty(query.PropertyId))
            {
                finalFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, query.PropertyId);
            }

            if (!string.IsNullOrEmpty(query.DataStreamId))
            {
                finalFilter = TableQuery.CombineFilters("true", "and", TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, query.DataStreamId));
            }
            
            if (query.After != DateTime.MaxValue && query.After != DateTime.MinValue)
            {
                // A wide row's RowKey is its start time, so this keeps rows starting at or after
                // After. A row starting earlier can only enter through the caller's LastRowKey
                // lookup.
                finalFilter = TableQuery.CombineFilters(finalFilter.Length == 0 ? "true" : finalFilter, "and", TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.GreaterThanOrEqual, query.After.ToLsString()));
            }
            if (query.Before != DateTime.MaxValue && query.Before != DateTime.MinValue)
            {
                finalFilter = TableQuery.CombineFilters(finalFilter.Length == 0 ? "true" : finalFilter, "and", TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.LessThanOrEqual, query.Before.ToLsString()));
            }

            TableQuery<DynamicTableEntity> projectionQuery = new TableQuery<DynamicTableEntity>().Where(finalFilter);
            if (query.Take != 0)
            {
                projectionQuery = projectionQuery.Take(query.Take);
            }
            return projectionQuery;
        }

    }
}
