/*
 * Links staff users to switchboard extensions through the DUserExtension table and renders each
 * link as an HTML card. Extension inherits User, so UserId, Username and DisplayName of the user
 * being edited come from the base class, as do ReturnDataSet and LogAction. The two list methods
 * build new Extension objects from query rows. Save and Remove need UserId and ExtensionId set
 * first, and PopulateExtension fills in the other fields from the database for that pair.
 * ConstructHTML reads the populated fields, and every public method catches a failure, writes an
 * Error entry under the session user's name and rethrows it.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;

namespace RalteNex
{
    /// <summary>
    /// An extension as seen from one user: the number, description and switchboard come from
    /// DExtension and DPabx, while the main and primary flags belong to the user-extension link
    /// row.
    /// </summary>
    public class Extension : RalteNex.User
    {
        #region Extension

        #region Private Members

        private String _Number;
        /// <summary>
        /// True when this is the user's main extension; it is stored on the link row and drawn as
        /// an indicator icon.
        /// </summary>
        private Boolean _Main;
        private Int32 _Id;
        private String _Pabx;
        /// <summary>
        /// Id of the DPabx row; PabxCode holds that row's display code.
        /// </summary>
        private Int32 _PabxId;
        /// <summary>
        /// Description of the DExtension row; Save overwrites it with the user's display name when
        /// PrimaryUser is set.
        /// </summary>
        private String _Description;
        /// <summary>
        /// Primary-user flag of the link row; it is also drawn as an indicator icon.
        /// </summary>
        private Boolean _Primary;

        #endregion

        #region Public Accessors

        public String ExtensionNumber
        { get { return _Number; } set { _Number = value; } }

        public Boolean MainExtension
        { get { return _Main; } set { _Main = value; } }

        public Int32 ExtensionId
        { get { return _Id; } set { _Id = value; } }

        public String PabxCode
        { get { return _Pabx; } set { _Pabx = value; } }

        public Int32 PabxCodeId
        { get { return _PabxId; } set { _PabxId = value; } }

        public String Description
        { get { return _Description; } set { _Description = value; } }

        public Boolean PrimaryUser
        { get { return _Primary; } set { _Primary = value; } }


        #endregion

        #region Public Methods

        /// <summary>
        /// Returns every extension assigned to user Id with all fields filled, or null rather than
        /// an empty array when the user has none. The inner joins drop links whose extension or
        /// switchboard row is missing.
        /// </summary>
        public Extension[] GetUserExtensionList(Int32 Id)
        {
            try
            {

                String sql = "SELECT de.ExtensionNumber, due.MainExtension, due.ExtensionId, dp.PabxCode, dp.Id, de.Description, due.PrimaryUser FROM DUserExtension AS due INNER JOIN DExtension AS de ON de.Id = due.ExtensionId INNER JOIN DPabx AS dp ON dp.Id = de.PabxId WHERE (due.UserId = @UserId)";
                SqlParameter[] pars = new SqlParameter[1];
                pars[0] = new SqlParameter("@UserId", SqlDbType.Int);
                pars[0].Value = Id;

                DataSet ds = ReturnDataSet(sql, pars);
                if (ds.Tables[0].Rows.Count != 0)
                {
                    Extension[] Arr = new Extension[ds.Tables[0].Rows.Count];
                    for (Int32 x = 0; x < ds.Tables[0].Rows.Count; x++)
                    {
                        DataRow dr = ds.Tables[0].Rows[x];

                        Extension m = new Extension();
                        m.ExtensionNumber = dr.ItemArray.GetValue(0).ToString();
                        // A NULL flag in the link row reads as false instead of failing the cast.
                        m.MainExtension = dr.ItemArray.GetValue(1) != DBNull.Value ? (Boolean)dr.ItemArray.GetValue(1) : false;
                        m.ExtensionId = Convert.ToInt32(dr.ItemArray.GetValue(2));
                        m.PabxCode = dr.ItemArray.GetValue(3).ToString();
                        m.PabxCodeId = Convert.ToInt32(dr.ItemArray.GetValue(4));
                        m.Description = dr.ItemArray.GetValue(5).ToString();
                        m.PrimaryUser = dr.ItemArray.GetValue(6) != DBNull.Value ? (Boolean)dr.ItemArray.GetValue(6) : false;

                        Arr[x] = m;
                    }
                    return Arr;
                }
                else
                {
                    return null;
                }

            }
            catch (Exception ex)
            {
                // The log entry names the signed-in user from the session, not the user the
                // extensions belong to.
                User u = (User)HttpContext.Current.Session["User"];
                LogAction(u.Username + ":WEB", "Error", "Extension", "GetUserExtensionList", "User '" + u.Username + "' had the following error | " + ex.Message);

                ExceptionHandler error = new ExceptionHandler();
                error.Reason = ex.Message;
                // A bare throw rethrows the original exception with its stack trace, so callers
                // still see the failure after it is logged.
                throw;
            }
        }

        /// <summary>
        /// Returns extensions not assigned to user Id, including ones held by other users, or null
        /// when none are left. Only ExtensionNumber, ExtensionId and PabxCode are set; the flags
        /// stay false and Description stays null.
        /// </summary>
        public Extension[] GetAllExtensionsList(Int32 Id)
        {
            try
            {

                // The subquery collects the ids linked to this user, and NOT IN keeps every other
                // extension that has a switchboard row.
                String sql = @"SELECT de.ExtensionNumber, de.Id, dp.PabxCode
                                    FROM DExtension de
                                    inner join DPabx dp on
											dp.Id = de.PabxId
                                    WHERE (de.Id NOT IN
                                              (SELECT due.ExtensionId
                                                FROM DUserExtension AS due INNER JOIN
                                                       DExtension AS de ON de.Id = due.ExtensionId INNER JOIN
                                                       DPabx AS dp ON dp.Id = de.PabxId
                                                WHERE (due.UserId = @UserId)))";
                SqlParameter[] pars = new SqlParameter[1];
                pars[0] = new SqlParameter("@UserId", SqlDbType.Int);
                pars[0].Value = Id;

                DataSet ds = ReturnDataSet(sql, pars);
                if (ds.Tables[0].Rows.Count != 0)
                {
                    Extension[] Arr = new Extension[ds.Tables[0].Rows.Count];
                    for (Int32 x = 0; x < ds.Tables[0].Rows.Count; x++)
                    {
                        DataRow dr = ds.Tables[0].Rows[x];

                        Extension m = new Extension();
                        m.ExtensionNumber = dr.ItemArray.GetValue(0).ToString();
                        m.ExtensionId = Convert.ToInt32(dr.ItemArray.GetValue(1));
                        m.PabxCode = dr.ItemArray.GetValue(2).ToString();

                        Arr[x] = m;
                    }
                    return Arr;
                }
                else
                {
                    return null;
                }

            }
            catch (Exception ex)
            {
                User u = (User)HttpContext.Current.Session["User"];
                LogAction(u.Username + ":WEB", "Error", "Extension", "GetAllExtensionsList", "User '" + u.Username + "' had the following error | " + ex.Message);

                ExceptionHandler error = new ExceptionHandler();
                error.Reason = ex.Message;
                throw;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Inserts the link between UserId and ExtensionId with both flags, logs it and returns
        /// true; an insert that yields no id throws error_msg_007 after logging. A failure in
        /// SetExtensionDescription or in the later lookup is logged and rethrown the same way, even
        /// though the link row is already inserted by then.
        /// </summary>
        public Boolean Save()
        {
            try
            {
                // The SELECT after the insert returns the new row's ID through @@identity; an
                // empty result or 0 counts as a failed insert.
                String sql = "INSERT INTO DUserExtension (UserId, ExtensionId, MainExtension, PrimaryUser) VALUES (@UserId, @ExtensionId, @Main, @Primary);SELECT ID FROM DUserExtension WHERE ID = @@identity";
                SqlParameter[] pars = new SqlParameter[4];
                pars[0] = new SqlParameter("@UserId", SqlDbType.Int);
                pars[0].Value = UserId;
                pars[1] = new SqlParameter("@ExtensionId", SqlDbType.Int);
                pars[1].Value = ExtensionId;
                pars[2] = new SqlParameter("@Main", SqlDbType.Bit);
                pars[2].Value = MainExtension;
                pars[3] = new SqlParameter("@Primary", SqlDbType.Bit);
                pars[3].Value = PrimaryUser;

                DataSet ds = ReturnDataSet(sql, pars);
                if (ds.Tables[0].Rows.Count != 0)
                {
                    if (Convert.ToInt32(ds.Tables[0].Rows[0].ItemArray[0]) !=0)
                    {


                        // The user's DisplayName becomes the extension's Description, so it must
                        // be set before Save is called for a primary user.
                        if (PrimaryUser)
                        {
                            SetExtensionDescription(ExtensionId, DisplayName);
                        }

                        // Rereads the user's list to find the new link and build a "code/number"
                        // label for the log; for example, PABX code A1 and number 2045 give
                        // A1/2045. If the extension is not found, the label stays empty.
                        Extension[] p = GetUserExtensionList(UserId);
                        String Pabx = "";
                        for (Int32 i=0; i < p.Length; i++)
                        {
                            if (p[i].ExtensionId == ExtensionId)
                            {
                                Pabx = p[i].PabxCode + "/" + p[i].ExtensionNumber;
                                break;
                            }
                        }

                        User u = (User)HttpContext.Current.Session["User"];
                        LogAction(Username + ":WEB", "Insert", "Extension", "Save", "'" + u.Username + "' added the extension '" + Pabx + "'");
                        return true;
                    }
                    else
                    {
                        throw new Exception(Resources.LocalizedText.error_msg_007);
                    }
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_007);
                }
            }
            catch (Exception ex)
            {
                User u = (User)HttpContext.Current.Session["User"];
                LogAction(u.Username + ":WEB", "Error", "Extension", "Save", "User '" + u.Username + "' had the following error | " + ex.Message);

                ExceptionHandler error = new ExceptionHandler();
                error.Reason = ex.Message;
                throw;
            }
        }

        private void SetExtensionDescription(Int32 ExtensionId, String DisplayName)
        {
            if (ExtensionId == 0) throw new ArgumentNullException();
            if (String.IsNullOrEmpty(DisplayName)) throw new ArgumentNullException();
            
            String sql = "UPDATE DExtension SET Description=@Description WHERE Id = @ExtensionId;SELECT @@rowcount AS 'RowsChanged'";
            SqlParameter[] pars = new SqlParameter[2];
            pars[0] = new SqlParameter("@Description", SqlDbType.Text);
            pars[0].Value = DisplayName;
            pars[1] = new SqlParameter("@ExtensionId", SqlDbType.Int);
            pars[1].Value = ExtensionId;
            
            DataSet ds = ReturnDataSet(sql, pars);
            if (ds.Tables[0].Rows.Count != 0)
            {
                if (Convert.ToInt32(ds.Tables[0].Rows[0].ItemArray[0]) == 0)
                {
                    throw new NullReferenceException();
                }
            }
            else
            {
                throw new NullReferenceException();
            }
        }

        /// <summary>
        /// Loads the link for the current UserId and ExtensionId into this object, so both must be
        /// set first. Throws error_msg_008 when the user has no such extension.
        /// </summary>
        public Boolean PopulateExtension()
        {
            try
            {
                String sql = @"SELECT de.ExtensionNumber, due.MainExtension, due.ExtensionId, dp.PabxCode, dp.Id, de.Description, due.PrimaryUser
                                FROM DUserExtension AS due INNER JOIN
                                      DExtension AS de ON de.Id = due.ExtensionId INNER JOIN
                                      DPabx AS dp ON dp.Id = de.PabxId
                                WHERE (due.UserId = @UserId) AND (due.ExtensionId = @ExtensionId)";
                SqlParameter[] pars = new SqlParameter[2];
                pars[0] = new SqlParameter("@UserId", SqlDbType.Int);
                pars[0].Value = UserId;
                pars[1] = new SqlParameter("@ExtensionId", SqlDbType.Int);
                pars[1].Value = ExtensionId;

                DataSet ds = ReturnDataSet(sql, pars);
                if (ds.Tables[0].Rows.Count != 0)
                {
                    DataRow dr = ds.Tables[0].Rows[0];

                    ExtensionNumber = dr.ItemArray.GetValue(0).ToString();
                    // Unlike the list method, the flags are cast directly, so a NULL flag throws
                    // InvalidCastException, which is logged and rethrown.
                    MainExtension = (Boolean)dr.ItemArray.GetValue(1);
                    ExtensionId = Convert.ToInt32(dr.ItemArray.GetValue(2));
                    PabxCode = dr.ItemArray.GetValue(3).ToString();
                    PabxCodeId = Convert.ToInt32(dr.ItemArray.GetValue(4));
                    Description = dr.ItemArray.GetValue(5).ToString();
                    PrimaryUser = (Boolean)dr.ItemArray.GetValue(6);

                    return true;
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_008);
                }
            }
            catch (Exception ex)
            {
                User u = (User)System.Web.HttpContext.Current.Session["User"];
                LogAction(u.Username + ":WEB", "Error", "Extension", "PopulateExtension", "User '" + u.Username + "' had the following error | " + ex.Message);

                ExceptionHandler error = new ExceptionHandler();
                error.Reason = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Renders the card without the remove icon.
        /// </summary>
        public String ConstructHTML()
        {
            return ConstructHTML(false);
        }
        /// <summary>
        /// Builds the card markup. When ViewMode is true it adds a remove icon that calls the
        /// client-side RemoveExt with this ExtensionId.
        /// </summary>
        public String ConstructHTML(Boolean ViewMode)
        {
            try
            {

                String sIndImg = "";
                // The indicator box grows 16px per icon: 0 with no flags, 16 with one flag and 32
                // when both main and primary are set.
                Int32 width = 0;
                if (MainExtension)
                {
                    sIndImg += "<img class='indicator_Main tip' src='../images/main_ext_hover.gif' rel='Main Extension' />";
                    width += 16;
                }
                if (PrimaryUser)
                {
                    sIndImg += "<img class='indicator_Primary tip' src='../images/prime_user_hover.gif' rel='Primary User' />";
                    width += 16;
                }
                String sCloseImage = ViewMode ? "<img class='remove tip' src='../images/remove.gif' rel='Remove' onclick='RemoveExt(" + ExtensionId + ")' />" : "";

                // The card id, Extension plus the numeric id (for example Extension42), lets
                // client script find the card. ExtensionId and width are integers and are inserted
                // unencoded, while the text fields are HtmlEncoded. In the indicator div the later
                // width declaration overrides the 18px one, and right:18px keeps it beside the
                // remove icon.
                return @"<div class='extension' id='Extension"+ExtensionId+@"'>
                            <table border='0'>
                                <tr>
                                    <td width='5%' style='width:5%'><img src='../images/extension.gif' /></td>
                                    <td width='95%' style='width:95%'>
                                        <div style='position:relative;text-align:left;'>"+HttpUtility.HtmlEncode(ExtensionNumber)+@"
                                            <div style='width:18px;position:absolute;top:0;right:0;'>"+sCloseImage+@"</div>
                                            <div style='width:18px;position:absolute;top:0;right:18px;width:"+width+@"px;'>"+sIndImg+@"</div>
                                        </div>
                                    </td>
                                </tr>
                                <tr>
                                    <td colspan='2'>"+HttpUtility.HtmlEncode(Description)+@"</td>
                                </tr>
                                <tr>
                                    <td colspan='2'>"+HttpUtility.HtmlEncode(PabxCode)+@"</td>
                                </tr>
                            </table>
                        </div>";
            }
            catch (Exception ex)
            {
                User u = (User)HttpContext.Current.Session["User"];
                LogAction(u.Username + ":WEB", "Error", "Extension", "ConstructHTML", "User '" + u.Username + "' had the following error | " + ex.Message);

                ExceptionHandler error = new ExceptionHandler();
                error.Reason = ex.Message;
                throw;
            }
        }

        public Boolean Remove()
        {
            try
            {
                String sql = "DELETE FROM DUserExtension WHERE UserId=@UserId AND ExtensionId=@UserExtensionId;SELECT @@rowcount AS 'RowsChanged';";
                SqlParameter[] pars = new SqlParameter[2];

                pars[0] = new SqlParameter("@UserId", SqlDbType.Int);
                pars[0].Value = UserId;
                pars[1] = new SqlParameter("@UserExtensionId", SqlDbType.Int);
                pars[1].Value = ExtensionId;

                DataSet ds = ReturnDataSet(sql, pars);
                if (ds.Tables[0].Rows.Count != 0)
                {
                    if (Convert.ToInt32(ds.Tables[0].Rows[0].ItemArray[0]) != 0)
                    {
                        // The link is already deleted, so the extension now appears among those
                        // not assigned to the user, which is why the label is looked up in
                        // GetAllExtensionsList.
                        Extension[] p = GetAllExtensionsList(UserId);
                        String Pabx = "";
                        for (Int32 i = 0; i < p.Length; i++)
                        {
                            if (p[i].ExtensionId == ExtensionId)
                            {
                                Pabx = p[i].PabxCode + "/" + p[i].ExtensionNumber;
                                break;
                            }
                        }
                        // Here both the log prefix and the name in the message use the edited
                        // user's Username, not the session user's.
                        LogAction(Username + ":WEB", "Delete", "Extension", "Remove", "'" + Username + "' unasigned the extension '" + Pabx + "'");
                        return true;
                    }
                    else
                    {
                        throw new Exception(Resources.LocalizedText.error_msg_009);
                    }
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_009);
                }
            }
            catch (Exception ex)
            {
                User u = (User)HttpContext.Current.Session["User"];
                LogAction(u.Username + ":WEB", "Error", "Extension", "Remove", "User '" + u.Username + "' had the following error | " + ex.Message);

                ExceptionHandler error = new ExceptionHandler();
                error.Reason = ex.Message;
                throw;
            }
        }

        #endregion


        #endregion
    }
}
