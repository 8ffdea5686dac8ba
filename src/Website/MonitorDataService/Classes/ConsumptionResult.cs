/*
 * Turns cumulative kWh series from the consumption chart builder into per-period rows of energy,
 * cost and CO2, for both the actual and the estimated series. Both constructors read the
 * application's monthly target, use it when the estimate is zero, build the chart, keep its two
 * tables and URL, then call buildStats, which needs those tables set first.
 */
using System;
using System.Data;
using System.Configuration;
using System.Collections.Generic;

namespace Website.MonitorDataService.Classes
{
    public class ConsumptionResult
    {
        public string ChartUrl;
        public int ConsumptionTarget; // monthly consumption target
        /// <summary>
        /// One entry per row of the actual data, filled by buildStats in row order.
        /// </summary>
        public List<ConsumptionResultData> ConsumptionData = new List<ConsumptionResultData>();

        private DataTable actualData;
        private DataTable estimatedData;
        private string applicationID;
        private Helpers helpers = new Helpers();

        public ConsumptionResult() { }

        public ConsumptionResult(string appID, DataSet ds, double estimatedKWH, int chartWidth, int chartHeight,int mon,int yr)
        {
            applicationID = appID;
            DataRow dr = helpers.GetApplicationSettings(applicationID);
            ConsumptionTarget = Convert.ToInt32(dr["monthlyconsumptiontarget"]);

           
            if (estimatedKWH == 0) // take in the consumption target
                estimatedKWH = ConsumptionTarget; 


            ConsumptionChartBuilder chartBuilder = new ConsumptionChartBuilder(ds,estimatedKWH, chartWidth, chartHeight,mon,yr);
            actualData = chartBuilder.ActualData;
            estimatedData = chartBuilder.EstimatedData;

            ChartUrl = chartBuilder.ChartUrl;

            buildStats();
        }

        /// <summary>
        /// Same steps as the month/year constructor; only the period is passed to the builder as a
        /// date string.
        /// </summary>
        public ConsumptionResult(string appID, DataSet ds, double estimatedKWH, int chartWidth, int chartHeight, string selecteddate) 
        {
            applicationID = appID;
            DataRow dr = helpers.GetApplicationSettings(applicationID);
            ConsumptionTarget = Convert.ToInt32(dr["monthlyconsumptiontarget"]);

            if (estimatedKWH == 0) // take in the consumption target
                estimatedKWH = ConsumptionTarget;


            ConsumptionChartBuilder chartBuilder = new ConsumptionChartBuilder(ds, estimatedKWH, chartWidth, chartHeight, selecteddate);
            actualData = chartBuilder.ActualData;
            estimatedData = chartBuilder.EstimatedData;

            ChartUrl = chartBuilder.ChartUrl;

            buildStats();
        }




        /// <summary>
        /// Both tables hold running totals, so each row's value is its total minus the previous
        /// row's, with the first row measured from zero: totals 3, 7, 12 give 3, 4, 5. Estimated
        /// rows are read by the same index, so the estimated table needs at least as many rows as
        /// the actual one.
        /// </summary>
        private void buildStats()
        {
           
            DataRow appSettings = helpers.GetApplicationSettings(applicationID);
            ConsumptionResultData item;

            int i=0;
            double prevActualKWH=0;
            double prevEstimatedKWH=0;

            foreach (DataRow actualDataRow in actualData.Rows)
            {
                 DataRow estimatedDataRow =  estimatedData.Rows[i];
  
                item = new ConsumptionResultData();
                DateTime date = Convert.ToDateTime(actualDataRow["days"]);
                double currentActualKWH = Convert.ToDouble(actualDataRow["kwh"]);
                // Cost uses the kwhcost1 rate; CO2 uses the CO2CalulationValue app setting, and a
                // missing setting converts to 0, giving zero CO2.
                double kwhCost = Convert.ToDouble(appSettings["kwhcost1"]);

                double co2PerKWH = Convert.ToDouble(System.Configuration.ConfigurationManager.AppSettings["CO2CalulationValue"]);

                double currentEstimatedKWH = Convert.ToDouble(estimatedDataRow["kwh"]);
                
                double actualKWH = currentActualKWH - prevActualKWH;
                double estimatedKWH = currentEstimatedKWH - prevEstimatedKWH;
                  
                item.Date = date;
                // Values are rounded to two places only when stored; the unrounded difference
                // feeds cost and CO2, e.g. 1.236 kWh at a rate of 0.2 stores 1.24 kWh and cost
                // 0.25.
                item.ActualKWH = Math.Round(actualKWH, 2);
                item.ActualCost = Math.Round(actualKWH * kwhCost, 2); 
                item.ActualCO2 = Math.Round(actualKWH * co2PerKWH, 2); 

              
                item.EstimatedKWH = Math.Round(estimatedKWH, 2); 
                item.EstimatedCost = Math.Round(estimatedKWH * kwhCost, 2); 
                item.EstimatedCO2 = Math.Round(estimatedKWH * co2PerKWH, 2);  
                              
                
                ConsumptionData.Add(item);

                // Keeps the unrounded totals so rounding never accumulates across rows.
                prevActualKWH  = currentActualKWH;
                prevEstimatedKWH = currentEstimatedKWH;
               
                i++;
            }
    
        }


    }

    public class ConsumptionResultData
    {
        public DateTime Date;
        public double ActualKWH;
        public double EstimatedKWH;
        public double ActualCost;
        public double EstimatedCost;
        public double ActualCO2;
        public double EstimatedCO2;
    }

}
