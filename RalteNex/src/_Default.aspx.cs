/*
 * Handles sign-in for the directory: a Login control postback plus three page methods called from
 * script. The postback loads the user and permissions into session, checks remote access and the
 * account's date range, and picks the first page to open. CheckAutoCreditential and Checkpolicy
 * run the same lockout-then-credentials order and return short status strings. Changepassword
 * validates and stores a new password, returning numeric codes or HTML policy messages. Each
 * method catches its own exceptions and returns or shows the message text.
 */
using RalteNex;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RalteNex
{
    public partial class _Default : System.Web.UI.Page
    {
        /// <summary>
        /// Puts the cursor in the login control on every load, postbacks included.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            DefaultLogin.Focus();
        }

        /// <summary>
        /// Raised by the Login control. Setting e.Authenticated to true lets the control sign the
        /// user in and redirect to DestinationPageUrl. Any thrown exception is turned into
        /// FailureText by the catch.
        /// </summary>
        protected void DefaultLogin_Authenticate(object sender, AuthenticateEventArgs e)
        {
            #region Default Page Log In

            try
            {
                string username = ((Login)sender).UserName;
                string password = ((Login)sender).Password;

                Broker b = new Broker();
                // Broker.Login returns the User object that is later stored in session.
                // Permissions and dates are checked against it below.
                User u = b.Login(username, password);
                // The first Accept-Language entry is taken in upper case, for example "en-gb"
                // becomes "EN-GB". With no header, "EN-GB" is used.
                if (Request.UserLanguages != null)
                {
                    u.Language = Request.UserLanguages[0].ToUpper();
                }
                else
                {
                    u.Language = "EN-GB";
                }
                // This tests the page's security principal, not the User returned by Broker.Login.
                if (this.User != null)
                {
                    Permissions p = new Permissions();
                    // assign users permissions
                    Session["Permissions"] = (p.GetUserPermissions(u.UserId)) ? p : null;
                    if (Session["Permissions"] != null)
                    {
                        // Only a RemoteAccess value of exactly 2 may sign in here. Any other value
                        // fails with error_msg_017.
                        if (p.RemoteAccess == 2)
                        {
                            // The user goes into session before the date check, because the search
                            // and department pages read Session["User"].
                            Session["User"] = u;

                            // UserDateInRange checks the account's permitted date window by
                            // username. Outside it, sign-in is refused with no message set.
                            if (u.UserDateInRange(u.Username))
                            {
                                e.Authenticated = true;

                                #region Redirect the browser to the last used search profile
                                // A user's default search profile wins. Otherwise the first of
                                // their saved searches is used, and with none, or a null list,
                                // they land on the details page. For example, DefaultSearchId 0
                                // and searches [12, 15] give Searches.aspx?sid=12.
                                if (u.DefaultSearchId != 0)
                                {
                                    DefaultLogin.DestinationPageUrl = "~/OnlineDirectory/Searches.aspx?sid=" + u.DefaultSearchId;
                                }
                                else
                                {
                                    Search s = new Search();
                                    Search[] us = s.GetUserSearches(u.UserId);
                                    if (us != null)
                                    {
                                        if (us.Length > 0)
                                        {
                                            DefaultLogin.DestinationPageUrl = "~/OnlineDirectory/Searches.aspx?sid=" + us[0].Id;
                                        }
                                        else
                                        {
                                            DefaultLogin.DestinationPageUrl = "~/OnlineDirectory/Details.aspx";
                                        }
                                    }
                                    else
                                    {
                                        DefaultLogin.DestinationPageUrl = "~/OnlineDirectory/Details.aspx";
                                    }
                                }
                                #endregion
                            }
                            else
                            {
                                e.Authenticated = false;
                            }
                        }
                        else
                        {
                            e.Authenticated = false;
                            // The exception carries the localized message to the catch, which
                            // shows it as the login failure text.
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
                // Every failure path, including the deliberate throws above, ends here, so the
                // user sees the message and authentication is refused.
                DefaultLogin.FailureText = ex.Message;
                e.Authenticated = false;
            }
            #endregion

        }

        /// <summary>
        /// Checks credentials from script without signing in, returning "allow" or a message
        /// starting "Auto Login Failed: ". The lockout check comes before the credential check, so
        /// a locked account is refused without its password being tested.
        /// </summary>
        [System.Web.Services.WebMethod]
        public static string CheckAutoCreditential(string username, string password)
        {

            #region Auto Log In

            try
            {
                // One User instance serves the whole check. Its UserId is read for permissions
                // only after CheckCredentials has run on it.
                User u = new User();

                //We check if the user is not locked
                if (!u.IsTooManyAttempts(username))
                {
                    //Then check the credentials
                    if (u.CheckCredentials(username, password, true))
                    {
                        // The result of GetUserPermissions is not checked. RemoteAccess below is
                        // read from whatever it loaded.
                        Permissions p = new Permissions();
                        // assign users permissions
                        p.GetUserPermissions(u.UserId);
                        //Update failed login count
                        u.UpdateFailedLoginCount(username, true);

                        // Success requires RemoteAccess equal to 2 and a current date range. The
                        // failed-login count has already been updated as a success by this point.
                        if (p.RemoteAccess == 2)
                        {

                            // check for account expired
                            if (u.UserDateInRange(username))
                            {
                                return "allow";

                            }
                            else
                            {
                                // the user account has expired
                                return "Auto Login Failed: This user account expired ";
                            }
                        }
                        else
                        {
                            return "Auto Login Failed: " + Resources.LocalizedText.error_msg_017;
                        }

                    }
                    else
                    {

                        //Update failed login count
                        u.UpdateFailedLoginCount(username, false);

                        //We check if the user is not locked because he has just reached it.
                        if (u.IsTooManyAttempts(username))
                        {
                            // The failure was recorded just before, so a second lockout check
                            // catches the attempt that reaches the limit and reports the lockout
                            // message instead of bad credentials.
                            return "Auto Login Failed: " + Resources.LocalizedText.warning_msg_039;
                        }
                        else
                        {
                            return "Auto Login Failed: " + Resources.LocalizedText.error_msg_046;
                        }
                    }
                }
                // Reached only when the account was already locked before the credentials were
                // checked.
                return "Auto Login Failed: " + Resources.LocalizedText.warning_msg_039;
            }
            catch (Exception ex)
            {
                // Exceptions come back as text so the calling script always gets a string.
                return "Auto Login Failed: " + ex.Message;

            }
            #endregion
        }

        /// <summary>
        /// Tells the login script whether a password change is needed. "must" plus the minimum
        /// length means a forced change, and "yes" plus the minimum length means an optional
        /// change. "cannot" means the user may not change the password, and "locked" means too many
        /// attempts. "no" covers everything else, including bad credentials, no remote access and
        /// an out-of-range date. For example, "must8" means a change is required with a minimum
        /// length of 8.
        /// </summary>
        [System.Web.Services.WebMethod]
        public static string Checkpolicy(string username, string password)
        {
            try
            {
                // The date check runs on the fresh User before any credentials are tested. Its
                // result is only used inside the credential branch.
                User u = new User();
                //check for date for authenication to work
                bool expdate = u.UserDateInRange(username);
                Permissions p = new Permissions();
                // assign users permissions
                p.GetUserPermissions(u.UserId);

                // The policy is loaded up front, because its MinLength is appended to the "must"
                // and "yes" answers.
                Passwordpolicy pp = new Passwordpolicy();
                pp.GetPasswordPolicy();

                //We check if the user is not locked
                if (!u.IsTooManyAttempts(username))
                {
                    //Then check the credentials
                    if (u.CheckCredentials(username, password, false))
                    {
                        // As in sign-in, only a RemoteAccess value of 2 continues. Other values
                        // answer "no", the same as bad credentials.
                        if (p.RemoteAccess == 2)
                        {
                            if (expdate)
                            {
                                // A false result from CheckPasswordPolicy is what leads to the
                                // change prompts. A true result answers "no".
                                if (!u.CheckPasswordPolicy(u.UserId, username))
                                {
                                    if (!u.PwdCannotChangePassword)
                                    {
                                        // PwdMustChange separates a forced change from an optional
                                        // one. Both append MinLength so the dialog can show the
                                        // length rule.
                                        if (u.PwdMustChange)
                                        {
                                            //Display message to change password
                                            return "must" + pp.MinLength;
                                        }
                                        else
                                        {
                                            //U have the option to change password
                                            return "yes" + pp.MinLength;
                                        }
                                    }
                                    else
                                    {

                                        //Cannot change password/ you cannot log in
                                        return "cannot";
                                    }

                                }
                                else
                                {
                                    //User log in but password policy is OK
                                    return "no";
                                }
                            }
                            else
                            {
                                //login is not authorised during certain dates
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
                        //We check if the user is not locked because he has just reached it.
                        if (!u.IsTooManyAttempts(username))
                        {
                            // A wrong password that has not yet triggered lockout answers "no".
                            // CheckCredentials, called with false, has already counted it as a
                            // failed login.
                            return "no";
                        }
                        else
                        {
                            //Locked
                            return "locked";
                        }
                    }
                }
                else
                {
                    //locked
                    return "locked";
                }
            }
            catch (Exception ex)
            {
                // The raw exception message is returned. The caller sees it as a status that
                // matches none of the fixed answers.
                return ex.Message;
            }

        }

        /// <summary>
        /// Returns "1" when the current password is wrong, "2" when new and confirm differ, and "4"
        /// when the new password equals the old. It returns "3" when stored and "5" when storing
        /// fails. A complexity failure returns HTML paragraphs instead. Checks run in that order,
        /// and each stops at its first failure.
        /// </summary>
        [System.Web.Services.WebMethod]
        public static string Changepassword(string accname, string passwd, string newpasswd, string confnewpasswd)
        {
            try
            {
                // The result of UserDateInRange is kept but not used to block the change.
                User u = new User();
                //But first we check the Dates
                bool expdate = u.UserDateInRange(accname);
                // The current password must be right before any new-password rule is checked; a
                // wrong one counts as a failed attempt, and a locked account is refused.
                if (!u.IsTooManyAttempts(accname) && u.CheckCredentials(accname, passwd, false))
                {
                    // Both comparisons trim spaces, so "Secret1 " matches "Secret1".
                    // UpdateCredentials is still given newpasswd as typed.
                    if (newpasswd.ToString().Trim().Equals(confnewpasswd.ToString().Trim()))
                    {
                        if (passwd.ToString().Trim().Equals(newpasswd.ToString().Trim()))
                        {
                            //Password cannot be same as the old password
                            return "4";
                        }
                        else
                        {
                            Passwordpolicy pp = new Passwordpolicy();
                            pp.GetPasswordPolicy();
                            // CheckPasswordComplexity returns an integer code. Only its ranges and
                            // the values 45 and 50 are acted on here.
                            int i = pp.CheckPasswordComplexity(u.UserId, accname, newpasswd);
                            string strerr;
                            // Any code from 1 to 39 gives the full rule list built from the loaded
                            // policy. It always has the intro and minimum-length lines, plus one
                            // line per enabled rule, such as upper case, digits or not the user
                            // name.
                            if (i > 0 && i < 40)
                            {
                                strerr = "<p>" + Resources.LocalizedText.ppolicy_message_01 + "</p>";
                                strerr = strerr + "<p>" + Resources.LocalizedText.ppolicy_message_02 + " " + pp.MinLength + " " + Resources.LocalizedText.ppolicy_message_03 + "</p>";
                                if (pp.PwdUpperChar)
                                {
                                    strerr = strerr + "<p>" + Resources.LocalizedText.ppolicy_message_04 + "</p>";
                                }
                                if (pp.PwdLowerChar)
                                {
                                    strerr = strerr + "<p>" + Resources.LocalizedText.ppolicy_message_05 + "</p>";
                                }
                                if (pp.PwdNumericChar)
                                {
                                    strerr = strerr + "<p>" + Resources.LocalizedText.ppolicy_message_06 + "</p>";
                                }
                                if (pp.PwdNonAlphaChar)
                                {
                                    strerr = strerr + "<p>" + Resources.LocalizedText.ppolicy_message_07 + "</p>";
                                }
                                if (pp.PwdNotAccountName)
                                {
                                    strerr = strerr + "<p>" + Resources.LocalizedText.ppolicy_message_08 + "</p>";
                                }
                                if (pp.PwdNotUserName)
                                {
                                    strerr = strerr + "<p>" + Resources.LocalizedText.ppolicy_message_09 + "</p>";
                                }
                                return strerr;
                            }
                            else
                            {
                                // Code 45 returns message 11 and code 50 returns message 12. Every
                                // other code, 0 or 40 and above, goes on to store the password.
                                if (i == 45)
                                {
                                    strerr = "<p>" + Resources.LocalizedText.ppolicy_message_11 + "</p>";
                                    return strerr;
                                }
                                else
                                {
                                    if (i == 50)
                                    {
                                        strerr = "<p>" + Resources.LocalizedText.ppolicy_message_12 + "</p>";
                                        return strerr;
                                    }
                                    else
                                    {
                                        // UpdateCredentials receives the old password as well as
                                        // the new one, and its bool result picks "3" or "5".
                                        if (u.UpdateCredentials(accname, newpasswd, passwd))
                                        {
                                            //Password changed sucessfully
                                            return "3";
                                        }
                                        else
                                        {
                                            //Fail Updating Password
                                            return "5";
                                        }
                                    }

                                }
                            }
                        }
                    }
                    else
                    {
                        //New password and confirm password mismatch
                        return "2";
                    }
                }
                else
                {
                    //Login to admin failed because password supplied is not the same in the db
                    return "1";
                }
            }
            catch (Exception ex)
            {
                // As in the other page methods, any exception is returned as its message text
                // rather than a code.
                return ex.Message;
            }
        }
    }
}
