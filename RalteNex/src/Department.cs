/*
 * Manages a user's department memberships and builds the department tree shown to them. It reads
 * and writes DUserToDepartment and DDepartment through the inherited ReturnDataSet helper. Every
 * write and failure is recorded through LogAction. GetDepartmentTree joins the visible department
 * ids from Permissions with the department table, then renders each matching department as a list
 * item with its full subtree, built recursively through BuildNode, GetDepartmentChildren and
 * GetDepartmentName. Save and Remove act on the pair made of the inherited UserId and this object's
 * Id, so both must be set before calling them.
 */
using System;
using System.Text;

using System.Data;
using System.Data.SqlClient;
using RalteNex;
using System.Web;

namespace RalteNex
{
    /// <summary>
    /// Derives from User, which supplies UserId, Username, ReturnDataSet and LogAction used here.
    /// Id, Name and Description describe one department.
    /// </summary>
    public class Department : RalteNex.User
    {
        #region Public Properties

        private int _Id;
        public int Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        private string _Name;
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private string _Description;
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Returns one Department per membership row of the given user, in the order the query
        /// returns them. Each object has only Id, Name and Description filled.
        /// </summary>
        public Department[] GetUserDepartments(int UserId)
        {
            try
            {
                string sqlString = @"SELECT DDepartment.Id, DDepartment.DepartmentName, DDepartment.DepartmentDescription
                            FROM DUserToDepartment INNER JOIN
                                DDepartment ON DDepartment.Id = DUserToDepartment.DepartmentId
                            WHERE (DUserToDepartment.UserId = @UserId)";

                // The user id is passed as a typed parameter, not joined into the SQL text.
                SqlParameter[] sqlParams = new SqlParameter[1];
                sqlParams[0] = new SqlParameter("@UserId", SqlDbType.Int); sqlParams[0].Value = UserId;

                DataSet TempDataSet = ReturnDataSet(sqlString, sqlParams);

                // A user with no departments gets an exception, not an empty array. Callers must
                // catch warning_msg_019 to handle that case.
                if (TempDataSet.Tables[0].Rows.Count != 0)
                {
                    Department[] TempArray = new Department[TempDataSet.Tables[0].Rows.Count];

                    for (int i = 0; i < TempDataSet.Tables[0].Rows.Count; i++)
                    {
                        Department department = new Department();
                        DataRow row = TempDataSet.Tables[0].Rows[i];
                        department.Id = Convert.ToInt32(row.ItemArray.GetValue(0));
                        department.Name = row.ItemArray.GetValue(1).ToString();
                        department.Description = row.ItemArray.GetValue(2).ToString();
                        TempArray[i] = department;
                    }
                    return TempArray;

                }

                else
                {
                    // This message is recognised by text in the catch, so it is rethrown without
                    // being logged as an error.
                    throw new Exception(Resources.LocalizedText.warning_msg_019);

                }
            }
            catch (Exception ex)
            {
                // Logging reads the signed-in user from session, so these methods depend on an
                // HTTP context with Session["User"] set.
                User u = (User)HttpContext.Current.Session["User"];
                if (ex.Message != Resources.LocalizedText.warning_msg_019)
                    LogAction(u.Username + ":WEB", "Error", "Department", "GetUserDepartments", "User '" + u.Username + "' had the following error | " + ex.Message);
                ExceptionHandler eh = new ExceptionHandler();
                eh.Reason = ex.Message;
                // The bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Builds nested ul/li markup for the departments visible to the user and appends a hidden
        /// DepartmentIds input for the client. It returns an empty string, with no hidden input,
        /// when no department has a parent.
        /// </summary>
        public string GetDepartmentTree(int UserId)
        {

            Permissions p = new Permissions();

            string DepartmentIds = "";

            // GetVisibleGroupIds fills DepartmentIds through the ref argument, and the result is
            // placed straight into the IN list. Ids 1 and 2 are always left out of the tree.
            p.GetVisibleGroupIds(ref DepartmentIds, UserId);

            //This contains the group Ids of those that are visible to the user
            string sqlString = @"SELECT Id, ParentGroupId
                            FROM DDepartment
                            WHERE  (Id IN (" + DepartmentIds + "))AND (Id <> 1) AND (Id <> 2) ORDER BY ParentGroupId";

            // Rows are ordered by ParentGroupId, the key the dedup check below depends on.
            DataSet visibledepartmentids = ReturnDataSet(sqlString);

            //visibledepartmentids will contain the visible group ids to the current users.
            sqlString = @"SELECT DDepartment.Id, DDepartment.ParentGroupId
                        FROM DDepartment LEFT OUTER JOIN
                            DDepartment AS dd2 ON DDepartment.ParentGroupId = dd2.Id
                        WHERE (DDepartment.ParentGroupId <> 0) 
                        ORDER BY DDepartment.Depth, DDepartment.ParentGroupId";

            // This lists every department with a non-zero parent, parents before their children. The
            // loops keep only those whose Id and ParentGroupId pair also appears in the visible set.
            DataSet TempDataSet = ReturnDataSet(sqlString);

            if (TempDataSet.Tables[0].Rows.Count != 0)
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendLine("<ul>");
                // This is a nested scan of all rows against all visible rows, so the cost grows
                // with the product of the two counts.
                for (int d = 0; d < TempDataSet.Tables[0].Rows.Count; d++)
                {
                    DataRow row = TempDataSet.Tables[0].Rows[d];
                    //Populate Tree
                    //Compare each folder with the visible foldere
                    for (int r = 0; r < visibledepartmentids.Tables[0].Rows.Count; r++)
                    {
                        DataRow visiblerows = visibledepartmentids.Tables[0].Rows[r];
                        // Both Id and ParentGroupId are compared as strings. A match means this
                        // department is visible and has a parent.
                        if (row.ItemArray.GetValue(1).ToString() == visiblerows.ItemArray.GetValue(1).ToString() && row.ItemArray.GetValue(0).ToString() == visiblerows.ItemArray.GetValue(0).ToString())
                        {
                            //We found the child group, now we need to add it.
                            string DepartmentId = row.ItemArray.GetValue(0).ToString();
                            // The check looks at everything built so far, subtrees included, so a
                            // department already drawn under an earlier parent is not added again
                            // at top level. The closing quote stops "phtml_1'" from matching
                            // "phtml_12'". For example, with visible 5 (parent 3) and 7 (parent
                            // 5), 5 comes first, its subtree holds 7, and 7 is skipped.
                            if (!sb.ToString().Contains("phtml_" + DepartmentId + "'"))
                            {
                                // Placeholder {0} gets the rendered children and {1} the
                                // HTML-encoded name. The numeric id is joined into the format
                                // string itself.
                                sb.AppendLine(string.Format( "<li id='phtml_" + DepartmentId + "' ><a href='#' DepartmentId='" + DepartmentId + "'><ins>&nbsp;</ins>{1}</a>{0}</li>", BuildNode(GetDepartmentChildren(DepartmentId)), HttpUtility.HtmlEncode(GetDepartmentName(DepartmentId))));
                            }
                        }
                    }
                }
                sb.AppendLine("</ul>");
                // The hidden DepartmentIds input is added after the tree, for the client to fill.
                return sb.ToString() + "<input type='hidden' id='DepartmentIds' name='DepartmentIds' />";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Renders the given ids as a ul, each with its own children nested inside. An empty array
        /// renders nothing, which ends the recursion. Every child row GetDepartmentChildren returns
        /// is drawn, and the parent links must not loop.
        /// </summary>
        private string BuildNode(string[] stores)
        {
            if (stores.Length == 0) return (string.Empty);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<ul>");

            foreach (string store in stores)
                sb.AppendLine(string.Format("<li id='phtml_" + store + "'><a href='#' DepartmentId='" + store + "'><ins>&nbsp;</ins>{1}</a>{0}</li>", BuildNode(GetDepartmentChildren(store)), HttpUtility.HtmlEncode(GetDepartmentName(store))));

            sb.AppendLine("</ul>");

            return sb.ToString();
        }

        /// <summary>
        /// Returns the ids of the departments whose parent is DepartmentId, as strings. The name
        /// column is selected but not used.
        /// </summary>
        private string[] GetDepartmentChildren(string DepartmentId)
        {
            string sqlString = @"SELECT DDepartment.DepartmentName, DDepartment.Id 
                            FROM DDepartment 
                            LEFT OUTER JOIN DDepartment AS dd2 ON 
                                DDepartment.ParentGroupId = dd2.Id 
                            WHERE (DDepartment.ParentGroupId = @DepartmentId)";

            SqlParameter[] sqlParams = new SqlParameter[1];
            sqlParams[0] = new SqlParameter("@DepartmentId", SqlDbType.Int); sqlParams[0].Value = DepartmentId;

            DataSet TempDataSet = ReturnDataSet(sqlString, sqlParams);

            if (TempDataSet.Tables[0].Rows.Count != 0)
            {
                string[] Children = new string[TempDataSet.Tables[0].Rows.Count];

                for (int i = 0; i < TempDataSet.Tables[0].Rows.Count; i++)
                {
                    // Column 1 is Id, since the SELECT lists DepartmentName first.
                    Children[i] = TempDataSet.Tables[0].Rows[i].ItemArray.GetValue(1).ToString();
                }

                TempDataSet.Dispose();

                return Children;

            }
            else
            {
                return new string[0];
            }

        }

        /// <summary>
        /// Looks up one department's name by id. It falls back to "Unknown" when there is no row,
        /// so it never returns null.
        /// </summary>
        private string GetDepartmentName(string DepartmentId)
        {
            string sqlString = @"SELECT DepartmentName FROM DDepartment WHERE (Id = @DepartmentId)";

            SqlParameter[] sqlParams = new SqlParameter[1];
            sqlParams[0] = new SqlParameter("@DepartmentId", SqlDbType.Int); sqlParams[0].Value = DepartmentId;

            DataSet TempDataSet = ReturnDataSet(sqlString, sqlParams);

            if (TempDataSet.Tables[0].Rows.Count != 0)
            {
                return TempDataSet.Tables[0].Rows[0].ItemArray.GetValue(0).ToString();

            }
            else
            {
                return "Unknown";
            }

        }

        public bool Remove()
        {
            try
            {
                // The DELETE returns no result set, so the row count from SELECT @@rowcount
                // becomes Tables[0].
                string sqlString = "DELETE FROM DUserToDepartment WHERE UserId=@UserId AND DepartmentId=@DepartmentId;SELECT @@rowcount AS 'RowsChanged';";

                SqlParameter[] sqlParams = new SqlParameter[2];
                sqlParams[0] = new SqlParameter("@UserId", SqlDbType.Int); sqlParams[0].Value = UserId;
                sqlParams[1] = new SqlParameter("@DepartmentId", SqlDbType.Int); sqlParams[1].Value = Id;

                DataSet TempDataSet = ReturnDataSet(sqlString, sqlParams);

                // The SELECT always returns one row, so the error branch is only a guard. The
                // audit entry is written even when the count is 0.
                if (TempDataSet.Tables[0].Rows.Count != 0)
                {
                    LogAction(Username + ":WEB", "Delete", "Department", "Remove", "'" + Username + "' removed themselves from department '" + GetDepartmentName(Id.ToString()) + "'");
                    // This is the rows-changed value from the SELECT. For example, 1 gives true
                    // and 0 gives false.
                    return (Convert.ToInt32(TempDataSet.Tables[0].Rows[0].ItemArray[0]) == 0) ? false : true;
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_014);

                }
            }
            catch (Exception ex)
            {
                User u = (User)HttpContext.Current.Session["User"];
                LogAction(u.Username + ":WEB", "Error", "Department", "Remove", "User '" + u.Username + "' had the following error | " + ex.Message);
                ExceptionHandler eh = new ExceptionHandler();
                eh.Reason = ex.Message;
                throw;
            }

        }

        public bool Save()
        {
            try
            {
                // VALUES without a column list depends on DUserToDepartment having exactly two
                // columns, in the order UserId, then DepartmentId.
                string sqlString = "INSERT INTO DUserToDepartment VALUES (@UserId , @DepartmentId);SELECT @@rowcount AS 'RowsChanged';";

                SqlParameter[] sqlParams = new SqlParameter[2];
                sqlParams[0] = new SqlParameter("@UserId", SqlDbType.Int); sqlParams[0].Value = UserId;
                sqlParams[1] = new SqlParameter("@DepartmentId", SqlDbType.Int); sqlParams[1].Value = Id;

                DataSet TempDataSet = ReturnDataSet(sqlString, sqlParams);

                if (TempDataSet.Tables[0].Rows.Count != 0)
                {
                    LogAction(Username + ":WEB", "Insert", "Department", "Save", "'" + Username + "' added themselves to '" + GetDepartmentName(Id.ToString()) + "' department");
                    // As in Remove, the audit entry is written before the returned count is
                    // checked.
                    return (Convert.ToInt32(TempDataSet.Tables[0].Rows[0].ItemArray[0]) == 0) ? false : true;
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_015);

                }
            }
            catch (Exception ex)
            {
                User u = (User)HttpContext.Current.Session["User"];
                LogAction(u.Username + ":WEB", "Error", "Department", "Save", "User '" + u.Username + "' had the following error | " + ex.Message);
                ExceptionHandler eh = new ExceptionHandler();
                eh.Reason = ex.Message;
                throw;
            }
        }
        #endregion
    }
}
