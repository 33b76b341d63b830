/*
 * Provides the shared database access, licensing, login and HTML-fragment helpers used by the web
 * pages. Each database call decrypts the configured connection string with the static password and
 * salt, opens a new SqlConnection, runs the query and disposes the connection in a finally block,
 * so no connection is kept between calls. Login first runs LicenseCheck, which fills the static
 * MaxUsers, Expire and Options fields shared by all instances, then checks credentials and writes
 * any failure to the audit table through LogAction. The remaining methods build HTML strings, such
 * as the main menu and note warnings, which the pages insert into their output unchanged.
 */
using System;
using System.Data;
using System.Configuration;
using System.Text;
using System.Data.SqlClient;
using System.Collections.Generic;
using RalteNex.Classes;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Web.Configuration;
using SOLLETIX.Crypto;
using SOLLETIX.Licensing;

namespace RalteNex
{
    /// <summary>
    /// Holds no per-instance state, so callers create a new Broker wherever they need one; the only
    /// shared state is the static key material and the three static license fields.
    /// </summary>
    public class Broker
    {
        //Encryption Details
        public static byte[] ENC_PASSWORD = System.Text.Encoding.Unicode.GetBytes("ENC_PASSWORD_PLACEHOLDER");
        /// <summary>
        /// Both the password and the salt are the UTF-16 bytes of their strings, and
        /// GetConnectionString passes both to the triple-DES decryptor, so they must match whatever
        /// produced the stored DQ2ConnectionString value.
        /// </summary>
        public static byte[] ENC_SALT = System.Text.Encoding.Unicode.GetBytes("ENC_SALT_PLACEHOLDER");

        /// <summary>
        /// Reads the DQ2ConnectionString entry, which holds Base64 text, and decrypts it. If the
        /// entry is missing, ToString on the null result throws, and the catch rethrows that
        /// exception unchanged.
        /// </summary>
        private String GetConnectionString()        
        {
           
            try
            {                
                String conString = ConfigurationManager.ConnectionStrings["DQ2ConnectionString"].ToString();                               
                TripleDesCypherSHA1 TripleCypher = new TripleDesCypherSHA1();                
                byte[] decryptedConString = TripleCypher.DecryptBytesFromBase64String(conString, ENC_PASSWORD, ENC_SALT);
                // The decrypted bytes are read as UTF-16, so the plaintext must have been encoded
                // as UTF-16 before it was encrypted; any other encoding would produce a garbled
                // connection string.
                return System.Text.Encoding.Unicode.GetString(decryptedConString);

            }
            catch (Exception ex)
            {
                // The handler object only receives the message text. The bare throw then rethrows
                // the original exception with its stack trace; every catch block in this class
                // follows the same pattern.
                ExceptionHandler exceptionHandler = new ExceptionHandler();
                exceptionHandler.Reason = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Runs one SQL text with no parameters and returns every result set it produces as a table
        /// of a new DataSet. LicenseCheck calls it with fixed SQL.
        /// </summary>
        public DataSet ReturnDataSet(String query)
        {
            SqlConnection conn = new SqlConnection();

            try
            {
                DataSet returnDS = new DataSet();
                conn.ConnectionString = GetConnectionString();

                // Fill leaves a connection that was already open still open, so the connection
                // stays open across all result sets until the explicit Close below.
                conn.Open();

                SqlDataAdapter daRun = new SqlDataAdapter(query, conn);
                daRun.Fill(returnDS);
                conn.Close();

                return returnDS;
            }
            catch (Exception ex)
            {
                ExceptionHandler exceptionHandler = new ExceptionHandler();
                exceptionHandler.Reason = ex.Message;
                throw;
            }
            finally
            {
                // Dispose in finally releases the connection even when Open or Fill throws,
                // because the Close above is skipped on an error.
                conn.Dispose();
            }
        }

        /// <summary>
        /// Works like the plain overload but binds Params to the command. LogAction also calls it
        /// for an INSERT, which returns no result set, so the DataSet then comes back with no
        /// tables.
        /// </summary>
        public DataSet ReturnDataSet(String query, SqlParameter[] Params)
        {
            SqlConnection conn = new SqlConnection();
            DataSet returnDS = new DataSet();
            SqlCommand cmd = new SqlCommand();
            SqlDataAdapter daRun = new SqlDataAdapter();

            try
            {
                conn.ConnectionString = GetConnectionString();
                cmd.CommandText = query;
                cmd.Connection = conn;
                // AddRange throws if Params is null. It also throws for a SqlParameter that
                // already belongs to another command's collection, so each call needs newly
                // created parameter objects.
                cmd.Parameters.AddRange(Params);

                conn.Open();

                daRun.SelectCommand = cmd;
                daRun.Fill(returnDS);
                conn.Close();

                return returnDS;
            }
            catch (Exception ex)
            {
                ExceptionHandler exceptionHandler = new ExceptionHandler();
                exceptionHandler.Reason = ex.Message;
                throw;
            }
            finally
            {				// Release resources
                // The command and adapter are disposed together with the connection, both on
                // success and after a rethrown error.
                conn.Dispose();
                cmd.Dispose();
                daRun.Dispose();
            }
        }


        /// <summary>
        /// Calls the stored procedure dbo.ResetDQAccountLockout with the account name as a
        /// VarChar(64) parameter. Because the parameter size is 64, a longer name is truncated to
        /// 64 characters when it is sent.
        /// </summary>
        public void ResetDQAccountLockout(String AccountName)
        {
            SqlConnection conn = new SqlConnection();
            // The command is bound to conn before the connection string is set; this works because
            // the string is only needed when the connection opens.
            SqlCommand cmd = new SqlCommand("dbo.ResetDQAccountLockout", conn);

            try
            {
                conn.ConnectionString = GetConnectionString();
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add("@AccountName", SqlDbType.VarChar, 64);

                cmd.Parameters["@AccountName"].Value = AccountName;

                // cmd.Connection is the same object as conn, so the conn.Dispose in finally also
                // releases it.
                cmd.Connection.Open();

                cmd.ExecuteNonQuery();

                cmd.Connection.Close();
            }
            catch (Exception ex)
            {
                ExceptionHandler exceptionHandler = new ExceptionHandler();
                exceptionHandler.Reason = ex.Message;
                throw;
            }
            finally
            {
                conn.Dispose();
                cmd.Dispose();
            }
        }

        /// <summary>
        /// Reads every row of the first result set and keeps the first column of the last row read.
        /// A database NULL becomes -1, and an empty result throws. For example, rows 5 then NULL
        /// return -1, while rows NULL then 5 return 5.
        /// </summary>
        public int ReturnSingleInt(String query, SqlParameter[] Params)
        {
            SqlConnection conn = new SqlConnection();
            SqlDataAdapter daRun = new SqlDataAdapter();

            try
            {
                int resultInt = 0;
                // A separate flag is needed because 0 is a valid result and cannot mark the no-row
                // case.
                bool found = false;

                conn.ConnectionString = GetConnectionString();
                SqlCommand cmd = new SqlCommand(query, conn);
                cmd.Parameters.AddRange(Params);
                conn.Open();
                SqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // Convert.ToInt32 accepts any numeric column or numeric text. A value outside
                    // the Int32 range, or text that is not numeric, throws, and the catch rethrows
                    // it.
                    resultInt = (reader[0] == DBNull.Value ? -1 : Convert.ToInt32(reader[0]));
                    found = true;
                }

                reader.Close();
                // These closes run only on success. After an exception, execution goes straight to
                // catch and then finally.
                cmd.Dispose();
                conn.Close();
                if (found)
                {
                    return resultInt;
                }
                else
                {
                    // Reached only when the reader returned no rows. The generic exception goes
                    // through the catch below and is rethrown to the caller.
                    throw new Exception("whats the exception?");
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler exceptionHandler = new ExceptionHandler();
                exceptionHandler.Reason = ex.Message;
                throw;
            }
            finally
            {
                conn.Dispose();
                daRun.Dispose();
            }
        }

        /// <summary>
        /// Follows the same pattern as ReturnSingleInt but returns the first column of the last row
        /// as text. DBNull.ToString() gives an empty string, so a NULL value returns "" instead of
        /// throwing; only a query that returns no rows throws.
        /// </summary>
        public String ReturnSingleString(String query, SqlParameter[] Params)
        {
            SqlConnection conn = new SqlConnection();
            SqlDataAdapter daRun = new SqlDataAdapter();

            try
            {
                String resultString = null;

                conn.ConnectionString = GetConnectionString();
                SqlCommand cmd = new SqlCommand(query, conn);
                cmd.Parameters.AddRange(Params);
                conn.Open();
                SqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    resultString = reader[0].ToString();
                }

                reader.Close();
                cmd.Dispose();
                conn.Close();

                if (resultString != null)
                {
                    return resultString;
                }
                else
                {
                    throw new Exception("whats the exception?");
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler exceptionHandler = new ExceptionHandler();
                exceptionHandler.Reason = ex.Message;
                throw;
            }
            finally
            {
                conn.Dispose();
                daRun.Dispose();
            }
        }

        /// <summary>
        /// Validates the license first and the credentials second, and returns the loaded User.
        /// Every failure, whether from the license or the credentials, is written to the audit
        /// table and then rethrown, so the caller receives the localized message.
        /// </summary>
        public User Login(String Username, String Password)
        {
            try
            {
                // LicenseCheck fills the static MaxUsers, Expire and Options fields through ref,
                // and the two checks below read them straight away. A key that fails validation is
                // reported with the same message as a locked system.
                if (LicenseCheck(ref MaxUsers, ref Expire, ref Options))
                {
                    // Expire is treated as a whole-day OLE Automation date, so expiry begins at
                    // midnight at the start of that day. The value 0 is excluded, which means a
                    // key with Expire = 0 never expires.
                    if ((System.DateTime.Now > DateTime.FromOADate(Expire)) && Expire != 0)
                    {
                        // license has expired
                        throw new Exception(Resources.LocalizedText.error_msg_041);
                    }

                    // Bit 0 of Options must be set for logins to continue. For example, Options =
                    // 0x6 has bit 0 clear and is rejected, while 0x7 passes this check.
                    if ((Options & 0x00000001) == 0)
                    {
                        // system is locked
                        throw new Exception(Resources.LocalizedText.error_msg_040);
                    }

                    //all seems ok so far, lets check for the rest of the user stuff
                    User MyUser = new User();
                    // The third argument is true here, whereas Checkpolicy and Changepassword on
                    // the login page pass false.
                    if (MyUser.CheckCredentials(Username, Password, true) == true)
                    {
                        return MyUser;
                    }
                    else
                    {
                        throw new Exception(Resources.LocalizedText.error_msg_039);
                    }
                }
                else
                {                    
                    throw new Exception(Resources.LocalizedText.error_msg_040);
                }
            }
            catch (Exception ex)
            {  
                //set up the user name for the log entry
                string sMsg = Username + ":WEB";
                
                //operation under which the entry will be written
                string sTable = "Error";

                // The audit row gets the username suffixed with ':WEB' as its user field and
                // 'Error' as its operation. If LogAction itself throws, that exception leaves the
                // catch in place of the original one.
                string sClass = "Broker";
                string sMethod = "Login";

                //write the message
                LogAction(sMsg, sTable, sClass, sMethod, "User '" + Username + "' had the following error | " + ex.Message);


                ExceptionHandler edir6 = new ExceptionHandler();
                edir6.Reason = ex.Message.ToString();
                throw;
            }
        }

        /// <summary>
        /// Reads the activation key and serial number from the first row of DSystemOptions and
        /// passes them to License.Validate, which returns the result and fills the three ref
        /// outputs. Extra rows are ignored, a NULL column reaches Validate as an empty string, and
        /// an empty table throws instead of returning false.
        /// </summary>
        public bool LicenseCheck(ref int MaxUsers, ref int Expire, ref uint Options)
        {
            DataSet myDataSet = ReturnDataSet("select ActivationKey, SerialNumber from DSystemOptions");
            if (myDataSet.Tables[0].Rows.Count != 0)
            {
                SOLLETIX.Licensing.License License = new SOLLETIX.Licensing.License();

                return License.Validate(myDataSet.Tables[0].Rows[0].ItemArray[0].ToString(), myDataSet.Tables[0].Rows[0].ItemArray[1].ToString(), ref MaxUsers, ref Expire, ref Options);
            }
            else
            {
                throw new Exception(Resources.LocalizedText.error_msg_038);
            }
        }

        /// <summary>
        /// Builds the main menu as one nested &lt;ul&gt; string: a global search box, a My Details
        /// entry with a submenu gated by permissions, a Searches submenu and a logout placeholder.
        /// Each permission gate checks for the value 2.
        /// </summary>
        public String BuildUserMenu(User UserObj)
        {
            Permissions userPer = new Permissions();
            // GetUserPermissions loads the values into userPer; its boolean result is not checked
            // here.
            userPer.GetUserPermissions(UserObj.UserId);
            Search mySearch = new Search();

            // ParentIds is passed by ref to GetVisibleGroupIds; only that call's true/false result
            // affects the menu.
            String ParentIds = "";

            Search[] MySearchObjects = mySearch.GetUserSearches(UserObj.UserId);

            String sUserName = UserObj.Username;

            // add the global search box to the top of the menu
            string sGlobalSearch = UserObj.GlobalSearch;
            
            //if the user does not have a Global Search value, then set it
            if (sGlobalSearch == null)
                sGlobalSearch = "Global Search";
            
            String MenuString = "<ul>";
            
            MenuString += "<li id='GlobalSearchListItem' class='ui-state-default'>";
            // The value sits inside a single-quoted attribute, so single quotes are replaced. For
            // example, "it's" is written as it&apos;s.
            MenuString += "<input type='text' autocomplete='off' id='GlobalSearch' name='GlobalSearch' value='" + sGlobalSearch.Replace("'", "&apos;") + "'>";
            MenuString += "</li>";

            MenuString += "<li id='DetailsListItem'><a href='Details.aspx' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_MyDetails + "</a>";

            // In search mode the My Details item gets no submenu at all. Otherwise the submenu
            // appears only when EditWebUser is 2, and each inner item has its own permission
            // check.
            if (UserObj.SearchMode == false)
            {
                if (userPer.EditWebUser == 2)
                {
                    MenuString += "<ul>";
                    MenuString += "<li><a href='#' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_MyDetails_Details + "</a>";

                    MenuString += "<ul>";
                    MenuString += "<li><a href='javascript:BuildEditPersonal();' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_MyDetails_EditPersonal + "</a></li>";

                    if (userPer.ViewPostalAddresses == 2)
                    {
                        MenuString += "<li><a href='javascript:BuildEditAddress();' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_MyDetails_EditAddress + "</a></li>";
                    }

                    if (userPer.GetVisibleGroupIds(ref ParentIds, UserObj.UserId))
                    {
                        MenuString += "<li><a href='javascript:BuildDepartments();' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_MyDetails_EditDepartment + "</a></li>";
                    }

                    MenuString += "<li><a href='javascript:BuildCustomEdit();' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_MyDetails_EditCustom + "</a></li>";
                    MenuString += "<li><a href='javascript:AddChangePasswordDialog()' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_changepassword + "</a></li>";
                    MenuString += "</ul>";

                    if (userPer.ViewExtension == 2)
                    {
                        MenuString += "<li><a href=\"javascript:BuildAddExtensions();\" class='ui-state-default'>" + Resources.LocalizedText.MainMenu_MyDetails_Add_Extension + "</a></li>";
                    }

                    if (userPer.ViewUsers == 2)
                    {
                        MenuString += "<li><a href=\"javascript:BuildAddRelation();\" class='ui-state-default'>" + Resources.LocalizedText.MainMenu_MyDetails_Add_Relation + "</a></li>";
                    }

                    //let them upload a profile image
                    MenuString += "<li><a href=\"javascript:CallChangeProfileImage()\" class='ui-state-default'>" + Resources.LocalizedText.MainMenu_MyDetails_Add_ProfileImage + "</a></li>";

                    //let them delete a profile image
                    MenuString += "<li><a href=\"javascript:DeleteProfileImage()\" class='ui-state-default'>" + Resources.LocalizedText.MainMenu_MyDetails_remove_ProfileImage + "</a></li>";

                    if (userPer.AddSystemNotes == 2)
                    {
                        MenuString += "<li><a href=\"javascript:AddNoteDialog()\" class='ui-state-default'>" + Resources.LocalizedText.MainMenu_MyDetails_AddNote + "</a></li>";
                    }

                        // Closes the My Details submenu list that opened under the EditWebUser
                        // check.
                        MenuString += "</ul>";
                }
            }

            // Closes the My Details list item on every path, whether or not a submenu was added.
            MenuString += "</li>";

            // A null search list adds a Searches entry with a single error item, whatever the
            // ViewSearch value. A non-null list, even an empty one, adds the submenu only when
            // ViewSearch is 2.
            if (MySearchObjects != null)
            {
                if (userPer.ViewSearch == 2)
                {
                    MenuString += "<li><a href='#' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_Searches + "</a>\r\n" +
                                  "                                  <ul>";
                    for (int i = 0; i < MySearchObjects.Length; i++)
                    {
                        // Search names are HTML-encoded. The numeric Id goes straight into the sid
                        // query string, which matches the link the login page builds for a default
                        // search.
                        MenuString += "<li><a href='Searches.aspx?sid=" + MySearchObjects[i].Id + "' class='ui-state-default'>" + HttpUtility.HtmlEncode(MySearchObjects[i].Name) + "</a></li>";
                    }
                    MenuString += "</ul>\r\n" +
                                "                                </li>";
                }
            }
            else
            {
                MenuString += "<li><a href='#' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_Searches + "</a>\r\n" +
                              "                                  <ul>\r\n" +
                              "                                      <li><a href='#' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_Searches_error001 + "</a></li>\r\n" +
                              "                                  </ul>\r\n" +
                              "                                </li>";
            }

            // The language submenu is written inside an HTML comment, so browsers do not show it.
            // Only the empty LogoutLi item, the closing </ul> and the clearing <br> take effect.
            MenuString += "<!--<li><a href='#' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_Langauge + "</a>\r\n" +
                          "                              <ul>\r\n" +
                          "                                <li><a href='Language.aspx?lang=en-GB' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_Langauge_english + "</a></li>\r\n" +
                          "                                <li><a href='Language.aspx?lang=fr-FR' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_Langauge_french + "</a></li>\r\n" +
                          "                                <li><a href='Language.aspx?lang=de-DE' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_Langauge_german + "</a></li>\r\n" +
                          "                                <li><a href='Language.aspx?lang=es-ES' class='ui-state-default'>" + Resources.LocalizedText.MainMenu_Langauge_spanish + "</a></li>\r\n" +
                          "                              </ul>\r\n" +
                          "                          </li>-->\r\n" +
                          "                          <li id='LogoutLi'></li>\r\n" +
                          "                        </ul>\r\n" +
                          "                        <br style='clear: left' />";

            return MenuString;
        }

        /// <summary>
        /// Renders a server control into a string by pointing an HtmlTextWriter at a StringWriter
        /// over a StringBuilder, so the markup is captured in memory rather than written to the
        /// response.
        /// </summary>
        public String RenderControl(Control ctrl)
        {
            StringBuilder strBld = new StringBuilder();
            StringWriter stringWrite = new StringWriter(strBld);
            HtmlTextWriter htmlWriter = new HtmlTextWriter(stringWrite);

            ctrl.RenderControl(htmlWriter);

            return strBld.ToString();
        }

        /// <summary>
        /// Returns a highlighted warning div in which string.Format fills warning_msg_001 with the
        /// number of expired notes, plus a link that calls GetExpired() on the client. A count of 0
        /// returns an empty string, which adds nothing when appended to the page.
        /// </summary>
        public String NotifyOfExpiredNotes(int UserId)
        {
            try
            {
                Note MyNote = new Note();

                int NumNotes = MyNote.CheckForNumberOfExpiredNotes(UserId);

                if (NumNotes != 0)
                {
                    return "<div class='ui-state-highlight warning-text expired-notes'><img src='../images/comments.gif' />" + string.Format(Resources.LocalizedText.warning_msg_001, NumNotes) + ", <a class='warning_link' href='#' onclick='GetExpired()'>" + Resources.LocalizedText.warning_msg_002 + "</a> " + Resources.LocalizedText.warning_msg_003 + "</div>";
                }
                else
                {
                    return "";
                }



            }
            catch (Exception ex)
            {
                ExceptionHandler exceptionHandler = new ExceptionHandler();
                exceptionHandler.Reason = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Mirrors NotifyOfExpiredNotes for future notes, using warning_msg_021 and a link that
        /// calls GetFuture().
        /// </summary>
        public String NotifyOfFutureNotes(int UserId)
        {
            try
            {
                Note MyNote = new Note();

                int NumNotes = MyNote.CheckForNumberOfFutureNotes(UserId);

                if (NumNotes != 0)
                {
                    return "<div class='ui-state-highlight warning-text future-notes'><img src='../images/comments.gif' />" + string.Format(Resources.LocalizedText.warning_msg_021, NumNotes) + ", <a class='warning_link' href='#' onclick='GetFuture()'>" + Resources.LocalizedText.warning_msg_002 + "</a> " + Resources.LocalizedText.warning_msg_003 + "</div>";
                }
                else
                {
                    return "";
                }



            }
            catch (Exception ex)
            {
                ExceptionHandler exceptionHandler = new ExceptionHandler();
                exceptionHandler.Reason = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Formatting with an empty argument array only turns doubled braces into single ones. If
        /// warning_msg_023 contained a {0} placeholder, Format would throw a FormatException, which
        /// the catch rethrows.
        /// </summary>
        public String NotifyHideExpiredNotes()
        {
            try
            {
                return "<div class='ui-state-highlight warning-text expired-hide-notes'>" + string.Format(Resources.LocalizedText.warning_msg_023, new object[] { }) + " <a class='warning_link' href='#' onclick='HideExpired()'>" + Resources.LocalizedText.warning_msg_002 + "</a></div>";
            }
            catch (Exception ex)
            {
                ExceptionHandler exceptionHandler = new ExceptionHandler();
                exceptionHandler.Reason = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Uses warning_msg_004 as given, with no formatting, and links to HideFuture().
        /// </summary>
        public String NotifyHideFutureNotes()
        {
            try
            {
                return "<div class='ui-state-highlight warning-text future-hide-notes'>" + Resources.LocalizedText.warning_msg_004 + " <a class='warning_link' href='#' onclick='HideFuture()'>" + Resources.LocalizedText.warning_msg_002 + "</a></div>";
            }
            catch (Exception ex)
            {
                ExceptionHandler exceptionHandler = new ExceptionHandler();
                exceptionHandler.Reason = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Message is placed inside the div exactly as given, so callers pass text that is ready to
        /// appear in HTML.
        /// </summary>
        public String BasicWarning(String Message)
        {
            try
            {
                return "<div class='ui-state-highlight warning-text basic-warning'>" + Message + "</div>";
            }
            catch (Exception ex)
            {
                ExceptionHandler exceptionHandler = new ExceptionHandler();
                exceptionHandler.Reason = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// These three fields are shared by every Broker instance and every request. LicenseCheck
        /// overwrites them through its ref parameters on each call, and Login reads Expire and
        /// Options immediately afterwards.
        /// </summary>
        public static int MaxUsers = 0;
        public static int Expire = 0;
        public static uint Options = 0;

        /// <summary>
        /// Returns 'transparent' for 0x1FFFFFFF. Otherwise it reads a Win32 COLORREF with red in
        /// the lowest byte, then green, then blue, ignoring the top byte. For example, 0x00FF8000
        /// gives r=0, g=128, b=255, which becomes 'rgb(0,128,255)'.
        /// </summary>
        public String ConvertFromWin32Color(int color)
        {
            if (color == 0x1FFFFFFF) return "transparent";

            var r = color & 0xFF; color >>= 8;
            var g = color & 0xFF; color >>= 8;
            var b = color & 0xFF;
            return "rgb(" + r + "," + g + "," + b + ")";
        }
        /// <summary>
        /// Builds the given user's own search query over DisplayName, wraps it as a derived table
        /// and reports whether IdToCheck appears in it. Any exception, including one from building
        /// the search query, is caught and reported as false.
        /// </summary>
        public bool CheckIfUserIsVisible(int IdToCheck, int UserId)
        {
            try
            {
                // we need to check if the user being 
                // passed in to show is added to the 
                // user. At which point we are going to 
                // throw an exception and stop the process

                Permissions p = new Permissions();

                Search s = new Search();
                // UserId has to be set on the Search object before BuildSearchQuery, because that
                // call receives no user id argument.
                s.UserId = UserId;
                // the string returned from below will be
                // uniq, if the user passes in any other
                // search id we will throw an exception
                string SearchString = s.BuildSearchQuery(new string[] { "" }, new string[] { "DisplayName" }, "DisplayName", new SearchAttribute[] { new SearchAttribute { ColumnName = "DisplayName", Composite = false } }, "");


                // The inner query must expose a UserId column, because the outer WHERE filters on
                // it. IdToCheck is bound as a parameter rather than joined into the text.
                string Query = "SELECT UserId FROM\n" +
                                    "( " + SearchString + " ) AS derivedtbl_1 Where UserId = @IdToCheck";

                SqlParameter[] myParams = new SqlParameter[]{
                        new SqlParameter("@IdToCheck", SqlDbType.Int)}; myParams[0].Value = IdToCheck;

                DataSet tempDataSet = ReturnDataSet(Query, myParams);

                if (tempDataSet.Tables[0].Rows.Count != 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // Any failure returns false, so a lookup error reads the same as a user who is not
                // visible.
                return false;
            }
        }

        //update the log table
        public void LogAction(String Username, String Operation, String ObjectClass, String ObjectName, String Message)
        {
            //build the insert string
            string query = "" +
                "INSERT INTO DAdminAuditRecord ( " + "\n" +
                "UserName, LogTimeStamp, Operation, ObjectClass, ObjectName, [Content], OwningObjectId, OwningObjectType) " + "\n" +
                "VALUES (@UserName, @LogTimeStamp, @Operation, @ObjectClass, @ObjectName, @Content, 0, 0 );";

            //get a timestamp for the log time
            DateTime myDate_Time = System.DateTime.Now;

            //add the param values
            SqlParameter[] myParams = new SqlParameter[]{
                    new SqlParameter("@UserName", SqlDbType.Text),
                    new SqlParameter("@LogTimeStamp", SqlDbType.DateTime),
                    new SqlParameter("@Operation", SqlDbType.Text),
                    new SqlParameter("@ObjectClass", SqlDbType.Text),
                    new SqlParameter("@ObjectName", SqlDbType.Text),
                    new SqlParameter("@Content", SqlDbType.Text)};
            // Values are assigned in the same order as the parameter array. LogTimeStamp is the
            // web server's local time from DateTime.Now, not the database clock.
            myParams[0].Value = Username;
            myParams[1].Value = myDate_Time;
            myParams[2].Value = Operation;
            myParams[3].Value = ObjectClass;
            myParams[4].Value = ObjectName;
            // Message is stored in the [Content] column, while OwningObjectId and OwningObjectType
            // are fixed at 0 in the SQL. The INSERT runs through ReturnDataSet, and its returned
            // DataSet is not used.
            myParams[5].Value = Message;

            //run the insert
            DataSet tempDataSet = ReturnDataSet(query, myParams);
        }
       
    }


}
