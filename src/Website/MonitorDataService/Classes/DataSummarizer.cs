/*
 * Totals device readings per channel with cost and CO2 figures, and rebuilds kWh tables onto a
 * full time grid before they are charted. Each DataSet table is named by a device address.
 * DataSummarizer sums every non-date column, prices the sum with the kwhcost1 setting and labels
 * it with the channel alias. KWHResults first fills each table's timeline, then passes the rebuilt
 * set to KWHChartBuilder for an image URL and to DataSummarizer for the totals.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Data;

namespace Website.MonitorDataService.Classes {
public class DataSummarizer {

    public List<DataSummery> Data = new List<DataSummery>();

    public DataSummarizer() {
    }

    public DataSummarizer(DataSet dataset, PowerType powerType, string applicationID) {

        Data = convert(dataset, powerType, applicationID);

    }

    List<DataSummery> convert(DataSet ds, PowerType powerType, string applicationID) {

        string powerString = "watt";
        Helpers helper = new Helpers();
        // GetApplicationSettings returns null unless exactly one applications row matches the ID,
        // so the application must exist exactly once.
        DataRow appSettings = helper.GetApplicationSettings(applicationID);
        double powerCost = Convert.ToDouble(appSettings["kwhcost1"]);
        switch (powerType) {
            case PowerType.Watt:
                powerString = "watt";
                break;
            case PowerType.KWH:
                powerString = "kwh";
                break;
        }

        List<DataSummery> datasummeryList = new List<DataSummery>();

        foreach (DataTable dt in ds.Tables) {
            // Each table name must parse as an integer device address, and the alias lookup below
            // needs exactly one matching applicationinfo row.
            DataRow dtApplicationInfo = helper.GetApplicationInfo(applicationID, Convert.ToInt32(dt.TableName));
            foreach (DataColumn dc in dt.Columns) {
                if (dc.ColumnName != "date") {
                    // With KWH, the column "ch1kwh" gives "ch1", which is summed as "Sum(ch1kwh)"
                    // and labelled from "ch1alias".
                    string field = dc.ColumnName.Replace(powerString, "");
                    double power;
                    try
                    {
                        power = Convert.ToDouble(dt.Compute("Sum(" + field + powerString + ")", null));
                    }
                    catch (Exception)
                    {
                        power = 0;
                    }
                   
                    // Cost uses the unrounded total: 12.5 kWh at 0.2 per kWh gives 2.5.
                    double cost = power * powerCost;
                    string channelName = dtApplicationInfo[field + "alias"].ToString();
                   
                    datasummeryList.Add(new DataSummery(channelName, power, cost));

                }
            }
        }

        return datasummeryList;

    }

   

}


public class DataSummery {
    public string ChannelName;
    public double Power;
    public double PowerCost;
    public double CO2Value;

    public DataSummery() {

    }

    public DataSummery(string channelName, double power, double cost) {
        ChannelName = channelName;
        Power = Math.Round(power, 2);
        PowerCost = Math.Round(cost,2);

        CO2Value = Math.Round(power * Convert.ToDouble(ConfigurationManager.AppSettings["CO2CalulationValue"]),2);

    }
}


public class KWHResults {

public string ChartURL;
public List<KWHData> Data;
public List<DataSummery> DataSummery;

private DataSet dataSet;
private DateTime startDate;
private DateTime endDate;
private DateType dateType;




public KWHResults() {

}

/// <summary>
/// The date fields must be set before Converter runs, and the chart and summary then read the
/// rebuilt set. chartInfos[0] supplies the application ID, so the array needs at least one entry.
/// </summary>
public KWHResults(DataSet ds, ChartInfo[] chartInfos , int chartWidth , int chartHeight, string dateFormatString, DateTime startdate, DateTime enddate, DateType datetype, bool isStacked)
{

    dataSet = ds;
    dateType = datetype;
    startDate = startdate;
    endDate = enddate;
    Converter(dataSet);

    KWHChartBuilder chartBuilder = new KWHChartBuilder(dataSet, chartWidth, chartHeight, chartInfos, dateFormatString, isStacked);
    var chartResult = chartBuilder.GetChart();

    ChartURL = chartResult.ChartURL;
    var summarizer = new DataSummarizer(dataSet, PowerType.KWH, chartInfos[0].ApplicationID);
    this.DataSummery = summarizer.Data;

}

/// <summary>
/// Swaps dataSet for a copy with one row per time step from startDate; the loop walks the dataSet
/// field, not the ds argument.
/// </summary>
void Converter(DataSet ds) {
    DataSet convertedDataSet = new DataSet("FormattedDataSet");
    foreach (DataTable resultSet in dataSet.Tables) {
        TimeSpan timespan = endDate.Subtract(startDate);

        DataTable convertedData = resultSet.Clone();

        // Keying both tables on date lets LoadDataRow overwrite the generated row that has the
        // same timestamp. A stored row whose date falls between steps is added as an extra row.
        convertedData.PrimaryKey = new DataColumn[] { convertedData.Columns["date"] };
        resultSet.PrimaryKey = new DataColumn[] { resultSet.Columns["date"] };

        switch (dateType)
        {
            // One row per minute, so a one-hour span gives 60 rows. A fractional TotalMinutes such
            // as 60.5 adds a 61st row. Daily and weekly work the same way, per hour and per day.
            case DateType.Hourly:
                for (int i = 0; i < timespan.TotalMinutes; i++)
                {
                    DataRow dr = convertedData.NewRow();
                    dr["date"] = startDate.AddMinutes(i);
                    convertedData.Rows.Add(dr);
                }break;
            
            case DateType.Daily:
                for (int i = 0; i < timespan.TotalHours; i++)
                {
                    DataRow dr = convertedData.NewRow();
                    dr["date"] = startDate.AddHours(i);
                    convertedData.Rows.Add(dr);
                }
                break;
            case DateType.Weekly:
                for (int i = 0; i < timespan.TotalDays; i++)
                {
                    DataRow dr = convertedData.NewRow();
                    dr["date"] = startDate.AddDays(i);
                    convertedData.Rows.Add(dr);
                }
                break;
            // Always 12 rows, whatever endDate is.
            case DateType.Monthly:
                for (int i = 0; i < 12; i++)
                {
                    DataRow dr = convertedData.NewRow();
                    dr["date"] = startDate.AddMonths(i);
                    convertedData.Rows.Add(dr);
                }
                break;
            // Counts year numbers only: years two apart give 2 rows, and equal years give none.
            case DateType.Yearly:
                int years = (endDate.Year - startDate.Year);
                for (int i = 0; i < years; i++)
                {
                    DataRow dr = convertedData.NewRow();
                    dr["date"] = startDate.AddYears(i);
                    convertedData.Rows.Add(dr);
                }
                break;
        }

        foreach (DataRow row in resultSet.Rows)
        {
            convertedData.LoadDataRow(row.ItemArray, LoadOption.OverwriteChanges);
        }

        convertedDataSet.Tables.Add(convertedData);


    }
    dataSet = convertedDataSet;
}


private double prepareData(object value) {
    if (value == DBNull.Value) {
        value = 0;
    }
    return Convert.ToDouble(value);
}


public class KWHData {
    public double Ch1KWH;
    public double Ch2KWH;
    public double Aux1KWH;
    public double Aux2KWH;
    public double Aux3KWH;
    public double Aux4KWH;
    public double Aux5KWH;
    public DateTime Date;
}


}
}
