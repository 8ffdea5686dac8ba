/*
 * Shows each channel of every device reported for "HOME" as a checkbox, checked unless it matches
 * a stored disabled channel. Saving turns every unchecked box back into the stored
 * disabled-channel array. Each item's value carries "address|name" so Save can rebuild the device
 * address and channel name without another lookup. Stored names end in "kwh", which
 * populateDisabledChannels strips before comparing. Saving works only for local requests.
 */
using MonitorDataService = Website.MonitorDataService.Classes;
using System;
using Website.MonitorDataService;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections.Generic;
public partial class EnabledChannels : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        // Filling only on the first request keeps the user's posted check states. Refilling on
        // postback would reset them before the click handler reads them.
        if (!IsPostBack)
        {
            populateDisabledChannels();
        }
    }
    protected void Button1_Click(object sender, EventArgs e)
    {
        // A non-local request returns here without saving or redirecting.
        if (!Request.IsLocal)
        {
            return;
        }
        Save();
        Response.Redirect("Default.aspx");
    }

    private void populateDisabledChannels()
    {
        MonitorDataRetriever retriever = new MonitorDataRetriever();
        MonitorDataService.ApplicationInfo info = retriever.GetApplicationInfoAll("HOME");
        SetupProperties prop = new SetupProperties();
        SetupProperties existingProps = prop.Get();
        foreach (MonitorDataService.DeviceInfo deviceInfo in info.DeviceInfos)
        {
            foreach (MonitorDataService.Channel channel in deviceInfo.channels)
            {
                // Example: address 3 and name "Main" give "3|Main", which Save splits back on '|'.
                string itemValue = channel.DeviceAddress.ToString() + "|" + channel.Name;
                ListItem newitem = new ListItem(channel.Alias, itemValue, true);
                newitem.Selected = true;

                if (existingProps.DisabledChannels != null)
                {
                    foreach (DisabledChannel dc in existingProps.DisabledChannels)
                    {
                        // Save appends "kwh", so removing it and upper-casing both sides lets a
                        // stored "Mainkwh" match channel "MAIN".
                        string name = dc.ChannelName.Replace("kwh", "");
                        if (dc.DeviceAddress == channel.DeviceAddress && name.ToUpper() == channel.Name.ToUpper())
                        {
                            newitem.Selected = false;
                        }
                    }
                }

                chkListDisabledChannels.Items.Add(newitem);
            }
        }

    }
    private void Save()
    {
        // Loads the stored settings so that only DisabledChannels changes before Save writes them
        // back.
        SetupProperties prop1 = new SetupProperties().Get();
        
        List<DisabledChannel> list = new List<DisabledChannel>();
        for (int i = 0; i < chkListDisabledChannels.Items.Count; i++)
        {
            ListItem item = chkListDisabledChannels.Items[i];
            if (!item.Selected)
            {
                string[] channelSettings = item.Value.Split("|".ToCharArray());
                string devAdd = channelSettings[0];
                string chName = channelSettings[1];
                DisabledChannel ch = new DisabledChannel();
                ch.DeviceAddress = Convert.ToInt32(devAdd);
                ch.ChannelName = chName + "kwh";
                list.Add(ch);
                
            }
        }
        // When every box is checked the list is empty, and that empty array replaces any earlier
        // disabled channels.
        prop1.DisabledChannels = list.ToArray();
        prop1.Save();
    }
}
