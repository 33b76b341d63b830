/*
 * Holds one postal address as editable state on a user object, and moves it between that state,
 * the DPostalAddress and DUser tables, and HTML. GetUserAddress and GetAddress fill the fields
 * from the database, either through the user's link or by PostalId. DisplayHTMLTable and EditHTML
 * render those fields as a read-only table or as an edit form. SavePreset and Save write them
 * back, and Save inserts a new address and links it to the user when PostalId is not positive.
 * Every query goes through the inherited ReturnDataSet with SqlParameter values, and every change
 * or error is logged through LogAction under the user name with a ":WEB" suffix.
 */
using System;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using RalteNex.Classes;

namespace RalteNex
{
    /// <summary>
    /// Extends User and uses its UserId, Username, ReturnDataSet and LogAction unqualified. The
    /// address fields below are plain state: each load method overwrites them and each save method
    /// reads them, so an instance is normally loaded, edited and then saved, in that order.
    /// </summary>
    public class Address : User
    {
        /// <summary>
        /// Database key of the address. It starts at 0, which Save treats as a new address to
        /// insert; any positive value makes Save update instead.
        /// </summary>
        private int _Id;
        private string _Name;
        private string _Adr1;
        private string _Adr2;
        private string _Adr3;
        private string _Adr4;
        private string _County;
        private string _Country;
        private string _PostCode;

        #region Properties

        /// <summary>
        /// GetUserAddress and GetUserPresetAddresses set this from the row Id, while GetAddress
        /// reads it as its lookup key and leaves it unchanged.
        /// </summary>
        public int PostalId
        {
            get { return _Id; }
            set { _Id = value; }
        }

        public string PostalName
        {
            get { return _Name; }
            set { _Name = value; }
        }

        public string Address1
        {
            get { return _Adr1; }
            set { _Adr1 = value; }
        }

        public string Address2
        {
            get { return _Adr2; }
            set { _Adr2 = value; }
        }

        public string Address3
        {
            get { return _Adr3; }
            set { _Adr3 = value; }
        }

        public string Address4
        {
            get { return _Adr4; }
            set { _Adr4 = value; }
        }

        public string County
        {
            get { return _County; }
            set { _County = value; }
        }

        public string Country
        {
            get { return _Country; }
            set { _Country = value; }
        }

        public string PostCode
        {
            get { return _PostCode; }
            set { _PostCode = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A SQL method to get the users postal address and stores these as
        /// Address class properties
        /// </summary>
        /// <returns></returns>
        public bool GetUserAddress()
        {
            // Every exception is logged with the method name and copied onto an ExceptionHandler's
            // Reason. It is then rethrown with a bare throw, so the caller gets the original
            // exception and stack trace.
            try
            {
                Address[] _Address = GetUserPresetAddresses();
                // The join follows DUser.PostalAddressId to its address, so a user with no link,
                // or a link to a missing address, yields no row. The SELECT order fixes the
                // ItemArray indexes read below: index 8 is pa.Id, and moving any column shifts
                // every index.
                string _SQL = "SELECT pa.PostalName, pa.Address1, pa.Address2, pa.Address3, pa.Address4, pa.County, pa.Country, pa.Postcode, pa.Id\r\n                                FROM DPostalAddress AS pa INNER JOIN DUser AS u ON u.PostalAddressId = pa.Id WHERE (u.Id = @UserId)";
                SqlParameter[] _Parameters =
				{
					new SqlParameter("@UserId", SqlDbType.Int)
				};
                // The value comes from the inherited UserId, which must be set before the call.
                _Parameters[0].Value = UserId;
                DataSet _AddressData = (DataSet)ReturnDataSet(_SQL, _Parameters);
                // Only the first row is read and any further rows are ignored. A false result
                // means no linked address was found, and every field keeps its previous value.
                if (_AddressData.Tables[0].Rows.Count != 0)
                {
                    DataRow d = _AddressData.Tables[0].Rows[0];
                    // ToString on a DBNull column gives an empty string, so a null address line
                    // comes back as "" rather than null.
                    PostalName = d.ItemArray.GetValue(0).ToString();
                    Address1 = d.ItemArray.GetValue(1).ToString();
                    Address2 = d.ItemArray.GetValue(2).ToString();
                    Address3 = d.ItemArray.GetValue(3).ToString();
                    Address4 = d.ItemArray.GetValue(4).ToString();
                    County = d.ItemArray.GetValue(5).ToString();
                    Country = d.ItemArray.GetValue(6).ToString();
                    PostCode = d.ItemArray.GetValue(7).ToString();
                    // Convert.ToInt32 throws on a DBNull Id, and the catch below logs and rethrows
                    // that exception.
                    PostalId = Convert.ToInt32(d.ItemArray.GetValue(8));
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                LogAction(Username + ":WEB", "Error", "Address", "GetUserAddress", "User '" + Username + "' | " + ex.Message);
                ExceptionHandler _Ex = new ExceptionHandler();
                _Ex.Reason = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// A SQL method to get the postal address and stores these as
        /// Address class properties
        /// </summary>
        /// <returns></returns>
        public bool GetAddress()
        {
            // Handles errors the same way as GetUserAddress: log, record on an ExceptionHandler,
            // rethrow.
            try
            {
                // Looks up by the address key alone, with no user condition, so any stored address
                // can be loaded this way. SavePreset uses this to fetch a preset's name for its
                // log entry.
                string _SQL = "SELECT pa.PostalName, pa.Address1, pa.Address2, pa.Address3, pa.Address4, pa.County, pa.Country, pa.Postcode, pa.Id\r\n                                FROM DPostalAddress AS pa WHERE (pa.Id = @Id)";
                SqlParameter[] _Parameters =
				{
					new SqlParameter("@Id", SqlDbType.Int)
				};
                // PostalId must be set beforehand. With the default of 0 the query usually matches
                // nothing, and the method returns false.
                _Parameters[0].Value = PostalId;
                DataSet _AddressData = (DataSet)ReturnDataSet(_SQL, _Parameters);
                if (_AddressData.Tables[0].Rows.Count != 0)
                {
                    // PostalId is not reassigned because it is the key the row was found by; the
                    // other eight columns follow the SELECT order.
                    DataRow d = _AddressData.Tables[0].Rows[0];
                    PostalName = d.ItemArray.GetValue(0).ToString();
                    Address1 = d.ItemArray.GetValue(1).ToString();
                    Address2 = d.ItemArray.GetValue(2).ToString();
                    Address3 = d.ItemArray.GetValue(3).ToString();
                    Address4 = d.ItemArray.GetValue(4).ToString();
                    County = d.ItemArray.GetValue(5).ToString();
                    Country = d.ItemArray.GetValue(6).ToString();
                    PostCode = d.ItemArray.GetValue(7).ToString();
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                // The message names this method so log entries can be told apart from
                // GetUserAddress failures.
                LogAction(Username + ":WEB", "Error", "Address", "GetAddress", "User '" + Username + "' | " + ex.Message);
                ExceptionHandler _Ex = new ExceptionHandler();
                _Ex.Reason = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Gets all distinct postal addresses available as presets
        /// </summary>
        /// <returns></returns>
        public Address[] GetUserPresetAddresses()
        {
            try
            {
                Permissions _Perm = new Permissions();
                Search _SearchAttributes = new Search();
                _SearchAttributes.UserId = this.UserId;

                SearchAttribute[] _Attr = new RalteNex.Classes.SearchAttribute[1];
                RalteNex.Classes.SearchAttribute _Search = new RalteNex.Classes.SearchAttribute();

                    _Search.ColumnName = "DisplayName";
                    _Search.Composite = false;
                    _Attr[0] = _Search;

                // The list is not filtered by user. DISTINCT also covers Id, so every stored
                // address gives its own entry even when its text matches another one.
                string _SQL = "SELECT DISTINCT PostalName, Address1, Address2, Address3, Address4, County, Country, Postcode, Id\r\n                                FROM DPostalAddress";

                // This overload is called without parameters because the query has no condition.
                DataSet _AddressData = (DataSet)ReturnDataSet(_SQL);
                // An empty table returns null rather than an empty array, so callers must check
                // for null before reading Length or looping.
                if (_AddressData.Tables[0].Rows.Count != 0)
                {
                    Address[] _Adr = new Address[_AddressData.Tables[0].Rows.Count];

                    for (int i = 0; i < _AddressData.Tables[0].Rows.Count; i++)
                    {
                        DataRow d = _AddressData.Tables[0].Rows[i];
                        // Each entry is a new Address with only the address fields and PostalId
                        // filled in; its inherited user members keep their defaults.
                        Address _PostalInfo = new Address();

                        _PostalInfo.PostalName = d.ItemArray.GetValue(0).ToString();
                        _PostalInfo.Address1 = d.ItemArray.GetValue(1).ToString();
                        _PostalInfo.Address2 = d.ItemArray.GetValue(2).ToString();
                        _PostalInfo.Address3 = d.ItemArray.GetValue(3).ToString();
                        _PostalInfo.Address4 = d.ItemArray.GetValue(4).ToString();
                        _PostalInfo.County = d.ItemArray.GetValue(5).ToString();
                        _PostalInfo.Country = d.ItemArray.GetValue(6).ToString();
                        _PostalInfo.PostCode = d.ItemArray.GetValue(7).ToString();
                        // Id is the last column of the SELECT. A row with Id 3, for example,
                        // becomes an entry with PostalId 3, which SavePreset can then assign to
                        // the user.
                        _PostalInfo.PostalId = Convert.ToInt32(d.ItemArray.GetValue(8));
                        _Adr[i] = _PostalInfo;
                    }
                    return _Adr;
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                LogAction(Username + ":WEB", "Error", "Address", "GetUserPresetAddresses", "User '" + Username + "' | " + ex.Message);
                ExceptionHandler _Ex = new ExceptionHandler();
                _Ex.Reason = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Returns a html string of the Postal Address where query executes
        /// successfully or an error string where the query fails.
        /// </summary>
        /// <param name="perm"></param>
        /// <param name="ViewMode"></param>
        /// <returns></returns>
        public string DisplayHTML(Permissions perm, bool ViewMode)
        {
            try
            {
                // Wraps the table in an accordion header and a div. DisplayHTMLTable turns its own
                // exceptions into markup, so this catch only sees failures while building the
                // outer string, such as a resource lookup.
                return "<h3><a href='#'>"
                       + Resources.LocalizedText.Accordion_Header_Address
                       + "</a></h3>\r\n\t                        <div class='address_details'>"
                       + this.DisplayHTMLTable(perm, ViewMode)
                       + "</div>";
            }

            catch (Exception ex)
            {
                // The error is rendered inline instead of thrown, so the page still gets a panel
                // that carries the message.
                return "<h3><a href='#'>"
                        + Resources.LocalizedText.Accordion_Header_Address
                        + "</a></h3>\r\n\t                        <div class='address_details'>\r\n                                <div class='ui-state-error warning-text'>"
                        + ex.Message +
                        "</div></div>";
            }
        }

        /// <summary>
        /// Reloads the user's address through GetUserAddress on every call, which overwrites any
        /// unsaved field values. It then returns one of three outputs: the filled table, a notice
        /// with a javascript:BuildAddress() link, or a notice without a link.
        /// </summary>
        public string DisplayHTMLTable(Permissions perm, bool ViewMode)
        {
            try
            {
                if (GetUserAddress())
                {
                    // Every value goes through HtmlEncode, so markup typed into an address is
                    // shown as text, and each label comes from the localized resources. An empty
                    // field still gets its row, with an empty cell.
                    return "<table class='address-data'>\r\n                                <tr>\r\n                                    <td>"
                    + Resources.LocalizedText.Accordion_Subheader_PostName
                    + "</td><td>"
                    + HttpUtility.HtmlEncode(this.PostalName)
                    + "</td>\r\n                                </tr>\r\n                                <tr>\r\n                                    <td>"
                    + Resources.LocalizedText.Accordion_Subheader_Adr1
                    + "</td><td>"
                    + HttpUtility.HtmlEncode(this.Address1)
                    + "</td>\r\n                                </tr>\r\n                                <tr>\r\n                                    <td>"
                    + Resources.LocalizedText.Accordion_Subheader_Adr2
                    + "</td><td>"
                    + HttpUtility.HtmlEncode(this.Address2)
                    + "</td>\r\n                                </tr>\r\n                                <tr>\r\n                                    <td>"
                    + Resources.LocalizedText.Accordion_Subheader_Adr3
                    + "</td><td>"
                    + HttpUtility.HtmlEncode(this.Address3)
                    + "</td>\r\n                                </tr>\r\n                                <tr>\r\n                                    <td>"
                    + Resources.LocalizedText.Accordion_Subheader_Adr4
                    + "</td><td>"
                    + HttpUtility.HtmlEncode(this.Address4)
                    + "</td>\r\n                                </tr>\r\n                                <tr>\r\n                                    <td>"
                    + Resources.LocalizedText.Accordion_Subheader_County
                    + "</td><td>"
                    + HttpUtility.HtmlEncode(this.County)
                    + "</td>\r\n                                </tr>\r\n                                <tr>\r\n                                    <td>"
                    + Resources.LocalizedText.Accordion_Subheader_Country
                    + "</td><td>"
                    + HttpUtility.HtmlEncode(this.Country)
                    + "</td>\r\n                                </tr>\r\n                                <tr>\r\n                                    <td>"
                    + Resources.LocalizedText.Accordion_Subheader_PostCode
                    + "</td><td>"
                    + HttpUtility.HtmlEncode(this.PostCode)
                    + "</td>\r\n                                </tr>\r\n                            </table>";
                }
                else
                {
                    // Reached when the user has no linked address. The BuildAddress link appears
                    // only when ViewPostalAddresses and EditWebUser both equal 2 and ViewMode is
                    // false. With ViewMode true the output is warning_msg_007 alone, and any other
                    // permission values give warning_msg_007 followed by warning_msg_009.
                    if (perm.ViewPostalAddresses == 2 && perm.EditWebUser == 2)
                    {
                        if (!ViewMode)
                            return "<div class='ui-state-highlight warning-text address-data'>"
                                   + Resources.LocalizedText.warning_msg_007
                                   + " "
                                   + Resources.LocalizedText.warning_msg_008
                                   + " <a class='warning_link' href='javascript:BuildAddress();'>"
                                    + Resources.LocalizedText.warning_msg_002
                                    + "</a></div>";
                        else
                            return "<div class='ui-state-highlight warning-text address-data'>"
                                    + Resources.LocalizedText.warning_msg_007
                                    + "</a></div>";
                    }
                    else
                        return "<div class='ui-state-highlight warning-text address-data'>"
                                + Resources.LocalizedText.warning_msg_007
                        + " "
                        + Resources.LocalizedText.warning_msg_009
                        + ".</div>";
                }
            }
            catch (Exception ex)
            {
                // Errors from GetUserAddress reach this catch after that method has logged them,
                // and they are returned as an error div instead of being rethrown.
                return "<div class='ui-state-error warning-text'>" + ex.Message + "</div>";
            }
        }

        /// <summary>
        /// Prepares values for HTML encoding
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public string EscapeAttributeValue(string Value)
        {
            // Null passes through unchanged, which makes the concatenation in EditHTML render an
            // empty value. Encoding runs first and the quote replacements run after it, so the
            // ampersand in a new &#39; is not encoded a second time. For example, O'Neil ends up
            // as O&#39;Neil and cannot close the single-quoted value attribute the form uses.
            if (Value != null)
            {
                Value = HttpUtility.HtmlAttributeEncode(Value);
                Value = Value.Replace("'", "&#39;");
                Value = Value.Replace("\"", "&#34;");
            }
            return Value;
        }

        public string EditHTML(Permissions perm)
        {
            try
            {
                // Only a value of 2 leaves the inputs enabled; any other value adds the disabled
                // attribute, so the same form also serves as a read-only view. The reset button
                // follows AddPostalAddresses instead, and the BuildPreset button is never
                // disabled.
                string _Disable = perm.EditPostalAddresses == 2 ? "" : "disabled";
                string _NewDisable = perm.AddPostalAddresses == 2 ? "" : "disabled";
                // The warning row is added only for users who may edit, and it sits between the
                // buttons and the fields.
                string _WarningHTML = perm.EditPostalAddresses == 2 ? "<tr valign='top'>\r\n                                        <td>\r\n                                            <div class='ui-state-highlight warning-text address-data'>" + Resources.LocalizedText.warning_msg_010 + "</div>\r\n                                        </td>\r\n                                    <tr>" : "";
                // The form reads the current fields without loading them, so GetUserAddress or
                // GetAddress must run first; otherwise every input is empty and the hidden
                // PostalID is 0. Each value goes through EscapeAttributeValue because it is placed
                // inside a single-quoted value attribute.
                string _HTML = "" +
                            "   <table>\r\n                        <tr valign='top'>\r\n                                    <td>\r\n                                        <button onclick='BuildPreset()'>" + Resources.LocalizedText.dialog_button_001 + "</button>\r\n                                        <button onclick='ResetAddress()' " + _NewDisable + " >" + Resources.LocalizedText.dialog_button_002 + "</button>\r\n                                        <input type='hidden' id='PostalID' value='" + this.PostalId + "' />\r\n                                    </td>\r\n                                <tr>" +
                            _WarningHTML +
                                "                                \r\n                                <tr valign='top'>\r\n                                    <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_PostName + "</span><br/>\r\n                                        <input type='text' id='EditPostalName'" + _Disable + " size='47' name='EditPostalName' value='" + EscapeAttributeValue(this.PostalName) + "'/></td>\r\n                                </tr>\r\n                                <tr valign='top'>\r\n                                    <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_Adr1 + "</span><br/>\r\n                                        <input type='text' id='EditAddress1'" + _Disable + " size='47' name='EditAddress1' value='" + EscapeAttributeValue(this.Address1) + "'/></td>\r\n                                </tr>\r\n                                <tr valign='top'>\r\n                                    <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_Adr2 + "</span><br/>\r\n                                        <input type='text' id='EditAddress2'" + _Disable + " size='47' name='EditAddress2' value='" + EscapeAttributeValue(this.Address2) + "'/></td>\r\n                                </tr>\r\n                                <tr valign='top'>\r\n                                    <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_Adr3 + "</span><br/>\r\n                                        <input type='text' id='EditAddress3'" + _Disable + " size='47' name='EditAddress3' value='" + EscapeAttributeValue(this.Address3) + "'/></td>\r\n                                </tr>\r\n                                <tr valign='top'>\r\n                                    <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_Adr4 + "</span><br/>\r\n                                        <input type='text' id='EditAddress4'" + _Disable + " size='47' name='EditAddress4' value='" + EscapeAttributeValue(this.Address4) + "'/></td>\r\n                                </tr>\r\n                                <tr valign='top'>\r\n                                    <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_County + "</span><br/>\r\n                                        <input type='text' id='EditCounty'" + _Disable + " size='47' name='EditCounty' value='" + EscapeAttributeValue(this.County) + "'/></td>\r\n                                </tr>\r\n                                <tr valign='top'>\r\n                                    <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_Country + "</span><br/>\r\n                                        <input type='text' id='EditCountry'" + _Disable + " size='47' name='EditCountry' value='" + EscapeAttributeValue(this.Country) + "'/></td>\r\n                                </tr>\r\n                               <tr valign='top'>\r\n                                    <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_PostCode + "</span><br/>\r\n                                        <input type='text' id='EditPostCode'" + _Disable + " size='47' name='EditPostCode' value='" + EscapeAttributeValue(this.PostCode) + "'/></td>\r\n                                </tr>\r\n                            </table>";
                return _HTML;
            }
            catch (Exception ex)
            {
                // Unlike the load methods, this logs the error and returns an error div, so
                // callers always get a string back.
                LogAction(Username + ":WEB", "Error", "Address", "EditHTML", "User '" + Username + "' | " + ex.Message);
                return "<div class='address_details'>\r\n                                <div class='ui-state-error warning-text'>" + ex.Message + "</div></div>";
            }
        }

        /// <summary>
        /// A method to load a preset address into the db and assign it to a user.
        /// Address is assigned to the user based upon a users primary key value
        /// </summary>
        /// <returns>True or false depending upon outcome. Throws exception.</returns>
        public bool SavePreset()
        {
            try
            {
                // The batch updates the link and then returns @@rowcount as its only result row.
                // Its first cell is the number of DUser rows changed: 0 when no user has that Id.
                string _SQL = "UPDATE DUser SET PostalAddressId=@PostalId WHERE Id = @UserId;SELECT @@rowcount AS 'RowsChanged';";
                SqlParameter[] _Parameters =
				{
					new SqlParameter("@PostalId", SqlDbType.Int), 
					new SqlParameter("@UserId", SqlDbType.Int)
				};
                // PostalId is written exactly as given, and UserId selects which user row receives
                // it.
                _Parameters[0].Value = PostalId;
                _Parameters[1].Value = UserId;
                DataSet _Address = (DataSet)ReturnDataSet(_SQL, _Parameters);
                // An empty result means the count row never came back. This is raised as the
                // localized error_msg_010, which the catch below logs and rethrows.
                if (_Address.Tables[0].Rows.Count != 0)
                {
                    if (Convert.ToInt32(_Address.Tables[0].Rows[0].ItemArray[0]) != 0)
                    {
						// A separate Address is loaded only to get the preset's name for the log,
						// so this instance's fields stay as they were. If GetAddress finds no row,
						// PostalName stays null and the log shows an empty name.
						Address _Adr = new Address();
						_Adr.PostalId = PostalId;
						_Adr.Username = Username;
						_Adr.GetAddress();
						LogAction(Username + ":WEB", "Update", "Address", "SavePreset", "User '" + Username + "' selected preset postal address '" + _Adr.PostalName + "'");

                        return true;
                    }
                    else
                        return false;
                }
                else
                    throw new Exception(Resources.LocalizedText.error_msg_010);
            }
            catch (Exception ex)
            {
                // A failure inside GetAddress is logged there and then logged again here before it
                // reaches the caller.
                LogAction(Username + ":WEB", "Error", "Address", "SavePreset", Username + " encountered the following error | " + ex.Message);
                ExceptionHandler _Ex = new ExceptionHandler();
                _Ex.Reason = ex.Message;
                throw;

            }
        }

        /// <summary>
        /// Inserts or updates the postal address and executes DB query
        /// </summary>
        /// <returns></returns>
        public bool Save()
        {
            try
            {
                string _SQL = "";
                string _Method = "";
                // PostalId picks the branch: any positive value updates, and 0 or a negative value
                // inserts. The update is not keyed on PostalId; it rewrites whichever address the
                // user's DUser row points to, so every user linked to that address sees the
                // change. If the user has no link, no row is updated and Save returns false.
                if (PostalId > 0)
                {
                    _Method = "Update";
                    _SQL = "UPDATE DPostalAddress SET \r\n                                PostalName=@PostalName, Address1=@Address1, Address2=@Address2, Address3=@Address3, Address4=@Address4, County=@County, Country=@Country, Postcode=@Postcode \r\n                               WHERE Id = (SELECT PostalAddressId FROM DUser WHERE (Id = @UserId));SELECT @@rowcount AS 'RowsChanged';";
                }
                else
                {
                    _Method = "Insert";
                    // The insert batch returns the new key by selecting the row whose ID equals
                    // @@identity, so its first cell is the new Id rather than a row count.
                    _SQL = "INSERT INTO \r\n                                DPostalAddress (PostalName,Address1,Address2,Address3,Address4,County,Country,Postcode) \r\n                                VALUES (@PostalName, @Address1, @Address2, @Address3, @Address4, @County, @Country, @Postcode);SELECT ID FROM DPostalAddress WHERE ID = @@identity;";
                }
                // @UserId is passed to both batches; the insert text simply does not refer to it.
                SqlParameter[] _Parameters =
				{
					new SqlParameter("@PostalName", SqlDbType.Text), 
					new SqlParameter("@Address1", SqlDbType.Text), 
					new SqlParameter("@Address2", SqlDbType.Text), 
					new SqlParameter("@Address3", SqlDbType.Text), 
					new SqlParameter("@Address4", SqlDbType.Text), 
					new SqlParameter("@County", SqlDbType.Text), 
					new SqlParameter("@Country", SqlDbType.Text), 
					new SqlParameter("@Postcode", SqlDbType.Text), 
					new SqlParameter("@UserId", SqlDbType.Int)
				};
                _Parameters[0].Value = PostalName;
                _Parameters[1].Value = Address1;
                _Parameters[2].Value = Address2;
                _Parameters[3].Value = Address3;
                _Parameters[4].Value = Address4;
                _Parameters[5].Value = County;
                _Parameters[6].Value = Country;
                _Parameters[7].Value = PostCode;
                _Parameters[8].Value = UserId;

                DataSet _Address = (DataSet)ReturnDataSet(_SQL, _Parameters);
                // In both branches the first cell is checked against 0, but it is a row count
                // after an update and the new Id after an insert. For example, an update that
                // returns 1 is logged and returns true, while an insert that returns a new Id such
                // as 42 goes on to link that Id to the user.
                if (_Address.Tables[0].Rows.Count != 0)
                {
                    if (Convert.ToInt32(_Address.Tables[0].Rows[0].ItemArray[0]) != 0)
                    {
                        // The insert does not change PostalId, so this test still tells the two
                        // branches apart.
                        if (PostalId > 0)
                            LogAction(Username + ":WEB", _Method.ToString(), "Address", "Save", "'" + Username + "' updated postal address '" + HttpUtility.HtmlEncode(PostalName) + "'");
                        else
                        {
                            LogAction(Username + ":WEB", _Method.ToString(), "Address", "Save", "'" + Username + "' added postal address '" + HttpUtility.HtmlEncode(PostalName) + "'");

                            // A second batch points DUser.PostalAddressId at the new row. The two
                            // batches run separately, so a failure here leaves the inserted
                            // address stored but unlinked. Once linked, this instance's PostalId
                            // names the new row, so calling Save on it again updates that row.
                            _SQL = "UPDATE DUser SET PostalAddressId=@PostalAddressId WHERE Id = @UserId;SELECT @@rowcount AS 'RowsChanged';";
                            _Parameters = new SqlParameter[]
								{
									new SqlParameter("@PostalAddressId", SqlDbType.Int), 
									new SqlParameter("@UserId", SqlDbType.Int)
								};
                            // The Id from the insert result is passed straight through as the new
                            // link value.
                            _Parameters[0].Value = _Address.Tables[0].Rows[0].ItemArray[0];
                            _Parameters[1].Value = UserId;

                            DataSet _UpdAddress = (DataSet)ReturnDataSet(_SQL, _Parameters);
                            if (_UpdAddress.Tables[0].Rows.Count != 0)
                            {
                                LogAction(Username + ":WEB", _Method.ToString(), "Address", "Update", "'" + Username + "' has changed there postal address to '" + HttpUtility.HtmlEncode(PostalName) + "'");
                                PostalId = Convert.ToInt32(_Parameters[0].Value);
                                // The result reflects the link step: it is true only if a user row
                                // was changed, and false when no DUser row has this UserId, even
                                // though the address was already inserted.
                                return Convert.ToInt32(_UpdAddress.Tables[0].Rows[0].ItemArray[0]) != 0;
                            }
                            else
                                throw new Exception(Resources.LocalizedText.error_msg_011);
                        }
                        // Only the update branch gets here, after its row count proved non-zero
                        // and the change was logged.
                        return true;
                    }
                    else
                        return false;
                }
                else
                    throw new Exception(Resources.LocalizedText.error_msg_010);

            }
            catch (Exception ex)
            {
                // Errors from either batch, including the localized error_msg_010 and
                // error_msg_011 raised above, are logged here and rethrown unchanged.
                LogAction(Username + ":WEB", "Error", "Address", "Save", Username + " encountered the following error | " + ex.Message);
                ExceptionHandler _Ex = new ExceptionHandler();
                _Ex.Reason = ex.Message;
                throw;
            }
        }
        #endregion
    }
}
