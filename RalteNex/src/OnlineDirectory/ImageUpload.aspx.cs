/*
 * Stores or clears a binary image in a per-user custom data column named by the ColName request
 * value. Page_Load copies that value into ColName on every request, so both button handlers, which
 * run later in the same postback, can use it. Upload reads the posted file into memory and passes
 * it to CustomData.SaveImage, while remove sets the column to NULL with SQL. On success either
 * handler emits a script that calls RefreshProfileImage on the parent window. On failure it logs
 * through Broker when a session user exists and shows the exception message in the ErrorMsg panel.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Data;

namespace RalteNex.OnlineDirectory
{
    public partial class ImageUpload : System.Web.UI.Page
    {
        /// <summary>
        /// Stays empty until Page_Load runs, and is null when the request carries no ColName value.
        /// </summary>
        public String ColName = "";

        protected void Page_Load(object sender, EventArgs e)
        {
            ColName = Request["ColName"];
        }

        //Upload
        protected void Button1_Click(object sender, EventArgs e)
        {
            try
            {
                if (FileUpload.HasFile)
                {
                    // The buffer is sized to the whole posted stream, so the entire file is held
                    // in memory before saving; a 2 MB upload allocates a 2 MB array.
                    byte[] bytearr = new byte[FileUpload.PostedFile.InputStream.Length];

                    //Read InputStream to a byte array
                    FileUpload.PostedFile.InputStream.Read(bytearr, 0, bytearr.Length);

                    CustomData oCustomData = new CustomData();
                    // With no User in session the cast yields null and the next line throws; the
                    // catch below then shows the message but skips logging, because the session
                    // user is null there too.
                    User oUser = (User)Session["User"];
                    oCustomData.Username = oUser.Username;
                    oCustomData.UserId = oUser.UserId;
                    oCustomData.ColName = ColName;
                    oCustomData.ByteValue = bytearr;
                    // A false result is turned into an exception so the failure reaches the shared
                    // catch, which logs and displays it.
                    if (!oCustomData.SaveImage())
                    {
                        throw new Exception("System could not save the image.");
                    }
                    
                    
                    // The emitted script calls RefreshProfileImage on the parent window, so the
                    // enclosing page can reload the image after the save.
                    ErrorMsg.Controls.Add(new LiteralControl("<script type='text/javascript'>parent.RefreshProfileImage();</script>"));


                }
                else
                {
                    // Reached when the postback carries no file; nothing is saved and only the
                    // localized warning is shown.
                    ErrorMsg.Controls.Add(new LiteralControl("<div class='ui-state-highlight warning-text'>" + Resources.LocalizedText.warning_msg_011 + "</div>"));
                }

            }
            catch (Exception ex)
            {
                Broker Broker = new Broker();
                User user = (User)HttpContext.Current.Session["User"];

                // Logging needs a username, so it is skipped when the session has no user, but the
                // message is still shown below.
                if (user != null)
                {
                    Broker.LogAction(user.Username + ":WEB", "Error", "ImageUpload", "UploadImage", "User '" + user.Username + "' had the following error | " + ex.Message);
                }

                ErrorMsg.Controls.Add(new LiteralControl("<div class='ui-state-error warning-text'>" + ex.Message + "</div>"));
            }
        }

        protected void Button2_Click(object sender, EventArgs e)
        {
            try
            {
                //on remove button click
                string Query = "";
                String Action = "";
                User oUser = (User)Session["User"];

                Broker dal = new Broker();
                // the column goes into the statement, so it must be a definable field's
                if (!new CustomData().IsDefinableColumn(ColName))
                {
                    throw new Exception("Unknown custom data field '" + ColName + "'");
                }
                // The batch clears the column and then returns the affected row count as a one-row
                // result set, so one call both updates and reports.
                Query = "UPDATE DSearchableFieldData SET " + ColName + " = @Data WHERE UserId=@UserId;SELECT @@rowcount AS 'RowsChanged';";
                SqlParameter[] params1 = new SqlParameter[2];
                params1[0] = new SqlParameter("@UserId", SqlDbType.Int);
                params1[0].Value = oUser.UserId;
                params1[1] = new SqlParameter("@Data", SqlDbType.Binary);
                // DBNull writes SQL NULL into the column, which is how the stored image is
                // removed.
                params1[1].Value = DBNull.Value;
                DataSet dsProfile = dal.ReturnDataSet(Query, params1);
                // The action is logged before the row count is checked, so a removal that changed
                // no row is still recorded as a delete.
                dal.LogAction(oUser.Username + ":WEB", Action, "CustomData", "Save", "'" + oUser.Username + "' deleted " + ColName + "|<binary>");

                // A missing result row and a count of 0 lead to the same error; for example, a
                // user with no DSearchableFieldData row gives a count of 0.
                if (dsProfile.Tables[0].Rows.Count == 0 || Convert.ToInt32(dsProfile.Tables[0].Rows[0].ItemArray[0]) == 0)
                {
                    throw new Exception("system could not remove your image.");
                }
                ErrorMsg.Controls.Add(new LiteralControl("<script type='text/javascript'>parent.RefreshProfileImage();</script>"));

            }
            catch (Exception ex)
            {
                Broker Broker = new Broker();
                User user = (User)HttpContext.Current.Session["User"];
                

                if (user != null)
                {
                    Broker.LogAction(user.Username + ":WEB", "Error", "ImageUpload", "RemoveImage", "User '" + user.Username + "' had the following error | " + ex.Message);
                }
                
                ErrorMsg.Controls.Add(new LiteralControl("<div class='ui-state-error warning-text'>" + ex.Message + "</div>"));
            }
            
        
        }

        

        
    }
}
