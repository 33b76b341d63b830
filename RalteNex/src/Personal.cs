/*
 * Loads one user's profile from two tables, renders it as HTML for an accordion panel in read-only
 * or editable form, and writes edited values back. The seven string fields are shared state:
 * GetPersonalDetails fills them from the database, DisplayHTMLTable and EditHTML call it first and
 * then read them, and Save writes whatever the fields hold when it is called, so a caller sets the
 * properties before saving. DisplayHTML puts the read-only table under an accordion header. Every
 * failure is logged against the signed-in user in the session; loading and saving rethrow, while
 * the rendering methods return an error div instead.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;

namespace RalteNex
{
    /// <summary>
    /// Uses UserId, Username, ReturnDataSet and LogAction without declaring them, so they come from
    /// User or above; UserId picks the row that is loaded and saved.
    /// </summary>
    public class Personal : User
    {
        #region "Properties"

        /// <summary>
        /// Backing fields for the profile; after a successful GetPersonalDetails none of them is
        /// null, since every value goes through ToString.
        /// </summary>
        private System.String pDisplayName;
        private System.String pTitle;
        private System.String pForename;
        private System.String pSurname;
        private System.String pJobFunction;
        private System.String pDescription;
        private System.String pEmail;

        /// <summary>
        /// Plain pass-through properties with no validation, so Save stores exactly what was
        /// assigned here.
        /// </summary>
        public System.String DisplayName
        {
            get { return pDisplayName; }
            set { pDisplayName = value; }
        }
        public System.String Title
        {
            get { return pTitle; }
            set { pTitle = value; }
        }
        public System.String Forename
        {
            get { return pForename; }
            set { pForename = value; }
        }
        public System.String Surname
        {
            get { return pSurname; }
            set { pSurname = value; }
        }
        public System.String JobFunction
        {
            get { return pJobFunction; }
            set { pJobFunction = value; }
        }
        public System.String Description
        {
            get { return pDescription; }
            set { pDescription = value; }
        }
        public System.String Email
        {
            get { return pEmail; }
            set { pEmail = value; }
        }

        #endregion
        #region "Methods"

        /// <summary>
        /// Fills the profile properties for UserId and returns true, or throws; it never returns
        /// false, so callers' false branches are only reached by a throw.
        /// </summary>
        public Boolean GetPersonalDetails()
        {
            //--------------------------------------------------------------------
            // Purpose:		Return the recordset of personal details
            // Params:      none
            // Returns:		Boolean
            //--------------------------------------------------------------------
            try
            {
                // The LEFT OUTER JOIN keeps the DUser row even when the user has no
                // DSearchableFieldData row; Forename, Surname, Title and JobFunction then come
                // back as DBNull and become empty strings through ToString.
                String vquery = @"SELECT sfd.Forename, sfd.Surname, sfd.Title, sfd.JobFunction, u.DisplayName, u.Description, u.EmailAddress
                                FROM DUser AS u LEFT OUTER JOIN
                                    DSearchableFieldData AS sfd ON u.Id = sfd.UserId
                                WHERE (u.Id = @UserId)";
                SqlParameter[] vparams = new SqlParameter[1];
                vparams[0] = new SqlParameter("@UserId", SqlDbType.Int);
                // UserId is passed as a parameter rather than joined into the SQL text.
                vparams[0].Value = UserId;

                DataSet vds = this.ReturnDataSet(vquery, vparams);

                // Zero rows means no DUser row has this Id; that case falls through to the throw
                // below with error_msg_019.
                if (vds.Tables[0].Rows.Count > 0)
                {
                    DataRow vrow = vds.Tables[0].Rows[0];
                    // Indexes follow the SELECT column order: 0 Forename, 1 Surname, 2 Title, 3
                    // JobFunction, 4 DisplayName, 5 Description, 6 EmailAddress. Changing the
                    // SELECT list means changing these indexes too.
                    DisplayName = vrow.ItemArray.GetValue(4).ToString();
                    Title = vrow.ItemArray.GetValue(2).ToString();
                    Forename = vrow.ItemArray.GetValue(0).ToString();
                    Surname = vrow.ItemArray.GetValue(1).ToString();
                    JobFunction = vrow.ItemArray.GetValue(3).ToString();
                    Description = vrow.ItemArray.GetValue(5).ToString();
                    Email = vrow.ItemArray.GetValue(6).ToString();
                    return true;
                }
                throw new Exception(Resources.LocalizedText.error_msg_019);
            }
            catch (System.Exception e)
            {
                // Expects a User object in Session["User"]; the error is logged under that session
                // user's name, which may differ from the Username of the profile being loaded.
                User vuser = (User)HttpContext.Current.Session["User"];
                LogAction(vuser.Username + ":WEB", "Error", "Personal", "GetPersonalDetails",
                     "User '" + vuser.Username + "' had the following error | " + e.Message);
                RalteNex.ExceptionHandler vhandler = new ExceptionHandler();
                vhandler.Reason = e.Message;
                // Rethrows the original exception after logging, so DisplayHTMLTable and EditHTML
                // catch it and log again; one failed load gives two Error entries.
                throw;
            }
        }

        /// <summary>
        /// Builds the complete accordion section: an h3 header link with the localized title, then
        /// a personal_details div that holds the output of DisplayHTMLTable.
        /// </summary>
        public String DisplayHTML()
        {
            //--------------------------------------------------------------------
            // Purpose:		Returns a HTML text field on the personal details accordion
            // Params:      None
            // Returns:		String
            //--------------------------------------------------------------------
            try
            {
                // DisplayHTMLTable catches its own errors and returns error markup, so a load
                // failure appears inside this div as text rather than reaching the catch below.
                String vret = "<h3><a href='#'>" + Resources.LocalizedText.Accordion_Header_Personal + "</a></h3>\r\n" +
	                        "\t                        <div class='personal_details'>" +
                               DisplayHTMLTable() +
            		        "</div>";
                return vret;
            }
            catch (System.Exception e)
            {
                // Fallback markup keeps the same header and panel layout and shows the exception
                // message in a ui-state-error box.
                String vret = "<h3><a href='#'>" + Resources.LocalizedText.Accordion_Header_Personal + "</a></h3>\r\n" +
 	            "\t                        <div class='personal_details'>\r\n"+
                "                                <div class='ui-state-error warning-text'>" + e.Message + "</div></div>";
                return vret;
            }
        }

        /// <summary>
        /// Loads the profile, then returns a two-column table of localized label and value, one row
        /// per field; on any error it logs and returns an error div instead of throwing.
        /// </summary>
        public String DisplayHTMLTable()
        {
            //--------------------------------------------------------------------
            // Purpose:		Returns a HTML table on the personal details accordion
            // Params:      None
            // Returns:		String
            //--------------------------------------------------------------------
            try
            {

                // Reloads from the database on every call, so the table shows stored values, not
                // unsaved edits made to the properties.
                if (GetPersonalDetails())
                {
                    // Every value is passed through HttpUtility.HtmlEncode before it goes into the
                    // markup; Email is encoded both in the mailto href and in the link text.
                    return "<table>\r\n" +
                                "                                <tr valign='top'>\r\n"+
                                    "                                    <td>" + Resources.LocalizedText.Accordion_Subheader_Display+ "</td><td>" + HttpUtility.HtmlEncode(DisplayName) + "</td>\r\n"+
                                "                                </tr>\r\n"+
                                "                                <tr valign='top'>\r\n"+
                                    "                                    <td>" + Resources.LocalizedText.Accordion_Subheader_title + "</td><td>" + HttpUtility.HtmlEncode(Title) + "</td>\r\n"+
                                "                                </tr>\r\n"+
                                "                                <tr valign='top'>\r\n"+
                                    "                                    <td>" + Resources.LocalizedText.Accordion_Subheader_Forename + "</td><td>" + HttpUtility.HtmlEncode(Forename) + "</td>\r\n"+
                                "                                </tr>\r\n"+
                                "                                <tr valign='top'>\r\n"+
                                    "                                    <td>" + Resources.LocalizedText.Accordion_Subheader_Surname + "</td><td>" + HttpUtility.HtmlEncode(Surname) + "</td>\r\n"+
                                "                                </tr>\r\n"+
                                "                                <tr valign='top'>\r\n"+
                                    "                                    <td>" + Resources.LocalizedText.Accordion_Subheader_Job + "</td><td>" + HttpUtility.HtmlEncode(JobFunction) + "</td>\r\n"+
                                "                                </tr>\r\n" +
                                "                                <tr valign='top'>\r\n"+
                                    "                                    <td>" + Resources.LocalizedText.Accordion_Subheader_email + "</td><td><a href='mailto:" + HttpUtility.HtmlEncode(Email) + "'>" + HttpUtility.HtmlEncode(Email) + "</a></td>\r\n" +
                                "                                </tr>\r\n" +
                                "                                <tr valign='top'>\r\n" +
                                   "                                    <td>" + Resources.LocalizedText.Accordion_Subheader_description + "</td><td>" + HttpUtility.HtmlEncode(Description) + "</td>\r\n" +
                                "                                </tr>\r\n" +
                            "                            </table>";
                }
                // Not reached in practice, since GetPersonalDetails throws instead of returning
                // false; kept so that every path ends in a return or a throw.
                throw new Exception(Resources.LocalizedText.error_msg_019);
            }
            catch (System.Exception e)
            {
                User vuser = (User)HttpContext.Current.Session["User"];
                LogAction(vuser.Username + ":WEB", "Error", "Personal", "DisplayHTMLTable",
                     "User '" + vuser.Username + "' had the following error | " + e.Message);
                // Error result shows the exception message in a ui-state-error box inside a
                // personal_details div.
                return "<div class='personal_details'>\r\n" +
                        "                                <div class='ui-state-error warning-text'>" + e.Message + "</div></div>";
            }
        }

        /// <summary>
        /// Loads the profile and returns a table of labelled text inputs filled with the current
        /// stored values; the input ids start with Edit followed by the property name, such as
        /// EditDisplayName and EditEmail.
        /// </summary>
        public String EditHTML()
        {
            //--------------------------------------------------------------------
            // Purpose:		Returns editable HTML for the personal details accordion
            // Params:      None
            // Returns:		String
            //--------------------------------------------------------------------
            try
            {

                // Like DisplayHTMLTable, this reloads first, so the form always opens with the
                // values held in the database.
                if (GetPersonalDetails())
                {
                    // Values go into single-quoted value attributes after HtmlEncode; every input
                    // uses the same size of 47.
                    return "   <table>\r\n" +
                                    "                                    <tr valign='top'>\r\n" +
                                        "                                        <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_Display + "</span><br/>\r\n" +
                                            "                                            <input type='text' id='EditDisplayName'size='47' name='EditDisplayName' value='" + HttpUtility.HtmlEncode(DisplayName) + "'/></td>\r\n" +
                                    "                                    </tr>\r\n" +
                                    "                                    <tr valign='top'>\r\n" +
                                        "                                        <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_title + "</span><br/>\r\n" +
                                            "                                            <input type='text' id='EditTitle' size='47' name='EditTitle' value='" + HttpUtility.HtmlEncode(Title) + "'/></td>\r\n" +
                                    "                                    </tr>\r\n" +
                                    "                                    <tr valign='top'>\r\n" +
                                        "                                        <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_Forename + "</span><br/>\r\n" +
                                            "                                            <input type='text' id='EditForename' size='47' name='EditForename' value='" + HttpUtility.HtmlEncode(Forename) + "'/></td>\r\n" +
                                    "                                    </tr>\r\n" +
                                    "                                    <tr valign='top'>\r\n" +
                                        "                                        <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_Surname + "</span><br/>\r\n" +
                                            "                                            <input type='text' id='EditSurname' size='47' name='EditSurname' value='" + HttpUtility.HtmlEncode(Surname) + "'/></td>\r\n" +
                                    "                                    </tr>\r\n" +
                                   "                                   <tr valign='top'>\r\n" +
                                        "                                        <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_Job + "</span><br/>\r\n" +
                                            "                                            <input type='text' id='EditJobFunction' size='47' name='EditJobFunction' value='" + HttpUtility.HtmlEncode(JobFunction) + "'/></td>\r\n" +
                                    "                                    </tr>\r\n" +
                                    "                                    <tr valign='top'>\r\n" +
                                        "                                        <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_email + "</span><br/>\r\n" +
                                            "                                            <input type='text' id='EditEmail' size='47' name='EditEmail' value='" + HttpUtility.HtmlEncode(Email) + "'/></td>\r\n" +
                                    "                                    </tr>\r\n" +
                                    "                                    <tr valign='top'>\r\n" +
                                        "                                        <td><span class='EditDetailsHeadings'>" + Resources.LocalizedText.Accordion_Subheader_description + "</span><br/>\r\n" +
                                            "                                            <input type='text' id='EditDescription' size='47' name='EditDescription' value='" + HttpUtility.HtmlEncode(Description) + "'/></td>\r\n" +
                                    "                                    </tr>\r\n" +
                                "                                </table>";
                }
                // Not reached in practice, for the same reason as in DisplayHTMLTable.
                throw new Exception(Resources.LocalizedText.error_msg_019);
            }
            catch (System.Exception e)
            {
                // Logs under the session user and returns the same error div layout as
                // DisplayHTMLTable, closing both divs.
                User vuser = (User)HttpContext.Current.Session["User"];
                LogAction(vuser.Username + ":WEB", "Error", "Personal", "EditHTML",
                     "User '" + vuser.Username + "' had the following error | " + e.Message);
                return "<div class='personal_details'>\r\n" +
                        "                                <div class='ui-state-error warning-text'>" + e.Message + "</div></div>";
            }
        }

        /// <summary>
        /// Writes the seven profile properties for UserId and returns true, or throws with
        /// error_msg_020 after logging; false is never returned.
        /// </summary>
        public Boolean Save()
        {
            //--------------------------------------------------------------------
            // Purpose:		Saves the personal details, returns true on success
            // Params:      None
            // Returns:		Boolean
            //--------------------------------------------------------------------
            try
            {
                // vactiontype only records which SQL branch was chosen: Update when a
                // DSearchableFieldData row exists, null when one has to be inserted. The logging
                // further down reads it.
                String vactiontype = "";
                String vquery = "SELECT UserId\r\n" +
                                "FROM DSearchableFieldData\r\n" +
                                "WHERE (UserId = @UserId)";
                SqlParameter[] vidparams = new SqlParameter[1];
                vidparams[0] = new SqlParameter("@UserId", SqlDbType.Int);
                vidparams[0].Value = UserId;
                // The existence check runs as a query of its own before the write, so the choice
                // between UPDATE and INSERT depends on the state of the table at that moment.
                DataSet vds = this.ReturnDataSet(vquery, vidparams);
                if (vds.Tables[0].Rows.Count > 0)
                {
                    vactiontype = "Update";
                    // Both tables are updated in one batch. @@rowcount reflects only the last
                    // statement, so RowsChanged here counts the DUser update: 1 when a DUser row
                    // has this Id, 0 otherwise.
                    vquery = "UPDATE DSearchableFieldData SET Forename=@Forename, Surname=@Surname, Title=@Title, JobFunction=@JobFunction " +
                                "WHERE UserId = @UserId;" +
                            "UPDATE DUser SET DisplayName=@DisplayName, EmailAddress=@EmailAddress, Description=@Description " +
                                "WHERE Id = @UserId;" +
                            "SELECT @@rowcount AS 'RowsChanged';";
                }
                else
                {
                    vactiontype = null;
                    // DUser is updated and a new DSearchableFieldData row is inserted. RowsChanged
                    // reflects only the INSERT, so it is 1 even if the DUser update matched no
                    // row.
                    vquery = "UPDATE DUser SET DisplayName=@DisplayName, EmailAddress=@EmailAddress, Description=@Description " +
                                "WHERE Id = @UserId;" +
                            "INSERT INTO DSearchableFieldData (Forename, Surname, Title, JobFunction, UserId) VALUES " +
                                "(@Forename, @Surname, @Title, @JobFunction, @UserId);" +
                            "SELECT @@rowcount AS 'RowsChanged';";
                }
                // The same eight named parameters serve both batches; each statement uses the ones
                // it names, so the order in the array does not matter.
                SqlParameter[] vparams = new SqlParameter[8];
                vparams[0] = new SqlParameter("@DisplayName", SqlDbType.Text);
                vparams[0].Value = DisplayName;
                vparams[1] = new SqlParameter("@Forename", SqlDbType.Text);
                vparams[1].Value = Forename;
                vparams[2] = new SqlParameter("@Surname", SqlDbType.Text);
                vparams[2].Value = Surname;
                vparams[3] = new SqlParameter("@Title", SqlDbType.Text);
                vparams[3].Value = Title;
                vparams[4] = new SqlParameter("@JobFunction", SqlDbType.Text);
                vparams[4].Value = JobFunction;
                // UserId is the only Int parameter; the text fields are all sent as
                // SqlDbType.Text.
                vparams[5] = new SqlParameter("@UserId", SqlDbType.Int);
                vparams[5].Value = UserId;
                vparams[6] = new SqlParameter("@Description", SqlDbType.Text);
                vparams[6].Value = Description;
                vparams[7] = new SqlParameter("@EmailAddress", SqlDbType.Text);
                vparams[7].Value = Email;

                // vds is reused for the batch result, whose only table is the RowsChanged value
                // from the final SELECT.
                vds = this.ReturnDataSet(vquery, vparams);
                if (vds.Tables[0].Rows.Count > 0)
                {
                    // Succeeds when the counted statement changed at least one row. For example,
                    // updating an existing profile whose DUser row exists gives 1, so the method
                    // returns true.
                    if (Convert.ToInt32(vds.Tables[0].Rows[0].ItemArray[0]) > 0)
                    {
                        string vnewvalue;
                        if (vactiontype != null)
                        {
                            // Pairs are joined with no separator, so DisplayName Ann and Forename
                            // Bo log as DisplayName|AnnForename|Bo and so on; anyone parsing these
                            // entries has to split on the known field names.
                            vnewvalue = "DisplayName|" + DisplayName +
                                        "Forename|" + Forename +
                                        "Surname|" + Surname +
                                        "Title|" + Title +
                                        "JobFunction|" + JobFunction +
                                        "Description|" + Description +
                                        "EmailAddress|" + Email +
                                        "UserId|" + UserId;
                            // Successful writes are logged under this.Username, the profile's own
                            // user, whereas errors below are logged under the session user.
                            this.LogAction(this.Username + ":WEB", "Update", "Personal", "Save",
                                 "'" + this.Username + "' updated the following personal details: " + vnewvalue);
                        }
                        else
                        {
                            // In the insert branch the log is split in two: the DUser fields are
                            // logged as an Update, then the new DSearchableFieldData fields,
                            // including UserId, are logged as an Insert.
                            vnewvalue = "DisplayName|" + DisplayName +
                                        "Description|" + Description +
                                        "EmailAddress|" + Email;
                            this.LogAction(this.Username + ":WEB", "Update", "Personal", "Save",
                                 "'" + this.Username + "' updated the following personal details:" + vnewvalue);

                            vnewvalue = "Forename|" + Forename +
                                        "Surname|" + Surname +
                                        "Title|" + Title +
                                        "JobFunction|" + JobFunction +
                                        "UserId|" + UserId;
                            this.LogAction(this.Username + ":WEB", "Insert", "Personal", "Save",
                                 "'" + this.Username + "' added the following personal details:" + vnewvalue);

                        }
                        return true;
                    }
                    // Thrown when RowsChanged is 0; the next throw covers an empty result table.
                    // Both carry error_msg_020 and are caught below.
                    throw new Exception(Resources.LocalizedText.error_msg_020);
                }
                throw new Exception(Resources.LocalizedText.error_msg_020);
            }
            catch (System.Exception e)
            {
                // Same pattern as GetPersonalDetails: log under the session user, then rethrow the
                // original exception to the caller.
                User vuser = (User)HttpContext.Current.Session["User"];
                LogAction(vuser.Username + ":WEB", "Error", "Personal", "Save",
                     "User '" + vuser.Username + "' had the following error | " + e.Message);
                RalteNex.ExceptionHandler vhandler = new ExceptionHandler();
                vhandler.Reason = e.Message;
                throw;
            }
        }

        #endregion
    }
}
