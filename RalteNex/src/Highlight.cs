/*
 * Reads, lists and changes the display highlight assigned to a user, where a highlight is a
 * DUserHighlight row of background and foreground colours, a blink flag, a name and a description,
 * and a user points at one through DUser.HighlightId. GetUserHighlight fills this object from the
 * highlight joined to UserId, and GetAllHighlights returns every defined highlight. Save writes
 * HighlightId back to DUser and then uses both lookups to find the highlight name for its log
 * entry. Errors in all three methods are logged under the session's user and rethrown.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using System.Data;

namespace RalteNex
{
    /// <summary>
    /// Represents the Highlight a user has applied to their profile.  All of the properties
    /// within are linked to display settings for the Monitoring System.
    /// </summary>
    public class Highlight : User
    {
        // local variable declarations
        private int _Id;
        /// <summary>
        /// Colours are kept as the integers stored in DUserHighlight.
        /// </summary>
        private int _BackgroundColour;
        private int _ForegroundColour;
        private bool _Blink;
        private string _Description;
        private string _Name;

        /// <summary>
        /// Gets or sets the value of the Highlight Id
        /// </summary>
        public int HighlightId
        {
            get { return _Id; }
            set { _Id = value; }
        }

        /// <summary>
        /// Gets or sets the value of the Highlight Background Colour
        /// </summary>
        public int HighlightBackgroundColour
        {
            get { return _BackgroundColour; }
            set { _BackgroundColour = value; }
        }

        /// <summary>
        /// Gets or sets the value of the Highlight Foreground Colour
        /// </summary>
        public int HighlightForegroundColour
        {
            get { return _ForegroundColour; }
            set { _ForegroundColour = value; }
        }

        /// <summary>
        /// Gets or sets the vallue of the Highlight Blink property
        /// </summary>
        public bool HighlightBlink
        {
            get { return _Blink; }
            set { _Blink = value; }
        }

        /// <summary>
        /// Gets or sets the value of the Highlight description
        /// </summary>
        public string HighlightDescription
        {
            get { return _Description; }
            set { _Description = value; }
        }

        /// <summary>
        /// Gets or sets the name of the Highlight
        /// </summary>
        public string HighlightName
        {
            get { return _Name; }
            set { _Name = value; }
        }

        /// <summary>
        /// Gets or sets the value of the Users Highlight to the objcet
        /// from the database for the UserId set in the object.
        /// </summary>
        /// <returns></returns>
        public bool GetUserHighlight()
        {
            // Returns false and leaves the properties unchanged when the user does not exist or
            // has no highlight, because the inner join then yields no row.
            try
            {
                string sql = "SELECT duh.Id, duh.BackgroundColour, duh.ForegroundColour, duh.Blink, DUser.Id AS UserId, duh.HighlightDescription, duh.HighlightName " +
                    "FROM DUserHighlight AS duh INNER JOIN " +
                        "DUser ON DUser.HighlightId = duh.Id " +
                    "WHERE (DUser.Id = @UserId)";

                SqlParameter[] param = new SqlParameter[1];

                param[0] = new SqlParameter("@UserId", SqlDbType.Int);
                param[0].Value = UserId;

                DataSet ds = ReturnDataSet(sql, param);

                if (ds.Tables[0].Rows.Count != 0)
                {
                    DataRow dsrow = ds.Tables[0].Rows[0];

                    // Positions follow the SELECT: 0 Id, 1 BackgroundColour, 2 ForegroundColour, 3
                    // Blink, 4 UserId, 5 HighlightDescription, 6 HighlightName.
                    HighlightId = Convert.ToInt32(dsrow.ItemArray.GetValue(0));
                    HighlightBackgroundColour = Convert.ToInt32(dsrow.ItemArray.GetValue(1));
                    HighlightForegroundColour = Convert.ToInt32(dsrow.ItemArray.GetValue(2));
                    // Any text other than "False" counts as blinking, so a DBNull value, whose
                    // ToString is empty, reads as true.
                    HighlightBlink = (dsrow.ItemArray.GetValue(3).ToString() == "False" ? false : true);
                    HighlightDescription = dsrow.ItemArray.GetValue(5).ToString();
                    HighlightName = dsrow.ItemArray.GetValue(6).ToString();

                    // return true as DataSet returned highlight information
                    return true;
                }
                else
                {
                    // return false as the user has no records in the DataSet
                    return false;
                }
            }
            catch (Exception ex)
            {
                User userObject = (User)System.Web.HttpContext.Current.Session["User"];

                LogAction(userObject.Username + ":WEB", "Error", "Highlight", "GetUserHighlight", 
                   "User '" + userObject.Username + "' had the following error | " + ex.Message);

                // catch any exceptions and create an exception handler
                ExceptionHandler eh = new ExceptionHandler();
                eh.Reason = ex.Message;

                throw;
            }
        }

        /// <summary>
        /// Gets all the Highlights for the current user.
        /// </summary>
        /// <returns>An array of Highlight objects.</returns>
        public Highlight[] GetAllHighlights()
        {
            // Returns every row of DUserHighlight; UserId plays no part in the query. An empty
            // table raises error_msg_002, which is logged like any other error.
            try
            {
                string sql = "SELECT Id, HighlightName, HighlightDescription, BackgroundColour, ForegroundColour, Blink " +
                            "FROM DUserHighlight";

                DataSet ds = ReturnDataSet(sql);

                if (ds.Tables[0].Rows.Count != 0)
                {
                    Highlight[] highlights = new Highlight[ds.Tables[0].Rows.Count];

                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        DataRow dsrow = ds.Tables[0].Rows[i];

                        Highlight currentHighlight = new Highlight();

                        currentHighlight.HighlightId = Convert.ToInt32(dsrow.ItemArray.GetValue(0));
                        // Positions here follow this SELECT's order: 0 Id, 1 HighlightName, 2
                        // HighlightDescription, 3 BackgroundColour, 4 ForegroundColour, 5 Blink.
                        currentHighlight.HighlightBackgroundColour = Convert.ToInt32(dsrow.ItemArray.GetValue(3));
                        currentHighlight.HighlightForegroundColour = Convert.ToInt32(dsrow.ItemArray.GetValue(4));
                        // Same Blink rule as in GetUserHighlight.
                        currentHighlight.HighlightBlink = (dsrow.ItemArray.GetValue(5).ToString() == "False" ? false : true);
                        currentHighlight.HighlightDescription = dsrow.ItemArray.GetValue(2).ToString();
                        currentHighlight.HighlightName = dsrow.ItemArray.GetValue(1).ToString();

                        highlights[i] = currentHighlight;
                    }

                    return highlights;
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_002);
                }
            }
            catch (Exception ex)
            {
                User userObject = (User)System.Web.HttpContext.Current.Session["User"];

                LogAction(userObject.Username + ":WEB", "Error", "Highlight", "GetAllHighlights", 
                   "User '" + userObject.Username + "' had the following error | " + ex.Message);

                // catch any exceptions and create an exception handler
                ExceptionHandler eh = new ExceptionHandler();
                eh.Reason = ex.Message;

                throw;
            }
        }

        /// <summary>
        /// Saves the object to the database
        /// </summary>
        /// <returns>True if the save was successful, false if not.</returns>
        public bool Save()
        {
            try
            {
                // The batch ends with SELECT @@rowcount so the number of DUser rows updated comes
                // back as a result row.
                string sql = "UPDATE DUser SET HighlightId = @HighlightId WHERE Id = @UserId;SELECT @@rowcount AS 'RowsChanged';";

                SqlParameter[] param = new SqlParameter[2];

                param[0] = new SqlParameter("@UserId", SqlDbType.Int);
                param[0].Value = UserId;

                // HighlightId 0 means no highlight and is stored as NULL.
                if (HighlightId == 0)
                {
                    param[1] = new SqlParameter("@HighlightId", SqlDbType.Int);
                    param[1].Value = DBNull.Value;
                }
                else
                {
                    param[1] = new SqlParameter("@HighlightId", SqlDbType.Int);
                    param[1].Value = HighlightId;
                }

                // Read before the UPDATE, so a removal can still name the highlight it removes.
                Highlight getCurrentHighlight = new Highlight();
                getCurrentHighlight.UserId = UserId;
                getCurrentHighlight.GetUserHighlight();

                DataSet ds = ReturnDataSet(sql, param);

                if (ds.Tables[0].Rows.Count != 0)
                {
                    // Zero rows changed, for example a UserId with no DUser row, is treated as
                    // failure and raises error_msg_016.
                    if (Convert.ToInt32(ds.Tables[0].Rows[0].ItemArray[0]) != 0)
                    {
                        // all ok, get the highlight text
                        Highlight[] hs = GetAllHighlights();

                        string getHighlightName = "";

                        // The requested HighlightId supplies the name, or on a removal the one
                        // stored before; if none match, the name stays empty.
                        for (int i = 0; i < hs.Length; i++)
                        {
                            if (hs[i].HighlightId == HighlightId)
                            {
                                getHighlightName = hs[i].HighlightName;
                                break;
                            }
                            else
                            {
                                if (HighlightId == 0 && getCurrentHighlight.HighlightId == hs[i].HighlightId)
                                {
                                    getHighlightName = hs[i].HighlightName;
                                    break;
                                }
                            }
                        }

                        // The log wording tells a removal apart from a change of highlight.
                        if (HighlightId == 0)
                        {
                            LogAction(Username + ":WEB", "Update", "Highlight", "Save", "'" + Username + "' remove the highlight '" + getHighlightName + "'");
                        }
                        else
                        {
                            LogAction(Username + ":WEB", "Update", "Highlight", "Save", "'" + Username + "' changed Highlight to '" + getHighlightName + "'");
                        }

                        return true;
                    }
                    else
                    {
                        throw new Exception(Resources.LocalizedText.error_msg_016);
                    }
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_016);
                }
            }
            catch (Exception ex)
            {
                // Logs under the session user and rethrows the original exception.
                User userObject = (User)System.Web.HttpContext.Current.Session["User"];

                LogAction(userObject.Username + ":WEB", "Error", "Highlight", "Save", 
                    "User '" + userObject.Username + "' had the following error | " + ex.Message);

                // catch any exceptions and create an exception handler
                ExceptionHandler eh = new ExceptionHandler();
                eh.Reason = ex.Message;

                throw;
            }
        }
    }
}
