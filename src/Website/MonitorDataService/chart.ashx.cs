/*
 * Answers a chart request with the bytes held in the caller's session under the query's ID.
 * IReadOnlySessionState gives it read access to the session without an exclusive lock, and a
 * session without that ID gets 404.
 */
using System.Web;
using System.Web.SessionState;

namespace Website.MonitorDataService
{
    /// <summary>
    /// Serves the PNG bytes that MonitorDataRetriever.GetImageURL put into the session under ID.
    /// </summary>
    public class ChartImageHandler : IHttpHandler, IReadOnlySessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            // Anything under the key that is not a byte array also counts as missing.
            byte[] image = context.Session[context.Request.QueryString["ID"] ?? ""] as byte[];
            if (image == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentType = "image/png";
            context.Response.BinaryWrite(image);
        }

        public bool IsReusable
        {
            get { return true; }
        }
    }
}
