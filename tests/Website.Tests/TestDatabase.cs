/*
 * Builds a throwaway SQLite monitor database for tests: the constructor makes a unique temporary
 * folder, opens one connection, runs the site's schema.sql and seeds the application and its two
 * devices. Minute and Hour then add readings whose per-channel values are fixed multiples of ch1,
 * so expected sums can be worked out by hand. Every write goes through Insert and Execute, which
 * bind values as @p0, @p1… on the single connection. Dispose closes that connection and removes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace Website.Tests
{
    /// <summary>
    /// A monitor database made from the site's own schema in a temporary folder, holding the
    /// application HOME (total panel channel 11, 0.2 a kWh, target 300 kWh a month) with its
    /// primary device 1 (aliases "Main ch1"...) and device 2 ("Shed ch1"...).
    /// </summary>
    public class TestDatabase : IDisposable
    {
        /// <summary>
        /// Order matters: a channel's position here, counting from 1, is the multiplier Minute and
        /// Hour apply, so ch1 gets ×1 and aux5 gets ×7.
        /// </summary>
        public static readonly string[] Channels = { "ch1", "ch2", "aux1", "aux2", "aux3", "aux4", "aux5" };
        /// <summary>
        /// The GUID gives each instance its own folder, so databases from different tests never
        /// share a file.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "monitor-test-" + Guid.NewGuid().ToString("N"));
        public readonly string DatabasePath;
        private readonly SQLiteConnection connection;

        public static string SiteRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // Walks up from the test binaries until a parent holds src/Website; TrimEnd keeps
                // GetDirectoryName from returning the same path when it ends in a slash.
                while (!Directory.Exists(Path.Combine(dir, "src", "Website")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return Path.Combine(dir, "src", "Website");
            }
        }

        public TestDatabase()
        {
            Directory.CreateDirectory(Folder);
            DatabasePath = Path.Combine(Folder, "monitor.db");
            connection = new SQLiteConnection("Data Source=" + DatabasePath);
            connection.Open();
            // The schema must run before any insert, because the tables come only from schema.sql.
            Execute(File.ReadAllText(Path.Combine(SiteRoot, "App_Data", "schema.sql")));
            // The values are positional, so they must follow the column order of applications in
            // schema.sql.
            Execute("INSERT INTO applications VALUES ('HOME', '11', 0.2, 300)");
            Device(1, true, "Main ");
            Device(2, false, "Shed ");
        }

        public void Execute(string sql, params object[] values)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>One device of the application; each channel's alias is its name after the prefix.</summary>
        private void Device(int address, bool primary, string aliasPrefix)
        {
            List<string> columns = new List<string> { "applicationid", "deviceaddress", "isprimarydevice" };
            // isprimarydevice is stored as the text TRUE or FALSE.
            List<object> values = new List<object> { "HOME", address, primary ? "TRUE" : "FALSE" };
            foreach (string channel in Channels)
            {
                columns.AddRange(new[] { channel + "alias", channel + "image", channel + "desc" });
                // For example, device 2, channel ch2 gets alias "Shed ch2", an empty image and
                // description "ch2 of 2".
                values.AddRange(new object[] { aliasPrefix + channel, "", channel + " of " + address });
            }
            Insert("applicationinfo", columns, values);
        }

        /// <summary>A minute reading: every channel's watts are ch1Watt times its position (1..7), kWh likewise.</summary>
        public void Minute(int address, DateTime date, double ch1Watt, double ch1Kwh)
        {
            List<string> columns = new List<string> { "deviceaddress", "date", "volt", "ch1amps", "ch2amps" };
            // Volts are fixed at 120 and amps are watts / 120: with ch1Watt 240, ch1amps is 2 and
            // ch2amps is 4, matching ch2watt 480.
            List<object> values = new List<object> { address, date.ToString("yyyy-MM-dd HH:mm:ss"), 120.0, ch1Watt / 120, 2 * ch1Watt / 120 };
            for (int i = 0; i < Channels.Length; i++)
            {
                columns.AddRange(new[] { Channels[i] + "watt", Channels[i] + "kwh" });
                // i is zero-based, so channel i gets factor i + 1; aux5 (i = 6) gets 7 × ch1Watt.
                values.AddRange(new object[] { ch1Watt * (i + 1), ch1Kwh * (i + 1) });
            }
            Insert("monitordata_minute", columns, values);
        }

        /// <summary>An hour's kWh: every channel's value is ch1Kwh times its position (1..7).</summary>
        public void Hour(int address, DateTime date, double ch1Kwh)
        {
            List<string> columns = new List<string> { "deviceaddress", "date" };
            // Dates are stored as text in sortable yyyy-MM-dd HH:mm:ss form, the same way Minute
            // stores them.
            List<object> values = new List<object> { address, date.ToString("yyyy-MM-dd HH:mm:ss") };
            for (int i = 0; i < Channels.Length; i++)
            {
                columns.Add(Channels[i] + "kwh");
                values.Add(ch1Kwh * (i + 1));
            }
            Insert("monitordata_hourly", columns, values);
        }

        /// <summary>
        /// columns and values must match in count and order; parameter names come from the value
        /// count. The table and column names go into the SQL text as they are.
        /// </summary>
        private void Insert(string table, List<string> columns, List<object> values)
        {
            string[] names = new string[values.Count];
            for (int i = 0; i < names.Length; i++)
                names[i] = "@p" + i;
            Execute("INSERT INTO " + table + " (" + string.Join(",", columns) + ") VALUES (" + string.Join(",", names) + ")", values.ToArray());
        }

        public void Dispose()
        {
            connection.Close();
            // Pooled connections can keep the file open after Close; clearing the pools lets the
            // folder be deleted.
            SQLiteConnection.ClearAllPools();
            // An IOException, for example from a file that is still locked, is ignored so cleanup
            // cannot fail the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
