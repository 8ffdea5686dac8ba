/*
 * On every load, clears the session, then sends the visitor to Setup when no database path is
 * stored, or to Error when the stored settings fail validation.
 */
using System;
using Website.MonitorDataService;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public partial class Dashboard : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        Session.Clear();
        SetupProperties prop = new SetupProperties();
        SetupProperties prop1 = prop.Get();
        // Redirect with one argument ends the response, so Validate runs only once a database path
        // exists.
        if (prop1.DatabasePath == null)
        {
            Response.Redirect("Setup.aspx");
        }
        bool isValid = prop1.Validate();
        if (!isValid)
        {
            Response.Redirect("Error.aspx");
        }

    }
}
