namespace RalteNex.OnlineDirectory
{
    public partial class ImageUpload
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Panel ErrorMsg;

        protected global::System.Web.UI.WebControls.FileUpload FileUpload;

        protected global::System.Web.UI.WebControls.Button Button1;

        protected global::System.Web.UI.WebControls.Button Button2;
    }
}
