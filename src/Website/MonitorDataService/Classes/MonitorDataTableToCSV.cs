/*
 * Turns one device's wide table, which has a watt and a kwh column per channel, into CSV text with
 * one line per channel and reading. Convert looks up the device's channel aliases and builds a
 * four-column table. ToCSV then writes a header line and every row, joining fields with commas and
 * ending lines with "\n".
 */
using System;
using System.Data;
using System.Text;

namespace Website.MonitorDataService.Classes
{
    /// <summary>
    /// Converts a device's monitor data table into CSV text which can be then read by any
    /// application such as Notepad or Microsoft Excel.
    /// </summary>
    public class MonitorDataTableToCSV
    {
        public int DeviceAddress;
        public string ApplicationID;

        public MonitorDataTableToCSV(int deviceAddress, string applicationID)
        {
            DeviceAddress = deviceAddress;
            ApplicationID = applicationID;
        }

        public string Convert(DataTable  dt)
        {
            Helpers helper = new Helpers();
            // Returns null unless exactly one applicationinfo row matches, and every alias read
            // below depends on it.
            DataRow dtApplicationInfo = helper.GetApplicationInfo(ApplicationID, DeviceAddress);

            DataTable table = new DataTable(DeviceAddress.ToString());
            table.Columns.Add("Channel Name");
            table.Columns.Add("Date");
            table.Columns.Add("Watt");
            table.Columns.Add("KWH");

            string[] channels = { "ch1", "ch2", "aux1", "aux2", "aux3", "aux4", "aux5" };
            // Rows are grouped by channel, with all ch1 readings first, so n input rows give 7n
            // output rows.
            foreach (string c in channels)
            {
                foreach (DataRow r in dt.Rows)
                {
                    var dr = table.NewRow();
                    double watt = System.Convert.ToDouble(r[c + "watt"]);
                    dr["Watt"] = Math.Round(watt, 3);
                    dr["Date"] = r["date"].ToString();
                    dr["KWH"] = r[c + "kwh"].ToString();
                    string channelName = dtApplicationInfo[c + "alias"].ToString();
                    // ToCSV does not quote fields, so a comma in an alias would split it; commas
                    // become " : ".
                    channelName = channelName.Replace(",", " : ");
                    dr["Channel Name"] = channelName;
                    table.Rows.Add(dr);
                }
            }          

            return ToCSV(table);
        }


        /// <summary>
        /// Values are written as their ToString text without quoting or escaping, and a table with
        /// no rows gives only the header line.
        /// </summary>
        public string ToCSV(DataTable table)
        {
            StringBuilder strCSV = new System.Text.StringBuilder();
            for (var index = 0; index < table.Columns.Count; index++)
            {
                strCSV.Append(table.Columns[index].ColumnName);

                strCSV.Append(index == table.Columns.Count - 1 ? "\n" : ",");
            }

            foreach (DataRow row in table.Rows)
            {
                for (var index = 0; index < table.Columns.Count; index++)
                {
                    strCSV.Append(row[index].ToString());
                    strCSV.Append(index == table.Columns.Count - 1 ? "\n" : ",");
                }
            }

            return strCSV.ToString();
        }


    }
}
