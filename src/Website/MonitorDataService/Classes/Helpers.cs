/*
 * Reads and writes the monitor SQLite database, whose file path is cached in the ASP.NET session.
 * The constructor resolves the path and prepares one connection. Every query method opens that
 * connection, fills a DataTable or DataSet through an SQLite data adapter or runs a non-query, and
 * closes the connection in a finally block. Lookup methods build on these queries to return
 * application settings, device rows, the device measuring the total panel and the panel type.
 * Because of the session cache, an instance can only be created during a request with session
 * state.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Web;

namespace Website.MonitorDataService.Classes
{
    public class Helpers
    {
        /// <summary>
        /// One connection per Helpers instance; each query opens it and closes it again, also when
        /// the query throws.
        /// </summary>
        private readonly SQLiteConnection connection;
        /// <summary>
        /// Only builds the connection string; nothing is opened until a query runs.
        /// </summary>
        public Helpers()
        {

          
            var databasePath = GetDatabasePath();
            connection = new SQLiteConnection("Data Source=" + databasePath + ";Version=3; Cache Size=3000;");
        }

        /// <summary>
        /// The first call in a session reads the path from SetupProperties and stores it under
        /// DATABASE_PATH, and later calls reuse the stored value. HttpContext.Current and its
        /// Session must be available, or the first line throws.
        /// </summary>
        public string GetDatabasePath()
        {
            var databasePath = (string)System.Web.HttpContext.Current.Session["DATABASE_PATH"];

            if (databasePath == null)
            {
                var serverSetup = new SetupProperties();
                SetupProperties setupProperties = serverSetup.Get();
                databasePath = setupProperties.DatabasePath;
                HttpContext.Current.Session["DATABASE_PATH"] = databasePath;


            }

            return databasePath;
        }

        /// <summary>
        /// Every query method already closes the connection in its own finally block.
        /// </summary>
        public void CloseConnection()
        {
            connection.Close();
        }

        /// <summary>
        /// Finds the applicationinfo row of the device that measures the total panel and returns
        /// its channel column through channel, which starts as "ch1kwh". Without a
        /// totalpanelchannel column, the row flagged isprimarydevice 'TRUE' is used. Otherwise each
        /// matching applications row is split into a device address and a channel digit, and the
        /// last row decides. Returns null when no device row is found.
        /// </summary>
        public DataRow GetPrimaryDeviceInfo(string applicationID, out string channel)
        {
            string sql = "SELECT * FROM applications WHERE applicationid = @applicationID";
            // A null applicationID is sent as an empty string, which matches only rows whose ID is
            // empty.
            DataTable dtResults = GetParameterizedDataTable(sql, "PrimaryDevice", "@applicationID", applicationID ?? "");
            DataTable dtPrimaryDevice = new DataTable();
            channel = "ch1kwh";

            bool containsTotalPanelChannel = dtResults.Columns.Contains("totalpanelchannel");
            if (!containsTotalPanelChannel)
            {
                sql = "SELECT * FROM applicationinfo WHERE applicationid = @applicationID AND isprimarydevice = 'TRUE'";
                dtPrimaryDevice = GetParameterizedDataTable(sql, "PrimaryDevice", "@applicationID", applicationID ?? "");
            }
            else
            {
                foreach (DataRow r in dtResults.Rows)
                {
                    string totalpanelchannel = r["totalpanelchannel"].ToString();
                    // A value shorter than two characters has no device address. The first
                    // applicationinfo row of the whole table, not filtered by application, is
                    // returned, and channel keeps its current value.
                    if (totalpanelchannel.Length < 2)
                    {
                        sql = "SELECT * FROM applicationinfo LIMIT 1";
                        dtPrimaryDevice = GetDataTable(sql, "PrimaryDevice");

                        if (dtPrimaryDevice.Rows.Count == 1)
                        {
                            return dtPrimaryDevice.Rows[0];
                        }
                        continue;
                    }

                    // The last character is the channel digit and the rest the device address; for
                    // example "123" gives device "12" and channel "aux1kwh".
                    var deviceAddress = totalpanelchannel.Substring(0, totalpanelchannel.Length - 1);
                    channel = totalpanelchannel.Substring(totalpanelchannel.Length - 1, 1);
                    // Digits 1 to 7 map in order to the seven kWh columns. Any other character
                    // stays in channel as it is, so "8" comes back as "8".
                    switch (channel)
                    {
                        case "1":
                            channel = "ch1kwh";
                            break;
                        case "2":
                            channel = "ch2kwh";
                            break;
                        case "3":
                            channel = "aux1kwh";
                            break;
                        case "4":
                            channel = "aux2kwh";
                            break;
                        case "5":
                            channel = "aux3kwh";
                            break;
                        case "6":
                            channel = "aux4kwh";
                            break;
                        case "7":
                            channel = "aux5kwh";
                            break;
                    }
                    sql = "SELECT * FROM applicationinfo WHERE deviceaddress = @deviceAddress";
                    dtPrimaryDevice = GetParameterizedDataTable(sql, "PrimaryDevice", "@deviceAddress", deviceAddress);
                }
            }
            if (dtPrimaryDevice.Rows.Count == 0)
            {
                return null;
            }
            else
            {
                return dtPrimaryDevice.Rows[0];
            }
        }


        public DataTable GetDataTable(string sql)
        {
            return GetDataTable(sql, "");
        }
        public DataTable GetDataTable(string sql, string returnTableName)
        {

            // Opening an already open connection throws, so no query method may run while another
            // is mid-query on the same instance. If Open itself fails, the finally block is never
            // reached.
            connection.Open();

            SQLiteDataAdapter da = new SQLiteDataAdapter(sql, connection);
            DataTable retData = new DataTable(returnTableName);
            try
            {
                da.Fill(retData);
            }
            finally
            {
                connection.Close();
            }

            return retData;

        }

        /// <summary>
        /// Binds one named parameter with AddWithValue, so the value travels separately from the
        /// SQL text.
        /// </summary>
        private DataTable GetParameterizedDataTable(string sql, string returnTableName, string parameterName, object parameterValue)
        {

            connection.Open();

            SQLiteCommand cmd = new SQLiteCommand(sql, connection);
            cmd.Parameters.AddWithValue(parameterName, parameterValue);
            SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
            DataTable retData = new DataTable(returnTableName);
            try
            {
                da.Fill(retData);
            }
            finally
            {
                connection.Close();
            }

            return retData;

        }

        public DataSet GetDataSet(string sql)
        {

            return GetDataSet(sql, "Results");

        }

        /// <summary>
        /// Fill adds one table per result set, named "Table", "Table1" and so on, so SQL with
        /// several SELECT statements yields several tables.
        /// </summary>
        public DataSet GetDataSet(string sql, string returnDataSetName)
        {

            connection.Open();

            SQLiteDataAdapter da = new SQLiteDataAdapter(new SQLiteCommand(sql, connection));
            DataSet retData = new DataSet(returnDataSetName);
            try
            {
                da.Fill(retData);
            }
            finally
            {
                connection.Close();
            }

            return retData;
        }

        /// <summary>
        /// Runs sql as a non-query such as INSERT, UPDATE or DELETE; the affected-row count is
        /// discarded.
        /// </summary>
        public void InsertData(string sql)
        {
            connection.Open();
            SQLiteCommand cmd = new SQLiteCommand(sql, connection);
            try
            {
                cmd.ExecuteNonQuery();
            }
            finally
            {
                connection.Close();
            }

        }

        /// <summary>
        /// Returns null unless exactly one row matches, so both a missing application and a
        /// duplicated ID give null.
        /// </summary>
        public DataRow GetApplicationSettings(string applicationID)
        {
            string sql = "SELECT * FROM applications WHERE applicationid = @applicationID";
            DataTable retDataTable = GetParameterizedDataTable(sql, "", "@applicationID", applicationID ?? "");

            DataRow retDataRow;
            if (retDataTable.Rows.Count == 1)
            {
                retDataRow = retDataTable.Rows[0];
            }
            else
            {
                retDataRow = null;
            }

            return retDataRow;

        }

        /// <summary>
        /// Compares the application ID case-insensitively. The device address is written into the
        /// SQL as integer text, so 12 gives "deviceaddress = 12". Returns null unless exactly one
        /// row matches.
        /// </summary>
        public DataRow GetApplicationInfo(string applicationID, int deviceaddress)
        {
            string sql = "SELECT * FROM applicationinfo WHERE UPPER(applicationid) = UPPER(@applicationID) AND deviceaddress = " + deviceaddress;
            DataTable retDataTable = GetParameterizedDataTable(sql, "", "@applicationID", applicationID ?? "");

            DataRow retDataRow;
            if (retDataTable.Rows.Count == 1)
            {
                retDataRow = retDataTable.Rows[0];
            }
            else
            {
                retDataRow = null;
            }

            return retDataRow;

        }

        /// <summary>
        /// Leaves out rows whose deviceaddress is '0' and drops fully duplicated rows.
        /// </summary>
        public DataTable GetApplicationInfos(string applicationID)
        {
            string sql = "SELECT distinct  * FROM applicationinfo WHERE applicationid = @applicationID AND deviceaddress !='0';";
            DataTable dt = GetParameterizedDataTable(sql, "", "@applicationID", applicationID ?? "");

            return dt;
        }

        /// <summary>
        /// Maps "CH1", "CH2" or "CH1CH2" to the enum, and any other value, including the digit form
        /// read by GetPrimaryDeviceInfo, gives CH1. Needs exactly one applications row, since the
        /// returned row is indexed directly.
        /// </summary>
        public TotalPanelType GetTotalPanelType(string applicationID)
        {
            TotalPanelType type = TotalPanelType.CH1;
            DataRow appvar = GetApplicationSettings(applicationID);
            var totalpanelchannel = appvar["totalpanelchannel"].ToString();

            switch (totalpanelchannel)
            {
                case "CH1":
                    type = TotalPanelType.CH1;
                    break;
                case "CH2":
                    type = TotalPanelType.CH2;
                    break;
                case "CH1CH2":
                    type = TotalPanelType.CH1CH2;
                    break;
            }

            return type;
        }

        /// <summary>
        /// Pads values under 10 with one leading zero: 7 gives "07", 12 gives "12", and -3 gives
        /// "0-3".
        /// </summary>
        public string NumberToString(int num)
        {

            string intValueS = num.ToString();
            if (num < 10)
            {
                intValueS = "0" + num;
            }

            return intValueS;

        }

        /// <summary>
        /// Copies the schema in the same column order, retyping only the named column as DateTime;
        /// keys and constraints of dt are not copied. ImportRow then copies each row into the new
        /// schema by column name.
        /// </summary>
        public DataTable ConvertColumnToDateTime(DataTable dt, string columnName)
        {
            DataTable newDataTable = new DataTable(dt.TableName);
            foreach (DataColumn dc in dt.Columns)
            {
                if (dc.ColumnName == columnName)
                {
                    DataColumn dateTimeColumn;
                    dateTimeColumn = new DataColumn(columnName);
                    dateTimeColumn.DataType = System.Type.GetType("System.DateTime");
                    newDataTable.Columns.Add(dateTimeColumn);
                }
                else
                {
                    DataColumn dataTableColumn = new DataColumn();
                    dataTableColumn.ColumnName = dc.ColumnName;
                    dataTableColumn.DataType = dc.DataType;
                    newDataTable.Columns.Add(dataTableColumn);
                }

            }

            foreach (DataRow drCurrent in dt.Rows)
            {
                newDataTable.ImportRow(drCurrent);
            }

            return newDataTable;
        }

    }
}
