/*
 * Shows the configuration panel only to local requests, and on first load prefills the key and
 * database path from stored settings. Clicking save checks the path first, then the key. Only when
 * both pass does it store the path, the upper-cased key, the machine name and the earlier disabled
 * channels, then move on to EnabledChannels. A failed check shows its error label and stays on
 * this page.
 */
using System;
using Website.MonitorDataService;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public partial class Setup : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        // Panel visibility is set on every request, postbacks included.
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
            SetupProperties prop = new SetupProperties();
            SetupProperties prop1 = prop.Get();
            // A null stored field leaves its textbox empty.
            if (prop1.Key != null)
            {
                txtKey.Text = prop1.Key;
            }
            if (prop1.DatabasePath != null)
            {
                txtDBPath.Text = prop1.DatabasePath;
            }
        }
    }
    protected void Button1_Click(object sender, EventArgs e)
    {
        // The handler repeats the local check, so a non-local request never saves, whatever the
        // panel visibility.
        if (!IsLocalIpAddress())
        {
            return;
        }
        bool redirect = false;
        if (validateDBPath(txtDBPath.Text))
        {

            SetupProperties prop = new SetupProperties();
            if (!prop.IsValidKey(txtKey.Text))
            {
                lblProductKeyError.Visible = true;
            }
            else
            {
                // Built fresh, so before Save it holds only the values set here plus
                // DisabledChannels.
                SetupProperties prop1 = new SetupProperties();
                prop1.DatabasePath = txtDBPath.Text;
                prop1.Key = txtKey.Text.ToUpper();
                prop1.MachineName = Environment.MachineName;
                
                SetupProperties existingProps = prop1.Get();
                //below line will make sure what ever we had earlier as disabled channels is not change when you change keys
                prop1.DisabledChannels = existingProps.DisabledChannels;
                prop1.Save();
                redirect = true;
            }
        }

        if (redirect)
        {
            Response.Redirect("EnabledChannels.aspx");
        }
    }


    /// <summary>
    /// Hides the error label first, so a message from an earlier failed attempt disappears once the
    /// path validates.
    /// </summary>
    private bool validateDBPath(string dbPath)
    {
        SetupProperties prop = new SetupProperties();
        bool isValid = prop.ValidateDBPath(txtDBPath.Text);
        lblDBError.Visible = false;
        if (!isValid)
        {
            lblDBError.Visible = true;
            lblDBError.Text = "Cannot find database. Please make sure the path specified is correct.";
        }
        return isValid;
    }

    /// <summary>
    /// Returns true only when ASP.NET reports the request as local.
    /// </summary>
    public bool IsLocalIpAddress()
    {
        bool isLocal = false;

        if (Request.IsLocal)
            isLocal = true;

        return isLocal;
    }
}
