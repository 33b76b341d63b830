/*
 * Code-behind for the login page. The Login control's Authenticate handler runs Broker.Login for
 * the license and credential checks, loads permissions, stores the user and permissions in session
 * and chooses the landing page. Two static page methods answer AJAX calls from the change-password
 * dialog: Checkpolicy reports whether the account may or must change its password, and
 * Changepassword validates and saves a new one. Both methods return short status strings or error
 * text instead of throwing, and the client script has to tell these values apart.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Services;
namespace RalteNex
{
    public partial class login : System.Web.UI.Page
    {
       
        /// <summary>
        /// Sets focus to the login control on every page load, including postbacks.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
         
            DefaultLogin.Focus();
        }
         
        /// <summary>
        /// Any exception on this path, including Broker.Login's license and credential messages and
        /// the error_msg_017 throws below, ends in the catch. The catch shows the exception message
        /// as FailureText and leaves Authenticated false.
        /// </summary>
        protected void DefaultLogin_Authenticate(object sender, AuthenticateEventArgs e)
        {
            try
            {               

                // The sender is the Login control itself, so the submitted name and password are
                // read from it.
                String username = ((System.Web.UI.WebControls.Login)sender).UserName;
                String password = ((System.Web.UI.WebControls.Login)sender).Password;

                Broker brk = new Broker();

                User userObj = brk.Login(username, password);

                // An empty string is not null, so BuildUserMenu keeps the search box empty instead
                // of using its 'Global Search' default.
                userObj.GlobalSearch = "";

                //set the default language for the user
                if (Request.UserLanguages != null)
                {
                    // Only the first Accept-Language entry is used, upper-cased; for example,
                    // 'en-us' becomes 'EN-US'. An empty array would throw here and end in the
                    // catch.
                    userObj.Language = Request.UserLanguages[0].ToUpper();
                }
                else
                {
                    userObj.Language = "EN-GB";
                }

                if (this.User != null)
                {
                    //at this point we check if the user has the right to view the site and get their
                    // permission set

                    Permissions perms = new Permissions();                    

                    // Session holds the Permissions object only when GetUserPermissions returns
                    // true, and null otherwise; the next check turns null into error_msg_017.
                    Session["Permissions"] = perms.GetUserPermissions(userObj.UserId) == false ? null : perms;

                    if (Session["Permissions"] != null)
                    {
                        // Remote access must have the value 2; any other value is rejected with
                        // error_msg_017.
                        if (perms.RemoteAccess == 2)
                        {
                            // The user is stored in session before the date-range check, so the
                            // user object stays in session even when that check fails.
                            Session["User"] = userObj;

                            if (userObj.UserDateInRange(userObj.Username))
                            {

                                e.Authenticated = true;

                                // The landing page is chosen in this order: the user's
                                // DefaultSearchId when it is nonzero, then the first of the user's
                                // saved searches, then Details.aspx.
                                if (userObj.DefaultSearchId != 0)
                                {
                                    //send them to their default search
                                    DefaultLogin.DestinationPageUrl = "~/OnlineDirectory/Searches.aspx?sid=" + userObj.DefaultSearchId;
                                }
                                else
                                {
                                    Search sr = new Search();

                                    Search[] srArr = sr.GetUserSearches(userObj.UserId);

                                    if (srArr != null)
                                    {
                                        if (srArr.Length > 0)
                                        {
                                            //send them to the first search in their search list
                                            DefaultLogin.DestinationPageUrl = "~/OnlineDirectory/Searches.aspx?sid=" + srArr[0].Id;
                                        }
                                        else
                                        {
                                            //send them to their details
                                            DefaultLogin.DestinationPageUrl = "~/OnlineDirectory/Details.aspx";
                                        }
                                        
                                    }
                                    else
                                    {
                                        //send them to their details
                                        DefaultLogin.DestinationPageUrl = "~/OnlineDirectory/Details.aspx";
                                    }
                                }
                            }
                            else
                            {
                                // This path throws nothing, so FailureText keeps whatever the
                                // control already shows.
                                e.Authenticated = false;
                            }
                        }
                        else
                        {
                            e.Authenticated = false;
                            throw new Exception(Resources.LocalizedText.error_msg_017);
                        }

                    }
                    else
                    {
                        e.Authenticated = false;
                        throw new Exception(Resources.LocalizedText.error_msg_017);
                    }
                }
                else
                {
                    e.Authenticated = false;
                }
            }
            catch (Exception ex)
            {
                DefaultLogin.FailureText = ex.Message;
                e.Authenticated = false;
            }
        }


        // Check password policy for user name supplied
        [WebMethod]
        public static string Checkpolicy(string username, string password)
        {
            // Returns one status for the dialog. It returns 'locked' when there are too many
            // attempts, and 'no' for wrong credentials, no remote access, an account out of its
            // date range, or a true result from CheckPasswordPolicy. It returns 'cannot' when the
            // user may not change the password, and otherwise 'must' or 'yes' followed by the
            // minimum length, such as 'must8' when MinLength is 8. Any exception's message is
            // returned as the result.
            try
            {
                User newUser = new User();

                bool isAccountOK = newUser.UserDateInRange(username);

                // We need the permissions object for the remote access checkbox value
                Permissions newPermissions = new Permissions();
                newPermissions.GetUserPermissions(newUser.UserId);

                // We need the password policy retrieved to check the length of the new password
                Passwordpolicy pwdPolicy = new Passwordpolicy();
                pwdPolicy.GetPasswordPolicy();

                // Checking attempts first means CheckCredentials is never called for an account
                // that already reports too many attempts.
                if (newUser.IsTooManyAttempts(username) == false)
                {
                    // CheckCredentials() first checks if the account is locked as this method. Howeveer we still
                    // need to run this method, as we need to account for a locked account on the first logon attempt
                    if (newUser.CheckCredentials(username, password, false) == true) // Allways pass false (updateAttempt=false) because we need to check the policy first
                    {
                        if (newPermissions.RemoteAccess == 2)
                        {
                            if (isAccountOK == true)
                            {
                                // Set if the user must change there password, if they can change there password and the length of the new password
                                if (newUser.CheckPasswordPolicy(newUser.UserId, username) == false)
                                {
                                    if (newUser.PwdCannotChangePassword == false)
                                    {
                                        if (newUser.PwdMustChange == true)
                                        {
                                            // The minimum length is appended with no separator, so
                                            // the client has to strip the leading word to read the
                                            // number.
                                            return "must" + pwdPolicy.MinLength;
                                        }
                                        else
                                        {
                                            return "yes" + pwdPolicy.MinLength;
                                        }
                                    }
                                    else
                                    {
                                        return "cannot";
                                    }
                                }
                                else
                                {
                                    return "no";
                                }
                            }
                            else
                            {
                                return "no";
                            }
                        }
                        else
                        {
                            return "no";
                        }
                    }
                    else
                    {
                        // The attempt count is checked again after the failed credential check, so
                        // 'locked' is returned whenever IsTooManyAttempts reports true by that
                        // point.
                        if (newUser.IsTooManyAttempts(username) == false)
                        {
                            return "no";
                        }
                        else
                        {
                            return "locked";
                        }
                    }

                }
                else
                {
                    return "locked";
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /* Here we use webmethods to make AJAX calls pulling data from 
         * the page instead of the control modified for version 2.4 */

        [WebMethod]
        public static string Changepassword(string accname, string passwd, string newpasswd, string confnewpasswd)
        {
            // Returns numeric codes as strings: '1' for too many attempts or wrong credentials,
            // '2' when the new and confirmation passwords differ, '4' when the new password equals
            // the old one, '3' when saved, and '5' when UpdateCredentials fails. Policy failures
            // return HTML paragraphs instead, and exceptions return their message.
            try
            {

                User newUser = new User();

                bool isAccountOK = newUser.UserDateInRange(accname);

                // The && stops at a true IsTooManyAttempts result, so CheckCredentials is not
                // called once the account reports too many attempts.
                if (newUser.IsTooManyAttempts(accname) == false && newUser.CheckCredentials(accname, passwd, false) == true) // a wrong password counts as a failed attempt; a right one resets them
                {
                    // Only this comparison trims the values; newpasswd is checked and saved
                    // exactly as entered.
                    if (newpasswd.ToString().Trim().Equals(confnewpasswd.ToString().Trim()) == true)
                    {

                        if (passwd.ToString().Trim().Equals(newpasswd.ToString().Trim()) == true)
                        {
                            return "4";
                        }

                        Passwordpolicy ppolicy = new Passwordpolicy();
                        ppolicy.GetPasswordPolicy();

                        // Result bands: a value from 1 to 39 lists every active policy rule, 45
                        // and 50 each return one specific message, and anything else, such as 0 or
                        // 40, goes on to UpdateCredentials.
                        int checkResult = ppolicy.CheckPasswordComplexity(newUser.UserId, accname, newpasswd);

                        if (checkResult > 0 && checkResult < 40)
                        {
                            // The message states MinLength and then adds one paragraph for each
                            // character or name rule the policy enables.
                            string resultMsg = "<p>" + Resources.LocalizedText.ppolicy_message_01 + "</p>";
                            resultMsg = resultMsg + "<p>" + Resources.LocalizedText.ppolicy_message_02 + " " + ppolicy.MinLength + " " + Resources.LocalizedText.ppolicy_message_03 + "</p>";

                            if (ppolicy.PwdUpperChar)
                                resultMsg = resultMsg + "<p>" + Resources.LocalizedText.ppolicy_message_04 + "</p>";

                            if (ppolicy.PwdLowerChar)
                                resultMsg = resultMsg + "<p>" + Resources.LocalizedText.ppolicy_message_05 + "</p>";

                            if (ppolicy.PwdNumericChar)
                                resultMsg = resultMsg + "<p>" + Resources.LocalizedText.ppolicy_message_06 + "</p>";

                            if (ppolicy.PwdNonAlphaChar)
                                resultMsg = resultMsg + "<p>" + Resources.LocalizedText.ppolicy_message_07 + "</p>";

                            if (ppolicy.PwdNotAccountName)
                                resultMsg = resultMsg + "<p>" + Resources.LocalizedText.ppolicy_message_08 + "</p>";

                            if (ppolicy.PwdNotUserName)
                                resultMsg = resultMsg + "<p>" + Resources.LocalizedText.ppolicy_message_09 + "</p>";

                            return resultMsg;
                        }
                        else if (checkResult == 45)
                        {
                            string resultMsg = "<p>" + Resources.LocalizedText.ppolicy_message_11 + "</p>";
                            return resultMsg;
                        }
                        else if (checkResult == 50)
                        {
                            string resultMsg = "<p>" + Resources.LocalizedText.ppolicy_message_12 + "</p>";
                            return resultMsg;
                        }
                        else
                        {
                            // UpdateCredentials receives the account name, then the new password,
                            // then the old password.
                            if (newUser.UpdateCredentials(accname, newpasswd, passwd) == true)
                            {
                                return "3";
                            }
                            else
                            {
                                return "5";
                            }
                        }

                    }
                    else
                    {
                        return "2";
                    }
                }
                else
                {
                    return "1";
                }
            }

            catch (Exception vEx)
            {
                // Return the error
                return vEx.Message;
            }
        }
    }
}
