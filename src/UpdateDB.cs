/*
 * Copies new rows from a machine's SQL Server database into a central plant database, one machine
 * connection at a time, using static state that every method shares. OpenPlantConnection and
 * OpenMachineConnection prepare conPlant and conMachine. GetRemoteMachines and GetPlantMachines
 * load both MachineLookup tables into dtRemoteMachine and dtPlantMachine, and AddPlantMachines
 * adds missing machines to the plant and sets RemoteID_S. Each Update method reads machine rows,
 * rewrites MachineID to the plant's ID where the table has one, bulk-copies the rows into a t_
 * table built by CreateTempTable, then inserts only rows whose key the plant table lacks and drops
 * the t_ table. History reads cover the span from the plant's LastUpdate to the machine's
 * LastUpdate, and UpdatePlantMachine writes the machine value back so the next span starts there;
 * caught failures go to E_ExceptionHandler.
 */
namespace PlantUpdate.Classes
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// All members are static, so the two connections, both MachineLookup tables and RemoteID_S
    /// describe one machine connection at a time, and the Update methods read whatever the last Get
    /// and Add calls left in them.
    /// </summary>
    public class UpdateDB
    {
        /// <summary>
        /// Last error code recorded for each connection slot, indexed by ConnectionIdx;
        /// E_ExceptionHandler writes it on every reported error.
        /// </summary>
        public static ushort[] UpdateErr = new ushort[255];
        /// <summary>
        /// Compared with the incoming error code in E_ExceptionHandler; when exceptions are silent
        /// and the codes match, the event log entry and window line are skipped for that slot.
        /// </summary>
        public static ushort[] UpdateErrMem = new ushort[255];

        /// <summary>
        /// Plant database connection shared by every plant-side command, temp table and bulk copy;
        /// OpenPlantConnection assigns its connection string only while it is closed.
        /// </summary>
        public static SqlConnection conPlant = new SqlConnection();
        /// <summary>
        /// Bound to conPlant when created, so it follows that connection object even though the
        /// connection string is set later.
        /// </summary>
        public static SqlCommand cmdPlant = new SqlCommand(string.Empty, conPlant);
        /// <summary>
        /// Used only as text in status and error messages in this class; it is read here but never
        /// assigned here.
        /// </summary>
        public static string ConnectionName;

        /// <summary>
        /// One connection object reused for every machine; OpenMachineConnection replaces its
        /// connection string only while it is closed, so it must be closed before switching to
        /// another machine.
        /// </summary>
        public static SqlConnection conMachine = new SqlConnection();
        /// <summary>
        /// Used by GetRemoteMachines; because it holds conMachine, it queries whichever machine
        /// database that connection currently points to.
        /// </summary>
        public static SqlCommand cmdRemoteMachine = new SqlCommand(string.Empty, conMachine);

        /// <summary>
        /// Used by GetPlantMachines to read the plant MachineLookup over conPlant.
        /// </summary>
        public static SqlCommand cmdPlantMachine = new SqlCommand(string.Empty, conPlant);

        /// <summary>
        /// Shared command text, overwritten by GetRemoteMachines, GetPlantMachines and each row of
        /// AddPlantMachines before use.
        /// </summary>
        public static string sql;

        // Pings, SqlConnection (DataSource)
        public static Ping pingSender = new Ping();
        public static PingOptions pingOptions = new PingOptions();

        /// <summary>
        /// Time of the most recent reported error for each connection slot, set alongside
        /// UpdateErr.
        /// </summary>
        public static DateTime[] ErrorDT = new DateTime[255];

        public static bool[] FirstCycleDone = new bool[255];

        /// <summary>
        /// ID_S of the machine being synchronised, set by AddPlantMachines; every Update method
        /// filters both MachineLookup tables and the machine queries by it.
        /// </summary>
        public static string RemoteID_S;
        /// <summary>
        /// Selects the slot in UpdateErr, UpdateErrMem and ErrorDT; with 255 elements the usable
        /// values are 0 to 254.
        /// </summary>
        public static byte ConnectionIdx = new byte();

        /// <summary>
        /// Adapter for the last remote MachineLookup query, kept until the next GetRemoteMachines
        /// call.
        /// </summary>
        public static SqlDataAdapter daRemoteMachine;
        /// <summary>
        /// Machine-side MachineLookup rows for one MachineType; supplies the upper bound of each
        /// history span and the rows pushed by AddPlantMachines and UpdatePlantMachine.
        /// </summary>
        public static DataTable dtRemoteMachine;

        /// <summary>
        /// Adapter for the last plant MachineLookup query.
        /// </summary>
        public static SqlDataAdapter daPlantMachine;
        /// <summary>
        /// All plant MachineLookup rows; supplies the plant ID written into MachineID and the
        /// LastUpdate used as the lower bound of each history span.
        /// </summary>
        public static DataTable dtPlantMachine;

        public static byte[] pingBuffer = Encoding.ASCII.GetBytes("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa");

        /// <summary>
        /// Reply of the latest ping attempt, overwritten on each pass of the loop in
        /// OpenMachineConnection.
        /// </summary>
        public static PingReply pingReply;
        public static bool WindowHiddenOnce;


        /// <summary>
        /// Error codes are stored in UpdateErr, shown in the message box title and written to the
        /// event log; they must stay distinct because E_ExceptionHandler compares them with
        /// UpdateErrMem, and 1016 and 1017 are declared before 1013.
        /// </summary>
        public const ushort ERR_PING = 1001;
        public const ushort ERR_OPEN_PLANT_CONN = 1002;
        public const ushort ERR_CLOSE_PLANT_CONN = 1003;
        public const ushort ERR_OPEN_MACHINE_CONN = 1004;
        public const ushort ERR_CLOSE_MACHINE_CONN = 1005;
        public const ushort ERR_GET_REMOTE_MACHINES = 1006;
        public const ushort ERR_GET_PLANT_MACHINES = 1007;
        public const ushort ERR_ADD_PLANT_MACHINES = 1008;
        public const ushort ERR_CREATE_TEMP_TABLE = 1009;
        public const ushort ERR_UPDATE_ALARM_SEVERITIES = 1010;
        public const ushort ERR_UPDATE_ALARM_LOOKUP = 1011;
        public const ushort ERR_UPDATE_ALARM_HISTORY = 1012;
        public const ushort ERR_UPDATE_SM_PARAM = 1016;
        public const ushort ERR_UPDATE_SM_HISTORY = 1017;
        public const ushort ERR_UPDATE_TBL_ID_DT = 1013;
        public const ushort ERR_UPDATE_PLANT_PROD = 1014;
        public const ushort ERR_UPDATE_PLANT_MACHINE = 1015;

        // Plant

        public static bool OpenPlantConnection()
        {
            // Returns true when the plant connection is already open or opens now, false after
            // reporting ERR_OPEN_PLANT_CONN.
            try
            {
                // Only a Closed connection is configured and opened; any other state skips
                // straight to returning true.
                if (conPlant.State == ConnectionState.Closed)
                {
                    // If the named entry is missing from configuration, ToString on the null entry
                    // throws, and the catch below turns that into false.
                    conPlant.ConnectionString= System.Configuration.ConfigurationManager.ConnectionStrings["PlantDB_ConnStr"].ToString();

                    conPlant.Open(); 
                }
                return true;
            }
            catch (Exception ex) // Catch any problem errors
            {
                // The message includes ConnectionName, the machine connection being worked on,
                // although the failure is on the plant side.
                E_ExceptionHandler("Problem opening IxbemexPlantDB, connection " + ConnectionName + ".", ex, ERR_OPEN_PLANT_CONN);
                return false;
            }
        }

        /// <summary>
        /// Closes conPlant only when its state is Open; any other state is left untouched.
        /// </summary>
        public static void closePlantConnection()
        {
            try
            {
                if (conPlant.State == ConnectionState.Open)
                {
                    conPlant.Close();
                }
            }
            catch (Exception ex)
            {
                E_ExceptionHandler("Problem closing IxbemexPlantDB.", ex, ERR_CLOSE_PLANT_CONN);
            }
        }

        // Machine

        public static bool OpenMachineConnection(string MachineDB_Str)
        {
            // change status bar text
            ConnectToSQLServerWindow.AppWindow.tbLastUpdate.Text = "Connecting to " + UpdateDB.ConnectionName;
            // Called after the status text changes and before the pings below, each of which can
            // block for up to RemotePingTimeout milliseconds.
            ConnectToSQLServerWindow.DoEvents();

            // Only a Closed connection is pinged and opened; any other state falls through to
            // return true without a ping.
            if (conMachine.State == ConnectionState.Closed)
            {
                // The argument names a configuration entry, not a server; this lookup sits outside
                // any try, so a missing entry throws to the caller.
                conMachine.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings[MachineDB_Str].ToString();

                // Send the machinePing
                pingOptions.DontFragment = true;

                // Two attempts, i = 0 and 1: if the first ping times out and the second succeeds,
                // the open is tried once; an open failure returns false at once with no further
                // ping.
                for (byte i = 0; i < 2; i++)
                {
                    // The ping target is the DataSource of the connection string just assigned,
                    // with RemotePingTimeout from settings as the wait in milliseconds.
                    pingReply = pingSender.Send(conMachine.DataSource, Properties.Settings.Default.RemotePingTimeout);
                    if (pingReply.Status == IPStatus.Success)
                    {
                        try
                        {
                            // Open the Machine connection
                            conMachine.Open();
                            // Success leaves conMachine open for GetRemoteMachines and the Update
                            // methods.
                            return true;
                        }
                        catch (Exception ex) // Catch any problem errors
                        {
                            E_ExceptionHandler("Problem opening connection "   +  ConnectionName + ".", ex, ERR_OPEN_MACHINE_CONN);
                            // The connection stays Closed, so the next call configures and pings
                            // again.
                            return false;
                        }
                    }
                }
                // Reached only when both pings fail; ex is null, which E_ExceptionHandler
                // tolerates through its null-conditional reads.
                E_ExceptionHandler("No reply from " + conMachine.DataSource + ", connection " +  ConnectionName + ".", null, ERR_PING);
                return false;
            }
            // The connection was not Closed on entry, so it is reported as usable as it stands.
            return true;
        }

        /// <summary>
        /// Closes the machine connection only when it is Open, so the next OpenMachineConnection
        /// can assign a new connection string.
        /// </summary>
        public static void closeMachineConnection()
        {
            try
            {
                if (conMachine.State == ConnectionState.Open)
                {
                    conMachine.Close();
                }
            }
            catch (Exception ex)
            {
                E_ExceptionHandler("Problem closing connection " + ConnectionName + ".", ex, ERR_CLOSE_MACHINE_CONN);
            }
        }

        /// <summary>
        /// Loads the machine's own MachineLookup rows for one MachineType over conMachine, so the
        /// machine connection must be configured first.
        /// </summary>
        public static void GetRemoteMachines(byte MachineType)
        {
            try
            {
                // The byte is written into the text as a number, for example MachineType 3 gives
                // "... WHERE MachineType = 3".
                sql = "SELECT * FROM MachineLookup WHERE MachineType = " + MachineType.ToString();

                cmdRemoteMachine.CommandType = System.Data.CommandType.Text;
                cmdRemoteMachine.CommandText = sql;

                // Adapter and table are replaced before Fill runs, so a failed query leaves a
                // fresh table rather than the rows of the previous machine.
                daRemoteMachine = new System.Data.SqlClient.SqlDataAdapter(cmdRemoteMachine);
                dtRemoteMachine = new System.Data.DataTable();
                daRemoteMachine.Fill(dtRemoteMachine);
            }
            catch (Exception ex) // Catch any problem errors
            {
                E_ExceptionHandler("Problem querying remote MachineLookup, connection " + ConnectionName + ".", ex, ERR_GET_REMOTE_MACHINES);
            }
        }

        /// <summary>
        /// Loads every plant MachineLookup row with no filter; the Update methods later filter it
        /// in memory by RemoteID_S and Module.
        /// </summary>
        public static void GetPlantMachines()
        {
            try
            {
                sql = "SELECT * FROM MachineLookup";

                cmdPlantMachine.CommandType = System.Data.CommandType.Text;
                cmdPlantMachine.CommandText = sql;

                // As in GetRemoteMachines, the table is replaced before Fill, so a failure does
                // not leave the previous contents.
                daPlantMachine = new System.Data.SqlClient.SqlDataAdapter(cmdPlantMachine);
                dtPlantMachine = new System.Data.DataTable();
                daPlantMachine.Fill(dtPlantMachine);
            }
            catch (Exception ex) // Catch any problem errors
            {
                E_ExceptionHandler("Problem querying plant MachineLookup, connection " + ConnectionName + ".", ex, ERR_GET_PLANT_MACHINES);
            }
        }

        /// <summary>
        /// For each remote row, inserts a plant MachineLookup row when no row with the same ID_S
        /// and Module exists; rows already present are not changed here, UpdatePlantMachine does
        /// that.
        /// </summary>
        public static void AddPlantMachines()
        {
            foreach (DataRow row in dtRemoteMachine.Rows)
            {
                // The cast expects ID_S to be a string in every row.
                string ID_S = (string)row["ID_S"];
                // After the loop RemoteID_S holds the last non-empty ID_S in table order; if every
                // ID_S is empty it keeps its earlier value, and the Update methods all depend on
                // it.
                if (ID_S.Length > 0) RemoteID_S = ID_S;

                // Add recored to MachineLookup table
                sql = "IF NOT EXISTS (SELECT [ID] FROM MachineLookup WHERE ID_S = @ID_S AND Module = @Module) " +
                        "INSERT INTO[dbo].[MachineLookup] ([ID_S],[Module],[MachineType],[MachineDesc],[Capacity],[MachineHours],[Sequence],[LastUpdate]) " +
                        "VALUES(@ID_S,@Module,@MachineType,@MachineDesc,@Capacity,@MachineHours,@Sequence,'1/1/1970')";
                // A new command per row on conPlant, which must already be open because
                // ExecuteNonQuery does not open it.
                SqlCommand cmdAddPlantMachine = new System.Data.SqlClient.SqlCommand(sql, conPlant);

                // Parameter types and sizes follow the plant column types, for example VarChar 20
                // for ID_S and TinyInt for Module.
                cmdAddPlantMachine.Parameters.Add("@ID_S", SqlDbType.VarChar, 20);
                cmdAddPlantMachine.Parameters["@ID_S"].Value = row["ID_S"];

                cmdAddPlantMachine.Parameters.Add("@Module", SqlDbType.TinyInt);
                cmdAddPlantMachine.Parameters["@Module"].Value = row["Module"];

                cmdAddPlantMachine.Parameters.Add("@MachineType", SqlDbType.TinyInt);
                cmdAddPlantMachine.Parameters["@MachineType"].Value = row["MachineType"];

                cmdAddPlantMachine.Parameters.Add("@MachineDesc", SqlDbType.VarChar, 30);
                cmdAddPlantMachine.Parameters["@MachineDesc"].Value = row["MachineDesc"];

                cmdAddPlantMachine.Parameters.Add("@Capacity", SqlDbType.SmallInt);
                cmdAddPlantMachine.Parameters["@Capacity"].Value = row["Capacity"];

                cmdAddPlantMachine.Parameters.Add("@MachineHours", SqlDbType.Int);
                cmdAddPlantMachine.Parameters["@MachineHours"].Value = row["MachineHours"];

                cmdAddPlantMachine.Parameters.Add("@Sequence", SqlDbType.TinyInt);
                cmdAddPlantMachine.Parameters["@Sequence"].Value = row["Sequence"];
                // Each row has its own try, so one failed insert is reported and the loop
                // continues with the next row.
                try
                {
                    cmdAddPlantMachine.ExecuteNonQuery();
                }
                catch (Exception ex) // Catch any problem errors
                {
                    E_ExceptionHandler("Problem inserting records into plant MachineLookup, connection " + ConnectionName + ".", ex, ERR_ADD_PLANT_MACHINES);
                }
            }
        }

        /// <summary>
        /// Rebuilds a plant-side table named t_ plus TableName with the columns listed for
        /// TableName in the plant's INFORMATION_SCHEMA, so the bulk copies below land in a table
        /// shaped like the plant table.
        /// </summary>
        public static void CreateTempTable(string TableName)
        {
            using (SqlCommand command = conPlant.CreateCommand())
            {
                // Get table columns information
                command.CommandText = "select * from information_schema.columns where table_name = @tableName";
                // The table name is passed as a parameter here, but it is joined into the SQL text
                // of the CREATE statement below.
                command.Parameters.Add("@tableName", SqlDbType.VarChar).Value = TableName;
                command.CommandType = System.Data.CommandType.Text;
                List<ColumnInfo> columns = new List<ColumnInfo>();

                // Build the create command
                using (IDataReader reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    // One ColumnInfo per column row returned; the reader is closed before the
                    // command is reused for the CREATE statement.
                    while (reader.Read())
                    {
                        // ColumnInfo.ToString supplies the text of one column definition that is
                        // joined into the CREATE list below.
                        columns.Add(new ColumnInfo().ReadFromReader(reader));
                    }
                }

                // An existing t_ table is dropped first, so rows left by an earlier run are never
                // mixed into the new copy.
                string createSqlTemplate = "IF OBJECT_ID('t_" + TableName + "', 'U') IS NOT NULL DROP TABLE t_" + TableName + "; CREATE TABLE {0} ({1})";
                // For TableName "alarm_lookup" this yields "IF OBJECT_ID('t_alarm_lookup', 'U') IS
                // NOT NULL DROP TABLE t_alarm_lookup; CREATE TABLE t_alarm_lookup
                // (col1,col2,...)"; with no columns found the list is empty and the statement
                // fails into the catch.
                command.CommandText = string.Format(createSqlTemplate, "t_" + TableName, string.Join(",", columns.Select(c => c.ToString()).ToArray()));

                // Only the CREATE step is guarded; errors from reading the column list leave this
                // method and reach the caller.
                try
                {
                    // Drop and recreate table
                    command.ExecuteNonQuery();
                }
                catch (Exception ex) // Catch any problem errors
                {
                    E_ExceptionHandler("Problem creatting t_" + TableName + ", connection " + ConnectionName + ".", ex, ERR_CREATE_TEMP_TABLE);
                }
            }
        }
        /// <summary>
        /// Copies alarm severity descriptions for the current machine's type from the machine into
        /// the plant, adding only MachineType and Severity pairs the plant lacks; rows keep their
        /// MachineType, so no MachineID rewrite is needed.
        /// </summary>
        public static void UpdatePlantAlarmSeverityDesc()
        {
            // Copy from Machine to temp table
            using (SqlCommand cmdMachineAlarmSeverityDesc = conMachine.CreateCommand())
            {
                cmdMachineAlarmSeverityDesc.CommandType = System.Data.CommandType.Text;
                // The type comes from the machine's Module 0 row for RemoteID_S; if no such row
                // exists the subquery is NULL and no rows match.
                cmdMachineAlarmSeverityDesc.CommandText = "SELECT *  FROM [AlarmSeverityDesc] WHERE MachineType = (SELECT[MachineType] FROM[MachineLookup] WHERE ID_S = @ID_S AND Module = 0)";

                // Prep the command input variables
                cmdMachineAlarmSeverityDesc.Parameters.Add("@ID_S", SqlDbType.VarChar, 20);
                // RemoteID_S must already be set by AddPlantMachines.
                cmdMachineAlarmSeverityDesc.Parameters["@ID_S"].Value = RemoteID_S;

                // Fill dataTable with records that qualify
                using (SqlDataAdapter daMachineAlarmSeverityDesc = new System.Data.SqlClient.SqlDataAdapter(cmdMachineAlarmSeverityDesc))
                {
                    DataTable dtMachineAlarmSeverityDesc = new System.Data.DataTable();
                    // A failed Fill is reported and the method continues with an empty table, so
                    // the steps below copy nothing new.
                    try
                    {
                        daMachineAlarmSeverityDesc.Fill(dtMachineAlarmSeverityDesc);
                    }
                    catch (Exception ex) // Catch any problem errors
                    {
                        E_ExceptionHandler("Problem filling datatable with new records from AlarmSeverityDesc, connection " + ConnectionName + ".", ex, ERR_UPDATE_ALARM_SEVERITIES);
                    }
                    // Runs on conPlant even though the data came from conMachine, so the temp
                    // table follows the plant's column layout.
                    CreateTempTable("AlarmSeverityDesc");

                    // Use Bulk copy to load from local temp to remote
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conPlant))
                    {
                        try
                        {
                            // Rows go to the temp table, not the real one, so the insert below can
                            // skip rows that already exist.
                            bulkCopy.DestinationTableName = "t_AlarmSeverityDesc";
                            bulkCopy.WriteToServer(dtMachineAlarmSeverityDesc);
                        }
                        catch (Exception ex) // Catch any problem errors
                        {
                            E_ExceptionHandler("Problem using bulkCopy on AlarmSeverityDesc, connection " + ConnectionName + ".", ex, ERR_UPDATE_ALARM_SEVERITIES);
                        }
                    }
                }
            }

            // Insert New Records from temp to remote, and delete temp table. 
            using (SqlCommand cmdUpdatePlantAlarmSeverityDesc = conPlant.CreateCommand())
            {
                // The LEFT OUTER JOIN with IS NULL keeps only temp rows whose MachineType and
                // Severity pair is missing from the plant; existing pairs are not updated, then
                // the temp table is dropped.
                cmdUpdatePlantAlarmSeverityDesc.CommandText = "INSERT INTO[dbo].[AlarmSeverityDesc] SELECT t.*from t_AlarmSeverityDesc t LEFT OUTER JOIN AlarmSeverityDesc ON t.MachineType = AlarmSeverityDesc.MachineType AND t.Severity = AlarmSeverityDesc.Severity WHERE AlarmSeverityDesc.Severity IS NULL; DROP TABLE[dbo].[t_AlarmSeverityDesc]";
                try
                {
                    cmdUpdatePlantAlarmSeverityDesc.ExecuteNonQuery();
                }
                catch (Exception ex) // Catch any problem errors
                {
                    E_ExceptionHandler("Problem inserting into plant AlarmSeverityDesc, connection " + ConnectionName + ".", ex, ERR_UPDATE_ALARM_SEVERITIES);
                }
            }
        }

        /// <summary>
        /// Same flow as UpdatePlantAlarmSeverityDesc for alarm_lookup, with MachineType and number
        /// as the key checked before inserting.
        /// </summary>
        public static void UpdatePlantAlarmLookup()
        {
            // Copy from Machiene to temp table
            using (SqlCommand cmdMachineAlarmLookup = conMachine.CreateCommand())
            {
                cmdMachineAlarmLookup.CommandType = System.Data.CommandType.Text;
                // The machine type again comes from the machine's Module 0 row for RemoteID_S.
                cmdMachineAlarmLookup.CommandText = "SELECT *  FROM [alarm_lookup] WHERE MachineType = (SELECT[MachineType] FROM[MachineLookup] WHERE ID_S = @ID_S AND Module = 0)";

                // Prep the command input variables
                cmdMachineAlarmLookup.Parameters.Add("@ID_S", SqlDbType.VarChar, 20);
                cmdMachineAlarmLookup.Parameters["@ID_S"].Value = RemoteID_S;

                // Fill dataTable with records that qualify
                using (SqlDataAdapter daMachineAlarmLookup = new System.Data.SqlClient.SqlDataAdapter(cmdMachineAlarmLookup))
                {
                    using (DataTable dtMachineAlarmLookup = new System.Data.DataTable())
                    {
                        try
                        {
                            // A failed Fill leaves the table empty and the copy below still runs
                            // with no rows.
                            daMachineAlarmLookup.Fill(dtMachineAlarmLookup);
                        }
                        catch (Exception ex) // Catch any problem errors
                        {
                            E_ExceptionHandler("Problem filling datatable with new records from alarm_lookup, connection " + ConnectionName + ".", ex, ERR_UPDATE_ALARM_LOOKUP);
                        }
                        // Rebuilds t_alarm_lookup from the plant's alarm_lookup columns before the
                        // bulk copy.
                        CreateTempTable("alarm_lookup");

                        // Use Bulk copy to load from local temp to remote
                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conPlant))
                        {
                            try
                            {
                                bulkCopy.DestinationTableName = "t_alarm_lookup";
                                bulkCopy.WriteToServer(dtMachineAlarmLookup);
                            }
                            catch (Exception ex) // Catch any problem errors
                            {
                                E_ExceptionHandler("Problem using bulkCopy on plant alarm_lookup, connection " + ConnectionName + ".", ex, ERR_UPDATE_ALARM_LOOKUP);
                            }
                        }
                    }
                }
            }

            // Insert New Records from temp to remote, and delete temp table. 
            using (SqlCommand cmdUpdatePlantAlarmLookup = conPlant.CreateCommand())
            {
                // Inserts only temp rows whose MachineType and number are not yet in the plant
                // table, then drops the temp table.
                cmdUpdatePlantAlarmLookup.CommandText = "INSERT INTO[dbo].[alarm_lookup] SELECT t.*from t_alarm_lookup t LEFT OUTER JOIN alarm_lookup ON t.MachineType = alarm_lookup.MachineType AND t.number = alarm_lookup.number WHERE alarm_lookup.number IS NULL; DROP TABLE[dbo].[t_alarm_lookup]";
                try
                {
                    cmdUpdatePlantAlarmLookup.ExecuteNonQuery();
                }
                catch (Exception ex) // Catch any problem errors
                {
                    E_ExceptionHandler("Problem inserting into plant alarm_lookup, connection " + ConnectionName + ".", ex, ERR_UPDATE_ALARM_LOOKUP);
                }
            }
        }

        /// <summary>
        /// Copies the Module 0 alarm history of the current machine that falls between the plant's
        /// LastUpdate and the machine's LastUpdate, rewriting MachineID to the plant's ID before
        /// the keyed insert.
        /// </summary>
        public static void UpdatePlantAlarmHist()
        {
            using (DataView dvRemoteMachine = new DataView(dtRemoteMachine))
            {
                try
                {
                    // The filter needs a remote row with ID_S equal to RemoteID_S and Module 0.
                    dvRemoteMachine.RowFilter = "ID_S = '" + RemoteID_S + "' AND Module = 0";
                    // Indexing [0] throws when the filter matches nothing, which jumps to the
                    // outer catch and skips the whole copy.
                    DataRowView drvRemoteMachine = dvRemoteMachine[0];
                    using (DataView dvPlantMachine = new DataView(dtPlantMachine))
                    {
                        dvPlantMachine.RowFilter = "ID_S = '" + RemoteID_S + "' AND Module = 0";
                        // The plant row must exist and be in dtPlantMachine, which needs
                        // AddPlantMachines to run before GetPlantMachines loads the table.
                        DataRowView drvPlantMachine = dvPlantMachine[0];
                        using (SqlCommand cmdMachineAlarmHist = conMachine.CreateCommand())
                        {
                            cmdMachineAlarmHist.CommandType = System.Data.CommandType.Text;
                            // Both bounds are inclusive: with plant LastUpdate T1 and machine
                            // LastUpdate T2 it reads rows with T1 <= date_time <= T2, so a row
                            // exactly at T1 read last run is read again and dropped by the keyed
                            // insert.
                            cmdMachineAlarmHist.CommandText = "SELECT *  FROM [alarm_history] WHERE MachineID = (SELECT[ID] FROM[MachineLookup] WHERE ID_S = @ID_S AND Module = 0) AND date_time >= @LastUpdate AND date_time <= @NewUpdateDT";

                            cmdMachineAlarmHist.Parameters.Add("@ID_S", SqlDbType.VarChar, 20);
                            // The filtered plant row's ID_S equals RemoteID_S, and the subquery
                            // turns it into the machine's own MachineID.
                            cmdMachineAlarmHist.Parameters["@ID_S"].Value = drvPlantMachine["ID_S"];

                            cmdMachineAlarmHist.Parameters.Add("@LastUpdate", SqlDbType.DateTime);
                            // Lower bound: the plant's record of how far this machine has been
                            // copied.
                            cmdMachineAlarmHist.Parameters["@LastUpdate"].Value = drvPlantMachine["LastUpdate"];

                            cmdMachineAlarmHist.Parameters.Add("@NewUpdateDT", SqlDbType.DateTime);
                            // Upper bound: the machine's own LastUpdate, so rows written after it
                            // wait for a later run.
                            cmdMachineAlarmHist.Parameters["@NewUpdateDT"].Value = drvRemoteMachine["LastUpdate"];


                            using (SqlDataAdapter daMachineAlarmHist = new System.Data.SqlClient.SqlDataAdapter(cmdMachineAlarmHist))
                            {
                                using (DataTable dtMachineAlarmHist = new System.Data.DataTable())
                                {
                                    try
                                    {
                                        daMachineAlarmHist.Fill(dtMachineAlarmHist);
                                    }
                                    catch (Exception ex) // Catch any problem errors
                                    {
                                        E_ExceptionHandler("Problem filling datatable with new records from alarm_history, connection " + ConnectionName + ".", ex, ERR_UPDATE_ALARM_HISTORY);
                                    }

                                    // Machine and plant number machines separately, so each copied
                                    // row gets the plant ID before it reaches the plant tables.
                                    foreach (DataRow row in dtMachineAlarmHist.Rows)
                                    {
                                        // Set the MachineID field value
                                        row["MachineID"] = drvPlantMachine["ID"];
                                    }

                                    // Load temp machine from plant table
                                    CreateTempTable("alarm_history");

                                    // Use Bulk copy to load from local temp to remote
                                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conPlant))
                                    {
                                        try
                                        {
                                            // Bulk copy goes to t_alarm_history, which
                                            // CreateTempTable rebuilt just above.
                                            bulkCopy.DestinationTableName = "t_alarm_history";
                                            bulkCopy.WriteToServer(dtMachineAlarmHist);
                                        }
                                        catch (Exception ex) // Catch any problem errors
                                        {
                                            E_ExceptionHandler("Problem using bulkCopy on plant alarm_history, connection " + ConnectionName + ".", ex, ERR_UPDATE_ALARM_HISTORY);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) // Catch any problem errors
                {
                    // Catches the empty-filter case and any error in the steps above that has no
                    // try of its own, all reported under ERR_UPDATE_ALARM_HISTORY.
                    E_ExceptionHandler("Problem applying a filter to dvRemoteMachine, connection " + ConnectionName + ".", ex, ERR_UPDATE_ALARM_HISTORY);
                }
            }

            // Insert New Records from temp to remote, and delete temp table. 
            using (SqlCommand cmdUpdatePlantAlarmHist = conPlant.CreateCommand())
            {
                // Runs whether or not the copy above succeeded; a temp row is inserted only when
                // no plant row has the same MachineID, date_time, number and module, then the temp
                // table is dropped.
                cmdUpdatePlantAlarmHist.CommandText = "INSERT INTO[dbo].[alarm_history] SELECT t.*from t_alarm_history t LEFT OUTER JOIN alarm_history ON t.MachineID = alarm_history.MachineID AND t.date_time = alarm_history.date_time AND t.number = alarm_history.number AND t.module = alarm_history.module WHERE alarm_history.MachineID IS NULL; DROP TABLE[dbo].[t_alarm_history]";
                try
                {
                    cmdUpdatePlantAlarmHist.ExecuteNonQuery();
                }
                catch (Exception ex) // Catch any problem errors
                {
                    E_ExceptionHandler("Problem inserting into plant alarm_history, connection " + ConnectionName + ".", ex, ERR_UPDATE_ALARM_HISTORY);
                }
            }
        }

        /// <summary>
        /// For each module of the current machine in the plant MachineLookup, copies that module's
        /// SM_Param rows from the machine with MachineID rewritten to the plant ID, inserting only
        /// items the plant lacks.
        /// </summary>
        public static void UpdateSM_Param()
        {
            using (DataView dvPlantMachine = new DataView(dtPlantMachine))
            {
                try
                {
                    // No Module condition here, so every plant row for RemoteID_S is visited
                    // below, one per module.
                    dvPlantMachine.RowFilter = "ID_S = '" + RemoteID_S + "'";
                }
                catch (Exception ex) // Catch any problem errors
                {
                    E_ExceptionHandler("Problem applying a filter to dvRemoteMachine, connection " + ConnectionName + ".", ex, ERR_UPDATE_SM_PARAM);
                }

                // Foreach orw in source_machine, update destination machine for each unique ID_S, Module
                foreach (DataRowView dr in dvPlantMachine)
                {// Copy from Machine to temp table
                    // Each module gets its own query, temp table and insert, because the next
                    // module's CreateTempTable drops t_SM_Param.
                    using (SqlCommand cmdMachineSM_Param = conMachine.CreateCommand())
                    {
                        cmdMachineSM_Param.CommandType = System.Data.CommandType.Text;
                        // There is no time window, so all parameter rows for the module are read
                        // on every run; the keyed insert keeps the plant from getting duplicates.
                        cmdMachineSM_Param.CommandText = "SELECT *  FROM [SM_Param] WHERE MachineID = (SELECT[ID] FROM[MachineLookup] WHERE ID_S = @ID_S AND Module = @Module)";

                        // Prep the command input variables
                        cmdMachineSM_Param.Parameters.Add("@ID_S", SqlDbType.VarChar, 20);
                        // ID_S and Module of the plant row select the matching machine row, whose
                        // ID becomes the SM_Param filter.
                        cmdMachineSM_Param.Parameters["@ID_S"].Value = dr["ID_S"];

                        cmdMachineSM_Param.Parameters.Add("@Module", SqlDbType.TinyInt);
                        cmdMachineSM_Param.Parameters["@Module"].Value = dr["Module"];

                        // Fill dataTable with records that qualify
                        SqlDataAdapter daMachineSM_Param = new System.Data.SqlClient.SqlDataAdapter(cmdMachineSM_Param);
                        // A failed Fill leaves this table empty and the module's copy then adds
                        // nothing.
                        DataTable dtMachineSM_Param = new System.Data.DataTable();
                        try
                        {
                            daMachineSM_Param.Fill(dtMachineSM_Param);
                        }
                        catch (Exception ex) // Catch any problem errors
                        {
                            E_ExceptionHandler("Problem filling datatable with new records from SM_Param, connection " + ConnectionName + ".", ex, ERR_UPDATE_SM_PARAM);
                        }

                        // The plant row's ID replaces the machine's MachineID, for example machine
                        // ID 5 might become plant ID 42 for the same ID_S and Module.
                        foreach (DataRow row in dtMachineSM_Param.Rows)
                        {
                            // Set the MachineID field value
                            row["MachineID"] = dr["ID"];
                        }

                        // Load temp machine from plant table
                        CreateTempTable("SM_Param");

                        // Use Bulk copy to load from local temp to remote
                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conPlant))
                        {
                            try
                            {
                                // Copies into t_SM_Param built just above for this module.
                                bulkCopy.DestinationTableName = "t_SM_Param";
                                bulkCopy.WriteToServer(dtMachineSM_Param);
                            }
                            catch (Exception ex) // Catch any problem errors
                            {
                                E_ExceptionHandler("Problem using bulkCopy on SM_Param, connection " + ConnectionName + ".", ex, ERR_UPDATE_SM_PARAM);
                            }
                        }
                    }

                    // Insert New Records from temp to remote, and delete temp table. 
                    using (SqlCommand cmdUpdatePlantSM_Param = conPlant.CreateCommand())
                    {
                        // Inserts temp rows whose MachineID and Item pair is missing from the
                        // plant; items already there keep their old values, then the temp table is
                        // dropped.
                        cmdUpdatePlantSM_Param.CommandText = "INSERT INTO[dbo].[SM_Param] SELECT t.*from t_SM_Param t LEFT OUTER JOIN SM_Param a ON t.MachineID = a.MachineID AND t.Item = a.Item WHERE a.Item IS NULL; DROP TABLE[dbo].[t_SM_Param]";
                        try
                        {
                            cmdUpdatePlantSM_Param.ExecuteNonQuery();
                        }
                        catch (Exception ex) // Catch any problem errors
                        {
                            E_ExceptionHandler("Problem inserting into plant SM_Param, connection " + ConnectionName + ".", ex, ERR_UPDATE_SM_PARAM);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each module of the current machine in the plant MachineLookup, copies SM_History
        /// rows whose CompleteDT lies between the plant's and the machine's LastUpdate for that
        /// module, then inserts only rows the plant lacks.
        /// </summary>
        public static void UpdateSM_History()
        {
            using (DataView dvRemoteMachine = new DataView(dtRemoteMachine))
            {
                using (DataView dvPlantMachine = new DataView(dtPlantMachine))
                {
                    try
                    {
                        // Like UpdateSM_Param, all plant rows for RemoteID_S are visited, one per
                        // module.
                        dvPlantMachine.RowFilter = "ID_S = '" + RemoteID_S + "'";
                    }
                    catch (Exception ex) // Catch any problem errors
                    {
                        E_ExceptionHandler("Problem applying a filter to dvPlantMachine, connection " + ConnectionName + ".", ex, ERR_UPDATE_SM_HISTORY);
                    }

                    // Foreach orw in source_machine, update destination machine for each unique ID_S, Module
                    foreach (DataRowView drvPlantMachine in dvPlantMachine)
                    {
                        try
                        {
                            // Finds the machine's row for the same ID_S and Module to take that
                            // module's upper bound.
                            dvRemoteMachine.RowFilter = "ID_S = '" + RemoteID_S + "' AND Module = " + drvPlantMachine["Module"];
                            // Throws when the machine has no row for this module, which jumps to
                            // the catch at the end of the loop body and skips only this module.
                            DataRowView drvRemoteMachine = dvRemoteMachine[0];   // Get the Machines LastUpdate value for the given Remote Machine/Module

                            // Copy from Machine to temp table
                            using (SqlCommand cmdMachineSM_History = conMachine.CreateCommand())

                            {
                                cmdMachineSM_History.CommandType = System.Data.CommandType.Text;
                                // Inclusive bounds on CompleteDT, as for alarm history, so rows at
                                // the lower bound are read again and filtered by the keyed insert.
                                cmdMachineSM_History.CommandText = "SELECT *  FROM [SM_History] WHERE MachineID = (SELECT[ID] FROM[MachineLookup] WHERE ID_S = @ID_S AND Module = @Module) AND CompleteDT >= @LastUpdate AND CompleteDT <= @NewUpdateDT";

                                // Prep the command input variables
                                cmdMachineSM_History.Parameters.Add("@ID_S", SqlDbType.VarChar, 20);
                                cmdMachineSM_History.Parameters["@ID_S"].Value = drvPlantMachine["ID_S"];

                                cmdMachineSM_History.Parameters.Add("@Module", SqlDbType.TinyInt);
                                cmdMachineSM_History.Parameters["@Module"].Value = drvPlantMachine["Module"];

                                cmdMachineSM_History.Parameters.Add("@LastUpdate", SqlDbType.DateTime);
                                // Lower bound from the plant row of this module.
                                cmdMachineSM_History.Parameters["@LastUpdate"].Value = drvPlantMachine["LastUpdate"];

                                cmdMachineSM_History.Parameters.Add("@NewUpdateDT", SqlDbType.DateTime);
                                // Upper bound from the machine row of the same module.
                                cmdMachineSM_History.Parameters["@NewUpdateDT"].Value = drvRemoteMachine["LastUpdate"];

                                // Fill dataTable with records that qualify
                                using (SqlDataAdapter daMachineSM_History = new System.Data.SqlClient.SqlDataAdapter(cmdMachineSM_History))
                                {
                                    using (DataTable dtMachineSM_History = new System.Data.DataTable())
                                    {
                                        try
                                        {
                                            // A failed Fill is reported and the module continues
                                            // with no rows.
                                            daMachineSM_History.Fill(dtMachineSM_History);
                                        }
                                        catch (Exception ex) // Catch any problem errors
                                        {
                                            E_ExceptionHandler("Problem filling datable with new records from SM_History, connection " + ConnectionName + ".", ex, ERR_UPDATE_SM_HISTORY);
                                        }
                                        

                                        // Rewrites MachineID to this module's plant ID before the
                                        // rows reach the plant.
                                        foreach (DataRow row in dtMachineSM_History.Rows)
                                        {
                                            // Set the MachineID field value
                                            row["MachineID"] = drvPlantMachine["ID"];
                                        }

                                        // Load temp machine from plant table
                                        CreateTempTable("SM_History");

                                        // Use Bulk copy to load from local temp to remote
                                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conPlant))
                                        {
                                            try
                                            {
                                                // Copies into t_SM_History, rebuilt above for this
                                                // module only.
                                                bulkCopy.DestinationTableName = "t_SM_History";
                                                bulkCopy.WriteToServer(dtMachineSM_History);
                                            }
                                            catch (Exception ex) // Catch any problem errors
                                            {
                                                E_ExceptionHandler("Problem using bulkCopy on SM_History, connection  " + ConnectionName + ".", ex, ERR_UPDATE_SM_HISTORY);
                                            }

                                        }
                                    }
                                }
                            }

                            // Insert New Records from temp to remote, and delete temp table. 
                            // Inside the loop, because the next module's CreateTempTable drops
                            // t_SM_History with whatever it holds.
                            using (SqlCommand cmdUpdatePlantSM_History = conPlant.CreateCommand())
                            {
                                // A row is new when no plant row has the same MachineID, Item,
                                // CompleteDT and TransType.
                                cmdUpdatePlantSM_History.CommandText = "INSERT INTO[dbo].[SM_History] SELECT t.*from t_SM_History t LEFT OUTER JOIN SM_History a ON t.MachineID = a.MachineID AND t.Item = a.Item AND t.CompleteDT = a.CompleteDT AND t.TransType = a.TransType WHERE a.Item IS NULL; DROP TABLE[dbo].[t_SM_History]";
                                try
                                {
                                    cmdUpdatePlantSM_History.ExecuteNonQuery();
                                }
                                catch (Exception ex) // Catch any problem errors
                                {
                                    E_ExceptionHandler("Problem inserting into plant SM_History, connection " + ConnectionName + ".", ex, ERR_UPDATE_SM_HISTORY);
                                }
                            }
                        }
                        catch (Exception ex) // Catch any problem errors
                        {
                            // Reports a missing machine row for the module or any unguarded
                            // failure in this module, then the loop moves on.
                            E_ExceptionHandler("Problem applying a filter to dvRemoteMachine, connection " + ConnectionName + ".", ex, ERR_UPDATE_SM_HISTORY);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Generic copy for any table with MachineID and date_time columns, for one given Module of
        /// the current machine, using the same span and keyed-insert flow as the alarm history
        /// copy.
        /// </summary>
        public static void UpdateTbl_ID_DT(string TableName, byte Module)
        {
            using (DataView dvRemoteMachine = new DataView(dtRemoteMachine))
            {
                try
                {
                    // Module is written into the filter as a number, for example Module 2 gives
                    // "ID_S = '...' AND Module = 2".
                    dvRemoteMachine.RowFilter = "ID_S = '" + RemoteID_S + "' AND Module = " + Module.ToString();
                    // Throws when no machine row matches, which jumps to the outer catch and skips
                    // the copy.
                    DataRowView drvRemoteMachine = dvRemoteMachine[0];
                    using (DataView dvPlantMachine = new DataView(dtPlantMachine))
                    {
                        dvPlantMachine.RowFilter = "ID_S = '" + RemoteID_S + "' AND Module = " + Module.ToString();
                        DataRowView drvPlantMachine = dvPlantMachine[0];

                        using (SqlCommand cmdMachineTbl_ID_DT = conMachine.CreateCommand())
                        {
                            cmdMachineTbl_ID_DT.CommandType = System.Data.CommandType.Text;
                            // TableName is placed in the SQL text inside brackets, so it must name
                            // a table that exists with MachineID and date_time columns on both the
                            // machine and the plant.
                            cmdMachineTbl_ID_DT.CommandText = "SELECT *  FROM [" + TableName + "] WHERE [MachineID] = (SELECT[ID] FROM[MachineLookup] WHERE [ID_S] = @ID_S AND [Module] = @Module) AND [date_time] >= @LastUpdate AND [date_time] <= @NewUpdateDT";

                            cmdMachineTbl_ID_DT.Parameters.Add("@ID_S", SqlDbType.VarChar, 20);
                            cmdMachineTbl_ID_DT.Parameters["@ID_S"].Value = drvPlantMachine["ID_S"];

                            cmdMachineTbl_ID_DT.Parameters.Add("@Module", SqlDbType.TinyInt);
                            cmdMachineTbl_ID_DT.Parameters["@Module"].Value = drvPlantMachine["Module"];

                            cmdMachineTbl_ID_DT.Parameters.Add("@LastUpdate", SqlDbType.DateTime);
                            // Lower bound from the plant row for this ID_S and Module.
                            cmdMachineTbl_ID_DT.Parameters["@LastUpdate"].Value = drvPlantMachine["LastUpdate"];

                            cmdMachineTbl_ID_DT.Parameters.Add("@NewUpdateDT", SqlDbType.DateTime);
                            // Upper bound from the machine row for the same ID_S and Module.
                            cmdMachineTbl_ID_DT.Parameters["@NewUpdateDT"].Value = drvRemoteMachine["LastUpdate"];


                            using (SqlDataAdapter daMachineTbl_ID_DT = new System.Data.SqlClient.SqlDataAdapter(cmdMachineTbl_ID_DT))
                            {
                                using (DataTable dtMachineTbl_ID_DT = new System.Data.DataTable())
                                {
                                    try
                                    {
                                        daMachineTbl_ID_DT.Fill(dtMachineTbl_ID_DT);
                                    }
                                    catch (Exception ex) // Catch any problem errors
                                    {
                                        E_ExceptionHandler("Problem fill datatable with new records form " + TableName + ", connection " + ConnectionName + ".", ex, ERR_UPDATE_TBL_ID_DT);
                                    }


                                    // Replaces the machine's MachineID with the plant ID for this
                                    // module before the bulk copy.
                                    foreach (DataRow row in dtMachineTbl_ID_DT.Rows)
                                    {
                                        // Set the MachineID field value
                                        row["MachineID"] = drvPlantMachine["ID"];
                                        
                                    }

                                    // Load temp machine from plant table
                                    CreateTempTable(TableName);

                                    // Use Bulk copy to load from local temp to remote
                                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conPlant))
                                    {
                                        try
                                        {
                                            // Temp table name follows CreateTempTable's rule, t_
                                            // plus TableName.
                                            bulkCopy.DestinationTableName = "t_" + TableName;
                                            bulkCopy.WriteToServer(dtMachineTbl_ID_DT);
                                        }
                                        catch (Exception ex) // Catch any problem errors
                                        {
                                            E_ExceptionHandler("Problem using bulkCopy on " + TableName + ", connection " + ConnectionName + ".", ex, ERR_UPDATE_TBL_ID_DT);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) // Catch any problem errors
                {
                    // Reports the empty-filter case and unguarded failures under
                    // ERR_UPDATE_TBL_ID_DT.
                    E_ExceptionHandler("Problem applying a filter to dvRemoteMachine, connection " + ConnectionName + ".", ex, ERR_UPDATE_TBL_ID_DT);
                }
            }

            // Insert New Records from temp to remote, and delete temp table. 
            using (SqlCommand cmdUpdateTbl_ID_DT = conPlant.CreateCommand())
            {
                // Key is MachineID and date_time, so two machine rows for the same module with
                // equal timestamps both count as present once either one exists in the plant.
                cmdUpdateTbl_ID_DT.CommandText = "INSERT INTO[dbo].[" + TableName + "] SELECT t.* FROM t_" + TableName + " t LEFT OUTER JOIN [" + TableName + "] a ON t.MachineID = a.MachineID AND t.date_time = a.date_time WHERE a.MachineID IS NULL; DROP TABLE[dbo].[t_" + TableName + "]";
                try
                {
                    cmdUpdateTbl_ID_DT.ExecuteNonQuery();
                }
                catch (Exception ex) // Catch any problem errors
                {
                    E_ExceptionHandler("Problem inserting into plant " + TableName + ", connection " + ConnectionName + ".", ex, ERR_UPDATE_TBL_ID_DT);
                }
            }
        }

        /// <summary>
        /// Copies Module 0 production rows of the current machine from a named table, limited by
        /// EndDT to the span between plant and machine LastUpdate, and inserts only rows the plant
        /// lacks.
        /// </summary>
        public static void UpdatePlantProd(string TableName)
        {
            using (DataView dvRemoteMachine = new DataView(dtRemoteMachine))
            {
                try
                {
                    dvRemoteMachine.RowFilter = "ID_S = '" + RemoteID_S + "' AND Module = 0";
                    // Throws when no Module 0 machine row matches, which jumps to the outer catch
                    // and skips the copy.
                    DataRowView drvRemoteMachine = dvRemoteMachine[0];
                    using (DataView dvPlantMachine = new DataView(dtPlantMachine))
                    {
                        dvPlantMachine.RowFilter = "ID_S = '" + RemoteID_S + "' AND Module = 0";
                        DataRowView drvPlantMachine = dvPlantMachine[0];

                        using (SqlCommand cmdMachinePlantProd = conMachine.CreateCommand())
                        {
                            cmdMachinePlantProd.CommandType = System.Data.CommandType.Text;
                            // Only Module 0 is read, and the span is applied to EndDT instead of
                            // date_time.
                            cmdMachinePlantProd.CommandText = "SELECT *  FROM [" + TableName + "] WHERE [MachineID] = (SELECT[ID] FROM[MachineLookup] WHERE [ID_S] = @ID_S AND [Module] = 0) AND [EndDT] >= @LastUpdate AND [EndDT] <= @NewUpdateDT";

                            cmdMachinePlantProd.Parameters.Add("@ID_S", SqlDbType.VarChar, 20);
                            cmdMachinePlantProd.Parameters["@ID_S"].Value = drvPlantMachine["ID_S"];

                            cmdMachinePlantProd.Parameters.Add("@LastUpdate", SqlDbType.DateTime);
                            cmdMachinePlantProd.Parameters["@LastUpdate"].Value = drvPlantMachine["LastUpdate"];

                            cmdMachinePlantProd.Parameters.Add("@NewUpdateDT", SqlDbType.DateTime);
                            // Upper bound from the machine's Module 0 LastUpdate.
                            cmdMachinePlantProd.Parameters["@NewUpdateDT"].Value = drvRemoteMachine["LastUpdate"];

                            using (SqlDataAdapter daMachinePlantProd = new System.Data.SqlClient.SqlDataAdapter(cmdMachinePlantProd))
                            {
                                using (DataTable dtMachinePlantProd = new System.Data.DataTable())
                                {
                                    try
                                    {
                                        // A failed Fill leaves the table empty and the steps below
                                        // still run.
                                        daMachinePlantProd.Fill(dtMachinePlantProd);
                                    }
                                    catch (Exception ex) // Catch any problem errors
                                    {
                                        E_ExceptionHandler("Problem filling datatable with new records from " + TableName + ", connection " + ConnectionName + ".", ex, ERR_UPDATE_PLANT_PROD);
                                    }


                                    // Rewrites MachineID to the plant ID of the Module 0 row.
                                    foreach (DataRow row in dtMachinePlantProd.Rows)
                                    {
                                        // Set the MachineID field value
                                        row["MachineID"] = drvPlantMachine["ID"];
                                    }

                                    // Load temp machine from plant table
                                    CreateTempTable(TableName);

                                    // Use Bulk copy to load from local temp to remote
                                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conPlant))
                                    {
                                        try
                                        {
                                            // Copies into the rebuilt temp table.
                                            bulkCopy.DestinationTableName = "t_" + TableName;
                                            bulkCopy.WriteToServer(dtMachinePlantProd);
                                        }
                                        catch (Exception ex) // Catch any problem errors
                                        {
                                            E_ExceptionHandler("Problem using bulkCopy on  " + TableName + ", connection " + ConnectionName + ".", ex, ERR_UPDATE_PLANT_PROD);
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) // Catch any problem errors
                {
                    E_ExceptionHandler("Problem applying a filter to dvRemoteMachine, connection " + ConnectionName + ".", ex, ERR_UPDATE_PLANT_PROD);
                }
            }

            // Insert New Records from temp to remote, and delete temp table. 
            using (SqlCommand cmdUpdatePlantProd = conPlant.CreateCommand())
            {
                // Key is MachineID, LoadID and EndDT; matching rows are skipped and the temp table
                // is dropped afterwards.
                cmdUpdatePlantProd.CommandText = "INSERT INTO[dbo].[" + TableName + "] SELECT t.* FROM t_" + TableName + " t LEFT OUTER JOIN [" + TableName + "] a ON t.MachineID = a.MachineID AND t.LoadID = a.LoadID AND t.EndDT = a.EndDT WHERE a.MachineID IS NULL; DROP TABLE[dbo].[t_" + TableName + "]";
                try
                {
                    cmdUpdatePlantProd.ExecuteNonQuery();
                }
                catch (Exception ex) // Catch any problem errors
                {
                    E_ExceptionHandler("Problem inserting into plant " + TableName + ", connection " + ConnectionName + ".", ex, ERR_UPDATE_PLANT_PROD);
                }
            }
        }

        /// <summary>
        /// Writes each machine row's MachineHours and LastUpdate into the plant row with the same
        /// ID_S and Module; the stored LastUpdate becomes the lower bound of the next span once
        /// GetPlantMachines reloads the table.
        /// </summary>
        public static void UpdatePlantMachine()
        {
            foreach (DataRow dr in dtRemoteMachine.Rows)
            {
                // Status text shows which ID_S is being written; the null-conditional keeps a
                // missing value from throwing here.
                ConnectToSQLServerWindow.AppWindow.tbLastUpdate.Text = "Updating Plant MachineLookup WHERE ID_S = '" + dr["ID_S"]?.ToString() + "'";

                using (SqlCommand cmdUpdatePlantMachine = conPlant.CreateCommand())
                {
                    cmdUpdatePlantMachine.CommandType = System.Data.CommandType.Text;
                    // An UPDATE and not an insert, so a machine row with no plant counterpart
                    // changes nothing and raises no error.
                    cmdUpdatePlantMachine.CommandText = "UPDATE [dbo].[MachineLookup] SET [MachineHours] = @MachineHours, [LastUpdate] = @LastUpdate WHERE [ID_S] = @ID_S AND [Module] = @Module";

                    cmdUpdatePlantMachine.Parameters.Add("@ID_S", SqlDbType.VarChar, 20);
                    cmdUpdatePlantMachine.Parameters["@ID_S"].Value = dr["ID_S"];

                    cmdUpdatePlantMachine.Parameters.Add("@Module", SqlDbType.TinyInt);
                    cmdUpdatePlantMachine.Parameters["@Module"].Value = dr["Module"];

                    cmdUpdatePlantMachine.Parameters.Add("@MachineHours", SqlDbType.Int);
                    cmdUpdatePlantMachine.Parameters["@MachineHours"].Value = dr["MachineHours"];

                    cmdUpdatePlantMachine.Parameters.Add("@LastUpdate", SqlDbType.DateTime);
                    // After this, plant and machine LastUpdate are equal, so the next run's span
                    // starts at this value.
                    cmdUpdatePlantMachine.Parameters["@LastUpdate"].Value = dr["LastUpdate"];
                    try
                    {
                        // Each row has its own try, so one failure is reported and the remaining
                        // rows are still written.
                        cmdUpdatePlantMachine.ExecuteNonQuery();
                    }
                    catch (Exception ex) // Catch any problem errors
                    {
                        E_ExceptionHandler("Problem inserting into plant MachineLookup, connection " + ConnectionName + ".", ex, ERR_UPDATE_PLANT_MACHINE);
                    }
                }
            }
        }

        // Common

        public static void E_ExceptionHandler(string msg, Exception ex, ushort ErrID)
        {
            // Unless the ExceptionsSilent setting is on, every reported error shows a blocking
            // message box with the message, the exception text and its stack trace.
            if (!PlantUpdate.Properties.Settings.Default.ExceptionsSilent)
            {
                // ex can be null, as for ERR_PING, in which case the exception lines are left
                // empty.
                MessageBox.Show(msg + System.Environment.NewLine + "Exception: " + ex?.Message + System.Environment.NewLine + "From: " + ex?.StackTrace, "Ixbemex Plant Update Error ID: " + ErrID.ToString(), MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            // Write to the event log only on the first time encountering a problem
            if (UpdateErrMem[ConnectionIdx] != ErrID || !PlantUpdate.Properties.Settings.Default.ExceptionsSilent)
            {
                // With silence on, ConnectionIdx 3 and UpdateErrMem[3] = 1001, a second ERR_PING
                // 1001 is not logged, while ERR_OPEN_MACHINE_CONN 1004 is; with silence off every
                // error is logged.
                EventLog.WriteEntry("Ixbemex_PlantUpdate", "Error ID: " + ErrID.ToString() + " " + msg + ex?.StackTrace, EventLogEntryType.Warning);
                // The newest entry is placed before the existing text, so the history box reads
                // newest first.
                ConnectToSQLServerWindow.AppWindow.tbHistorical.Text = DateTime.Now.ToString() + " Error ID: " + ErrID.ToString() + " " + msg + System.Environment.NewLine + ConnectToSQLServerWindow.AppWindow.tbHistorical.Text;
            }

            // Recorded on every call, even when nothing was shown or logged.
            UpdateErr[ConnectionIdx] = ErrID;
            // Time of this error for the same slot as UpdateErr.
            ErrorDT[ConnectionIdx] = DateTime.Now;
        }
    }
}
