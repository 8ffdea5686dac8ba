/*
 * Shows the setup link only to requests from the local machine, and hides it on setup.aspx itself.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Website
{
    public partial class Master : System.Web.UI.MasterPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            lblSetupLink.Visible = IsLocalIpAddress();

            // Matches by file name in lower case, so Setup.aspx in any folder counts.
            if (System.IO.Path.GetFileName(HttpContext.Current.Request.FilePath).ToLower() == "setup.aspx")
            {
                lblSetupLink.Visible = false;
            }
        }

        public bool IsLocalIpAddress() { 
    
        return this.Request.IsLocal;

        }
    }
}
