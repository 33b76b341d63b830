/*
 * Stores the lang request value in session for later pages and sends the browser back to the page
 * it came from.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace RalteNex.OnlineDirectory
{
    public partial class Language : Page
    {
        protected HtmlForm form1;

        protected void Page_Load(Object sender, EventArgs e)
        {
            Session["lang"] = Request["lang"];
            // Without a referrer, the response ends on this page.
            if (Request.UrlReferrer != null)
            {
                Response.Redirect(Request.UrlReferrer.ToString());
            }
        }
    }
}
