/*
 * Declares value sets for reading intervals, chart channel selections, power units and total
 * panels; members number from zero in order, so Seconds, All, Watt and CH1 are the defaults.
 */
using System.Web;

namespace Website.MonitorDataService.Classes
{
    public enum DateType
    {
        Seconds,
        Hourly,
        Daily,
        Weekly,
        Monthly,
        Yearly
    }


    public enum ChartType
    {
        All,
        Ch1Ch2,
        Ch1,
        Ch2,
        AllAux,
        Aux1,
        Aux2,
        Aux3,
        Aux4,
        Aux5
    }


    public enum PowerType
    {
        Watt,
        KWH
    }



    public enum TotalPanelType
    {
        CH1,
        CH2,
        CH1CH2

    }


}
