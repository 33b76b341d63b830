namespace RalteNex.OnlineDirectory
{
    public partial class UserNotes
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.LoginStatus LoginStatus1;

        protected global::System.Web.UI.WebControls.Panel myslidemenu;

        protected global::System.Web.UI.WebControls.Label NoteHeader;

        protected global::System.Web.UI.WebControls.Panel NotesContainer;

        protected global::System.Web.UI.WebControls.Label DisplayName;

        protected global::System.Web.UI.WebControls.Image ProfileImage;
    }
}
