/*
 * Lets a user pick which monitor channels are enabled. On first load every channel of the
 * application "HOME" becomes a checked box, unchecked where the saved setup lists it as disabled.
 * On submit from a local request, Save turns each unchecked box into a disabled-channel entry,
 * replaces the saved list and then returns to Default.aspx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Website.MonitorDataService;
using Website.MonitorDataService.Classes;
namespace Website
{
    public partial class EnabledChannels : System.Web.UI.Page
    {

        protected void Page_Load(object sender, EventArgs e)
        {
            // Filling only on first load keeps the posted check states; refilling on postback
            // would add duplicate items and reset the selections Save reads.
            if (!IsPostBack)
            {
                populateDisabledChannels();
            }
        }


        /// <summary>
        /// Saving runs before the redirect because Redirect ends the request. Only local requests
        /// save, as only they may use Setup.
        /// </summary>
        protected void Button1_Click(object sender, EventArgs e)
        {
            if (!Request.IsLocal)
                return;
            Save(); 
            Response.Redirect("Default.aspx"); 
        }


        private void populateDisabledChannels()
        {
            MonitorDataRetriever retriever = new MonitorDataRetriever();
            ApplicationInfo appinfo = retriever.GetApplicationInfoAll("HOME");

            SetupProperties setup = new SetupProperties();
            SetupProperties currentSetup = setup.Get();
 
            foreach (DeviceInfo device in appinfo.DeviceInfos)
            {
                foreach (Channel channel in device.channels)
                {
                   
                    // The value packs address and name, e.g. "5|Ch1", so Save can split them back
                    // apart.
                    string itemValue = channel.DeviceAddress.ToString() + "|" + channel.Name;
                    ListItem li = new ListItem(channel.Alias, itemValue, true);
                    // Checked means enabled; a box starts checked and is cleared only by a
                    // matching disabled entry.
                    li.Selected = true;
                    
                    if (currentSetup.DisabledChannels != null && currentSetup.DisabledChannels.Length > 0)
                    {
                        foreach (DisabledChannel disabledChannel in currentSetup.DisabledChannels)
                        {
                            // Stored names carry a "kwh" suffix and are compared
                            // case-insensitively: entry 5/"ch1kwh" becomes "ch1" and matches
                            // channel "Ch1" at address 5.
                            string dbChannelName = disabledChannel.ChannelName.Replace("kwh", ""); 
                            if (disabledChannel.DeviceAddress == channel.DeviceAddress && dbChannelName.ToUpper() == channel.Name.ToUpper())
                            {
                                li.Selected = false;
                            }
                        }
                    }

                    chkListDisabledChannels.Items.Add(li);

                }
            }


           
        }

        private void Save()
        {
            SetupProperties setup = new SetupProperties();
            SetupProperties currentSetup = setup.Get();

            // Built from scratch, so the saved list is replaced, not merged; checking every box
            // saves an empty array.
            List<DisabledChannel> disabledChannels = new List<DisabledChannel>();

            for(int i=0;i<chkListDisabledChannels.Items.Count;i++)
            {
                ListItem li = chkListDisabledChannels.Items[i];
                if (!li.Selected)
                {
                    string[] channelSettings = li.Value.Split("|".ToCharArray());
                    string deviceAddress = channelSettings[0];
                    string channelName = channelSettings[1];

                    DisabledChannel disabledChannel = new DisabledChannel();
                    disabledChannel.DeviceAddress = Convert.ToInt32(deviceAddress);
                    // Adds back the suffix that populateDisabledChannels strips, e.g. "5|Ch1"
                    // saves address 5 and "Ch1kwh".
                    disabledChannel.ChannelName = channelName + "kwh";
                    disabledChannels.Add(disabledChannel);
                    
                }
            }

            currentSetup.DisabledChannels = disabledChannels.ToArray();
            currentSetup.Save();

        }




    }
}
