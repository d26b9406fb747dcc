/*
 * Keeps one device's readings, events, entities and properties in a SQLite database file, and
 * answers queries over that data. Each method opens its own connection through the provider that
 * SelectDBDriver picks, with a data source built from m_storageid, so SetStorageId must run before
 * any database call. Tables are created when needed by create-if-missing helpers, which Store,
 * Query, ScalarQuery and the VariableChanged writers call first. Readings become VariableChanged
 * rows; Store also copies them into one table per variable and then trims VariableChanged by the
 * retention windows kept on IotProperty rows. Query, ScalarQuery and ListObservations rebuild
 * entities, properties and observations from these tables, and events are VariableChanged rows
 * filed under a namespace built from device and state.
 */
using System;
using System.Xml;
using System.Data.Common;
using System.Data;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Concurrent;

namespace IoT
{
	#region StorageManagerSqliteImplementation
    /// <summary>
    /// storage for sqlite version 3
    /// </summary>
	public class StorageManagerSqliteImplementation:ILocalStorageManager, IRemoteStorageManager, ITimeSeries
	{
        /// <summary>
        /// Folder that holds the database file. It comes from the DeviceDBPath setting or a
        /// constructor argument, and SetStorageId reads it.
        /// </summary>
        string path;
        /// <summary>
        /// Device id as given, with no characters replaced. Overloads that take no device name use
        /// it, and so do GetPropertyConfiguration and SavePropertyConfiguration.
        /// </summary>
        string deviceId;
        /// <summary>
        /// Database file path without its extension. It stays empty until SetStorageId runs, and
        /// every connection string is built from it.
        /// </summary>
        string m_storageid="";

        /// <summary>
        /// Every public constructor runs this first through this(), so the configured folder and
        /// the assembly setup call are in place before SetStorageId runs.
        /// </summary>
        internal StorageManagerSqliteImplementation()
        {
            path = ConfigurationSettings.AppSettings["DeviceDBPath"];

            AssemblyResolver.HandleUnresolvedAssemblies();
        }

        /// <summary>
        /// Takes the folder from the DeviceDBPath setting and derives the storage id from deviceId,
        /// so the file lands in the configured folder.
        /// </summary>
        public StorageManagerSqliteImplementation(string deviceId)
            : this()
        {
            path = ConfigurationSettings.AppSettings["DeviceDBPath"];
            this.SetStorageId(deviceId);


        }

        /// <summary>
        /// The folder must be assigned before SetStorageId is called, because SetStorageId combines
        /// whatever path holds at that moment with the id.
        /// </summary>
        public StorageManagerSqliteImplementation (string databaseFolder, string deviceId) : this()
        {
            path = databaseFolder;
            this.SetStorageId(deviceId);
        }

        /// <summary>
        /// selects the correct DB driver to be used - mono or .Net
        /// </summary>
        /// <returns></returns>
        static string SelectDBDriver()
        {

            // The Mono runtime exposes the type Mono.Runtime, so finding it selects the Mono
            // SQLite provider. Any other runtime gets the System.Data.SQLite provider name. Both
            // names must be registered with DbProviderFactories.
            if (Type.GetType("Mono.Runtime") != null)
            {
                return "Mono.Data.Sqlite";
            }

            return "System.Data.SQLite";
        }
		
	    /// <summary>
	    /// Only the file name is cleaned, while deviceId keeps the raw id. For example, id
	    /// plant/dev1 with folder data gives a storage id of data/plant_dev1 on a '/' system,
	    /// because '/' is never valid in a file name. Calling this again points every later call at
	    /// a different file.
	    /// </summary>
	    public void SetStorageId( string id)
		{
			//Setting the instance variables
			deviceId = id;
			//fetching valid filename characters to replace with _ in case of directory/file error in name generation
			char[] symbols = Path.GetInvalidFileNameChars();
			foreach(char symbol in symbols)
				id=id.Replace(symbol,'_');

		    // The folder and the file name are joined with the system's separator. ".db3" is
		    // appended when each connection string is built.
		    if (!string.IsNullOrEmpty(path))
		    {
                m_storageid = Path.Combine(path, id);
            }
		    else
		    {
                m_storageid = id;
            }
            Console.WriteLine("m_storageid [" + this.m_storageid + "]");
		}

		/// <summary>
		/// Returns the file path without its extension, the same value every connection string
		/// uses.
		/// </summary>
		private string GetStorageId()
		{
            return m_storageid;
        }

		/// <summary>
		/// retrieve contents of Device Table
		/// </summary>
		/// <returns></returns>
		public XmlDocument RetrieveTable(string propertyName, string ns)
		{
			// Returns every VariableChanged row whose Name and Namespace equal the arguments, with
			// a null argument matched as an empty string. The result is a devicetable element
			// holding one row element per row and one child element per column. Any failure, such
			// as a missing table or provider, is caught, and an XmlDocument with no root element
			// comes back, so callers must check DocumentElement.
			XmlDocument doc = new XmlDocument();
			string xmldoc = "<devicetable>";

			try
			{
                // GetFactory throws when the chosen provider name is not registered. Here that
                // error is caught with the rest.
                DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
				using (DbConnection con = dbFactory.CreateConnection())
				{
					con.ConnectionString =
						@"Data Source=" + m_storageid + ".db3";
					con.Open();
					using (DbCommand cmd = con.CreateCommand())
					{
						cmd.CommandText = "select * from VariableChanged where [Name]=@Name and " +
							" [Namespace]=@Namespace;";
						AddParameter(cmd, "@Name", DbType.String, propertyName ?? string.Empty);
						AddParameter(cmd, "@Namespace", DbType.String, ns ?? string.Empty);
						DbDataReader reader = cmd.ExecuteReader();
						// Column names are read once, before the rows, so every row element uses
						// the same tags in the same order.
						int cols = reader.VisibleFieldCount;
						string[] colNames = new string[cols];
						for (int i = 0; i < cols; i++)
						{
							colNames[i] = reader.GetName(i);
						}
						while (reader.Read())
						{
							xmldoc += "<row>";
							for (int i = 0; i < cols; i++)
							{
								string colName = colNames[i];
								// A column name becomes an element name by turning "(" into "_"
								// and dropping ")". For example, a computed column max(Value)
								// becomes max_Value. Other characters are kept, so a name that is
								// still not a valid XML name makes LoadXml throw, and the empty
								// document is returned.
								colName = colName.Replace("(","_");
								colName = colName.Replace(")", "");
								// The value is looked up by the unchanged column name, not by the
								// rewritten tag. SecurityElement.Escape turns <, >, &, quotes and
								// apostrophes into entities, so data cannot break the markup.
								xmldoc += "<" + colName + ">" + System.Security.SecurityElement.Escape(reader[colNames[i]].ToString()) + "</" + colName + ">";
							}
							xmldoc += "</row>";
						}
					}
				}
				// Removes that exact declaration text from the built string if it occurs, then
				// closes the root and parses the whole string in one step.
				xmldoc = xmldoc.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
				xmldoc += "</devicetable>";
				doc.LoadXml(xmldoc);
			}
			catch (Exception e)
			{
			}
			return doc;
		}

        /// <summary>
        /// Runs the given SQL text as is, with no parameters, against this device's file. The
        /// result comes back in the same devicetable format as the other overload. Invalid SQL or
        /// any other error is swallowed and gives an empty document with no root. Because the
        /// method is virtual, a subclass can replace it.
        /// </summary>
        public virtual XmlDocument RetrieveTable(string query)
        {
            XmlDocument doc = new XmlDocument();
            string xmldoc = "<devicetable>";
            try
            {
                DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
                using (DbConnection con = dbFactory.CreateConnection())
                {
                    con.ConnectionString =
                        @"Data Source=" + m_storageid + ".db3";
                    con.Open();
                    using (DbCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = query;
                        DbDataReader reader = cmd.ExecuteReader();
                        int cols = reader.VisibleFieldCount;
                        string[] colNames = new string[cols];
                        for (int i = 0; i < cols; i++)
                        {
                            colNames[i] = reader.GetName(i);
                        }
                        while (reader.Read())
                        {
                            xmldoc += "<row>";
                            for (int i = 0; i < cols; i++)
                            {
                                string colName = colNames[i];
                                colName = colName.Replace("(", "_");
                                colName = colName.Replace(")", "");
                                xmldoc += "<" + colName + ">" + System.Security.SecurityElement.Escape(reader[colNames[i]].ToString()) + "</" + colName + ">";
                            }
                            xmldoc += "</row>";
                        }
                    }
                }
                xmldoc = xmldoc.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
                xmldoc += "</devicetable>";
                doc.LoadXml(xmldoc);
            }
            catch (Exception e)
            {
            }
            return doc;
        }


        /// <summary>
        /// Stamps the event with the current local time and files it under the device id given to
        /// SetStorageId.
        /// </summary>
        public void SaveEvent(string localEventState, string subscription, string eventContent)
	    {
	        string localDeviceName = this.deviceId;
            SaveEventWithTime(localDeviceName,localEventState, subscription, eventContent, DateTime.Now);
	    }

        /// <summary>
        /// Takes the device name as an argument, so one file can hold events of several devices.
        /// The time is still the moment of the call.
        /// </summary>
        public void SaveEvent(string localDeviceName, string localEventState, string subscription, string eventContent)
        {
            SaveEventWithTime(localDeviceName, localEventState, subscription, eventContent, DateTime.Now);
        }

        /// <summary>
        /// Uses a caller-chosen time for the Time column. The ObservationTime column still gets the
        /// moment of the call, through the five-argument save.
        /// </summary>
        public void SaveEventWithTime(string localEventState, string subscription, string eventContent, DateTime timestamp)
        {
            string localDeviceName = this.deviceId;
            SaveEventWithTime(localDeviceName, localEventState, subscription, eventContent, timestamp);
        }

        /// <summary>
        /// An event is an ordinary VariableChanged row: the subscription becomes Name, the content
        /// becomes Value, and the namespace encodes device and state. For device d1 and state Sent,
        /// the namespace ends in d1/events/sent. A null or empty state falls back to the fixed
        /// default state before it is lowercased. QueryEvent builds the same namespace to find
        /// events again, so the two must stay in step.
        /// </summary>
        public void SaveEventWithTime(string localDeviceName, string localEventState, string subscription, string eventContent, DateTime timestamp)
	    {
            string ns = "http://iot.devices.example/"+localDeviceName + "/events";
		    localEventState = string.IsNullOrEmpty(localEventState) ? "RECIEVED" : localEventState;
		    ns = ns+"/" + localEventState.ToLower();
            this.SaveToVariableChangedWithTime(localDeviceName, subscription, ns, eventContent, timestamp);
	    }

        /// <summary>
        /// Creates VariableChanged when sqlite_master lists no table of that name, then tries to
        /// add ObservationTime. On a table that already has the column, SQLite rejects the ALTER
        /// and the error is discarded, so this can run before every read or write. Errors from the
        /// existence check or from CREATE are not caught.
        /// </summary>
        private void CreateVariableChangeTableIfNotExists()
        {
            //create the table if it does not exsists
            //each change to a variable is added a new row to this table
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            using (DbConnection con = dbFactory.CreateConnection())
            {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();
                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = "SELECT count(name) FROM sqlite_master WHERE type='table' AND tbl_name='VariableChanged';";
                    // count(name) is 0 when the table is absent and 1 when it exists.
                    // Convert.ToInt32 turns the provider's 64-bit result into an int.
                    int reccount = Convert.ToInt32(cmd.ExecuteScalar());
                    if (reccount == 0)
                    {
                        cmd.CommandText = @" CREATE TABLE VariableChanged (
                   DeviceName nvarchar(500)
                , Time nvarchar(100)
                , ObservationTime nvarchar(100)
                , Name nvarchar(100)
                , Namespace nvarchar(100)
                , Value nvarchar(100)
                , id integer primary key  autoincrement);";
                        cmd.ExecuteNonQuery();
                    }
                }
				try 
				{
					//this will fail if exist
					using (DbCommand cmd = con.CreateCommand())
					{
						cmd.CommandText = "ALTER TABLE VariableChanged ADD COLUMN [ObservationTime] nvarchar(100);";
						cmd.ExecuteNonQuery();
					}
				}
				catch{        }

            }

        }


        /// <summary>
        /// put in a new row in the VariableChanged Table
        /// </summary>
        /// <param name="name"></param>
        /// <param name="nspace"></param>
        /// <param name="value"></param>
        public void SaveToVariableChanged(string name, string nspace, string value)
        {
            // Uses the device id from SetStorageId as DeviceName and, through the overload chain,
            // the current time for both Time and ObservationTime.
            this.SaveToVariableChanged(deviceId, name, nspace, value);
        }
        /// <summary>
        /// Stores a reading for this device at the given Time. ObservationTime is set to the moment
        /// of the call.
        /// </summary>
        public void SaveToVariableChangedWithTime(string name, string nspace, string value, DateTime timestamp)
        {
            this.SaveToVariableChangedWithTime(deviceId, name, nspace, value, timestamp);
        }

        /// <summary>
        /// put in a new row in the VariableChanged Table
        /// </summary>
        /// <param name="name"></param>
        /// <param name="nspace"></param>
        /// <param name="value"></param>
        public void SaveToVariableChanged(string devicename,string name, string nspace, string value)
        {
            // Time and ObservationTime each come from their own DateTime.Now call. Both are cut to
            // whole seconds, so they nearly always match.
            SaveToVariableChangedWithTime(devicename,name, nspace, value, DateTime.Now);
        }
        public void SaveToVariableChangedWithTime(string devicename, string name, string nspace, string value, DateTime timestamp)
	    {
            SaveToVariableChangedWithTime(devicename, name, nspace, value, timestamp, DateTime.Now);
	    }

        /// <summary>
        /// Time holds the phenomenon time and ObservationTime the time the value was observed. Both
        /// are written as fixed-width yyyy-MM-ddTHH:mm:ss text on a 24-hour clock, so the text
        /// comparisons in the query and delete methods follow time order. Fractions of a second are
        /// dropped, so two readings within one second share a Time. The autoincrement id grows with
        /// each insert, and DeleteFromVariableChangedWithElement relies on that order.
        /// </summary>
        public void SaveToVariableChangedWithTime(string devicename, string name, string nspace, string value, DateTime timestamp, DateTime observationTime)
        {
            CreateVariableChangeTableIfNotExists();
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            using (DbConnection con = dbFactory.CreateConnection())
            {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();
                //insert the value in the VariableChanged table

                StringBuilder commandBuilder = new StringBuilder();
                commandBuilder.Append("INSERT INTO VariableChanged ([DeviceName], [Time], [ObservationTime], [Name], [Namespace], [Value]) " +
                                                    "VALUES(@DeviceName,@Time,@ObservationTime,@Name,@Namespace,@Value); ");
                DbCommand command = con.CreateCommand();
                command.CommandText = commandBuilder.ToString();
                // Values are bound as parameters, so names, namespaces and values that contain
                // quotes are stored exactly as given.
                AddParameter(ref command, "@DeviceName", DbType.String, devicename);

                AddParameter(ref command, "@Time", DbType.String, timestamp.ToString("yyyy-MM-ddTHH:mm:ss"));

				AddParameter( ref command, "@ObservationTime", DbType.String, observationTime.ToString("yyyy-MM-ddTHH:mm:ss") );

                AddParameter(ref command, "@Name", DbType.String, name);

                AddParameter(ref command, "@Namespace", DbType.String, nspace);

                AddParameter(ref command, "@Value", DbType.String, value);

                command.ExecuteNonQuery();
                

            }
        }

		/// <summary>
		/// issues a delete command on the variable changed table with a where clause to delete
		/// the rows observed before the given timespan
		/// </summary>
		/// <param name="devicename"></param>
		/// <param name="name"></param>
		/// <param name="nspace"></param>
		/// <param name="timespanInMilliSeconds"></param>
		public void DeleteFromVariableChangedWithTime(string devicename, string name, string nspace, long timespanInMilliSeconds)
	    {

            // Converts milliseconds to TimeSpan ticks, where one tick is 100 ns and 1 ms is 10,000
            // ticks. Example: 5000 ms gives 50,000,000 ticks, so the cutoff is 5 seconds before
            // now, in local time as the observation times are stored.
            var deleteBefore = DateTime.Now.Subtract(new TimeSpan(timespanInMilliSeconds*10000));
            // The table is ensured first, so a delete on a fresh file does not fail on a missing
            // table. Only rows with this DeviceName and Name are matched, in every namespace, and
            // the cutoff is compared as text against ObservationTime.
            CreateVariableChangeTableIfNotExists();
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            using (DbConnection con = dbFactory.CreateConnection()) {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();
                StringBuilder commandBuilder = new StringBuilder();
                commandBuilder.Append("DELETE FROM VariableChanged WHERE [DeviceName]=@DeviceName AND [Name]=@Name " +
                        "AND [ObservationTime]<'" + deleteBefore.ToString("yyyy-MM-ddTHH:mm:ss") +"';");

                DbCommand command = con.CreateCommand();
                command.CommandText = commandBuilder.ToString();
                AddParameter(ref command, "@DeviceName", DbType.String, devicename);
                AddParameter(ref command, "@Name", DbType.String, name);
                command.ExecuteNonQuery();
            }
	    }

        /// <summary>
        /// saves to the time based table for the variable
        /// </summary>
        public virtual void SaveToVarTable(string variablename, string value, DateTime theTime)
        {
            // The table name is the variable name with "/" and "." turned into "_". For example,
            // room1/temp.c is stored in table room1_temp_c, and two names that differ only in
            // those characters share one table. QuoteIdentifier lets any other characters through.
            // A null name throws on Replace.
            variablename = variablename.Replace("/", "_").Replace(".", "_");
            CreateVarTableIfNotExists(variablename);

            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            using (DbConnection con = dbFactory.CreateConnection())
            {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();

                StringBuilder commandBuilder = new StringBuilder();
                commandBuilder.Append("INSERT INTO " + QuoteIdentifier(variablename) + " ([Time], [Value]) " +
                                    "VALUES(@Time,@Value); ");
                DbCommand command = con.CreateCommand();
                command.CommandText = commandBuilder.ToString();

                AddParameter(ref command, "@Time", DbType.String, theTime.ToString("yyyy-MM-ddTHH:mm:ss"));
                AddParameter(ref command, "@Value", DbType.String, value);
                command.ExecuteNonQuery();


            }
        }

        /// <summary>
        /// Treats every table in the file as a per-variable table, except a fixed set of
        /// bookkeeping names compared in lower case. It returns one property per table, with Id and
        /// Name set to the table name and TypeOf set to the single marker type string.
        /// GetSpecificDevice, SaveEntity and SaveProperty test for that string. The list is not
        /// tied to a device, so every device in this file sees the same tables.
        /// </summary>
        List<IotProperty> ListPropertiesFromVarTable()
        {
            var result = new List<IotProperty>();
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            using (DbConnection con = dbFactory.CreateConnection())
            {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();
                using (DbCommand cmd = con.CreateCommand())
                {
                    {

                        cmd.CommandText = "SELECT distinct name FROM sqlite_master WHERE type='table' ;";

                        DbDataReader reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            string n = reader["name"] as string;
                            string nlower = n.ToLower();
                            if (
                                !(nlower.Equals("log") || nlower.Equals("sqlite_sequence") || nlower.Equals("reading") ||
                                nlower.Equals("variablechanged") || nlower.Equals("iotentity") || nlower.Equals("status") ||
                                    nlower.Equals("iotproperty")))
                            {
                                result.Add(new IotProperty { Id = n, Name=n, TypeOf = new List<string> { "syralio:sabatadgisart" } });
                            }
                        }
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Passes the table name as a parameter to the existence check. If no table is found, it
        /// creates one with Time, Value and an autoincrement id.
        /// </summary>
        private void CreateVarTableIfNotExists(string variablename)
        {
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            using (DbConnection con = dbFactory.CreateConnection())
            {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();
                using (DbCommand cmd = con.CreateCommand())
                {

                    cmd.CommandText = "SELECT count(name) FROM sqlite_master WHERE type='table' AND tbl_name=@TableName;";
                    AddParameter(cmd, "@TableName", DbType.String, variablename);

                    int reccount = Convert.ToInt32(cmd.ExecuteScalar());
                    if (reccount == 0)
                    {
                        // The command object is reused, so the check's parameter is removed before
                        // the CREATE text, which has no placeholders, is set.
                        cmd.Parameters.Clear();
                        cmd.CommandText = @" CREATE TABLE " + QuoteIdentifier(variablename) + @" (
                Time nvarchar(100)
                , Value nvarchar(500)
                , id integer primary key  autoincrement);";
                        cmd.ExecuteNonQuery();
                    }
                }
            }

        }

        /// <summary>
        /// Creates IotProperty when it is missing, then adds DeviceName and the two retention
        /// columns one by one. Each ALTER has its own try, so a column that is already present only
        /// skips its own step. A table just created here already has all three columns, so all
        /// three ALTERs fail quietly. The retention columns default to -1, which
        /// GetPropertyConfiguration treats as no window, as it treats NULL.
        /// </summary>
        private void CreatePropertyTableIfNotExists()
        {
            //create the table if it does not exsists
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            using (DbConnection con = dbFactory.CreateConnection())
            {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();
                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = "SELECT count(name) FROM sqlite_master WHERE type='table' AND tbl_name='IotProperty';";

                    int reccount = Convert.ToInt32(cmd.ExecuteScalar());
                    if (reccount == 0)
                    {

                        cmd.CommandText = @" CREATE TABLE IotProperty (
                [DeviceName] nvarchar(500) ,
                [ValidTo] nvarchar(100),
                [ValidFrom] nvarchar(100),
                [PropertyId] nvarchar(500),
                [Namespace] nvarchar(500),
                [Description] nvarchar(500),
                [TypeReference] nvarchar(100),
                [DataType] nvarchar(100),
                [Unit] nvarchar(100),
                [Meta_DataStorageWindowInMilliseconds] integer,
                [Meta_DataStorageWindowInRows] integer,
                id integer primary key  autoincrement);";
                        cmd.ExecuteNonQuery();
                    }
                }
				//this will fail if exist
				try
				{
					using(DbCommand cmd = con.CreateCommand())
						{
							cmd.CommandText = "ALTER TABLE IotProperty ADD COLUMN [DeviceName] nvarchar(500);";
							cmd.ExecuteNonQuery();
						}
				}
				catch{	}
                //this will fail if exist
                try
                {
                    using (DbCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "ALTER TABLE IotProperty ADD COLUMN [Meta_DataStorageWindowInMilliseconds] integer default -1;";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }
                //this will fail if exist
                try
                {
                    using (DbCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "ALTER TABLE IotProperty ADD COLUMN [Meta_DataStorageWindowInRows] integer default -1;";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch { }
            }

        }

        /// <summary>
        /// Creates IotEntity when it is missing. ListDevices, ListIotEntities and SaveEntity use
        /// the table without checking for it themselves, so Query, ScalarQuery and Store call this
        /// first.
        /// </summary>
        private void CreateEntityTableIfNotExists()
        {
            //create the table if it does not exsists
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            using (DbConnection con = dbFactory.CreateConnection())
            {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();
                using (DbCommand cmd = con.CreateCommand())
                {

                    cmd.CommandText = "SELECT count(name) FROM sqlite_master WHERE type='table' AND tbl_name='IotEntity';";

                    int reccount = Convert.ToInt32(cmd.ExecuteScalar());
                    if (reccount == 0)
                    {

                        cmd.CommandText = @" CREATE TABLE IotEntity (
                [ValidTo] nvarchar(100),
                [ValidFrom] nvarchar(100),
                [DeviceName] nvarchar(500),
                [Name] nvarchar(500),
                [Description] nvarchar(500),
                [Type] nvarchar(500),
                id integer primary key  autoincrement);";
                        cmd.ExecuteNonQuery();
                    }
                }
            }

        }

        /// <summary>
        /// Adds one named, typed parameter to the command. The ref modifier does not change which
        /// command is used, and the overload below forwards to this one, so both call styles in
        /// this class run the same code.
        /// </summary>
        protected void AddParameter(ref DbCommand dbcommand, string parameterName,DbType dbType, object value)
        {
            DbParameter parameter = dbcommand.CreateParameter();
            parameter.ParameterName = parameterName;
            parameter.DbType = dbType;
            parameter.Value = value;
            dbcommand.Parameters.Add(parameter);
        }

        private void AddParameter(DbCommand dbcommand, string parameterName, DbType dbType, object value)
        {
            AddParameter(ref dbcommand, parameterName, dbType, value);
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any quote inside it, as SQLite identifiers
        /// require. For example, a"b becomes "a""b", and names with spaces or keywords still work
        /// as table names.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// retrieve contents of Event Log Table
        /// </summary>
        /// <returns></returns>
        public XmlDocument RetrieveEventLog()
        {
            // Converts rows to XML as RetrieveTable does, over every row of the EventLog table. If
            // that table does not exist, the query fails, the error is swallowed and an empty
            // document with no root is returned.
            XmlDocument doc = new XmlDocument();
            string xmldoc = "<devicetable>";

            try
            {
                DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
                using (DbConnection con = dbFactory.CreateConnection())
                {
                    con.ConnectionString =
                        @"Data Source=" + m_storageid + ".db3";
                    con.Open();
                    using (DbCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "select * from EventLog;";
                        DbDataReader reader = cmd.ExecuteReader();
                        int cols = reader.VisibleFieldCount;
                        string[] colNames = new string[cols];
                        for (int i = 0; i < cols; i++)
                        {
                            colNames[i] = reader.GetName(i);
                        }
                        while (reader.Read())
                        {
                            xmldoc += "<row>";
                            for (int i = 0; i < cols; i++)
                            {
                                string colName = colNames[i];
                                colName = colName.Replace("(", "_");
                                colName = colName.Replace(")", "");
                                xmldoc += "<" + colName + ">" + System.Security.SecurityElement.Escape(reader[colNames[i]].ToString()) + "</" + colName + ">";
                            }
                            xmldoc += "</row>";
                        }
                    }
                }
                xmldoc = xmldoc.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
                xmldoc += "</devicetable>";
                doc.LoadXml(xmldoc);
            }
            catch (Exception e)
            {
            }
            return doc;
        }

        /// <summary>
        /// Ensures the three shared tables exist so the readers below work on a new file, then
        /// branches on DeviceId. With a DeviceId, the entities come with observations. Without one,
        /// the device list comes with properties but no observations.
        /// </summary>
        public List<IotEntity> Query(DeviceQuery observationQuery)
        {
            this.CreateEntityTableIfNotExists();
            this.CreatePropertyTableIfNotExists();
            CreateVariableChangeTableIfNotExists();

            if (!string.IsNullOrEmpty(observationQuery.DeviceId))
            {
                return GetSpecificDevice(observationQuery);
            }
            return ListDevices(observationQuery);


        }

        /// <summary>
        /// Reduces a query to one number. With a DeviceId, it takes the entity whose Pid matches,
        /// then only that entity's first property, and aggregates the property's observations.
        /// Without a DeviceId, only Count is supported: it returns the number of entities
        /// ListDevices returns, and every other kind returns 0.
        /// </summary>
        public double ScalarQuery(DeviceQuery observationQuery, ScalarResult scalar)
        {
            this.CreateEntityTableIfNotExists();
            this.CreatePropertyTableIfNotExists();
            CreateVariableChangeTableIfNotExists();

            var result = new List<IotEntity>();
            if (!string.IsNullOrEmpty(observationQuery.DeviceId))
            {
                result = GetSpecificDevice(observationQuery);
                var filteredResult = result.FirstOrDefault(e => e.Pid == observationQuery.DeviceId);
                // The device or its property may be absent from the result, for example when the
                // query names an unknown device. In both cases the answer is 0 rather than an
                // error.
                if (filteredResult == null)
                {
                    return 0;
                }
                // This is the first property in the order GetSpecificDevice added them, so setting
                // PropertyId in the query is the way to aggregate a chosen property.
                var firstproperty = filteredResult.Properties?.FirstOrDefault();
                if (firstproperty == null)
                {
                    return 0;
                }

                switch (scalar)
                {
                    case ScalarResult.Count:
                        return firstproperty.Observations.Count;
                    case ScalarResult.Average:
                        // Values go through AsDouble, so for values "2", "x" and "4" Average gives
                        // (2 + 0 + 4) / 3 = 2. On an empty observation list Count gives 0, while
                        // Average, Max and Min throw InvalidOperationException, as LINQ does for
                        // an empty sequence.
                        return firstproperty.Observations.Average((o) => AsDouble(o.Value));

                    case ScalarResult.Max:
                        return firstproperty.Observations.Max((o) => AsDouble(o.Value));

                    case ScalarResult.Min:
                        return firstproperty.Observations.Min((o) => AsDouble(o.Value));

                    default:
                        return 0;
                }
            }
            result = ListDevices(observationQuery);
            switch (scalar)
            {
                case ScalarResult.Count:
                    return result.Count;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// double.TryParse uses the current culture. Any value that does not parse, null included,
        /// becomes 0, so text readings still count in Average and Min and pull them toward zero.
        /// </summary>
        private double AsDouble(string p)
        {
            double result = 0;
            if (double.TryParse(p, out result))
            {
                return result;
            }
            return 0;
        }

        /// <summary>
        /// discovery diveces
        /// </summary>
        /// <param name="observationQuery"></param>
        /// <returns></returns>
        private List<IotEntity> ListDevices(DeviceQuery observationQuery)
        {
            // Lists IotEntity rows, filtered by date, ordered by DeviceName and limited by Take.
            // Each entity gets its properties from ListIotPropertiesForDevice but no observations.
            // The Type column holds types joined by spaces, so it is split on spaces with empty
            // entries dropped.
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            var result = new List<IotEntity>();
            using (DbConnection con = dbFactory.CreateConnection())
            {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();
                using (DbCommand cmd = con.CreateCommand())
                {
                    {
                        cmd.CommandText = "SELECT ";
                        cmd.CommandText += @"  e.[ValidTo],
                e.[ValidFrom] ,
                e.[DeviceName] ,
                e.[Name] ,
                e.[Description] ,
                e.[Type] ";
                        cmd.CommandText += " FROM [IotEntity] e WHERE 1=1 ";
                        // A bound left at default(DateTime) is skipped, and dates are compared as
                        // text in the stored format. SaveEntity writes ValidFrom a thousand years
                        // before and ValidTo a thousand years after the day of saving. So an
                        // entity it wrote passes any After earlier than its ValidTo and any Before
                        // later than its ValidFrom.
                        if (!observationQuery.After.Equals(default(DateTime)))
                        {
                            cmd.CommandText = cmd.CommandText + " and (e.[ValidFrom]>'" + observationQuery.After.ToString("yyyy-MM-ddTHH:mm:ss") + "' "
                                                               + " or e.[ValidTo]>'" + observationQuery.After.ToString("yyyy-MM-ddTHH:mm:ss") + "') ";

                        }
                        if (!observationQuery.Before.Equals(default(DateTime)))
                        {
                            cmd.CommandText = cmd.CommandText + " and (e.[ValidFrom]<'" + observationQuery.Before.ToString("yyyy-MM-ddTHH:mm:ss") + "' "
                                                               + " or e.[ValidTo]<'" + observationQuery.Before.ToString("yyyy-MM-ddTHH:mm:ss") + "') ";

                        }

                        if (observationQuery.OrderByAscending)
                        {
                            cmd.CommandText += " order by e.[DeviceName] asc ";
                        }
                        else
                        {
                            cmd.CommandText += " order by e.[DeviceName] desc ";
                        }
                        // A Take of 0 or less adds no LIMIT, so every matching entity is returned.
                        if (observationQuery.Take > 0)
                        {
                            cmd.CommandText = cmd.CommandText + " LIMIT " + observationQuery.Take.ToString() + " ";
                        }

                        DbDataReader reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            var entityPid = reader["DeviceName"] as string;
                            var name = reader["Name"] as string;
                            var description = reader["Description"] as string;
                            var combinedTypes = reader["Type"] as string;
                            var e = new IotEntity { Pid = entityPid, Description = description, Name = name, TypeOf = combinedTypes.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries).ToList() };
                            // Each listed entity runs its own property lookup on a new connection,
                            // so the cost grows with the number of devices in the file.
                            e.Properties = ListIotPropertiesForDevice(entityPid);

                            result.Add(e);
                        }
                    }
                }
            }


            // When no entity matches, a single entity for this instance's device is returned. The
            // next loop then fills its properties; listed entities already have their own.
            if (result == null || result.Count == 0)
            {
                result = new List<IotEntity> { new IotEntity { Pid = deviceId, Name = deviceId } };
            }

            foreach (var e in result)
            {
                e.Properties = e.Properties ?? ListIotPropertiesForDevice(e.Pid);
            }


            return result;
        }

        private List<IotEntity> GetSpecificDevice(DeviceQuery observationQuery)
        {

            // Starts from every entity in IotEntity, or the single marker-typed entity for this
            // device when the table is empty. The result can therefore hold other devices with
            // empty property lists besides the one asked for. The properties to read are either
            // the query's PropertyId alone, with no TypeOf, or every property
            // ListIotPropertiesForDevice knows for the device.
            var result = this.ListIotEntities();
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());

            var propertyList = new List<IotProperty> { new IotProperty { Id = observationQuery.PropertyId } };
            if (string.IsNullOrEmpty(observationQuery.PropertyId))
            {
                propertyList = ListIotPropertiesForDevice(observationQuery.DeviceId);
            }

            // With no properties to read, only entity rows for the DeviceId are added, skipping
            // any Pid already in the list. Every entity is returned without observations.
            if (propertyList == null || propertyList.Count == 0)
            {
                using (DbConnection con = dbFactory.CreateConnection())
                {
                    con.ConnectionString =
                        @"Data Source=" + m_storageid + ".db3";
                    con.Open();
                    using (DbCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT ";
                        cmd.CommandText += @"[ValidTo],
                                            [ValidFrom] ,
                                            [DeviceName] ,
                                            [Name] ,
                                            [Description] ,
                                            [Type] ";
                        cmd.CommandText += " FROM [IotEntity] WHERE ";
                        cmd.CommandText = cmd.CommandText + " [DeviceName]=@DeviceName ";
                        AddParameter(cmd, "@DeviceName", DbType.String, observationQuery.DeviceId ?? string.Empty);

                        DbDataReader reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            var entityPid = reader["DeviceName"] as string;
                            var name = reader["Name"] as string;
                            var description = reader["Description"] as string;
                            var combinedTypes = reader["Type"] as string;
                            var ent = new IotEntity
                            {
                                Pid = entityPid,
                                Description = description,
                                Name = name,
                                TypeOf = combinedTypes.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries).ToList()
                            };
                            ent.Properties = new List<IotProperty>();
                            if (!result.Any(r => r.Pid.Equals(entityPid))) result.Add(ent);
                        }
                    }
                }
                return result;
            }

            // Properties are split by the marker type string. Those without it, including a bare
            // PropertyId from the query whose TypeOf is null, are read from VariableChanged. Those
            // with it come from ListPropertiesFromVarTable and are read from their own tables.
            // Both readers add to the same result list.
            PopulateObservationsFromVariableChanged(observationQuery, result, dbFactory, propertyList.Where(e=>e.TypeOf==null || !e.TypeOf.Contains("syralio:sabatadgisart")).ToList());
			PopulateObservationsFromVarTable(observationQuery, result, dbFactory, propertyList.Where(e => e.TypeOf != null && e.TypeOf.Contains("syralio:sabatadgisart")).ToList());

			return result;
        }

        /// <summary>
        /// Runs one query per property, all on a single connection. Rows are left-joined to
        /// IotProperty on name and namespace to pick up unit, description, data type and type
        /// reference. Rows with no declared property get null for those fields.
        /// </summary>
        private void PopulateObservationsFromVariableChanged(DeviceQuery observationQuery, List<IotEntity> result, DbProviderFactory fact, List<IotProperty> propertyList)
        {
            using (DbConnection con = fact.CreateConnection())
            {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();
                for (int i = 0; i < propertyList.Count; i++)
                {
                    using (DbCommand cmd = con.CreateCommand())
                    {
											  var prop = propertyList[i];
											  cmd.CommandText = "select o.[DeviceName] as [DeviceName], o.[Time] as [Time], o.[ObservationTime] as [ObservationTime], o.[Name] as [Name], o.[Namespace] as [Namespace], o.[Value] as [Value], p.[Unit] as [Unit], p.[Description] as [Description], p.[DataType] as [DataType], p.[TypeReference] as [TypeReference] from [VariableChanged] o ";
                        cmd.CommandText += " left outer join [IotProperty] p on  (o.[Name]=p.[PropertyId] and o.[Namespace]=p.[Namespace]) ";
                        cmd.CommandText += " where ";
                        cmd.CommandText = cmd.CommandText + " o.[DeviceName]=@DeviceName ";
                        cmd.CommandText += "and ";
                        // An empty namespace parameter matches every namespace. A property whose
                        // Nspace is null or empty, such as a bare PropertyId from the query, gets
                        // rows from all namespaces under its name, event rows included.
                        cmd.CommandText = cmd.CommandText + "(o.[Name]=@Name and (o.[Namespace]=@Namespace or @Namespace='')) ";
                        AddParameter(cmd, "@DeviceName", DbType.String, observationQuery.DeviceId ?? string.Empty);
                        AddParameter(cmd, "@Name", DbType.String, prop.Id ?? string.Empty);
                        AddParameter(cmd, "@Namespace", DbType.String, prop.Nspace ?? string.Empty);

                        // Time bounds are exclusive and compared as text against Time. Take and
                        // Skip apply per property, so Take 10 over three properties can return up
                        // to 30 observations.
                        if (!observationQuery.After.Equals(default(DateTime)))
                        {
                            cmd.CommandText = cmd.CommandText + " and o.[Time]>'" + observationQuery.After.ToString("yyyy-MM-ddTHH:mm:ss") + "' ";

                        }
                        if (!observationQuery.Before.Equals(default(DateTime)))
                        {
                            cmd.CommandText = cmd.CommandText + " and o.[Time]<'" + observationQuery.Before.ToString("yyyy-MM-ddTHH:mm:ss") + "' ";

                        }

                        if (observationQuery.OrderByAscending)
                        {
                            cmd.CommandText += " order by o.[Time] asc ";
                        }
                        else
                        {
                            cmd.CommandText += " order by o.[Time] desc ";
                        }
                        // LIMIT comes before OFFSET, as SQLite requires. A Take of 0 or less means
                        // no limit; a Skip then follows LIMIT -1, because SQLite accepts OFFSET
                        // only together with LIMIT.
                        if (observationQuery.Take > 0)
                        {
                            cmd.CommandText = cmd.CommandText + " LIMIT " + observationQuery.Take.ToString() + " ";
                        }
                        if (observationQuery.Skip > 0)
                        {
                            cmd.CommandText = cmd.CommandText + (observationQuery.Take > 0 ? "" : " LIMIT -1") + " OFFSET " + observationQuery.Skip.ToString() + " ";
                        }
                        DbDataReader reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            var deviceId = reader["DeviceName"] as string;
                            // Each row goes to the entity whose Pid equals its DeviceName, and the
                            // entity is created if it is absent. Within an entity, a property
                            // entry is matched by Id alone, so the first row seen sets its
                            // namespace and metadata.
                            var entity = result.Where(s => s.Pid.Equals(deviceId)).FirstOrDefault();
                            if (entity == null)
                            {
                                entity = new IotEntity { Pid = deviceId };
                                result.Add(entity);
                            }
                            if (entity.Properties == null)
                            {
                                entity.Properties = new List<IotProperty>();
                            }
                            var propertyId = reader["Name"] as string;
                            var nspace = reader["Namespace"] as string;
                            var unit = reader["Unit"] as string;
                            var description = reader["Description"] as string;
                            var dataType = reader["DataType"] as string;
                            var typeReference = reader["TypeReference"] as string;

                            var propertyEntry = entity.Properties.Where(p => p.Id.Equals(propertyId)).FirstOrDefault();
                            if (propertyEntry == null)
                            {
                                propertyEntry = new IotProperty { Id = propertyId, Nspace = nspace, UnitOfMeasure = new UnitOfMeasure{TypeId = unit}, DataType = dataType, Description = description, TypeOf = new List<string> { typeReference } };
                                propertyEntry.Observations = new List<IotStateObservation>();
                                entity.Properties.Add(propertyEntry);
                            }
                            // ResultTime takes ObservationTime and PhenomenonTime takes Time,
                            // matching how Store writes them, so an observation reads back with
                            // the two times it was stored with.
                            var observation = new IotStateObservation();
                            observation.Value = reader["Value"] as string;
                            observation.ResultTime = reader["ObservationTime"] as string;
                            observation.PhenomenonTime = reader["Time"] as string;
                            propertyEntry.Observations.Add(observation);
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Reads each marker-typed property from the table named after its Id, with "/" and "."
		/// turned into "_", the same rule SaveToVarTable uses. Filters, order and paging work as in
		/// PopulateObservationsFromVariableChanged, and Take and Skip again apply per property.
		/// </summary>
		private void PopulateObservationsFromVarTable(DeviceQuery observationQuery, List<IotEntity> result, DbProviderFactory fact, List<IotProperty> propertyList)
		{
			using (DbConnection con = fact.CreateConnection())
			{
				con.ConnectionString =
					@"Data Source=" + m_storageid + ".db3";
				con.Open();
				for (int i = 0; i < propertyList.Count; i++)
				{
					using (DbCommand cmd = con.CreateCommand())
					{
						var prop = propertyList[i];
						var propertyName = prop.Id.Replace("/","_").Replace(".","_");
						cmd.CommandText += "select [Time], [Value] from "+ QuoteIdentifier(propertyName);
						cmd.CommandText += " where 1=1 ";

						if (!observationQuery.After.Equals(default(DateTime)))
						{
							cmd.CommandText = cmd.CommandText + " and [Time]>'" + observationQuery.After.ToString("yyyy-MM-ddTHH:mm:ss") + "' ";

						}
						if (!observationQuery.Before.Equals(default(DateTime)))
						{
							cmd.CommandText = cmd.CommandText + " and [Time]<'" + observationQuery.Before.ToString("yyyy-MM-ddTHH:mm:ss") + "' ";

						}

						if (observationQuery.OrderByAscending)
						{
							cmd.CommandText += " order by [Time] asc ";
						}
						else
						{
							cmd.CommandText += " order by [Time] desc ";
						}
						if (observationQuery.Take > 0)
						{
							cmd.CommandText = cmd.CommandText + " LIMIT " + observationQuery.Take.ToString() + " ";
						}
						if (observationQuery.Skip > 0)
						{
							cmd.CommandText = cmd.CommandText + (observationQuery.Take > 0 ? "" : " LIMIT -1") + " OFFSET " + observationQuery.Skip.ToString() + " ";
						}
						DbDataReader reader = cmd.ExecuteReader();
						
						while (reader.Read())
						{
							// Here deviceId is the instance field, because this method declares no
							// local of that name. Rows are therefore attached to the entity whose
							// Pid is the device id given to SetStorageId, which is created with an
							// empty property list if it is absent.
							var entity = result.Where(s => s.Pid.Equals(deviceId)).FirstOrDefault();
							if (entity == null)
							{
								entity = new IotEntity { Pid = deviceId };
								entity.Properties = new List<IotProperty>();
								result.Add(entity);
							}
							var propertyId = prop.Id;
							
							// The entry is matched by the property's Id rather than by the table
							// name, so readings land under the same Id the caller asked for.
							var propertyEntry = entity.Properties.Where(p => p.Id.Equals(propertyId)).FirstOrDefault();
							if (propertyEntry == null)
							{
								propertyEntry = new IotProperty { Id = propertyId, Name=propertyId, TypeOf = new List<string>{"syralio:sabatadgisart"} };
								propertyEntry.Observations = new List<IotStateObservation>();
								entity.Properties.Add(propertyEntry);
							}
							var observation = new IotStateObservation();
							observation.Value = reader["Value"] as string;
							// These tables have a single time column, so ResultTime and
							// PhenomenonTime get the same value.
							observation.ResultTime = reader["Time"] as string;
							observation.PhenomenonTime = reader["Time"] as string;
							propertyEntry.Observations.Add(observation);
						}
					}
				}
			}
		}
		/// <summary>
		/// Collects a device's properties from two sources joined by UNION. The first is names that
		/// have readings in VariableChanged, enriched from IotProperty. The second is properties
		/// declared in IotProperty for the device. UNION removes only rows that are equal in every
		/// column, so the loop keeps the first row per Id and turns a null namespace into an empty
		/// string.
		/// </summary>
		private List<IotProperty> ListIotPropertiesForDevice(string deviceId)
        {
            var result = new List<IotProperty>();
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            using (DbConnection con = dbFactory.CreateConnection())
            {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();
                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = "";
                    cmd.CommandText += "select o.[DeviceName] as [DeviceName], o.[Name] as [Name], o.[Namespace] as [Namespace], p.[Unit] as [Unit], p.[Description] as [Description], p.[DataType] as [DataType], p.[TypeReference] as [TypeReference], p.[Meta_DataStorageWindowInMilliseconds] as [Meta_DataStorageWindowInMilliseconds], p.[Meta_DataStorageWindowInRows] as [Meta_DataStorageWindowInRows]  from [VariableChanged] o ";
                    // This join matches on name only, unlike the namespace-aware join used for
                    // observations. A property declared under another namespace therefore still
                    // supplies unit and description, and only the first resulting row per Id is
                    // kept.
                    cmd.CommandText += " left outer join [IotProperty] p on  (o.[Name]=p.[PropertyId]) ";
                    cmd.CommandText += " where ";
                    cmd.CommandText = cmd.CommandText + " o.[DeviceName]=@DeviceName ";
                    //very important
                    cmd.CommandText += " union ";
                    cmd.CommandText += "select pr.[DeviceName] as [DeviceName], pr.[PropertyId]  as [Name], pr.[Namespace] as [Namespace], pr.[Unit] as [Unit], pr.[Description] as [Description],pr.[DataType] as [DataType], pr.[TypeReference] as [TypeReference], pr.[Meta_DataStorageWindowInMilliseconds] as [Meta_DataStorageWindowInMilliseconds], pr.[Meta_DataStorageWindowInRows] as [Meta_DataStorageWindowInRows]  from [IotProperty] pr ";
                    cmd.CommandText += " where ";
                    cmd.CommandText = cmd.CommandText + " pr.[DeviceName]=@DeviceName ";
                    AddParameter(cmd, "@DeviceName", DbType.String, deviceId ?? string.Empty);
                    DbDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var propertyId = reader["Name"] as string;
                        var nspace = reader["Namespace"] as string;
                        var unit = reader["Unit"] as string;
                        var description = reader["Description"] as string;
                        var dataType = reader["DataType"] as string;
                        var typeReference = reader["TypeReference"] as string;
                        if (!result.Where(p => p.Id.Equals(propertyId)).Any())
                        {
                            var p = new IotProperty { DataType = dataType, Id = propertyId, Description = description, Nspace = nspace ?? "", TypeOf = new List<string> { typeReference }, UnitOfMeasure = new UnitOfMeasure { TypeId = unit } };
                            result.Add(p);

                        }
                    }
                }
            }

            {
                // Per-variable tables are then added as properties, unless a property already has
                // that exact Id or an Id that sanitizes to the table name. For example, an
                // existing room/temp hides table room_temp. The tables are not tied to a device,
                // so every device in the file receives them.
                var propertyList = this.ListPropertiesFromVarTable();
                foreach (var p in propertyList)
                {
                    if (!result.Where(pr => p.Id.Equals(pr.Id) || p.Id.Equals(pr.Id.Replace("/", "_").Replace(".", "_"))).Any())
                    {
                        result.Add(p);//we just add to the result even though i late find duplicates because we want the iot propety to be defined.
                    }
                }
            }

			return result;
        }

        /// <summary>
        /// Reads every IotEntity row and keeps the first row per DeviceName. Each entity gets an
        /// empty property list, and its space-separated Type is split into TypeOf, which is an
        /// empty list when the column is null or empty.
        /// </summary>
        private List<IotEntity> ListIotEntities()
        {
            var result = new List<IotEntity>();
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            using (DbConnection con = dbFactory.CreateConnection())
            {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();
                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = "";
                    cmd.CommandText += "select [ValidTo], [ValidFrom], [DeviceName], [Name], [Description],[Type] from [IotEntity]";
                    DbDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var entityPid = reader["DeviceName"] as string;
                        var name = reader["Name"] as string;
                        var description = reader["Description"] as string;
                        var combinedTypes = reader["Type"] as string;
                        if (!result.Where(e => e.Pid.Equals(entityPid)).Any())
                        {
                            result.Add(new IotEntity { Pid = entityPid, Name = name, Description = description, Properties = new List<IotProperty>(), TypeOf = string.IsNullOrEmpty(combinedTypes) ? new List<string> { } : combinedTypes.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries).ToList() });
                        }
                    }
                }
            }


            // When the table holds no entity, a single entity for this device, typed with the
            // marker string, is returned. SaveEntity sees that marker and inserts instead of
            // updating.
            if (result == null || result.Count == 0)
            {
                result.Add(new IotEntity { Pid = deviceId, Name = deviceId, TypeOf = new List<string> { "syralio:sabatadgisart" } });
            }
			return result;
        }

        /// <summary>
        /// Writes an entity, its properties and their observations, and applies each property's
        /// retention after every observation. Tables are ensured first because SaveEntity,
        /// SaveProperty and their lookups expect them. The local deviceId is the entity's Pid and
        /// hides the field for rows and deletes. GetPropertyConfiguration still looks up retention
        /// under the field's device id.
        /// </summary>
        public void Store(IotEntity state)
        {

            this.CreateEntityTableIfNotExists();
            this.CreatePropertyTableIfNotExists();
            this.CreateVariableChangeTableIfNotExists();
            var deviceId = state.Pid;
            SaveEntity(state);
            if (state.Properties != null)
        {
                foreach (var p in state.Properties)
                {
                    var propertyId = p.Id;
                    var nspace = p.Nspace;

                    SaveProperty(p, state);
                    if (p.Observations == null) continue;

                    foreach (var o in p.Observations)
                    {
                        // Each observation needs a PhenomenonTime that DateTime.Parse accepts, and
                        // it becomes Time. ObservationTime comes from ResultTime when that is set
                        // and repeats PhenomenonTime otherwise. Either way each observation is
                        // written twice, once as a VariableChanged row and once as a row in its
                        // per-variable table.
                        if (!string.IsNullOrEmpty(o.ResultTime))
                        {
                            SaveToVariableChangedWithTime(deviceId, propertyId, nspace, o.Value, DateTime.Parse(o.PhenomenonTime), DateTime.Parse(o.ResultTime));
						    SaveToVarTable(propertyId, o.Value, DateTime.Parse(o.PhenomenonTime));

                        }
                        else
                        {
                            SaveToVariableChangedWithTime(deviceId, propertyId, nspace, o.Value, DateTime.Parse(o.PhenomenonTime), DateTime.Parse(o.PhenomenonTime));
						    SaveToVarTable(propertyId, o.Value, DateTime.Parse(o.PhenomenonTime));
                        }
                        // The time window is held in seconds and multiplied by 1000 for the
                        // millisecond argument. For example, a window of 60 becomes 60,000 ms, so
                        // readings observed more than a minute ago are deleted. The element window
                        // keeps only that many newest rows. Both trims touch VariableChanged only,
                        // never the per-variable tables.
                        var config = this.GetPropertyConfiguration(propertyId);
                        //cleanup resources after each save
						if ( config != null && config.StorageWindows != null )
                            {
                                if ( config.StorageWindows.Where(w => w.Type.Equals(WindowTypeEnum.TimeSpan)).Any() )
                                    {
                                        this.DeleteFromVariableChangedWithTime( deviceId, propertyId, nspace, (config.StorageWindows.Where(w => w.Type.Equals(WindowTypeEnum.TimeSpan)).Select(w => w.Window).FirstOrDefault())*1000 );
                                    }
                            }
                        if (config != null && config.StorageWindows != null)
                        {
                            if (config.StorageWindows.Where(w => w.Type.Equals(WindowTypeEnum.Element)).Any())
                            {
                                this.DeleteFromVariableChangedWithElement(deviceId, propertyId, nspace, (config.StorageWindows.Where(w => w.Type.Equals(WindowTypeEnum.Element)).Select(w => w.Window).FirstOrDefault()));
                            }
                        }
                    }

                }
            }
        }
        
        /// <summary>
        /// Keeps the count newest rows for the device and name, judged by id, and deletes the rest
        /// across all namespaces. With ids 1 to 5 and a count of 3, the subquery returns 5, 4 and
        /// 3, so rows 1 and 2 are deleted. A count of 0 empties the subquery and removes every row
        /// for that name, while a negative count is an unbounded SQLite LIMIT and removes nothing.
        /// </summary>
        void DeleteFromVariableChangedWithElement(string deviceId, string propertyId, string propertyNs, long count)
        {
            CreateVariableChangeTableIfNotExists();
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            using (DbConnection con = dbFactory.CreateConnection())
            {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();
                StringBuilder commandBuilder = new StringBuilder();
                commandBuilder.Append("DELETE FROM VariableChanged WHERE [DeviceName]=@DeviceName AND [Name]=@Name AND " +
						"ID NOT IN (SELECT ID FROM VariableChanged WHERE [DeviceName]=@DeviceName AND [Name]=@Name ORDER BY ID DESC LIMIT " + count + "); ");
                DbCommand command = con.CreateCommand();
                command.CommandText = commandBuilder.ToString();
                AddParameter(ref command, "@DeviceName", DbType.String, deviceId);
                AddParameter(ref command, "@Name", DbType.String, propertyId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts an entity row when no entity has this Pid, or when any listed entity carries the
        /// marker type, as the entity ListIotEntities returns for an empty table does. Otherwise
        /// the stored row is updated.
        /// </summary>
        void SaveEntity(IotEntity state)
        {
            var entities = ListIotEntities();

            if ( !entities.Where( e => e.Pid.Equals( state.Pid ) ).Any() || entities.Where(e=>e.TypeOf.Contains("syralio:sabatadgisart")).Any())
                {
						  //=================================Write entity===============================================
                    DateTime validFromDate = DateTime.Today.AddYears(-1000);
                    DateTime validToDate = DateTime.Today.AddYears(1000);
                    DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
                    using (DbConnection con = dbFactory.CreateConnection()) {
                        con.ConnectionString =
                            @"Data Source=" + m_storageid + ".db3";
                        con.Open();

                        StringBuilder commandBuilder = new StringBuilder("INSERT INTO IotEntity ([ValidTo], [ValidFrom], [DeviceName], [Name], [Description],[Type]) " +
                                                                        "VALUES(@ValidTo,@ValidFrom,@DeviceName,@Name,@Description,@Type); ");

                        DbCommand command = con.CreateCommand();
						// A null TypeOf is replaced on the passed object itself, so the caller
						// sees an empty list afterwards. Types are joined with single spaces,
						// which the readers split again.
						state.TypeOf = state.TypeOf ?? new List<string>();

                        command.CommandText = commandBuilder.ToString();
                            AddParameter(ref command, "@ValidTo", DbType.String, validToDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                            AddParameter(ref command, "@ValidFrom", DbType.String, validFromDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                            AddParameter(ref command, "@DeviceName", DbType.String, state.Pid);
                            AddParameter(ref command, "@Name", DbType.String, state.Name);
                            AddParameter(ref command, "@Description", DbType.String, state.Description);
                            AddParameter(ref command, "@Type", DbType.String, state.TypeOf.Aggregate(string.Empty, (x, y) => (x.Length > 0 ? x + " " : x) + y));

                        command.ExecuteNonQuery();
                    }
                    //===========================================================================
                }
            else
                {
                    // A stored entity is updated with the name, description and types given; a
                    // value left out keeps the stored one.
                    DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
                    using (DbConnection con = dbFactory.CreateConnection()) {
                        con.ConnectionString =
                            @"Data Source=" + m_storageid + ".db3";
                        con.Open();
                        DbCommand command = con.CreateCommand();
                        command.CommandText = "UPDATE IotEntity SET [Name]=COALESCE(@Name,[Name]), [Description]=COALESCE(@Description,[Description]), " +
                                              "[Type]=COALESCE(@Type,[Type]) WHERE [DeviceName]=@DeviceName; ";
                        AddParameter(ref command, "@Name", DbType.String, state.Name);
                        AddParameter(ref command, "@Description", DbType.String, state.Description);
                        // An empty or null TypeOf is sent as null, so COALESCE keeps the stored
                        // types instead of clearing them.
                        AddParameter(ref command, "@Type", DbType.String, state.TypeOf == null || state.TypeOf.Count == 0 ? null : string.Join(" ", state.TypeOf));
                        AddParameter(ref command, "@DeviceName", DbType.String, state.Pid);
                        command.ExecuteNonQuery();
                    }
                }
        }

        /// <summary>
        /// Returns the property this entity already has with the id, or inserts one with only Id
        /// and Name set and returns that.
        /// </summary>
        IotProperty SaveProperty(string propertyId, string entityId)
        {
            var properties = this.ListIotPropertiesForDevice(entityId);
            if (properties.Where(p => p.Id.Equals(propertyId)).Any()) return properties.Where(p => p.Id.Equals(propertyId)).FirstOrDefault();

            return this.SaveProperty(new IotProperty { Id = propertyId, Name = propertyId }, entityId);
        }
        
        IotProperty SaveProperty(IotProperty p, IotEntity e)
        {
            return SaveProperty(p, e.Pid);
        }

		/// <summary>
		/// Inserts the property for the entity unless ListIotPropertiesForDevice finds one with the
		/// same Id that is not marker-typed, so a property known only from a per-variable table
		/// gets its IotProperty row here. Only the first TypeOf entry is stored, as TypeReference.
		/// A missing unit is stored as an empty string, and both retention columns start at -1.
		/// Returns the property found, or the one passed in when it was inserted.
		/// </summary>
		IotProperty SaveProperty(IotProperty p, string entityId)
		{
			var properties = this.ListIotPropertiesForDevice(entityId);
			var savedProperty = properties.Where( pr => pr.Id.Equals( p.Id ) ).FirstOrDefault();
			if(savedProperty == null || savedProperty.TypeOf.Contains("syralio:sabatadgisart"))
				{
					//=================================Write property===============================================
					DateTime validFromDate = DateTime.Today.AddYears(-1000);
DateTime validToDate = DateTime.Today.AddYears(1000);
					DbProviderFactory dbFactory = DbProviderFactories.GetFactory( SelectDBDriver() );
					using ( DbConnection con = dbFactory.CreateConnection() )
						{
							con.ConnectionString =
								@"Data Source=" + m_storageid + ".db3";
							con.Open();

							StringBuilder commandBuilder = new StringBuilder( "INSERT INTO IotProperty ([ValidTo], [ValidFrom], [PropertyId], [Namespace], [Description],[TypeReference],[DataType],[Unit], [Meta_DataStorageWindowInMilliseconds],   [Meta_DataStorageWindowInRows] , [DeviceName]) " +
																			"VALUES(@ValidTo,@ValidFrom,@PropertyId,@Namespace,@Description,@TypeReference,@DataType,@Unit,@Meta_DataStorageWindowInMilliseconds, @Meta_DataStorageWindowInRows, @DeviceName); " );

							DbCommand command = con.CreateCommand();
							command.CommandText = commandBuilder.ToString();
								AddParameter( ref command, "@ValidTo", DbType.String, validToDate.ToString( "yyyy-MM-ddTHH:mm:ss" ) );
								AddParameter( ref command, "@ValidFrom", DbType.String, validFromDate.ToString( "yyyy-MM-ddTHH:mm:ss" ) );
								AddParameter( ref command, "@PropertyId", DbType.String, p.Id );
								AddParameter( ref command, "@Namespace", DbType.String, p.Nspace );
								AddParameter( ref command, "@Description", DbType.String, p.Description );
								AddParameter( ref command, "@TypeReference", DbType.String, (p.TypeOf ?? new List<string>()).FirstOrDefault() );
								AddParameter( ref command, "@DataType", DbType.String, p.DataType );

							if ( p.UnitOfMeasure != null )
								{
									AddParameter( ref command, "@Unit", DbType.String, p.UnitOfMeasure.TypeId );
								}
							else
								{
									AddParameter( ref command, "@Unit", DbType.String, string.Empty );
								}
								AddParameter( ref command, "@Meta_DataStorageWindowInMilliseconds", DbType.Int32, -1 );
								AddParameter( ref command, "@Meta_DataStorageWindowInRows", DbType.Int32, -1 );
								AddParameter( ref command, "@DeviceName", DbType.String, entityId );

							command.ExecuteNonQuery();
						}
					//===========================================================================

					savedProperty = p;
				}
			return savedProperty;
		}

        /// <summary>
        /// The item's Timestamp must be accepted by DateTime.Parse and becomes the Time column.
        /// ObservationTime gets the moment of the call.
        /// </summary>
        public void StoreEvent(IotEventItem eventItem)
        {
            SaveEventWithTime(eventItem.DeviceId, eventItem.State, eventItem.Topic, eventItem.Content, DateTime.Parse(eventItem.Timestamp));

        }

        /// <summary>
        /// Finds events by rebuilding the namespace that SaveEventWithTime uses from DeviceId and
        /// State. A missing State is set to the default on the query object itself. Time bounds are
        /// exclusive and skipped at default(DateTime), and a Take of 0 or less means no limit. On
        /// any error, such as a missing table, the list built so far is returned.
        /// </summary>
        public List<IotEventItem> QueryEvent(EventQuery query)
        {
            var result = new List<IotEventItem>();
            try
            {
                DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
                using (DbConnection con = dbFactory.CreateConnection())
                {
                    con.ConnectionString =
                        @"Data Source=" + m_storageid + ".db3";
                    con.Open();
                    using (DbCommand cmd = con.CreateCommand())
                        {
                            cmd.CommandText = "select [DeviceName], [Time], [ObservationTime], [Name], [Namespace], [Value] from VariableChanged where ";
                            cmd.CommandText = cmd.CommandText + " [DeviceName]=@DeviceName and ";
                            var ns = "http://iot.devices.example/" + query.DeviceId + "/events";
                            query.State = string.IsNullOrEmpty(query.State) ? "RECIEVED" : query.State;
                            ns = ns + "/" + query.State.ToLower();
                            cmd.CommandText = cmd.CommandText + "[Namespace]=@Namespace ";
                            AddParameter(cmd, "@DeviceName", DbType.String, query.DeviceId ?? string.Empty);
                            AddParameter(cmd, "@Namespace", DbType.String, ns);
                            if (!query.After.Equals(default(DateTime)))
                            {
                                cmd.CommandText = cmd.CommandText + " and [Time]>'" + query.After.ToString("yyyy-MM-ddTHH:mm:ss") + "' ";

                            }
                            if (!query.Before.Equals(default(DateTime)))
                            {
                                cmd.CommandText = cmd.CommandText + " and [Time]<'" + query.Before.ToString("yyyy-MM-ddTHH:mm:ss") + "' ";

                            }

                            if (query.OrderByAscending)
                            {
                                cmd.CommandText += "order by [Time] asc ";
                            }
                            else
                            {
                                cmd.CommandText += "order by [Time] desc ";
                            }
                            if (query.Take > 0)
                            {
                                cmd.CommandText = cmd.CommandText + "LIMIT " + query.Take.ToString();
                            }
                            DbDataReader reader = cmd.ExecuteReader();
                            while (reader.Read())
                            {
                                var deviceId = reader["DeviceName"] as string;
                                var topic = reader["Name"] as string;
                                var value = reader["Value"] as string;
                                var phenomenonTime = reader["Time"] as string;
                                // Name maps back to Topic and Value to Content, as
                                // SaveEventWithTime stored them, and Time becomes the item's
                                // Timestamp.
                                var item = new IotEventItem { DeviceId = deviceId, Topic = topic, Content = value, Timestamp = phenomenonTime };
                                result.Add(item);
                            }
                        }
                }
            }
            catch
            {
            }
            return result;
        }
        
        /// <summary>
        /// Deletes one name's readings for one device with Time strictly between the bounds. A
        /// bound left at default(DateTime) is open: passing only before removes all earlier rows,
        /// and passing neither removes every row of that name for the device. Only VariableChanged
        /// is touched.
        /// </summary>
        public void DeleteFromVariableChangedBetween(string devicename, string name, DateTime after, DateTime before)
            {
                CreateVariableChangeTableIfNotExists();
                DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
                using (DbConnection con = dbFactory.CreateConnection())
                    {
                        con.ConnectionString =
                            @"Data Source=" + m_storageid + ".db3";
                        con.Open();
                        StringBuilder commandBuilder = new StringBuilder();
                        commandBuilder.Append("DELETE FROM VariableChanged WHERE [DeviceName]=@DeviceName AND [Name]=@Name ");

						if ( !after.Equals( default( DateTime ) ) )
							{
								commandBuilder.Append( " and [Time]>'" + after.ToString( "yyyy-MM-ddTHH:mm:ss" ) + "' " );
							}
						if ( !before.Equals( default( DateTime ) ) )
							{
								commandBuilder.Append( " and [Time]<'" + before.ToString( "yyyy-MM-ddTHH:mm:ss" ) + "' " );
							}
                        DbCommand command = con.CreateCommand();
                        command.CommandText = commandBuilder.ToString();
                        AddParameter(ref command, "@DeviceName", DbType.String, devicename);
                        AddParameter(ref command, "@Name", DbType.String, name);
                        
                        command.ExecuteNonQuery();
                    }
            }


        /// <summary>
        /// An entity with no properties means a whole-device delete: its entity row, property rows
        /// and readings go in one command holding three statements. An entity with properties
        /// removes only those properties, each by PropertyId in IotProperty and by Name in
        /// VariableChanged, for every device in the file, and the entity row stays. A null entity
        /// changes nothing.
        /// </summary>
        public void Delete(IotEntity entity)
        {
            if ( entity!=null && (entity.Properties == null || entity.Properties.Count==0) )
                {
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            using (DbConnection con = dbFactory.CreateConnection())
            {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();
                StringBuilder commandBuilder = new StringBuilder();
                commandBuilder.Append("DELETE FROM IotEntity WHERE [DeviceName]=@DeviceName; ");
                commandBuilder.Append("DELETE FROM IotProperty WHERE [DeviceName]=@DeviceName; ");
                commandBuilder.Append("DELETE FROM VariableChanged WHERE [DeviceName]=@DeviceName; ");
                DbCommand command = con.CreateCommand();

                command.CommandText = commandBuilder.ToString();
                AddParameter(ref command, "@DeviceName", DbType.String, entity.Pid);

                    command.ExecuteNonQuery();
                }
                }
            else if (entity != null && entity.Properties != null && entity.Properties.Count > 0)
                {
                    foreach (var property in entity.Properties)
                        {
                            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
                        using (DbConnection con = dbFactory.CreateConnection()) {
                            con.ConnectionString =
                                @"Data Source=" + m_storageid + ".db3";
                            con.Open();
                            StringBuilder commandBuilder = new StringBuilder();
                            commandBuilder.Append("DELETE FROM IotProperty WHERE [PropertyId]=@PropertyId; ");
                            commandBuilder.Append("DELETE FROM VariableChanged WHERE [Name]=@PropertyId; ");
                            DbCommand command = con.CreateCommand();

                            command.CommandText = commandBuilder.ToString();
                            AddParameter(ref command, "@PropertyId", DbType.String, property.Id);
                            command.ExecuteNonQuery();
                        }
                    }
                }
            
        }



        /// <summary>
        /// Passes straight to Store, so tables, entity, property, per-variable copies and retention
        /// are handled the same way.
        /// </summary>
        public void StoreObservations(IotEntity state)
        {
            this.Store(state);
        }

        /// <summary>
        /// Builds an entity for this device holding the one property, appends the given
        /// observations to that property and hands the entity to Store. Retention and per-variable
        /// tables then apply as usual.
        /// </summary>
        public void StorePropertyObservations(string propertyId, IotStateObservation[] observations)
        {
            var entity = new IotEntity().SetId(this.deviceId).AddProperty(propertyId);

            var property = entity.Properties.Where(p=>p.Id.Equals(propertyId)).FirstOrDefault();
            if(property.Observations==null)
            {
                property.Observations =new List<IotStateObservation>(observations);
            }
            else
            {
                property.Observations.AddRange(observations);
            }
            this.Store(entity);
        }

        /// <summary>
        /// Saves the property under this instance's device id and returns either the stored
        /// property or the new one, as SaveProperty decides.
        /// </summary>
        public IotProperty StoreProperty(IotProperty property)
        {
            return this.SaveProperty(property, new IotEntity().SetId(this.deviceId));
        }

        public void SetPropertyConfiguration(string propertyId, IotPropertyConfiguration propertyConfiguration)
        {
            this.SavePropertyConfiguration(propertyId, propertyConfiguration);
        }

        /// <summary>
        /// Retrieve the current configuration for propertyId
        /// </summary>
        /// <param name="propertyId"></param>
        /// <returns></returns>

        public IotPropertyConfiguration GetPropertyConfiguration(string propertyId)
        {
            // Returns null when this device has no IotProperty row for the id. With several rows,
            // the last one read wins. NULL and -1 both mean no window of that kind, so a row with
            // both at -1 yields a configuration with an empty StorageWindows array, not null.
            IotPropertyConfiguration result = null;
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            using (DbConnection con = dbFactory.CreateConnection())
            {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();
                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = "";
                    cmd.CommandText += "select  pr.[PropertyId] as [Id], pr.[Meta_DataStorageWindowInMilliseconds] as [Meta_DataStorageWindowInMilliseconds], pr.[Meta_DataStorageWindowInRows] as [Meta_DataStorageWindowInRows]  from [IotProperty] pr ";
                    cmd.CommandText += " where ";
                    cmd.CommandText = cmd.CommandText + " pr.[DeviceName]=@DeviceName and pr.[PropertyId]=@PropertyId";
                    AddParameter(cmd, "@DeviceName", DbType.String, this.deviceId ?? string.Empty);
                    AddParameter(cmd, "@PropertyId", DbType.String, propertyId ?? string.Empty);
                    DbDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var timeSpan = Convert.ToInt32(System.DBNull.Value.Equals(reader["Meta_DataStorageWindowInMilliseconds"]) ? "-1" : reader["Meta_DataStorageWindowInMilliseconds"]);
                        var elementsize = Convert.ToInt32(System.DBNull.Value.Equals(reader["Meta_DataStorageWindowInRows"]) ? "-1" : reader["Meta_DataStorageWindowInRows"]);
                        result = new IotPropertyConfiguration();
                        var storageWindows = new List<StorageWindow>();
                        // Integer division drops any remainder, so a stored 1,500 ms reads back as
                        // a window of 1 second and is rewritten as 1,000 ms if saved again.
                        if (-1 != timeSpan)
                        {
                            // The column holds milliseconds; the window is given in seconds, as
                            // SetPropertyConfiguration takes it and Store applies it.
                            storageWindows.Add(new StorageWindow { Type = WindowTypeEnum.TimeSpan, Window = timeSpan / 1000 });
                        }
                        if(-1 != elementsize)
                        {
                            storageWindows.Add(new StorageWindow { Type = WindowTypeEnum.Element, Window = elementsize });
                        }
                        result.StorageWindows = storageWindows.ToArray();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Updates the retention columns only for a property this device already lists, and returns
        /// without writing otherwise. Without windows, both columns are reset to -1. TimeSpan 30
        /// alone writes 30,000 ms and -1 rows, Element 100 alone writes -1 ms and 100 rows, and
        /// both together write 30,000 and 100. Only the first window of each kind counts.
        /// </summary>
        void SavePropertyConfiguration(string propertyId, IotPropertyConfiguration propertyConfiguration)
        {
            var existing = this.ListIotPropertiesForDevice(this.deviceId);
            if (existing == null || !existing.Where(p => p.Id.Equals(propertyId)).Any()) return;
            //==========================Update property configuration=====================================================
            DbProviderFactory dbFactory = DbProviderFactories.GetFactory(SelectDBDriver());
            using (DbConnection con = dbFactory.CreateConnection()) {
                con.ConnectionString =
                    @"Data Source=" + m_storageid + ".db3";
                con.Open();

                StringBuilder commandBuilder = new StringBuilder();
                commandBuilder.Append("UPDATE IotProperty SET [Meta_DataStorageWindowInMilliseconds]=@Meta_DataStorageWindowInMilliseconds,   " +
                                    "[Meta_DataStorageWindowInRows]=@Meta_DataStorageWindowInRows " +
                                    "WHERE  [PropertyId]=@PropertyId AND [DeviceName]=@DeviceName; ");

                DbCommand command = con.CreateCommand();
                command.CommandText = commandBuilder.ToString();
                    AddParameter(ref command, "@PropertyId", DbType.String, propertyId);
                    AddParameter(ref command, "@DeviceName", DbType.String, this.deviceId);
                if(propertyConfiguration ==null || propertyConfiguration.StorageWindows ==null || propertyConfiguration.StorageWindows.Count()==0)
                {
                    AddParameter(ref command, "@Meta_DataStorageWindowInMilliseconds", DbType.Int32, -1);
                    AddParameter(ref command, "@Meta_DataStorageWindowInRows", DbType.Int32, -1);
                }
                else
                {
                    // Each column holds its own kind of window; a kind not set is written as -1.
                    if(propertyConfiguration.StorageWindows.Where(w=>w.Type.Equals(WindowTypeEnum.Element)).Any())
                    {
                        if (!propertyConfiguration.StorageWindows.Where(w => w.Type.Equals(WindowTypeEnum.TimeSpan)).Any())
                        AddParameter(ref command, "@Meta_DataStorageWindowInMilliseconds", DbType.Int32, -1);
                        AddParameter(ref command, "@Meta_DataStorageWindowInRows", DbType.Int32, propertyConfiguration.StorageWindows.Where(w => w.Type.Equals(WindowTypeEnum.Element)).Select(w=>w.Window).FirstOrDefault());
                    }
                    if(propertyConfiguration.StorageWindows.Where(w=>w.Type.Equals(WindowTypeEnum.TimeSpan)).Any())
                        {
                            AddParameter( ref command, "@Meta_DataStorageWindowInMilliseconds", DbType.Int32, propertyConfiguration.StorageWindows.Where( w => w.Type.Equals( WindowTypeEnum.TimeSpan ) ).Select( w => w.Window ).FirstOrDefault()*1000 );
                            if (!propertyConfiguration.StorageWindows.Where(w => w.Type.Equals(WindowTypeEnum.Element)).Any())
                            AddParameter(ref command, "@Meta_DataStorageWindowInRows", DbType.Int32, -1);
                        }
                }


                command.ExecuteNonQuery();
            }
            //===========================================================================
        }

        /// <summary>
        /// Runs Query and flattens the observations of every returned property of every entity into
        /// one list, skipping null lists. The entity and property each observation belonged to are
        /// not kept.
        /// </summary>
        public List<IotStateObservation> ListObservations(DeviceQuery query)
        {
            return Query(query).Where(e => e.Properties != null).SelectMany(e => e.Properties)
                .Where(p => p.Observations != null).SelectMany(p => p.Observations).ToList();
        }

        /// <summary>
        /// Deletes this device's readings for the query's property between its exclusive After and
        /// Before bounds, in VariableChanged only.
        /// </summary>
        public void DeleteObservations(IoTStateObservationsQuery query)
        {
            DeleteFromVariableChangedBetween(deviceId, query.PropertyId, query.After, query.Before);
        }
    }
	#endregion
}
