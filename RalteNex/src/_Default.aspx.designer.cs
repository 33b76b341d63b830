namespace RalteNex
{
    public partial class _Default
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.ScriptManager ScriptManager2;

        protected global::System.Web.UI.WebControls.Login DefaultLogin;

        protected global::System.Web.UI.WebControls.Label autologintext;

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

        protected global::System.Web.UI.WebControls.Panel Changepwd_warning2;

        protected global::System.Web.UI.WebControls.Panel Changepwd_warning_cannot;

        protected global::System.Web.UI.WebControls.Panel Toomany_attempts_warning;
    }
}
