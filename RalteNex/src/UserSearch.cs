/*
 * Stores, lists, counts, renders and deletes one user's links to other users in the DRelatedUser
 * table. Relationships inherits from User, so UserId, Username, DisplayName, JobFunction, GetUser,
 * ReturnDataSet and LogAction all come from the base class. Each instance stands for one link: the
 * inherited UserId is the owner and RelationId is the other user, and Save and Remove need both
 * set beforehand. ConstructHTML overwrites UserId with RelationId, so on a shared instance it
 * should run after any Save or Remove. Every catch block logs the error under the session user;
 * all of them rethrow except the one in GetRelationshipsList, which returns null.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Resources;
using RalteNex.Classes;
using SOLLETIX.Crypto;
using RalteNex;

namespace RalteNex
{
    public class UserSearch
    {
       public int SearchId;
       public string[] Queries;
       public string[] Columns;
       public string ColumnNames;
       public int Paging;
       public int PageNumber;
    }

    public class Relationships : RalteNex.User
    {
        /// <summary>
        /// Backing field for RelationId. In GetRelationshipsList and CountRelationships the
        /// parameter Id hides this field, so those methods read the argument, not the stored
        /// relation.
        /// </summary>
        private int Id;
        public int RelationId { get { return Id; } set { Id = value; } }

        /// <summary>
        /// Returns the users linked to the owner Id, filling JobFunction, UserId, FirstName,
        /// Surname and DisplayName from the joined tables.
        /// </summary>
        public User[] GetRelationshipsList(int Id)
        {
            try
            {
                RalteNex.Permissions Permissions = new RalteNex.Permissions();

                RalteNex.Search Search = new RalteNex.Search();
                Search.UserId = Id;

                string[] Queries = new string[1];
                Queries[0] = "";

                string[] Prefix = new string[1];
                Prefix[0] = "DisplayName";


                RalteNex.Classes.SearchAttribute[] Attributes = new RalteNex.Classes.SearchAttribute[1];
                RalteNex.Classes.SearchAttribute Attribute = new RalteNex.Classes.SearchAttribute();
                Attribute.ColumnName = "DisplayName";
                Attribute.Composite = false;
                Attributes[0] = Attribute;

                string Query = Search.BuildSearchQuery(Queries, Prefix, "DisplayName", Attributes, "");

               Query = "Select Distinct UserId from (" + Query + ") as Results";

                // The subquery picks each RelatedUserId whose owner row has Id = @Id, and the join
                // to DUser supplies DisplayName. Column order matters because the loop below reads
                // the values by position 0 to 4.
                string sqlString = "SELECT dsfd.JobFunction, dsfd.UserId, dsfd.Forename, dsfd.Surname, u.DisplayName\r\n                                FROM DSearchableFieldData AS dsfd INNER JOIN\r\n                                    DUser AS u ON u.Id = dsfd.UserId\r\n                                WHERE dsfd.UserId IN ( SELECT dru.RelatedUserId FROM DUser AS du INNER JOIN DRelatedUser AS dru ON dru.UserId = du.Id WHERE du.Id = @Id )";

                SqlParameter[] _params = new SqlParameter[1];
                _params[0] = new SqlParameter("@Id", SqlDbType.Int);
                _params[0].Value = Id;

                DataSet Results = ReturnDataSet(sqlString, _params);

                if (Results.Tables[0].Rows.Count > 0)
                {
                    User[] userSearch = new User[Results.Tables[0].Rows.Count];

                    for (int i = 0; i < Results.Tables[0].Rows.Count; i++)
                    {
                        DataRow result = Results.Tables[0].Rows[i];
                        User user = new User();
                        // ToString on a DBNull value gives an empty string, so a missing name
                        // becomes "" rather than failing; the UserId comes from the join key and
                        // is never null here.
                        user.JobFunction = result.ItemArray.GetValue(0).ToString();
                        user.UserId = Convert.ToInt32(result.ItemArray.GetValue(1));
                        user.FirstName = result.ItemArray.GetValue(2).ToString();
                        user.Surname = result.ItemArray.GetValue(3).ToString();
                        user.DisplayName = result.ItemArray.GetValue(4).ToString();

                        userSearch[i] = user;
                    }

                    return userSearch;
                }
                else
                {
                    // An empty result gives null, not an empty array, so callers must test for
                    // null.
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Log the error
                RalteNex.User CurrentUser = (RalteNex.User)HttpContext.Current.Session["User"];
                // The handler assumes Session["User"] holds the signed-in User; its Username tags
                // the log entry.
                LogAction(CurrentUser.Username + ":WEB", "Error", "Relationships", "GetRelationshipsList", "User '" + CurrentUser.Username + "' had the following error | " + ex.Message);
                RalteNex.ExceptionHandler eh = new RalteNex.ExceptionHandler();
                eh.Reason = ex.Message;
                // The error is logged and swallowed, so for the caller a failure looks the same as
                // having no relationships.
                return null;
            }
        }

        /// <summary>
        /// Counts the related users of owner Id, skipping those marked ex-directory.
        /// </summary>
        public int CountRelationships(int Id)
        {
            try
            {
                RalteNex.Permissions Permissions = new RalteNex.Permissions();

                RalteNex.Search Search = new RalteNex.Search();
                Search.UserId = Id;

                string[] Queries = new string[1];
                Queries[0] = "";

                string[] Prefix = new string[1];
                Prefix[0] = "DisplayName";


                RalteNex.Classes.SearchAttribute[] Attributes = new RalteNex.Classes.SearchAttribute[1];
                RalteNex.Classes.SearchAttribute Attribute = new RalteNex.Classes.SearchAttribute();
                Attribute.ColumnName = "DisplayName";
                Attribute.Composite = false;
                Attributes[0] = Attribute;

                string Query = Search.BuildSearchQuery(Queries, Prefix, "DisplayName", Attributes, "");

                Query = "Select Distinct UserId from (" + Query + ") as Results";

                // The condition ExDirectory <> 'true' also drops rows where ExDirectory is NULL,
                // because a comparison with NULL is not true in SQL. For example, three related
                // users with values 'true', 'false' and NULL give a count of 1.
                string sqlString = "SELECT Count(dsfd.UserId)\r\n                                FROM DSearchableFieldData AS dsfd INNER JOIN\r\n                                    DUser AS u ON u.Id = dsfd.UserId\r\n                                WHERE (u.ExDirectory <> 'true') AND dsfd.UserId IN ( SELECT dru.RelatedUserId FROM DUser AS du INNER JOIN DRelatedUser AS dru ON dru.UserId = du.Id WHERE du.Id = @Id )";

                SqlParameter[] _params = new SqlParameter[1];
                _params[0] = new SqlParameter("@Id", SqlDbType.Int);
                _params[0].Value = Id;

                DataSet Results = ReturnDataSet(sqlString, _params);

                // SELECT COUNT always returns one row, so this branch normally runs and yields 0
                // when nothing matches.
                if (Results.Tables[0].Rows.Count > 0)
                {
                    DataRow result = Results.Tables[0].Rows[0];
                    return Convert.ToInt32(result.ItemArray.GetValue(0));
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // Log the error
                RalteNex.User CurrentUser = (RalteNex.User)HttpContext.Current.Session["User"];
                LogAction(CurrentUser.Username + ":WEB", "Error", "Relationships", "CountRelationships", "User '" + CurrentUser.Username + "' had the following error | " + ex.Message);
                RalteNex.ExceptionHandler eh = new RalteNex.ExceptionHandler();
                eh.Reason = ex.Message;

                // Unlike the list method, errors here reach the caller after logging.
                throw;
            }
        }

        /// <summary>
        /// Finds users the owner could link to next. It uses the inherited UserId as the owner, not
        /// a parameter, so UserId must be set before the call.
        /// </summary>
        public User[] GetAvailableRelationshipsList(string RelationQuery)
        {
            try
            {
                RalteNex.Permissions Permissions = new RalteNex.Permissions();

                RalteNex.Search Search = new RalteNex.Search();
                Search.UserId = UserId;

                string[] Queries = new string[1];
                Queries[0] = RelationQuery;

                string[] Prefix = new string[1];
                Prefix[0] = "DisplayName";


                // Two attributes are passed so that the generated search covers both DisplayName
                // and JobFunction.
                RalteNex.Classes.SearchAttribute[] Attributes = new RalteNex.Classes.SearchAttribute[2];

                RalteNex.Classes.SearchAttribute Attribute = new RalteNex.Classes.SearchAttribute();
                Attribute.ColumnName = "DisplayName";
                Attribute.Composite = false;
                Attributes[0] = Attribute;

                RalteNex.Classes.SearchAttribute Attribute2 = new RalteNex.Classes.SearchAttribute();
                Attribute2.ColumnName = "JobFunction";
                Attribute2.Composite = false;
                Attributes[1] = Attribute2;

                // The generated query becomes a derived table, so it must expose UserId,
                // JobFunction and DisplayName columns for the outer SELECT to work.
                string Query = Search.BuildSearchQuery(Queries, Prefix, "DisplayName", Attributes, "");

                // The outer filter removes users already linked to the owner and the owner
                // themself, and keeps display names that start with the query. For example,
                // RelationQuery "Jo" becomes LIKE 'Jo%', which matches "John" and "Jo". Any % or _
                // typed by the user still acts as a LIKE wildcard.
                string sqlString = "Select Distinct UserId, JobFunction, DisplayName from (" + Query + ") as Results" +
                    " WHERE UserId not in (Select RelatedUserId from DRelatedUser where UserId = @Id)" +
                    " AND UserId <> @Id" + 
                    " AND DisplayName like @RelationQuery + '%'";

                SqlParameter[] _params = new SqlParameter[2];
                _params[0] = new SqlParameter("@Id", SqlDbType.Int);
                _params[0].Value = UserId;
                _params[1] = new SqlParameter("@RelationQuery", SqlDbType.NVarChar);
                // A null query becomes "", so the pattern is '%' and every non-null display name
                // passes this filter.
                _params[1].Value = RelationQuery ?? "";

                DataSet Results = ReturnDataSet(sqlString, _params);

                if (Results.Tables[0].Rows.Count > 0)
                {
                    User[] userSearch = new User[Results.Tables[0].Rows.Count];

                    for (int i = 0; i < Results.Tables[0].Rows.Count; i++)
                    {
                        DataRow result = Results.Tables[0].Rows[i];
                        User user = new User();
                        user.UserId = Convert.ToInt32(result.ItemArray.GetValue(0));
                        user.JobFunction = result.ItemArray.GetValue(1).ToString();
                        user.DisplayName = result.ItemArray.GetValue(2).ToString();
                        
                        userSearch[i] = user;
                    }

                    return userSearch;
                }
                else
                {
                    // No match is reported as an exception with a localized message. The catch
                    // below logs it and rethrows it, so callers get an error, not an empty array.
                    throw new Exception(Resources.LocalizedText.error_msg_021);
                }
            }
            catch (Exception ex)
            {
                // Log the error
                RalteNex.User CurrentUser = (RalteNex.User)HttpContext.Current.Session["User"];
                LogAction(CurrentUser.Username + ":WEB", "Error", "Relationships", "GetAvailableRelationshipsList", "User '" + CurrentUser.Username + "' had the following error | " + ex.Message);
                RalteNex.ExceptionHandler eh = new RalteNex.ExceptionHandler();
                eh.Reason = ex.Message;

                throw;
            }
        }

        public Boolean Save()
        {
            try
            {
                string strSql = "INSERT INTO DRelatedUser (RelatedUserId, UserId) VALUES (" + RelationId + "," + UserId + ");" +
                    "SELECT ID FROM DRelatedUser WHERE ID = @@identity";

                DataSet Results = ReturnDataSet(strSql);

                if (Results.Tables[0].Rows.Count > 0)
                {
                    // A nonzero ID means the insert produced a row. The related user is then
                    // loaded only so that the audit log can name them.
                    if (Convert.ToInt32(Results.Tables[0].Rows[0].ItemArray[0]) != 0)
                    {
                        User relatedUser = new User();
                        relatedUser.UserId = RelationId;
                        relatedUser.GetUser();

                        LogAction(Username + ":WEB", "Insert", "Relationships", "Save", "'" + Username + "' added a relationship to '" + relatedUser.DisplayName + "'");

                        return true;
                    }
                    else
                    {
                        // Both failure branches throw the same localized message, which the catch
                        // logs and rethrows.
                        throw new Exception(Resources.LocalizedText.error_msg_022);
                    }
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_022);
                }                
            }
            catch (Exception ex)
            {
                // Log the error
                RalteNex.User CurrentUser = (RalteNex.User)HttpContext.Current.Session["User"];
                LogAction(CurrentUser.Username + ":WEB", "Error", "Relationships", "Save", "User '" + CurrentUser.Username + "' had the following error | " + ex.Message);
                RalteNex.ExceptionHandler eh = new RalteNex.ExceptionHandler();
                eh.Reason = ex.Message;

                throw;
            }
        }

        public string ConstructHTML()
        {            
            // Defaults to edit mode, so the output includes the remove icon.
            return ConstructHTML(false);
        }

        public string ConstructHTML(bool ViewMode)
        {
            try
            {
                // Copies RelationId into UserId so that GetUser loads the related user's details
                // into this instance. The owner's id is lost after this, so later Save or Remove
                // calls on the same object would act for the related user.
                UserId = RelationId;

                if (GetUser())
                {
                    string RemoveHTML = "";

                    // View mode leaves the third cell empty; otherwise the icon calls the
                    // client-side RemoveRelation with the related user's id.
                    if (!ViewMode)
                    {
                        RemoveHTML = "<img class='remove tip' src='../images/remove.gif' rel='Remove' onclick='RemoveRelation(" + UserId.ToString() + ")' />";
                    }

                    // DisplayName and JobFunction are HTML-encoded before being inserted, while
                    // UserId is an int and goes in as digits. For UserId 42 the wrapper gets id
                    // "Relation42", and the links point to Details.aspx?vid=42 and
                    // ImageGenerator.aspx?UserId=42.
                    return "<div class='Relation' id='Relation" + UserId + "'>\r\n" +
                            "                            <table border='0'>\r\n" +
                            "                                <tr>\r\n" +
                            "                                    <td rowspan='2' width='30px' ><a href='Details.aspx?vid=" + UserId + "'><img class='SearchImage' src='ImageGenerator.aspx?UserId=" + UserId + "' width='50px' height='50px'></a></td>\r\n" +
                            "                                    <td width='100%'>" + HttpUtility.HtmlEncode(DisplayName) + "</td>\r\n" +
                            "                                    <td width='18px'>" + RemoveHTML + "</td>\r\n" +
                            "                                </tr>\r\n" +
                            "                                <tr>\r\n" +
                            "                                    <td colspan='3'>" + HttpUtility.HtmlEncode(JobFunction) + "</td>\r\n" +
                            "                                </tr>\r\n" +
                            "                            </table>\r\n" +
                            "                        </div>";
                }
                else
                {
                    // GetUser returning false, such as for an unknown RelationId, ends in this
                    // localized error.
                    throw new Exception(Resources.LocalizedText.error_msg_023);
                }
            }
            catch (Exception ex)
            {
                // Log the error
                RalteNex.User CurrentUser = (RalteNex.User)HttpContext.Current.Session["User"];
                LogAction(CurrentUser.Username + ":WEB", "Error", "Relationships", "ConstructHTML", "User '" + CurrentUser.Username + "' had the following error | " + ex.Message);
                RalteNex.ExceptionHandler eh = new RalteNex.ExceptionHandler();
                eh.Reason = ex.Message;

                throw;
            }
        }

        public Boolean Remove()
        {
            try
            {
                string strQuery = "DELETE FROM DRelatedUser WHERE RelatedUserId = @RelationId AND UserId = @UserId;" +
                    "SELECT @@rowcount AS 'RowsChanged';";

                SqlParameter[] _params = new SqlParameter[2];
                _params[0] = new SqlParameter("@RelationId", SqlDbType.Int);
                _params[0].Value = RelationId;
                _params[1] = new SqlParameter("@UserId", SqlDbType.Int);
                _params[1].Value = UserId;

                DataSet Results = ReturnDataSet(strQuery, _params);

                if (Results.Tables[0].Rows.Count > 0)
                {
                    // A count of 0 means no such link existed, which is treated as a failure with
                    // a localized message. A count above 0 loads the related user for the audit
                    // entry.
                    if (Convert.ToInt32(Results.Tables[0].Rows[0].ItemArray[0]) != 0)
                    {
                        User relatedUser = new User();
                        relatedUser.UserId = RelationId;
                        relatedUser.GetUser();

                        // The log uses the instance's inherited Username, while error logs use the
                        // session user instead.
                        LogAction(Username + ":WEB", "Delete", "Relationships", "Remove", "'" + Username + "' removed relationship to '" + relatedUser.DisplayName + "'");

                        return true;
                    }
                    else
                    {
                        throw new Exception(Resources.LocalizedText.error_msg_024);
                    }
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_024);
                }
            }
            catch (Exception ex)
            {
                // Log the error
                RalteNex.User CurrentUser = (RalteNex.User)HttpContext.Current.Session["User"];
                LogAction(CurrentUser.Username + ":WEB", "Error", "Relationships", "Remove", "User '" + CurrentUser.Username + "' had the following error | " + ex.Message);
                RalteNex.ExceptionHandler eh = new RalteNex.ExceptionHandler();
                eh.Reason = ex.Message;

                throw;
            }
        }
    }
}
