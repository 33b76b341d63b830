/*
 * Loads, counts, saves, deletes and renders user notes stored in the DUserNotes table, using the
 * ReturnDataSet and LogAction members inherited through User. Notes fall into three groups
 * measured against the server's DateTime.Today: active (started and not yet ended), expired (ended
 * before today) and future (starting after today). Each group has one method that lists its notes
 * and one that counts them. Dates travel as strings: rows are read with ToString, which turns a
 * database NULL into an empty string, and Save turns empty strings back into NULL. A note with Id
 * 0 is new and Save inserts it, while GetNote and Remove need an Id already set; ConstructHTML
 * turns a loaded note into markup and rewrites its date strings into long form as it goes.
 */
using System;
using System.Data;
using System.Web;
using System.Data.SqlClient;

namespace RalteNex
{
    /// <summary>
    /// Summary description for Note
    /// </summary>
    public class Note : User
    {
        /// <summary>
        /// Zero means the note is not yet stored; Save uses this to choose between INSERT and
        /// UPDATE.
        /// </summary>
        private Int32 _Id;
        private String _Title;
        private String _Content;
        /// <summary>
        /// Dates are kept as text, and an empty string stands for no date (a database NULL); Save
        /// and ConstructHTML both test for the empty string.
        /// </summary>
        private String _StartDate;
        private String _EndDate;
        /// <summary>
        /// Author is filled only by the list methods, from the user's DisplayName; GetNote leaves
        /// it untouched.
        /// </summary>
        private String _Author;

        #region Properties
        public Int32 Id
        {
            get { return _Id; }
            set { _Id = value; }
        }
        public String Title
        {
            get { return _Title; }
            set { _Title = value; }
        }
        public String Content
        {
            get { return _Content; }
            set { _Content = value; }
        }
        public String StartDate
        {
            get { return _StartDate; }
            set { _StartDate = value; }
        }
        public String EndDate
        {
            get { return _EndDate; }
            set { _EndDate = value; }
        }
        public String Author
        {
            get { return _Author; }
            set { _Author = value; }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Returns an array of notes for the user
        /// </summary>
        /// <param name="UserId">The Id of the user</param>
        /// <returns>Note[]</returns>
        public Note[] GetUserNotes(Int32 UserId)
        {
            try
            {
                // Active notes have started on or before today or have no start. They also end on
                // or after today, have no end, or end before the 1920 value in the CONVERT, which
                // the queries treat like no end. @Today is midnight of the server's current day,
                // so a note ending today is still active and one starting today is already active.
                // The join to DSearchableFieldData limits results to users who have a row in that
                // table.
                String strSQLText = @"SELECT dun.Id, dun.Name, dun.Data, dun.StartDate, dun.EndDate, dun.UserId, du.DisplayName 
                                FROM DUserNotes AS dun 
                                    INNER JOIN DUser AS du ON du.Id = dun.UserId 
                                    INNER JOIN DSearchableFieldData AS dsfd ON dsfd.UserId = du.Id 
                                WHERE (du.Id = @UserId) AND (dun.EndDate >= @Today 
                                    OR dun.EndDate = NULL OR dun.EndDate IS NULL OR
                                        dun.EndDate < CONVERT(CHAR(10), '01/01/1920', 103)) 
                                    AND (dun.StartDate <= @Today OR
                                      dun.StartDate = NULL OR
                                      dun.StartDate IS NULL)";

                SqlParameter[] sqlParams = new SqlParameter[] { 
                    new SqlParameter("@UserId", SqlDbType.Int),
                    new SqlParameter("@Today", SqlDbType.DateTime) { Value = DateTime.Today }
                };
                // @Today is fixed when the array is built, so each call filters by the date at
                // that moment.
                sqlParams[0].Value = UserId;

                DataSet dts = ReturnDataSet(strSQLText, sqlParams);

                // No rows gives null, not an empty array; callers have to test for null before
                // looping.
                if (dts.Tables[0].Rows.Count != 0)
                {
                    Int32 lRows = dts.Tables[0].Rows.Count;
                    Note[] notes = new Note[lRows];

                    for (Int32 intCounter = 0; intCounter < dts.Tables[0].Rows.Count; intCounter++)
                    {
                        DataRow dtr = dts.Tables[0].Rows[intCounter];

                        Note note = new Note();

                        // Column positions follow the SELECT list: 0 is Id, 1 is Name as Title, 2
                        // is Data as Content, 3 and 4 are the dates, and 6 is DisplayName as
                        // Author; column 5, UserId, is not copied. ToString on a NULL date yields
                        // an empty string, the no-date marker. Non-null dates become text in the
                        // current culture's format.
                        note.Id = Convert.ToInt32(dtr.ItemArray.GetValue(0));
                        note.Title = dtr.ItemArray.GetValue(1).ToString();
                        note.Content = dtr.ItemArray.GetValue(2).ToString();
                        note.StartDate = dtr.ItemArray.GetValue(3).ToString();
                        note.EndDate = dtr.ItemArray.GetValue(4).ToString();
                        note.Author = dtr.ItemArray.GetValue(6).ToString();

                        notes[intCounter] = note;
                    }

                    return notes;
                }

                return null;
            }
            catch (Exception exp)
            {
                // Each catch reads the User kept in the session under "User", so these methods
                // assume a web request with a logged-in session. The error is logged under that
                // user and then rethrown unchanged by throw.
                User User = (User)HttpContext.Current.Session["User"];
                LogAction(User.Username + ":WEB", "Error", "Note", "GetUserNotes", "User '" + User.Username + "' had the following error | " + exp.Message);

                ExceptionHandler exph = new ExceptionHandler { Reason = exp.Message };
                throw;
            }
        }


        public Int32 CountUserNotes(Int32 UserId)
        {
            try
            {
                // Uses the same active-note filter as GetUserNotes but has no DSearchableFieldData
                // join, so this count can differ from the length of that list.
                String strSQLText = @"SELECT  Count(dun.Id)
                                FROM DUserNotes AS dun 
                                    INNER JOIN DUser AS du ON du.Id = dun.UserId 
                                WHERE (du.Id = @UserId) AND (dun.EndDate >= @Today
                                    OR dun.EndDate = NULL OR dun.EndDate IS NULL OR
                                    dun.EndDate < CONVERT(CHAR(10), '01/01/1920', 103)) AND (dun.StartDate <= @Today OR dun.StartDate IS NULL)";

                SqlParameter[] sqlParams = new SqlParameter[] { 
                    new SqlParameter("@UserId", SqlDbType.Int),
                    new SqlParameter("@Today", SqlDbType.DateTime) { Value = DateTime.Today }
                };
                sqlParams[0].Value = UserId;

                DataSet dts = ReturnDataSet(strSQLText, sqlParams);

                // COUNT yields a single row; its value is returned, and it is 0 when nothing
                // matches.
                if (dts.Tables[0].Rows.Count != 0)
                {
                    DataRow dtr = dts.Tables[0].Rows[0];

                    return Convert.ToInt32(dtr.ItemArray.GetValue(0));
                }

                return 0;
            }
            catch (Exception exp)
            {
                User User = (User)HttpContext.Current.Session["User"];
                LogAction(User.Username + ":WEB", "Error", "Note", "CountUserNotes", "User '" + User.Username + "' had the following error | " + exp.Message);

                ExceptionHandler exph = new ExceptionHandler { Reason = exp.Message };
                throw;
            }
        }

        /// <summary>
        /// Returns the number 
        /// </summary>
        public Int32 CheckForNumberOfExpiredNotes(Int32 Id)
        {
            // Expired means an end date from the 1920 cutoff up to, but not including, today;
            // notes ending before the cutoff are counted as active instead. This method has no
            // try/catch, so errors reach the caller without being logged.
            String strSQLText = @"SELECT COUNT(dun.Id) AS count
                        FROM DUserNotes AS dun INNER JOIN
                              DUser AS du ON du.Id = dun.UserId INNER JOIN
                              DSearchableFieldData AS dsfd ON dsfd.UserId = du.Id
                        WHERE (du.Id = @UserId) AND (dun.EndDate >= CONVERT(CHAR(10), '01/01/1920', 103) AND dun.EndDate < @Today)";

            SqlParameter[] sqlParams = new SqlParameter[] { 
                new SqlParameter("@UserId", SqlDbType.Int),
                new SqlParameter("@Today", SqlDbType.DateTime) { Value = DateTime.Today }
            };
            sqlParams[0].Value = Id;

            DataSet dts = ReturnDataSet(strSQLText, sqlParams);

            if (dts.Tables[0].Rows.Count != 0)
            {
                DataRow dtr = dts.Tables[0].Rows[0];

                return Convert.ToInt32(dtr.ItemArray.GetValue(0));
            }
            else
            {
                return 0;
            }
        }

        public Int32 CheckForNumberOfFutureNotes(Int32 Id)
        {
            // Future means a start date strictly after today; a note starting today counts as
            // active. There is no try/catch here either.
            String strSQLText = @"SELECT COUNT(dun.Id) AS count
                        FROM DUserNotes AS dun INNER JOIN
                              DUser AS du ON du.Id = dun.UserId INNER JOIN
                              DSearchableFieldData AS dsfd ON dsfd.UserId = du.Id
                        WHERE (du.Id = @UserId) AND (dun.StartDate > @Today)";

            SqlParameter[] sqlParams = new SqlParameter[] { 
                new SqlParameter("@UserId", SqlDbType.Int),
                new SqlParameter("@Today", SqlDbType.DateTime) { Value = DateTime.Today }
            };
            sqlParams[0].Value = Id;

            DataSet dts = ReturnDataSet(strSQLText, sqlParams);

            if (dts.Tables[0].Rows.Count != 0)
            {
                DataRow dtr = dts.Tables[0].Rows[0];

                return Convert.ToInt32(dtr.ItemArray.GetValue(0));
            }
            else
            {
                return 0;
            }
        }

        public Boolean Save(Int32 UserId)
        {

            try
            {
                String strSQLText = "";
                String strAction = "";

                // A title is required. An empty or null title throws before any database work, and
                // the catch below logs that as an error.
                if (this.Title == "" || this.Title == null)
                {
                    throw new Exception(Resources.LocalizedText.error_msg_003);
                }

                // Id 0 inserts the row and returns the new identity in one batch; any other Id
                // updates the row and returns @@rowcount. Both batches end in a SELECT, so
                // ReturnDataSet yields one row holding one value.
                if (this.Id == 0)
                {
                    strAction = "Insert";
                    strSQLText += "INSERT INTO DUserNotes (Name, Data, StartDate, EndDate, UserId) VALUES (@Name, @Data, @StartDate, @EndDate, @UserId);SELECT ID FROM DUserNotes WHERE ID = @@identity";
                }
                else
                {
                    strAction = "Update";
                    strSQLText += "UPDATE DUserNotes SET Name = @Name, Data = @Data, StartDate = @StartDate, EndDate = @EndDate WHERE id = @NoteId;SELECT @@rowcount AS 'RowsChanged';";
                }

                SqlParameter[] sqlParams = new SqlParameter[] { 
                    new SqlParameter("@Name", SqlDbType.Text),
                    new SqlParameter("@Data", SqlDbType.Text),
                    new SqlParameter("@StartDate", SqlDbType.DateTime),
                    new SqlParameter("@EndDate", SqlDbType.DateTime),
                    new SqlParameter("@UserId", SqlDbType.Int)
                };
                sqlParams[0].Value = this.Title;
                sqlParams[1].Value = this.Content;

                // An empty string stores NULL. Any other text goes through Convert.ToDateTime with
                // the current culture, so it has to be in a form that culture can read, such as
                // the text GetNote produced. Text it cannot read throws a FormatException, which
                // is logged and rethrown.
                if (this.StartDate == "")
                {
                    sqlParams[2] = new SqlParameter("@StartDate", SqlDbType.DateTime);
                    sqlParams[2].Value = DBNull.Value;
                }
                else
                {
                    sqlParams[2] = new SqlParameter("@StartDate", SqlDbType.DateTime);
                    sqlParams[2].Value = Convert.ToDateTime(this.StartDate);
                }

                if (this.EndDate == "")
                {
                    sqlParams[3] = new SqlParameter("@EndDate", SqlDbType.DateTime);
                    sqlParams[3].Value = DBNull.Value;
                }
                else
                {
                    sqlParams[3] = new SqlParameter("@EndDate", SqlDbType.DateTime);
                    sqlParams[3].Value = Convert.ToDateTime(this.EndDate);
                }

                // The fifth slot is @UserId for an insert and @NoteId for an update, matching the
                // name each SQL batch uses. On update the UserId argument is ignored and the note
                // keeps its owner.
                if (this.Id == 0)
                {
                    sqlParams[4] = new SqlParameter("@UserId", SqlDbType.Int);
                    sqlParams[4].Value = UserId;
                }
                else
                {
                    sqlParams[4] = new SqlParameter("@NoteId", SqlDbType.Int);
                    sqlParams[4].Value = this.Id;
                }

                DataSet dts = ReturnDataSet(strSQLText, sqlParams);

                if (dts.Tables[0].Rows.Count != 0)
                {
                    // A zero result means the insert produced no identity or the update touched no
                    // row, for example because the Id no longer exists; both cases end in
                    // error_msg_004. On insert the returned identity is written back to Id, so
                    // later Save calls update the same row.
                    if (Convert.ToInt32(dts.Tables[0].Rows[0].ItemArray[0]) != 0)
                    {
                        if (this.Id == 0)
                        {
                            this.Id = Convert.ToInt32(dts.Tables[0].Rows[0].ItemArray[0]);
                        }

                        // The success entry uses this instance's inherited Username, not the
                        // session user that the catch block uses.
                        LogAction(this.Username + ":WEB", strAction, "Note", "Save", "'" + this.Username + "' " + (strAction == "Insert" ? "inserted" : "updated") + " the note '" + this.Title + "'");

                        return true;
                    }

                    throw new Exception(Resources.LocalizedText.error_msg_004);
                }

                throw new Exception(Resources.LocalizedText.error_msg_004);
            }
            catch (Exception exp)
            {
                User User = (User)HttpContext.Current.Session["User"];
                LogAction(User.Username + ":WEB", "Error", "Note", "Save", "User '" + User.Username + "' had the following error | " + exp.Message);

                ExceptionHandler exph = new ExceptionHandler { Reason = exp.Message };
                throw;
            }
        }

        /// <summary>
        /// Remove a note
        /// </summary>
        public Boolean Remove()
        {
            try
            {
                // The note is loaded into a separate object first so its title is still available
                // for the log after the row is gone. GetNote throws when the Id does not exist, so
                // nothing is deleted in that case.
                Note oldNote = new Note();
                oldNote.Id = this.Id;

                oldNote.GetNote();

                String strSQLText = "DELETE FROM DUserNotes WHERE Id = @NoteId;SELECT @@rowcount AS 'RowsChanged';";

                SqlParameter[] sqlParams = new SqlParameter[] { 
                    new SqlParameter("@NoteId", SqlDbType.Int)
                };
                sqlParams[0].Value = this.Id;

                DataSet dts = ReturnDataSet(strSQLText, sqlParams);

                if (dts.Tables[0].Rows.Count != 0)
                {
                    // A @@rowcount of zero means no row was deleted, and it raises error_msg_005.
                    if (Convert.ToInt32(dts.Tables[0].Rows[0].ItemArray[0]) != 0)
                    {
                        LogAction(this.Username + ":WEB", "Delete", "Note", "Remove", "'" + this.Username + "' remove the note '" + oldNote.Title + "'");

                        return true;
                    }

                    throw new Exception(Resources.LocalizedText.error_msg_005);
                }

                throw new Exception(Resources.LocalizedText.error_msg_005);

            }
            catch (Exception exp)
            {
                User User = (User)HttpContext.Current.Session["User"];
                LogAction(User.Username + ":WEB", "Error", "Note", "Remove", "User '" + User.Username + "' had the following error | " + exp.Message);

                ExceptionHandler exph = new ExceptionHandler { Reason = exp.Message };
                throw;
            }
        }


        public void GetNote()
        {
            try
            {
                // Loads the row for the current Id and overwrites Title, Content and both dates;
                // Author is not set. ToString turns NULL dates into empty strings.
                String strSQLText = @"SELECT Id, Name, Data, StartDate, EndDate, UserId FROM DUserNotes WHERE (Id = @NoteId)";

                SqlParameter[] sqlParams = new SqlParameter[] { 
                    new SqlParameter("@NoteId", SqlDbType.Int)
                };
                sqlParams[0].Value = Id;

                DataSet dts = ReturnDataSet(strSQLText, sqlParams);

                if (dts.Tables[0].Rows.Count != 0)
                {
                    DataRow dtr = dts.Tables[0].Rows[0];

                    Title = dtr.ItemArray.GetValue(1).ToString();
                    Content = dtr.ItemArray.GetValue(2).ToString();
                    StartDate = dtr.ItemArray.GetValue(3).ToString();
                    EndDate = dtr.ItemArray.GetValue(4).ToString();

                }
                else
                {
                    // A missing row raises error_msg_006, which Remove relies on to stop before
                    // deleting.
                    throw new Exception(Resources.LocalizedText.error_msg_006);
                }
            }
            catch (Exception exp)
            {
                User User = (User)HttpContext.Current.Session["User"];
                LogAction(User.Username + ":WEB", "Error", "Note", "GetNote", "User '" + User.Username + "' had the following error | " + exp.Message);

                ExceptionHandler exph = new ExceptionHandler { Reason = exp.Message };
                throw;
            }
        }

        /// <summary>
        /// Default rendering for the active list: not expired, not future, with edit and remove
        /// buttons.
        /// </summary>
        public String ConstructHTML()
        {
            return ConstructHTML(false, false, true, true);
        }

        public String ConstructHTML(Boolean Expired, Boolean Future, Boolean Edit, Boolean Remove)
        {
            try
            {
                // Rewrites the date properties in place to the current culture's long date
                // pattern, so the object keeps this display text afterwards; empty strings stay
                // empty. Parse runs on the stored text, so calling this method a second time
                // parses the long form.
                StartDate = StartDate == "" ? StartDate : String.Format("{0:D}", DateTime.Parse(this.StartDate));
                EndDate = EndDate == "" ? EndDate : String.Format("{0:D}", DateTime.Parse(this.EndDate));

                // Expired takes precedence over Future when both are true; the chosen classes
                // style the content and author areas.
                String notecontentclass = Expired ? "NoteContentExpired" : (Future?"NoteContentFuture":"NoteContent");
                String authorclass = Expired ? "authorExpired" : (Future ? "authorFuture" : "author");
                String expiredclass = Expired ? "" : "";
                // Id is an integer, so it goes straight into the onclick call; the buttons call
                // EditNote and RemoveNote in the page script.
                String editbutton = Edit? "<div class='edit_note'><img class='edit tip' onclick='EditNote(" + this.Id + ")' src='../images/edit.gif' rel='Edit' /></div>" : "";
                String removebutton = Remove ? "<div class='close_note'><img class='remove tip' onclick='RemoveNote(" + this.Id + ")' src='../images/remove.gif' rel='Remove' /></div>" : "";
                // Title and Content are HTML-encoded, and line breaks become <br /> only after
                // encoding so those tags are not escaped. The author div is left open for the date
                // sentence added below.
                String storeHTML = "<div class='Note "+expiredclass+"' id='Note"+this.Id+@"'>
                                    <table border='0'>
                                        <tr>
                                            <td ><div class='"+notecontentclass+"'><div class='title_container'><div class='title'>" + HttpUtility.HtmlEncode(this.Title) + "</div>" + editbutton + removebutton + @"</div><div>" + HttpUtility.HtmlEncode(this.Content).Replace("\n", "<br />") + @"</div></div><div class='" + authorclass + @"'> ";

                // Chooses the date sentence. Both dates give Note_Sentence_001 before the start
                // and Note_Sentence_002 before the end; start only uses 003, end only uses 004,
                // and neither uses 005. The dates are already in long form from the top of the
                // method.
                if (this.StartDate != "")
                {
                    if (this.EndDate != "")
                    {
                        storeHTML = storeHTML + Resources.LocalizedText.Note_Sentence_001 + " " + String.Format("{0:D}", this.StartDate) + " ";
                    }
                    else
                    {
                        storeHTML = storeHTML + Resources.LocalizedText.Note_Sentence_003 + " " + String.Format("{0:D}", this.StartDate) + " ";
                    }
                }
                

                if (this.EndDate != "")
                {
                    if (this.StartDate != "")
                    {
                        storeHTML = storeHTML + Resources.LocalizedText.Note_Sentence_002 + " " + String.Format("{0:D}", this.EndDate);
                    }
                    else
                    {
                        storeHTML = storeHTML + Resources.LocalizedText.Note_Sentence_004 + " " + String.Format("{0:D}", this.EndDate);
                    }
                }

                if (this.EndDate == "" && this.StartDate == "")
                {
                    storeHTML += Resources.LocalizedText.Note_Sentence_005;
                }

                // Closes the author div, the cell, row and table, and the outer note div opened
                // above.
                storeHTML+= "</div></td></tr>\r\n                                    </table>\r\n                                </div>";

                return storeHTML;
            }
            catch (Exception exp)
            {
                User User = (User)HttpContext.Current.Session["User"];
                LogAction(User.Username + ":WEB", "Error", "Note", "ConstructHTML", "User '" + User.Username + "' had the following error | " + exp.Message);

                ExceptionHandler exph = new ExceptionHandler { Reason = exp.Message };
                throw;
            }
        }

        public Note[] GetExpiredUserNotes(Int32 UserId)
        {
            try
            {
                // Uses the same expired filter as CheckForNumberOfExpiredNotes, including its
                // DSearchableFieldData join, and the same row mapping as GetUserNotes; returns
                // null when nothing matches.
                String strSQLText = @"SELECT dun.Id, dun.Name, dun.Data, dun.StartDate, dun.EndDate, dun.UserId, du.DisplayName 
                                FROM DUserNotes AS dun 
                                    INNER JOIN DUser AS du ON du.Id = dun.UserId 
                                    INNER JOIN DSearchableFieldData AS dsfd ON dsfd.UserId = du.Id 
                                WHERE (du.Id = @UserId) AND (dun.EndDate >= CONVERT(CHAR(10), '01/01/1920', 103) AND dun.EndDate < @Today)";

                SqlParameter[] sqlParams = new SqlParameter[] { 
                    new SqlParameter("@UserId", SqlDbType.Int),
                    new SqlParameter("@Today", SqlDbType.DateTime) { Value = DateTime.Today }
                };
                sqlParams[0].Value = UserId;

                DataSet dts = ReturnDataSet(strSQLText, sqlParams);

                if (dts.Tables[0].Rows.Count != 0)
                {
                    Int32 lRows = dts.Tables[0].Rows.Count;
                    Note[] notes = new Note[lRows];

                    for (Int32 intCounter = 0; intCounter < dts.Tables[0].Rows.Count; intCounter++)
                    {
                        DataRow dtr = dts.Tables[0].Rows[intCounter];

                        Note note = new Note();

                        note.Id = Convert.ToInt32(dtr.ItemArray.GetValue(0));
                        note.Title = dtr.ItemArray.GetValue(1).ToString();
                        note.Content = dtr.ItemArray.GetValue(2).ToString();
                        note.StartDate = dtr.ItemArray.GetValue(3).ToString();
                        note.EndDate = dtr.ItemArray.GetValue(4).ToString();
                        note.Author = dtr.ItemArray.GetValue(6).ToString();

                        notes[intCounter] = note;
                    }

                    return notes;
                }

                return null;
            }
            catch (Exception exp)
            {
                User User = (User)HttpContext.Current.Session["User"];
                LogAction(User.Username + ":WEB", "Error", "Note", "GetExpiredUserNotes", "User '" + User.Username + "' had the following error | " + exp.Message);

                ExceptionHandler exph = new ExceptionHandler { Reason = exp.Message };
                throw;
            }
        }



        public Note[] GetFutureUserNotes(Int32 UserId)
        {
            try
            {
                // Future notes start strictly after today. Unlike CheckForNumberOfFutureNotes,
                // this query has no DSearchableFieldData join, so the list and the count can
                // disagree for users without a row there.
                String strSQLText = @"SELECT dun.Id, dun.Name, dun.Data, dun.StartDate, dun.EndDate, dun.UserId, du.DisplayName 
                                FROM DUserNotes AS dun 
                                    INNER JOIN DUser AS du ON du.Id = dun.UserId 
                                WHERE (du.Id = @UserId) AND (dun.StartDate > @Today)";

                SqlParameter[] sqlParams = new SqlParameter[] { 
                    new SqlParameter("@UserId", SqlDbType.Int),
                    new SqlParameter("@Today", SqlDbType.DateTime) { Value = DateTime.Today }
                };
                sqlParams[0].Value = UserId;

                DataSet dts = ReturnDataSet(strSQLText, sqlParams);

                if (dts.Tables[0].Rows.Count != 0)
                {
                    Int32 lRows = dts.Tables[0].Rows.Count;
                    Note[] notes = new Note[lRows];

                    for (Int32 intCounter = 0; intCounter < dts.Tables[0].Rows.Count; intCounter++)
                    {
                        DataRow dtr = dts.Tables[0].Rows[intCounter];

                        Note note = new Note();

                        // Uses the same column mapping as the other list methods, with DisplayName
                        // in column 6 as Author.
                        note.Id = Convert.ToInt32(dtr.ItemArray.GetValue(0));
                        note.Title = dtr.ItemArray.GetValue(1).ToString();
                        note.Content = dtr.ItemArray.GetValue(2).ToString();
                        note.StartDate = dtr.ItemArray.GetValue(3).ToString();
                        note.EndDate = dtr.ItemArray.GetValue(4).ToString();
                        note.Author = dtr.ItemArray.GetValue(6).ToString();

                        notes[intCounter] = note;
                    }

                    return notes;
                }

                return null;
            }
            catch (Exception exp)
            {
                User User = (User)HttpContext.Current.Session["User"];
                LogAction(User.Username + ":WEB", "Error", "Note", "GetFutureUserNotes", "User '" + User.Username + "' had the following error | " + exp.Message);

                ExceptionHandler exph = new ExceptionHandler { Reason = exp.Message };
                throw;
            }
        }
        #endregion

    }
}
