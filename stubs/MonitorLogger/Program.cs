// STAND-IN for the energy monitor's own logging program (a device and its logger, not rebuilt
// here). It creates the monitor's database from the site's schema and writes readings computed
// from the clock: the application HOME (total panel channel 11: device 1, channel 1) with two
// devices, hourly kWh rows for the past 400 days, and minute readings every 15 seconds (kWh as
// running totals) for the past 3 hours. With --follow it goes on writing them as time passes.
// Usage: mono MonitorLogger.exe SCHEMA.sql DATABASE [--follow]
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading;

class Program
{
    static readonly string[] channels = { "ch1", "ch2", "aux1", "aux2", "aux3", "aux4", "aux5" };
    static readonly string[] device1Aliases = { "Whole house", "Second panel", "Kitchen", "Heating", "Fridge", "Office", "Lights" };
    static readonly string[] device2Aliases = { "Garage", "Workshop", "Shed", "Pool pump", "Garden", "Charger", "Spare" };
    // Each channel's average watts, for device 1 and device 2.
    static readonly double[][] averageWatts = { new double[] { 1200, 800, 150, 300, 90, 60, 40 }, new double[] { 400, 200, 50, 80, 30, 20, 10 } };
    static readonly TimeSpan step = TimeSpan.FromSeconds(15);

    static void Main(string[] args)
    {
        bool created = !File.Exists(args[1]);
        using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + args[1]))
        {
            connection.Open();
            DateTime now = DateTime.Now;
            DateTime hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            double[][] totals = { new double[channels.Length], new double[channels.Length] };
            DateTime time = now.AddHours(-3);
            if (created)
            {
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    Execute(connection, File.ReadAllText(args[0]));
                    Execute(connection, "INSERT INTO applications VALUES ('HOME', '11', @p0, @p1)", 0.12, 900);
                    Device(connection, 1, device1Aliases);
                    Device(connection, 2, device2Aliases);
                    for (DateTime h = hour.Date.AddDays(-400); h < hour; h = h.AddHours(1))
                        Hourly(connection, h);
                    for (; time <= now; time += step)
                        Minute(connection, time, totals);
                    transaction.Commit();
                }
            }
            if (args.Length < 3 || args[2] != "--follow")
                return;
            if (!created)
            {
                time = now;
                for (int device = 1; device <= 2; device++)
                    for (int c = 0; c < channels.Length; c++)
                        totals[device - 1][c] = Convert.ToDouble(Scalar(connection, "SELECT ifnull(max(" + channels[c] + "kwh), 0) FROM monitordata_minute WHERE deviceaddress = @p0", device));
            }
            while (true)
            {
                Thread.Sleep(step);
                Minute(connection, time, totals);
                time += step;
                if (time >= hour.AddHours(1))
                {
                    Hourly(connection, hour);
                    hour = hour.AddHours(1);
                }
            }
        }
    }

    /// <summary>Higher in the evening than at night: one swing a day around the channel's average, peaking at 19:00.</summary>
    static double Watts(int device, int channel, DateTime time)
    {
        return Math.Round(averageWatts[device - 1][channel] * (1 + 0.5 * Math.Sin(2 * Math.PI * (time.TimeOfDay.TotalHours - 13) / 24)), 1);
    }

    static void Device(SQLiteConnection connection, int address, string[] aliases)
    {
        List<string> columns = new List<string> { "applicationid", "deviceaddress", "isprimarydevice" };
        List<object> values = new List<object> { "HOME", address, address == 1 ? "TRUE" : "FALSE" };
        for (int c = 0; c < channels.Length; c++)
        {
            columns.AddRange(new[] { channels[c] + "alias", channels[c] + "image", channels[c] + "desc" });
            values.AddRange(new object[] { aliases[c], "", aliases[c] + " on device " + address });
        }
        Insert(connection, "applicationinfo", columns, values);
    }

    /// <summary>One reading per device; each channel's running kWh total grows by its watts over one step.</summary>
    static void Minute(SQLiteConnection connection, DateTime time, double[][] totals)
    {
        for (int device = 1; device <= 2; device++)
        {
            List<string> columns = new List<string> { "deviceaddress", "date", "volt", "ch1amps", "ch2amps" };
            List<object> values = new List<object> { device, time.ToString("yyyy-MM-dd HH:mm:ss"), 120.0,
                Math.Round(Watts(device, 0, time) / 120, 2), Math.Round(Watts(device, 1, time) / 120, 2) };
            for (int c = 0; c < channels.Length; c++)
            {
                double watts = Watts(device, c, time);
                totals[device - 1][c] += watts * step.TotalHours / 1000;
                columns.AddRange(new[] { channels[c] + "watt", channels[c] + "kwh" });
                values.AddRange(new object[] { watts, Math.Round(totals[device - 1][c], 4) });
            }
            Insert(connection, "monitordata_minute", columns, values);
        }
    }

    /// <summary>Each device's kWh for the hour starting at hour, from the watts at each quarter of it.</summary>
    static void Hourly(SQLiteConnection connection, DateTime hour)
    {
        for (int device = 1; device <= 2; device++)
        {
            List<string> columns = new List<string> { "deviceaddress", "date" };
            List<object> values = new List<object> { device, hour.ToString("yyyy-MM-dd HH:mm:ss") };
            for (int c = 0; c < channels.Length; c++)
            {
                double watts = 0;
                for (int quarter = 0; quarter < 4; quarter++)
                    watts += Watts(device, c, hour.AddMinutes(7.5 + 15 * quarter)) / 4;
                columns.Add(channels[c] + "kwh");
                values.Add(Math.Round(watts / 1000, 4));
            }
            Insert(connection, "monitordata_hourly", columns, values);
        }
    }

    static void Insert(SQLiteConnection connection, string table, List<string> columns, List<object> values)
    {
        string[] names = new string[values.Count];
        for (int i = 0; i < names.Length; i++)
            names[i] = "@p" + i;
        Execute(connection, "INSERT INTO " + table + " (" + string.Join(",", columns) + ") VALUES (" + string.Join(",", names) + ")", values.ToArray());
    }

    static void Execute(SQLiteConnection connection, string sql, params object[] values)
    {
        using (SQLiteCommand command = Command(connection, sql, values))
            command.ExecuteNonQuery();
    }

    static object Scalar(SQLiteConnection connection, string sql, params object[] values)
    {
        using (SQLiteCommand command = Command(connection, sql, values))
            return command.ExecuteScalar();
    }

    static SQLiteCommand Command(SQLiteConnection connection, string sql, object[] values)
    {
        SQLiteCommand command = new SQLiteCommand(sql, connection);
        for (int i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("@p" + i, values[i]);
        return command;
    }
}
