/*
 * Gates the home page: each visit empties the session, then redirects to Setup.aspx when no
 * database path is saved, or to Error.aspx when the saved setup fails validation.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Website.MonitorDataService;

namespace Website
{
    public partial class Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Session.Clear();

            SetupProperties setupProperties = new SetupProperties();
            SetupProperties loadedPropeties = setupProperties.Get();


            if (loadedPropeties.DatabasePath == null)
            {
                // Redirect ends the request, so Validate only runs when a path exists.
                Response.Redirect("Setup.aspx");
            }

            bool validConfig = loadedPropeties.Validate();

            if (!validConfig)
            {
                Response.Redirect("Error.aspx");
            }
        }
    }
}
