/*
 * Collects the database path and product key: only local requests see the form, which is
 * pre-filled from the saved setup on first load. Submitting checks the path, then the key, saves
 * both with the machine name and the existing disabled channels, and moves on to
 * EnabledChannels.aspx.
 */
using System;
using System.Data.SQLite;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Website.MonitorDataService;
namespace Website
{
    public partial class Setup : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (IsLocalIpAddress())
            {
                pnlConfig.Visible = true;
                pnlError.Visible = false;
            }
            else
            {
                pnlError.Visible = true;
                pnlConfig.Visible = false;
            }


            if (!IsPostBack)
            {
                SetupProperties setup = new SetupProperties();
                SetupProperties setup2 = setup.Get();

                // Only saved values are copied in, so a first-time setup leaves the boxes
                // untouched.
                if (setup2.Key != null)
                    txtKey.Text = setup2.Key;

                if (setup2.DatabasePath != null) 
                    txtDBPath.Text = setup2.DatabasePath;
                    
            }


        }

        protected void Button1_Click(object sender, EventArgs e)
        {
            bool nextstep = false;
            if (validateDBPath(txtDBPath.Text))
            {

                SetupProperties setup = new SetupProperties();

                if (!setup.IsValidKey(txtKey.Text))
                {
                    // On a bad key nothing is saved and the page redisplays with the error label.
                    lblProductKeyError.Visible = true;
                }
                else
                {
                    SetupProperties setupProperties = new SetupProperties();
                    setupProperties.DatabasePath = txtDBPath.Text;
                    // The key is checked as typed but stored upper-cased.
                    setupProperties.Key = txtKey.Text.ToUpper();
                    setupProperties.MachineName = System.Environment.MachineName;

                    SetupProperties loadedPropeties = setupProperties.Get();

                    // The new object starts without disabled channels, so they are copied from the
                    // saved setup and kept by the save.
                    setupProperties.DisabledChannels = loadedPropeties.DisabledChannels;

                    setupProperties.Save();

                    nextstep = true;
                }
                
            }


            if (nextstep)
            {
                // Reached only after a successful save.
                Response.Redirect("EnabledChannels.aspx"); 
            }
        }


        private bool validateDBPath(string dbPath)
        {
            SetupProperties setup = new SetupProperties();
            bool isvalid = setup.ValidateDBPath(txtDBPath.Text);
            // Hidden first so an earlier error message disappears once the path checks out.
            lblDBError.Visible = false;
            if (isvalid)
            { 
                return true;
            }

             lblDBError.Visible = true;
             lblDBError.Text = "Cannot find database. Please make sure the path specified is correct.";

             return isvalid;

        }

        public bool IsLocalIpAddress()
        {

            bool isLocal = Request.IsLocal;

            return isLocal;

        }
    }
}
