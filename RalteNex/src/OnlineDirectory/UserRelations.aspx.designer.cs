namespace RalteNex.OnlineDirectory
{
    public partial class UserRelations
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.LoginStatus LoginStatus1;

        protected global::System.Web.UI.WebControls.Panel myslidemenu;

        protected global::System.Web.UI.WebControls.Label RelatedUserHeading;

        protected global::System.Web.UI.WebControls.Panel RelationshipContainer;

        protected global::System.Web.UI.WebControls.Label DisplayName;

        protected global::System.Web.UI.WebControls.Image ProfileImage;
    }
}
