namespace RalteNex.OnlineDirectory
{
    public partial class Details
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.WebControls.LoginStatus LoginStatus1;
        protected global::System.Web.UI.WebControls.Panel myslidemenu;
        protected global::System.Web.UI.WebControls.Label DetailsHeading;
        protected global::System.Web.UI.WebControls.Panel accordion;
        protected global::System.Web.UI.WebControls.Label HighlightHeader;
        protected global::System.Web.UI.WebControls.Panel HighlightContainer;
        protected global::System.Web.UI.WebControls.Label ExtensionsHeader;
        protected global::System.Web.UI.WebControls.Panel ExtensionContainer;
        protected global::System.Web.UI.WebControls.Label RelatedUserHeading;
        protected global::System.Web.UI.WebControls.Panel RelationshipContainer;
        protected global::System.Web.UI.WebControls.Label NoteHeader;
        protected global::System.Web.UI.WebControls.Panel NotesContainer;
        protected global::System.Web.UI.WebControls.Label DisplayName;
        protected global::System.Web.UI.WebControls.Image ProfileImage;
        protected global::System.Web.UI.WebControls.Panel dialog;
        protected global::System.Web.UI.WebControls.Panel dialog_extension;
        protected global::System.Web.UI.WebControls.Panel Delete_Notice;
        protected global::System.Web.UI.WebControls.Panel AjaxError;
        protected global::System.Web.UI.WebControls.Panel Add_Relation;
        protected global::System.Web.UI.WebControls.Panel dialog_details;
        protected global::System.Web.UI.WebControls.Panel address_presets;
        protected global::System.Web.UI.WebControls.Panel ChangeProfileImage;
        protected global::System.Web.UI.WebControls.Panel Note_Dialog;
        protected global::System.Web.UI.WebControls.Panel AddNoteContainer;
        protected global::System.Web.UI.WebControls.Label AddNoteTitle_text;
        protected global::System.Web.UI.WebControls.TextBox AddNoteTitle;
        protected global::System.Web.UI.WebControls.Label AddNoteStart_text;
        protected global::System.Web.UI.WebControls.TextBox altInputAddNoteStart;
        protected global::System.Web.UI.WebControls.Label AddNoteEnd_text;
        protected global::System.Web.UI.WebControls.TextBox altInputAddNoteEnd;
        protected global::System.Web.UI.WebControls.Label AddNoteText_text;
        protected global::System.Web.UI.WebControls.TextBox AddNoteText;
        protected global::System.Web.UI.WebControls.Panel changepasswd_Dialog;
        protected global::System.Web.UI.WebControls.Label dlblusername;
        protected global::System.Web.UI.WebControls.TextBox dtxtusername;
        protected global::System.Web.UI.WebControls.Label dlbloldpwd;
        protected global::System.Web.UI.WebControls.TextBox dtxtoldpwd;
        protected global::System.Web.UI.WebControls.Label dlblnewpwd;
        protected global::System.Web.UI.WebControls.TextBox dtxtnewpwd;
        protected global::System.Web.UI.WebControls.Label dlblconfirmpwd;
        protected global::System.Web.UI.WebControls.TextBox dtxtconfirmpwd;
        protected global::System.Web.UI.WebControls.Panel Changepwd_warning;
    }
}
