namespace RalteNex.OnlineDirectory
{
    public partial class Searches
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.LoginStatus LoginStatus1;

        protected global::System.Web.UI.WebControls.Panel myslidemenu;

        protected global::System.Web.UI.WebControls.Panel SearchIdentity;

        protected global::System.Web.UI.WebControls.Label PerPage;

        protected global::System.Web.UI.WebControls.DropDownList DropDownList1;

        protected global::System.Web.UI.WebControls.PlaceHolder ColPlaceHolder;
    }
}
