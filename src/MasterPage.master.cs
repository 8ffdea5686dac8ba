/*
 * Shows the setup link only for requests whose host name is localhost or this machine's name, and
 * never on the setup page itself.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;

using System.IO;

public class MasterPage : System.Web.UI.MasterPage
{
    protected ContentPlaceHolder head;
    protected ContentPlaceHolder ContentPlaceHolder1;
    protected LinkButton lblSetupLink;
    protected HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        lblSetupLink.Visible = this.IsLocalIpAddress();
        // Runs after the host check so that it overrides it for setup.aspx, matched
        // case-insensitively.
        if (System.IO.Path.GetFileName(HttpContext.Current.Request.FilePath).ToLower() == "setup.aspx") { lblSetupLink.Visible = false; }
    }

    public bool IsLocalIpAddress()
    {
        bool ok = false;
        string serverVar = Request.ServerVariables["SERVER_NAME"];
        if (serverVar.ToUpper() == "LOCALHOST")
        {
            ok = true;
        }
        if (serverVar.ToUpper() == System.Environment.MachineName.ToUpper())
        {
            ok = true;
        }
        return ok;
    }
}
