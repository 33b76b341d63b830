/*
 * Loads and saves a user's configurable profile fields, each stored as a column of one shared
 * per-user row in DSearchableFieldData. GetUserCustomData asks Permissions which field groups the
 * viewing user may see and lists the definable fields in those groups. It then runs one further
 * query per field against the displayed user's row and reformats the date parts of composite
 * values for non-default languages. Save and SaveImage first confirm the target column is
 * definable, then pick UPDATE or INSERT depending on whether the user already has a row, and log
 * the change. UserId, Username, ReturnDataSet and LogAction come from the base class, so callers
 * set UserId, ColName and a value before saving.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using System.Data;
using RalteNex.Classes;


namespace RalteNex
{    
    /// <summary>
    /// Represents a UserCustomDefinable field data item for a Users UserId
    /// </summary>
    public class CustomData : User
    {
        // local variable declarations
        private string _Name;
        /// <summary>
        /// Physical column in DSearchableFieldData; Save and SaveImage splice it into SQL text only
        /// after IsDefinableColumn has confirmed it.
        /// </summary>
        private string _ColName;
        /// <summary>
        /// Compared against "Image" in GetUserCustomData to pick the byte or string value, and
        /// case-insensitively against "DATE" in Save to trigger the read-back.
        /// </summary>
        private string _Type;
        /// <summary>
        /// Holds the value for every non-image field; for composite fields it holds both parts
        /// joined by the delimiter.
        /// </summary>
        private string _StringValue;
        /// <summary>
        /// Filled instead of StringValue when Type is "Image", and sent by SaveImage.
        /// </summary>
        private byte[] _ByteValue;
        /// <summary>
        /// Stored as an int; GetUserCustomData reformats dates only when it is exactly 1.
        /// </summary>
        private int _Composite;
        /// <summary>
        /// Raw delimiter from the field definition, possibly empty; GetUserCustomData splits and
        /// rejoins composite values with the SearchAttribute's delimiter instead.
        /// </summary>
        private string _Delimiter;
        private string _Description;

        /// <summary>
        /// Gets or sets the name of the custom data field
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        /// <summary>
        /// Gets or sets the column name of the field for SQL use
        /// </summary>
        public string ColName
        {
            get { return _ColName; }
            set { _ColName = value; }
        }

        /// <summary>
        /// Gets or sets database type for the custom data field.  This will either be
        /// 'String', 'Date' or 'Image'.
        /// </summary>
        public string Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        /// <summary>
        /// Gets or sets the string value of the custom data field
        /// </summary>
        public string StringValue
        {
            get { return _StringValue; }
            set { _StringValue = value; }
        }

        /// <summary>
        /// Gets or sets the byte array value of the custom data field.  This is
        /// used for images that will be stored in the database.
        /// </summary>
        public byte[] ByteValue
        {
            get { return _ByteValue; }
            set { _ByteValue = value; }
        }

        /// <summary>
        /// Gets or sets whether the custom data field is composite
        /// </summary>
        public int Composite
        {
            get { return _Composite; }
            set { _Composite = value; }
        }

        /// <summary>
        /// Gets or sets the custom data fields delimiter character
        /// </summary>
        public string Delimiter
        {
            get { return _Delimiter; }
            set { _Delimiter = value; }
        }

        /// <summary>
        /// Gets or sets the custom data fields description
        /// </summary>
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }

        /// <summary>
        /// Gets an array of CustumData objects relating to the UserId
        /// </summary>
        /// <param name="UserId">UserId of the user</param>
        /// <returns>An array of CustomData Objects</returns>
        public CustomData[] GetUserCustomData(int UserId, int DisplayedUserId, int SqlLocaleRef, string userlanguage)
        {
            // UserId selects whose field-group visibility applies, while DisplayedUserId selects
            // whose row of values is read, so one user can view another user's fields. The result
            // has one item per visible definable field, in the order the field query returns them.
            string sql = "";
            string removefieldgroups = "";
            bool hideunassigned = false;

            // hold all Objects, one for each definable field for the Supervisor in question
            string fieldGroups="";

            try
            {
            // user object that holds the permissions of the user
            Permissions perms = new Permissions();

            // can't get the privilege value here as the Supervisors highlight is irrelevant
            // instead we need the visible field groups to check against any field group logic
            perms.GetVisibleFieldGroups(ref fieldGroups, ref removefieldgroups, ref hideunassigned, UserId);

            // create the SQL
            sql = "";
            // With no visible field groups no field can qualify, so the same error_msg_012 as an
            // empty field list is thrown; the catch recognises that message and rethrows it
            // without logging.
            if (fieldGroups.Length > 0)
            {
                
                // firstly get the definable fields
                    sql += "SELECT DS.ColumnName, DS.Name, DS.Composite, DS.Delimiter, ";
                    // Field1 and Field2 resolve the two parts of a composite field to their column
                    // names, and Field1Type and Field2Type to their types; the loop reads these
                    // four only when Composite is set.
                    sql += "(SELECT ColumnName FROM DSearchField_VIEW WHERE Name = DS.FieldOne) AS Field1, ";
                    sql += "(SELECT ColumnName FROM DSearchField_VIEW WHERE Name = DS.FieldTwo) AS Field2, ";
                    sql += "DS.Type, ";
                    sql += "(SELECT Type FROM DSearchField_VIEW WHERE name = DS.FieldOne) AS Field1Type, ";
                    sql += "(SELECT Type FROM DSearchField_VIEW WHERE name = DS.FieldTwo) AS Field2Type ";
                    sql += "FROM DSearchField_DefinableOnly_VIEW DS ";
                    sql += "WHERE DS.Id IN ";
                    sql += "(SELECT Id FROM [dbo].[DSearchField_DefinableOnly_VIEW] AS DDefinableField ";
                    sql += "WHERE DDefinableField.Id IN ";
                    sql += "    (";
                    sql += "        SELECT DSearchField_DefinableOnly_VIEW.Id ";
                    sql += "        FROM DSearchField_DefinableOnly_VIEW ";
                    sql += "        JOIN DFieldToFieldGroup ON DFieldToFieldGroup.FieldMapId = DSearchField_DefinableOnly_VIEW.Id ";
                    // fieldGroups is placed as a list inside IN (...), which is why the empty case
                    // was handled above.
                    sql += "        WHERE DFieldToFieldGroup.FieldGroupId IN (" + fieldGroups + ") ";
                    sql += "    ) ";
                    // The literal string "NULL" is treated like an empty list, so no exclusion
                    // clause is added in that case.
                    if (removefieldgroups.Length > 0 && removefieldgroups != "NULL")
                    {
                        sql += "AND DDefinableField.Id NOT IN ";
                        sql += "    ( ";
                        sql += "        SELECT DSearchField_DefinableOnly_VIEW.Id ";
                        sql += "        FROM DSearchField_DefinableOnly_VIEW ";
                        sql += "        JOIN DFieldToFieldGroup ON DFieldToFieldGroup.FieldMapId = DSearchField_DefinableOnly_VIEW.Id ";
                        sql += "        WHERE DFieldToFieldGroup.FieldGroupId IN (" + removefieldgroups + ") ";
                        sql += "    ) ";
                    }
                    // Closes the outer IN subquery opened after WHERE DS.Id IN.
                    sql += ")";

                    // create DataSet from Sql
                    DataSet dsFields = ReturnDataSet(sql);

                    if (dsFields.Tables[0].Rows.Count != 0)
                    {
                        Search search = new Search();
                        CustomData[] customdata = new CustomData[dsFields.Tables[0].Rows.Count];

                        // Each field costs one extra round trip: a single-column SELECT built from
                        // its SearchAttribute.
                        for (int j = 0; j < dsFields.Tables[0].Rows.Count; j++)
                        {
                            sql = "SELECT ";
                            DataRow dstable1 = dsFields.Tables[0].Rows[j];
                            SearchAttribute savalue = new SearchAttribute();
                            // Column positions follow the SELECT above: 0 ColumnName, 1 Name, 2
                            // Composite, 3 Delimiter, 4 Field1, 5 Field2, 6 Type, 7 Field1Type, 8
                            // Field2Type.
                            savalue.ColumnName = dstable1.ItemArray.GetValue(0).ToString();
                            savalue.FieldName = dstable1.ItemArray.GetValue(1).ToString();
                            savalue.Composite = Convert.ToBoolean(dstable1.ItemArray.GetValue(2));
                            savalue.Type = dstable1.ItemArray.GetValue(6).ToString();
                            if (savalue.Composite)
                            {
                                savalue.Field1 = dstable1.ItemArray.GetValue(4).ToString();
                                savalue.Field2 = dstable1.ItemArray.GetValue(5).ToString();
                                savalue.Field1Type = dstable1.ItemArray.GetValue(7).ToString();
                                savalue.Field2Type = dstable1.ItemArray.GetValue(8).ToString();
                                savalue.Delimiter = dstable1.ItemArray.GetValue(3).ToString();
                                // The space default applies to the SearchAttribute that builds
                                // the SQL and splits the value; customdatavalue.Delimiter below
                                // keeps the raw, possibly empty value.
                                if (savalue.Delimiter == "")
                                {
                                    savalue.Delimiter = " "; // use default separator, a space.
                                }

                            }

                            CustomData customdatavalue = new CustomData();
                            bool usecase = false;

                            // create the sql
                            string sqlcolname = search.PrepareSqlSelectField(savalue, ref usecase);
                            
                            // For DisplayedUserId 42 this gives SELECT followed by the prepared
                            // column expression, then FROM DSearchableFieldData_VIEW WHERE UserId
                            // = 42; only the first row is read.
                            sql = sql + sqlcolname + " FROM DSearchableFieldData_VIEW WHERE UserId = " + DisplayedUserId;

                            customdatavalue.ColName = dstable1.ItemArray.GetValue(0).ToString();
                            customdatavalue.Name = dstable1.ItemArray.GetValue(1).ToString();
                            customdatavalue.Composite = Convert.ToInt32(dstable1.ItemArray.GetValue(2));
                            customdatavalue.Delimiter = dstable1.ItemArray.GetValue(3).ToString();
                            customdatavalue.Type = dstable1.ItemArray.GetValue(6).ToString();

                            // get the value of the custom data field for the displayed user
                            DataSet dscustomdata = ReturnDataSet(sql);

                            // No row means the displayed user has no data record; the item is
                            // still added with its definition set and its value left null.
                            if (dscustomdata.Tables[0].Rows.Count != 0)
                            {
                                // now assign values
                                DataRow dstable2 = dscustomdata.Tables[0].Rows[0];

                                if (customdatavalue.Type == "Image")
                                {
                                    // A DBNull in the column leaves ByteValue null.
                                    customdatavalue.ByteValue = dstable2.ItemArray.GetValue(0) as byte[];
                                }
                                else
                                {
                                    customdatavalue.StringValue = dstable2.ItemArray.GetValue(0).ToString();    // set the string value
                                }

                                //===========================================//
                                // date exceptions will be set here          //
                                //===========================================//
                                if (customdatavalue.Composite == 1 && !IsdefaultLanguage(userlanguage))
                                {
                                    // Only composite fields under a non-default language reach
                                    // here; the value is split into at most two parts so each date
                                    // part can be reformatted for the locale.
                                    string[] setDateStr = new string[2];
                                    setDateStr[0] = "";
                                    setDateStr[1] = "";

                                    // Splits at the first delimiter the SQL joined the parts
                                    // with (a space when the field's own is empty), so the second
                                    // part keeps any further separators it holds.
                                    string[] pieceOfString = customdatavalue.StringValue.Split(new string[] { savalue.Delimiter }, 2, StringSplitOptions.None);

                                    // Two pieces fill both slots and one piece fills only the
                                    // first.
                                    if (pieceOfString.Length == 2)
                                    {
                                        setDateStr[0] = pieceOfString[0];
                                        setDateStr[1] = pieceOfString[1];
                                    }

                                    if (pieceOfString.Length == 1)
                                    {
                                        setDateStr[0] = pieceOfString[0];
                                    }

                                    if (savalue.Field1Type == "Date" || savalue.Field1Type == "datetime")
                                    {
                                        // Only the Dutch, French and German locales change the
                                        // date separator; any other SqlLocaleRef leaves the part
                                        // as read.
                                        switch (SqlLocaleRef)
                                        {
                                            case (int)Constants.sqluserlanguage.Dutch:
                                            case (int)Constants.sqluserlanguage.French:
                                            case (int)Constants.sqluserlanguage.German:
                                                // Empty parts are skipped so ChangeDateSeparator is
                                                // only called with text.
                                                if (setDateStr[0] != "")
                                                {
                                                    setDateStr[0] =
                                                        ChangeDateSeparator(setDateStr[0], SqlLocaleRef,userlanguage);
                                                }
                                                break;
                                        }
                                    }
                                    if (savalue.Field2Type == "Date" || savalue.Field2Type == "datetime")
                                    {
                                        switch (SqlLocaleRef)
                                        {
                                            case (int)Constants.sqluserlanguage.Dutch:
                                            case (int)Constants.sqluserlanguage.French:
                                            case (int)Constants.sqluserlanguage.German:
                                                // Same rule for the second part, which is checked
                                                // independently, so a composite of a date and a
                                                // non-date changes only the date side.
                                                if (setDateStr[1] != "")
                                                {                                            
                                                    setDateStr[1] =
                                                        ChangeDateSeparator(setDateStr[1], SqlLocaleRef,userlanguage);
                                                }
                                                break;
                                        }
                                    }

                                    // The value is rebuilt only if at least one part is a date.
                                    // Example: "X|Y" with delimiter "|", Field1Type "Date" and a
                                    // German locale becomes X after ChangeDateSeparator, then "|",
                                    // then Y unchanged.
                                    if (savalue.Field1Type == "Date" || savalue.Field1Type == "datetime"
                                        || savalue.Field2Type == "Date" || savalue.Field2Type == "datetime")
                                    {
                                        customdatavalue.StringValue = setDateStr[0] + savalue.Delimiter + setDateStr[1];
                                    }

                                }                         
                            }
                            // Every field gets a slot, including those whose value query found no
                            // row.
                            customdata[j] = customdatavalue;    // add the CustomData Object to the array
                        }
                        return customdata;
                    }
                    else
                    {
                        // Fields were requested but none are definable in the visible groups.
                        throw new Exception(Resources.LocalizedText.error_msg_012);
                    }

            }
            else
            {
                throw new Exception(Resources.LocalizedText.error_msg_012);
            }
            }
            catch (Exception ex)
            {
                // The logged-in user comes from the session, so the log names the viewer rather
                // than this object's Username.
                User userObject = (User)System.Web.HttpContext.Current.Session["User"];

                // error_msg_012 is an expected empty result and is rethrown without a log entry;
                // any other failure is logged first.
                if (ex.Message != Resources.LocalizedText.error_msg_012)
                {
                    LogAction(userObject.Username + ":WEB", "Error", "CustomData", "GetUserCustomData",
                       "User '" + userObject.Username + "' had the following error | " + ex.Message);
                }

                // catch any exceptions and create an exception handler
                ExceptionHandler eh = new ExceptionHandler();
                eh.Reason = ex.Message;

                // throw; rethrows the original exception with its stack trace intact, so callers
                // see the real cause.
                throw;
            }
        
        }

        /// <summary>
        /// Saves the CustomData to a database
        /// </summary>
        /// <returns></returns>
        public bool Save()
        {
            // Writes StringValue into column ColName of the user's row and, for Date fields,
            // reloads StringValue in the form the database returns. Returns true when the batch's
            // trailing SELECT yields a row; the RowsChanged number itself is not inspected.
            try
            {
                // An unknown or empty column name is rejected before it is spliced into the
                // statement, because a column name cannot be passed as a parameter.
                if (!IsDefinableColumn(ColName))
                {
                    throw new Exception("Unknown custom data field '" + ColName + "'");
                }

                // create sql and paramaters
                string sql = "";
                string userAction = "";

                // if no record exists for the users UserId then we insert one
                // otherwise update the existing row
                if (CheckUserCustomDataRecord(UserId))
                {
                    // The existence check must run before the statement is built, since UPDATE and
                    // INSERT take different SQL forms; userAction records which one for the log.
                    userAction = "Update";

                    sql = "UPDATE " +
                            "DSearchableFieldData " +
                        "SET " +
                            ColName + " = @Data " +
                        "WHERE UserId=@UserId;" +
                        "SELECT @@rowcount AS 'RowsChanged';";
                }
                else
                {
                    userAction = "Insert";

                    sql = "INSERT INTO DSearchableFieldData (" + ColName + ", UserId) " +
                        "VALUES (@Data, @UserId);" + 
                        "SELECT @@rowcount AS 'RowsChanged';";
                }

                SqlParameter[] param = new SqlParameter[2];

                param[0] = new SqlParameter("@UserId", SqlDbType.Int);
                param[0].Value = UserId;

                // Every non-image value, dates included, is sent as text.
                param[1] = new SqlParameter("@Data", SqlDbType.Text);
                param[1].Value = StringValue;

                // execute
                DataSet ds;

                ds = ReturnDataSet(sql, param);

                // if the data is a date then we convert it back into a string
                if (Type.ToUpper() == "DATE")
                {
                    // Date columns are read back through Search.SqlFieldToString so StringValue
                    // holds the stored date as text rather than what the user typed;
                    // formatDateTimeAsISO is passed by ref.
                    bool formatDateTimeAsISO = true;

                    Search search = new Search();
                    sql = "SELECT " + search.SqlFieldToString(ColName, Type, ref formatDateTimeAsISO) + " " +
                        "FROM DSearchableFieldData " +
                        "WHERE UserId = @UserId";

                    SqlParameter[] param2 = new SqlParameter[1];

                    param2[0] = new SqlParameter("@UserId", SqlDbType.Int);
                    param2[0].Value = UserId;

                    DataSet ds2 = ReturnDataSet(sql, param2);

                    // If the read-back finds no row, StringValue keeps the value that was sent.
                    if (ds2.Tables[0].Rows.Count > 0)
                    {
                        StringValue = ds2.Tables[0].Rows[0].ItemArray.GetValue(0).ToString();
                    }
                }

                // Runs after any date read-back, so the log entry shows the reformatted value.
                LogAction(Username + ":WEB", userAction, "CustomData", "Save", "'" + Username + "' " + 
                    (userAction == "Insert" ? "inserted" : "updated") + " the following custom data: " +
                    ColName + "|" + StringValue);

                // Reaching here means the batch ran; an exception from ReturnDataSet goes to the
                // catch instead.
                if (ds.Tables[0].Rows.Count != 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // The error is logged under the session user and then rethrown unchanged.
                User userObject = (User)System.Web.HttpContext.Current.Session["User"];

                LogAction(userObject.Username + ":WEB", "Error", "CustomData", "Save", 
                   "User '" + userObject.Username + "' had the following error | " + ex.Message);
            
                // catch any exceptions and create an exception handler
                ExceptionHandler eh = new ExceptionHandler();
                eh.Reason = ex.Message;

                throw;
                
            }
        }

        /// <summary>
        /// Saves the image to the CustomData in a database
        /// </summary>
        /// <returns></returns>
        public bool SaveImage()
        {
            // Same flow as Save, but sends ByteValue as an Image parameter, has no read-back, and
            // logs "<binary>" instead of the bytes; its success entry uses the method label "Save"
            // while its error entry uses "SaveImage".
            try
            {
                // Same column check as Save, needed for the same splicing into SQL.
                if (!IsDefinableColumn(ColName))
                {
                    throw new Exception("Unknown custom data field '" + ColName + "'");
                }

                // create sql and paramaters
                string sql = "";
                string userAction = "";

                // if no record exists for the users UserId then we insert one
                // otherwise update the existing row
                if (CheckUserCustomDataRecord(UserId))
                {
                    userAction = "Update";

                    sql = "UPDATE " +
                            "DSearchableFieldData " +
                        "SET " +
                            ColName + " = @Data " +
                        "WHERE UserId=@UserId;" +
                        "SELECT @@rowcount AS 'RowsChanged';";
                }
                else
                {
                    userAction = "Insert";

                    sql = "INSERT INTO DSearchableFieldData (" + ColName + ", UserId) " +
                        "VALUES (@Data, @UserId);" +
                        "SELECT @@rowcount AS 'RowsChanged';";
                }

                SqlParameter[] param = new SqlParameter[2];

                param[0] = new SqlParameter("@UserId", SqlDbType.Int);
                param[0].Value = UserId;

                param[1] = new SqlParameter("@Data", SqlDbType.Image);
                // A null ByteValue is passed to the parameter as it is.
                param[1].Value = ByteValue;

                // execute
                DataSet ds;

                ds = ReturnDataSet(sql, param);

                LogAction(Username + ":WEB", userAction, "CustomData", "Save", "'" + Username + "' " +
                    (userAction == "Insert" ? "inserted" : "updated") + " the following custom data: " +
                    ColName + "|<binary>");

                // As in Save, a result row counts as success regardless of the RowsChanged number.
                if (ds.Tables[0].Rows.Count != 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                User userObject = (User)System.Web.HttpContext.Current.Session["User"];

                LogAction(userObject.Username + ":WEB", "Error", "CustomData", "SaveImage",
                   "User '" + userObject.Username + "' had the following error | " + ex.Message);

                // catch any exceptions and create an exception handler
                ExceptionHandler eh = new ExceptionHandler();
                eh.Reason = ex.Message;

                throw;

            }
        }

        /// <summary>
        /// Checks that the column name is one of the user definable field columns
        /// </summary>
        /// <param name="columnName">Column name of the field</param>
        /// <returns></returns>
        public bool IsDefinableColumn(string columnName)
        {
            // A null or empty name fails without a query.
            if (string.IsNullOrEmpty(columnName))
            {
                return false;
            }

            // Looks up the name among the definable field columns; here the name is bound as a
            // parameter.
            string sql = "SELECT ColumnName FROM DSearchField_DefinableOnly_VIEW WHERE ColumnName = @ColName";

            SqlParameter[] param = new SqlParameter[1];

            param[0] = new SqlParameter("@ColName", SqlDbType.NVarChar);
            param[0].Value = columnName;

            DataSet ds = ReturnDataSet(sql, param);

            foreach (DataRow row in ds.Tables[0].Rows)
            {
                // Each returned row is compared again ordinally ignoring case, so "colA" matches
                // "COLA"; one match returns true and no match returns false.
                if (string.Equals(row.ItemArray.GetValue(0).ToString(), columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check to see if a UserId has a record in the DSearchableFieldData
        /// </summary>
        /// <param name="UserId">UserId of the user</param>
        /// <returns></returns>
        private bool CheckUserCustomDataRecord(int UserId)
        {
            // Any row for the user sends Save and SaveImage down the UPDATE path; no row sends
            // them down INSERT. Errors are logged and rethrown.
            try
            {
                string sql = "SELECT UserId FROM DSearchableFieldData WHERE UserId = @UserId";

                SqlParameter[] param = new SqlParameter[1];

                param[0] = new SqlParameter("@UserId", SqlDbType.Int);
                param[0].Value = UserId;

                DataSet ds = ReturnDataSet(sql, param);

                if (ds.Tables[0].Rows.Count != 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                User userObject = (User)System.Web.HttpContext.Current.Session["User"];

                LogAction(userObject.Username + ":WEB", "Error", "CustomData", "CheckUserCustomDataRecord",
                   "User '" + userObject.Username + "' had the following error | " + ex.Message);

                // catch any exceptions and create an exception handler
                ExceptionHandler eh = new ExceptionHandler();
                eh.Reason = ex.Message;

                throw;
            }
        }

    }
}
