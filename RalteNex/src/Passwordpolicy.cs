/*
 * Loads a password policy from the DPasswordPolicy table into instance fields and checks a
 * proposed new password against it, returning a numeric result code. GetPasswordPolicy must run
 * first on the same instance, because CheckPasswordComplexity reads the length, history, age and
 * character-rule fields it fills. On a fresh instance those fields are zero and false, so no rule
 * can fail and the check returns 0. CheckPasswordComplexity applies the rules in a fixed order and
 * returns the code of the first one that fails. It calls checkPasswordHistory and
 * checkPasswordMinimumAge for the two rules that need stored data. Each of the four methods logs
 * any exception through LogAction and rethrows it.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

using SOLLETIX.Crypto;
using Resources;

namespace RalteNex
{
    /// <summary>
    /// The eleven fields below are the only instance state; GetPasswordPolicy writes them and
    /// CheckPasswordComplexity reads them, so both calls must be made on the same instance.
    /// </summary>
    public class Passwordpolicy : Broker
    {

        int Id;
        int MinimumLength;
        int History;
        int MinimumAge;
        int MaximumAge;
        bool UpperChar;
        bool LowerChar;
        bool NumericChar;
        bool NonAlphaChar;
        bool NotAccountName;
        bool NotUserName;

        public int PolicyId
        {
            get { return Id; }
            set { Id = value; }
        }

        public int MinLength
        {
            get { return MinimumLength; }
            set { MinimumLength = value; }
        }

        public int PasswordHistory
        {
            get { return History; }
            set { History = value; }
        }

        public int MinAge
        {
            get { return MinimumAge; }
            set { MinimumAge = value; }
        }

        public int MaxAge
        {
            get { return MaximumAge; }
            set { MaximumAge = value; }
        }

        public bool PwdUpperChar
        {
            get { return UpperChar; }
            set { UpperChar = value; }
        }
        public bool PwdLowerChar
        {
            get { return LowerChar; }
            set { LowerChar = value; }
        }
        public bool PwdNumericChar
        {
            get { return NumericChar; }
            set { NumericChar = value; }
        }
        public bool PwdNonAlphaChar
        {
            get { return NonAlphaChar; }
            set { NonAlphaChar = value; }
        }
        public bool PwdNotAccountName
        {
            get { return NotAccountName; }
            set { NotAccountName = value; }
        }
        public bool PwdNotUserName
        {
            get { return NotUserName; }
            set { NotUserName = value; }
        }

        public bool GetPasswordPolicy()
        {
            try
            {
                // Columns are read by position below, so the order in this SELECT must match the
                // indexes 0 to 10 used when copying into the properties.
                string cmdText = @"SELECT Id,MinimumLength,History,MinimumAge,MaximumAge
	                              ,UpperChar
	                              ,LowerChar
                                  ,NumericChar
                                  ,NonAlphaChar
                                  ,NotAccountName
                                  ,NotUserName
                              FROM DPasswordPolicy";

                DataSet ds = ReturnDataSet(cmdText);
                // Only the first returned row is used; an empty table falls through to the
                // localized error, which the catch logs and rethrows.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    DataRow dr = ds.Tables[0].Rows[0];
                    // The direct casts need non-null SQL int and bit values; a DBNull column
                    // throws InvalidCastException, which is logged and rethrown like any other
                    // failure.
                    PolicyId = (int)dr.ItemArray.GetValue(0);
                    MinLength = (int)dr.ItemArray.GetValue(1);
                    PasswordHistory = (int)dr.ItemArray.GetValue(2);
                    MinAge = (int)dr.ItemArray.GetValue(3);
                    MaxAge = (int)dr.ItemArray.GetValue(4);
                    PwdUpperChar = (bool)dr.ItemArray.GetValue(5);
                    PwdLowerChar = (bool)dr.ItemArray.GetValue(6);
                    PwdNumericChar = (bool)dr.ItemArray.GetValue(7);
                    PwdNonAlphaChar = (bool)dr.ItemArray.GetValue(8);
                    PwdNotAccountName = (bool)dr.ItemArray.GetValue(9);
                    PwdNotUserName = (bool)dr.ItemArray.GetValue(10);                    
                    return true;
                }
                else
                {
                    throw new Exception(LocalizedText.error_msg_047);
                }
            }
            catch (Exception Err)
            {
                // The log entry takes its user name from the User object stored in the web session
                // under "User", so this path depends on a current HTTP request with that session
                // entry.
                User user = (User)HttpContext.Current.Session["User"];
                LogAction(user.Username + ":WEB", "Error", "PasswordPolicy", "GetPasswordPolicy", "User '" + user.Username + "' had the following error | " + Err.Message);
                ExceptionHandler objExceptionHandler = new ExceptionHandler();
                objExceptionHandler.Reason = Err.Message;
                throw;
            }
        }

        /// <summary>
        /// Returns 0 when the password passes every enabled rule, otherwise the code of the first
        /// failing rule: 21 too short, 25 no uppercase, 26 no lowercase, 27 no digit, 28 no
        /// non-alphanumeric, 29 contains the account name, 30 contains the display name, 50 found
        /// in history, 45 changed too recently.
        /// </summary>
        public int CheckPasswordComplexity(int userid, string username, string newpassword)
        {
            try
            {
                // Length is checked before anything else, so a too-short password returns 21
                // without building the user or touching the database. Example: MinimumLength 8 and
                // "abc1234" (7 characters) gives 21.
                if (newpassword.Length >= MinimumLength)
                {
                    // The User built here supplies DisplayName and PwdMustChange to the later
                    // rules; UserDateInRange is called with the account name before either is
                    // read.
                    User user = new User();
                    user.UserId = userid;
                    user.UserDateInRange(username);

                    Regex exp;

                    //create regular expression for password policy
                    if (PwdUpperChar)
                    {
                        // The lookahead succeeds at any position with an ASCII A to Z somewhere
                        // after it, so IsMatch is true as soon as one such letter exists; accented
                        // capitals do not count.
                        exp = new Regex("(?=.*[A-Z])");                        
                        if (!exp.IsMatch(newpassword))
                        {
                            return 25;
                        }
                    }

                    if (PwdLowerChar)
                    {
                        exp = new Regex("(?=.*[a-z])");
                        if (!exp.IsMatch(newpassword))
                        {
                            return 26;
                        }
                    }

                    if (PwdNumericChar)
                    {
                        // In .NET, \d matches any Unicode decimal digit, not only 0 to 9.
                        exp = new Regex(@"(?=.*\d)");
                        if (!exp.IsMatch(newpassword))
                        {
                            return 27;
                        }
                    }

                    if (PwdNonAlphaChar)
                    {
                        char[] charArray = new char[newpassword.Length];
                        charArray = newpassword.ToCharArray();
                        int count = 0;
                        // Counts characters that Char.IsLetter or Char.IsNumber accept; the
                        // password fails only when every character was counted. Example: "abc123"
                        // counts 6 of 6 and returns 28, while "abc12!" counts 5 of 6 and passes.
                        // An empty password, possible when MinimumLength is 0, counts 0 of 0 and
                        // returns 28.
                        for (int i = 0; i < newpassword.Length; i++)
                        {
                            if (Char.IsLetter(charArray[i]) == true || Char.IsNumber(charArray[i]) == true)
                            {
                                count++;
                            }
                        }
                        if (count == newpassword.Length)
                        {
                            return 28;
                        }
                    }

                    if (PwdNotAccountName)
                    {
                        // Both sides are lowered so the match ignores case: with username "admin",
                        // "MyAdmin99!" returns 29.
                        if (newpassword.ToLower().Contains(username.ToLower()))
                        {
                            return 29;
                        }
                    }

                    if (PwdNotUserName)
                    {
                        // This rule compares against the User's DisplayName rather than the
                        // account name passed in.
                        if (newpassword.ToLower().Contains(user.DisplayName.ToLower()))
                        {
                            return 30;
                        }
                    }

                    // PasswordHistory is the number of most recent stored passwords to compare
                    // against; 0 turns the rule off.
                    if (PasswordHistory > 0)
                    {
                        //check if Password in History table. If found, then return an error messsage to the user.
                        if (checkPasswordHistory(userid, PasswordHistory, newpassword) == false)
                        {
                            return 50;
                        }
                    }                    

                    // The minimum-age rule is skipped when the policy age is 0 or the user is
                    // flagged to change the password, so a forced change is never blocked by age.
                    if (MinAge != 0 && user.PwdMustChange == false)
                    {
                        //check if user has chnaged password in the last minimum days allowed by policy.
                        if (checkPasswordMinimumAge(userid) == false)
                        {
                            return 45;
                        }
                    }                    
                }
                else
                {
                    return 21;
                }

                return 0;
            }
            catch (Exception Err)
            {
                LogAction(username + ":WEB", "Error", "PasswordPolicy", "CheckPasswordComplexity", "User '" + username + "' had the following error | " + Err.Message);
                ExceptionHandler objExceptionHandler = new ExceptionHandler();
                objExceptionHandler.Reason = Err.Message;
                throw;
            }
        }

        /// <summary>
        /// Returns true when the new password is not among the newest passwordhisotry entries
        /// stored for the user, false when it is; no stored rows at all count as not found.
        /// </summary>
        public bool checkPasswordHistory(int userid, int passwordhisotry, string newpassword)
        {
            try
            {
                // Sorting newest first lets the loop stop after passwordhisotry rows, so older
                // entries beyond the limit are ignored.
                string cmdText = @"SELECT Data FROM DPasswordHistory WHERE 
                            UserId = @userid ORDER BY TimeAdded DESC";

                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@userid", SqlDbType.Int); parms[0].Value = userid;

                DataSet ds = ReturnDataSet(cmdText, parms);
                if (ds.Tables[0].Rows.Count > 0)
                {
                    // Reuse is detected by comparing Base64 text, so a match is found only when
                    // the stored Data came from the same UTF-16 bytes, ENC_PASSWORD and ENC_SALT,
                    // and the encryption gives the identical string for the same input.
                    byte[] passwordBytes = System.Text.Encoding.Unicode.GetBytes(newpassword);
                    TripleDesCypherSHA1 cypherSHA1 = new TripleDesCypherSHA1();
                    string encryptedData = cypherSHA1.EncryptBytesToBase64String(passwordBytes, ENC_PASSWORD, ENC_SALT);

                    string dbPassword = "";

                    // Stops at whichever is smaller, the rows returned or the policy's history
                    // count. Example: history 3 with 5 stored rows compares only the 3 newest.
                    for (int i = 0; i < ds.Tables[0].Rows.Count && i < passwordhisotry; i++)
                    {
                        DataRow dr = (DataRow)ds.Tables[0].Rows[i];
                        dbPassword = dr.ItemArray.GetValue(0).ToString();

                        if (dbPassword == encryptedData)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception Err)
            {
                // Logs with the numeric user id, since this method receives no user name.
                LogAction(userid + ":WEB", "Error", "PasswordPolicy", "checkPasswordHistory", "User '" + userid + "' had the following error | " + Err.Message);
                ExceptionHandler objExceptionHandler = new ExceptionHandler();
                objExceptionHandler.Reason = Err.Message;
                throw;
            }
        }

        /// <summary>
        /// Returns true when the user's credentials were last modified at least MinimumAge days
        /// ago, so a change is allowed now; false means the change comes too soon.
        /// </summary>
        public bool checkPasswordMinimumAge(int userid)
        {
            try
            {

                // MinimumAge is read from the table here, not from the MinAge property. Example:
                // MinimumAge 2 with LastModified three days ago makes now minus 2 days later than
                // LastModified, so COUNT is 1 and the method returns true; LastModified yesterday
                // gives 0 and false. With no credentials row the comparison is against NULL, which
                // is never true, so the count is 0.
                string cmdText = @"SELECT COUNT (*) FROM DPasswordPolicy AS Dpp 
                                WHERE Dpp.MinimumAge <> 0 AND DATEADD(day,-Dpp.MinimumAge,GETDATE()) >=
                               (SELECT Duc.LastModified FROM DUserCredentials AS Duc 
                               WHERE Duc.UserId = (SELECT Id FROM DUser WHERE 
                               Id = @UserId))";

                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@UserId", SqlDbType.Int); parms[0].Value = userid;

                int count;
                DataSet ds = ReturnDataSet(cmdText, parms);
                if (ds.Tables[0].Rows.Count > 0)
                {
                    DataRow dr = ds.Tables[0].Rows[0];
                    count = 0;
                    // COUNT(*) comes back as a SQL int, so it is cast straight to int.
                    count = (int)dr.ItemArray.GetValue(0);
                    if (count > 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }                    
                }
                else
                {
                    ds.Dispose();
                    throw new Exception(LocalizedText.error_msg_047);
                }
                
            }
            catch (Exception Err)
            {
                User user = (User)HttpContext.Current.Session["User"];
                LogAction(user.Username + ":WEB", "Error", "PasswordPolicy", "checkPasswordMinimumAge", "User '" + user.Username + "' had the following error | " + Err.Message);
                ExceptionHandler objExceptionHandler = new ExceptionHandler();
                objExceptionHandler.Reason = Err.Message;
                throw;
            }
        }
    }

}
