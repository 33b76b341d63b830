/*
 * Loads, checks and updates one user's sign-in state through parameterised SQL run by the
 * inherited ReturnDataSet, and keeps the results in this object's fields. A login flow can check
 * attempts with IsTooManyAttempts, verify the password with CheckCredentials, which updates the
 * failed-login count, then call UserDateInRange, which loads the password flags that
 * CheckPasswordPolicy and IspasswordExpired read later. UpdateCredentials writes a new password in
 * the same encrypted form that CheckCredentials compares against, and records the old one in the
 * password history. GetSqlLocale, GetJavascriptDateFormat and ChangeDateSeparator turn the
 * Language string into date codes, patterns and separators. Most methods log a failure with
 * LogAction and rethrow it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SOLLETIX.Crypto;
using System.IO;
using System.Text;
using System.Globalization;

namespace RalteNex
{
	/// <summary>
	/// Summary description for User.
	/// </summary>
	public class User:Broker
	{
		#region Private Attributes

		private int			Id	;
		private string		Name	;
		private string		AccountName	;
		private string		AccountPassword	;
		/// <summary>
		/// SearchMode and ViewMode start false until a caller sets them.
		/// </summary>
		private bool		Search = false;
		private bool		View = false;
		private string		Job_Function	;
		private string		UserSurname;
		private string		UserFirstName;
		/// <summary>
		/// Stays 0 until a caller sets ViewId.
		/// </summary>
		private int			UserViewId = 0;
		private DateTime	_StartDate;
		private DateTime	_EndDate;
		private string		UserGlobalSearch = null;
		private int			_DefaultSearchId = 0;
        private string      _Language;
        private int         PasswordPolicy = 0;
        /// <summary>
        /// Defaults to true, so IspasswordExpired reports no expiry until UserDateInRange has
        /// loaded the real flag from DUser.
        /// </summary>
        private bool        PasswordNeverExpires = true;
        private bool        CannotChangePassword = false;
        /// <summary>
        /// Loaded by UserDateInRange; UpdateCredentials clears it after a successful password
        /// change, and CheckPasswordPolicy returns false while it is set.
        /// </summary>
        private bool        PasswordMustChange = false;
        private string      SortCol;
        private string      SortDir;
        #endregion

		#region Public Properties

		public int UserId 
		{
			set{Id = value;}
			get{return Id;}
		}

		public string DisplayName 
		{
			set{Name = value;}
			get{return Name;}
		}

		public string Username
		{
			set{AccountName = value;}
			get{return AccountName;}
		}	

		/// <summary>
		/// After CheckCredentials this holds the stored encrypted value read from DUsercredentials,
		/// not the plain text that was passed in.
		/// </summary>
		public string Password
		{
			set{ AccountPassword = value;}
			get{return AccountPassword;}
		}

		public string JobFunction
		{
			set{Job_Function = value;}
			get{return Job_Function;}
		}

		public string Surname
		{
			set{UserSurname = value;}
			get{return UserSurname;}
		}

		public string FirstName
		{
			set{UserFirstName = value;}
			get{return UserFirstName;}
		}

		public bool SearchMode
		{
			set{Search = value;}
			get{return Search;}
		}

		public bool ViewMode
		{
			set{ View = value;}
			get{return View;}
		}

		public int ViewId
		{
			set{UserViewId = value;}
			get{return UserViewId;}
		}

		public DateTime StartDate
		{
			set { _StartDate = value; }
			get { return _StartDate; }
		}

		public DateTime EndDate
		{
			set { _EndDate = value; }
			get { return _EndDate; }
		}

		public string GlobalSearch
		{
			set { UserGlobalSearch = value; }
			get { return UserGlobalSearch; }
		}

		public int DefaultSearchId
		{
			set { _DefaultSearchId = value; }
			get { return _DefaultSearchId; }
		}

        public string Language
        {
            set { _Language = value; }
            get { return _Language; }
        }

        /// <summary>
        /// GetPasswordPolicy overwrites this with the minimum length it reads.
        /// </summary>
        public int Policy
        {
            set { PasswordPolicy = value; }
            get { return PasswordPolicy; }
        }

        public bool PwdNeverExpires
        {
            set { PasswordNeverExpires = value; }
            get { return PasswordNeverExpires; }
        }

        public bool PwdCannotChangePassword
        {
            set { CannotChangePassword = value; }
            get { return CannotChangePassword; }
        }

        public bool PwdMustChange
        {
            set { PasswordMustChange = value; }
            get { return PasswordMustChange; }
        }

        public string SortColumn
        {
            set { SortCol = value; }
            get { return SortCol; }
        }

        public string SortDirection
        {
            set { SortDir = value; }
            get { return SortDir; }
        }
        #endregion

		#region Public Methods

		/// <summary>
		/// Returns a numeric date code for Language. Its language branches match those in
		/// GetJavascriptDateFormat, so each fixed code pairs with the pattern chosen there. 102 is
		/// the fallback that goes with the default "yy.mm.dd".
		/// </summary>
		public int GetSqlLocale()
		{
			//initialise locale value and override if necessary
			int sqlLocale = 102;
            // The comparisons are case-sensitive, so "en-US" does not match here and falls through
            // to the pattern-based choice below.
            if (Language == "EN-US")
                sqlLocale = 101;
            else if (Language == "EN-GB" || Language == "FR" || Language == "FR-FR" || 
                Language == "IT-IT" || Language == "EN")
                sqlLocale = 103;
            else if (Language == "DE")
                sqlLocale = 104;
            else if (Language == "IT")
                sqlLocale = 105;
            // Only languages not listed above fall back on the derived JavaScript pattern. This
            // needs a non-null Language, because GetJavascriptDateFormat reads Language.Length.
            if (sqlLocale == 102)
            {
                string dateformat = GetJavascriptDateFormat();

                // A pattern beginning with the day, such as "dd/mm/yy", gives 103.
                if (dateformat.StartsWith("d"))
                {
                    if (dateformat.StartsWith("d"))
                    {
                        sqlLocale = 103;
                    }
                }
                else
                {
                    // Otherwise the leading letter decides: a year-first pattern such as
                    // "yy/mm/dd" gives 111, and a month-first one gives 110. Any other start
                    // leaves 102.
                    if (dateformat.StartsWith("y"))
                    {
                        sqlLocale = 111;
                    }
                    else if (dateformat.StartsWith("m"))
                    {
                        sqlLocale = 110;
                    }                
                }
            }
			return sqlLocale;
		}
        //#1520 UserManage Enhancements
        /* To get Javascript dateformat to display in MatchType
         * based on different versatile format table, 
         * it must return a matching format to map our manual 
         * definition or user selected date format.
         * As user format locale can be changed to any culture, then
         * the following changes in User.cs,MatchType.aspx.cs and MatchType.aspx
         * are necessory to support DateTimePicker issues.
        */
        public string GetJavascriptDateFormat()
        {
            //#1520 User Management Enhancements
            string dateformat = "yy.mm.dd";
            //#762
            if (Language == "EN-US")
                dateformat = "mm/dd/yy";
            else if (Language == "EN-GB" || Language == "FR" || Language == "FR-FR" || 
                Language == "IT-IT" || Language == "EN")
                dateformat = "dd/mm/yy";
            else if (Language == "DE")
                dateformat = "dd.mm.yy";
            else if (Language == "IT")
                dateformat = "dd-mm-yy";
            //http://msdn.microsoft.com/en-us/library/ms533052.aspx match the size of CurrentInfo culture and UserRegion
            if (Language.Length > 2)
            {
                // get a new instance of CultureInfo class and see IsNeutralCulture method
                System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(Language);
                // For a specific culture such as "EN-US", the pattern from the culture's own data
                // replaces the fixed mapping above. The fixed value only survives for two-letter
                // codes or neutral cultures. An unknown culture name throws, and the exception is
                // not caught here.
                if (culture.IsNeutralCulture == false)
                {
                    // For example, "EN-US" has the short pattern "M/d/yyyy", which
                    // GetDateformatOfthisUser turns into "mm/dd/yy".
                    dateformat = GetDateformatOfthisUser(Language);
                }
            }
            // The result always uses lower-case yy, mm and dd tokens, which is the form
            // GetSqlLocale's leading-letter test relies on.
            return dateformat;
        }

        /// <summary>
        /// Turns a culture's .NET short date pattern into the lower-case two-letter-per-part form
        /// the date picker uses. Lowering makes month "MM" read as "mm", which is safe here because
        /// short date patterns hold no minutes.
        /// </summary>
        public string GetDateformatOfthisUser(string culture)
        {
            //http://support.microsoft.com/kb/306162
            CultureInfo dMyCultureInfo = CultureInfo.CreateSpecificCulture(culture);
            DateTimeFormatInfo dMydtFormat = dMyCultureInfo.DateTimeFormat;
            // Example "dd.MM.yyyy" becomes "dd.mm.yyyy" here, and then "dd.mm.yy" after the year
            // step. The later steps leave it as it is.
            string formateYY_MM_DD = dMydtFormat.ShortDatePattern.ToLower();
            //#762
            if (formateYY_MM_DD.Contains("yyyy"))
            {
                // A four-digit year is shortened to "yy"; a two-digit "yy" pattern is already in
                // that form.
                formateYY_MM_DD = formateYY_MM_DD.Replace("yyyy", "yy").ToLower();
            }
            // A month that is already two letters is left alone. A lone "m" is doubled below, so
            // "m/d/yy" becomes "mm/d/yy".
            if (formateYY_MM_DD.Contains("mm"))
            {

            }
            else if (formateYY_MM_DD.Contains("m"))
            {
                // Replace doubles every single "m" in the string, so this only gives the right
                // result when the pattern has one month letter.
                formateYY_MM_DD = formateYY_MM_DD.Replace("m", "mm").ToLower();
            }
            if (formateYY_MM_DD.Contains("dd"))
            {

            }
            else if (formateYY_MM_DD.Contains("d"))
            {
                // Doubles a lone day letter in the same way, for example "mm/d/yy" to "mm/dd/yy".
                formateYY_MM_DD = formateYY_MM_DD.Replace("d", "dd").ToLower();
            }
            return formateYY_MM_DD;
        }

		/// <summary>
		/// Returns true only when the stored credential matches the encrypted form of pass. It
		/// loads Username, Password, UserId, DisplayName and DefaultSearchId from the first
		/// matching row as a side effect. An unknown name throws the localized error, which the
		/// catch below also logs.
		/// </summary>
		public bool CheckCredentials (string name, string pass,bool FlagBroker)
		{

			try
			{

                byte[] password;

                // The entered password is taken as UTF-16 bytes before encryption, the same way
                // UpdateCredentials encodes a new password.
                password = ASCIIEncoding.Unicode.GetBytes(pass);

                String strSqlQuery = @"SELECT 
                                    u.AccountName,
                                    uc.Data,
                                    u.Id,
                                    u.DisplayName,
                                    u.DefaultSearchId  
                                FROM DUser AS u INNER JOIN DUsercredentials AS uc 
                                    ON u.Id = uc.UserId 
                                WHERE u.AccountName = @UserName";

                SqlParameter[] colParams = new SqlParameter[1];

                // The account name is matched as the only parameter, so the SQL text never
                // contains user input.
                colParams[0] = new SqlParameter("@UserName", SqlDbType.VarChar);
                colParams[0].Value = name;

                DataSet dsUser = ReturnDataSet(strSqlQuery, colParams);

				// Only the first row is read if several credential rows join to the same account.
				if (dsUser.Tables[0].Rows.Count != 0)
				{
					DataRow rowUser = dsUser.Tables[0].Rows[0];
					Username    = rowUser.ItemArray.GetValue(0).ToString();
					// The stored bytes are read back as an ASCII string, the reverse of how
					// UpdateCredentials writes them.
					Password    = Encoding.ASCII.GetString((byte[])rowUser.ItemArray.GetValue(1));
					UserId      = (int)rowUser.ItemArray.GetValue(2);
					DisplayName = rowUser.ItemArray.GetValue(3).ToString();

					// DefaultSearchId keeps its previous value (0 by default) when the column is
					// NULL.
					if (!(rowUser.ItemArray.GetValue(4) == System.DBNull.Value))
						DefaultSearchId = (int) rowUser.ItemArray.GetValue(4);

                    dsUser.Dispose();

                    // Encrypts with the shared Broker key and salt, so the result can be compared
                    // with what UpdateCredentials stored.
                    TripleDesCypherSHA1 des_sha = new TripleDesCypherSHA1();
                    string encryptedPassword =
                        des_sha.EncryptBytesToBase64String(password, Broker.ENC_PASSWORD, Broker.ENC_SALT);
                   
                     // UpdateCredentials stores the encrypted string with a trailing '\0', so the
                     // same character must be added here or no password would ever match.
                     encryptedPassword = encryptedPassword + '\0';
			
					if (Password != encryptedPassword)
                    {
                        // When FlagBroker is true, a wrong password is rejected without adding to
                        // the failed-login count.
                        if (!FlagBroker)
                        {
                            UpdateFailedLoginCount(name, false);
                        }
                        return false;
					}
                    else
                    {
                        // A successful login always sets the failed-login count back to zero and
                        // clears its date.
                        UpdateFailedLoginCount(name, true);
						return true;
					}

				}
				else
				{
                    dsUser.Dispose();
                    //#1520 UserManage Enhancements
                    throw new Exception(Resources.LocalizedText.error_msg_026);
				}


			}
			catch (Exception e)
			{
                // Every error, including the unknown-user exception thrown above, is logged under
                // the name that was entered and then rethrown unchanged.
                LogAction(name + ":WEB", "Error", "User", "CheckCredentials", "User '" + name + "' had the following error | " + e.Message);
				ExceptionHandler newGUIException = new ExceptionHandler();
				newGUIException.Reason = e.Message;
				throw;
			}
		
			
		}

        /// <summary>
        /// Returns true when the account's failed-login count has reached the limit in the password
        /// policy row with Id 1. ResetDQAccountLockout runs first, before the count is read.
        /// </summary>
        public bool IsTooManyAttempts(string username)
        {
            try
            {
                ResetDQAccountLockout(username);
                // Rows whose FailedLoginCount is NULL are filtered out, so such accounts and
                // unknown names both give false.
                String strSqlQuery = @"SELECT 
                                u.FailedLoginCount, PP.FailureLimit
                                FROM DUser AS u
                                JOIN DPasswordPolicy PP ON PP.Id = 1  
                                WHERE u.AccountName = @UserName AND u.FailedLoginCount IS NOT NULL";

                SqlParameter[] colParams = new SqlParameter[1];

                colParams[0] = new SqlParameter("@UserName", SqlDbType.VarChar);
                colParams[0].Value = username;

                DataSet dsUser = ReturnDataSet(strSqlQuery, colParams);
                int FailedLoginCount = 0;
                int FailedLoginThreshold = 0;
                if (dsUser.Tables[0].Rows.Count != 0)
                {
                    DataRow rowUser = dsUser.Tables[0].Rows[0];
                    FailedLoginCount = (int)rowUser.ItemArray.GetValue(0);
                    // The casts assume both columns hold ints. A NULL FailureLimit would make the
                    // cast throw, and the catch would log and rethrow it.
                    FailedLoginThreshold = (int)rowUser.ItemArray.GetValue(1);
                    // check if the failed login limit has been reached
                    if (FailedLoginThreshold > 0 && FailedLoginCount >= FailedLoginThreshold)
                    {
                        // A limit of 0 disables the check. With count 3 and limit 3 this returns
                        // true, and with count 2 it returns false.
                        return true; 
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                LogAction(username + ":WEB", "Error", "User", "IsTooManyAttempts", "User '" + username + "' had the following error | " + e.Message);
                ExceptionHandler newGUIException = new ExceptionHandler();
                newGUIException.Reason = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Loads the account's start and end dates, UserId, DisplayName and the three password
        /// flags into this object. It then throws a localized error if today is before the start or
        /// after the end. It returns true or throws, because result is only set to false just
        /// before a throw.
        /// </summary>
        public bool UserDateInRange(string name)
        {
            bool result = true;

            try
            {
                String strSqlQuery = @"SELECT 
                                    u.StartDate,
                                    u.EndDate,
                                    u.Id,
                                    u.DisplayName,
                                    u.PasswordNeverExpires,
                                    u.CannotChangePassword,
                                    u.PasswordMustChange 
                                FROM DUser AS u 
                                WHERE u.AccountName = @UserName";

                SqlParameter[] colParams = new SqlParameter[1];

                colParams[0] = new SqlParameter("@UserName", SqlDbType.VarChar);
                colParams[0].Value = name;

                DataSet dsUser = ReturnDataSet(strSqlQuery, colParams);

                if (dsUser.Tables[0].Rows.Count != 0)
                {
                    DataRow rowUser = dsUser.Tables[0].Rows[0];

                    // A NULL date is converted to an empty string by ToString, so the empty-string
                    // test maps a missing date to DateTime.MinValue, which means no limit.
                    if (rowUser.ItemArray.GetValue(0).ToString().Length == 0)
                    {
                        StartDate = DateTime.MinValue;
                    }
                    else
                    {
                        StartDate = (DateTime)rowUser.ItemArray.GetValue(0);
                    }

                    if (rowUser.ItemArray.GetValue(1).ToString().Length == 0)
                    {
                        EndDate = DateTime.MinValue;
                    }
                    else
                    {
                        EndDate = (DateTime)rowUser.ItemArray.GetValue(1);
                    }

                    UserId          = (int)rowUser.ItemArray.GetValue(2);
                    DisplayName     = rowUser.ItemArray.GetValue(3).ToString();

                    // These flags feed CheckPasswordPolicy, IspasswordExpired and
                    // UpdateCredentials, so this method must run before those checks.
                    PwdNeverExpires = (bool)rowUser.ItemArray.GetValue(4);
                    PwdCannotChangePassword = (bool)rowUser.ItemArray.GetValue(5);
                    PwdMustChange = (bool)rowUser.ItemArray.GetValue(6);

                    dsUser.Dispose();

                    // Dates are compared with DateTime.Today, which is midnight. A start date of
                    // today is allowed, and so is a later time on the same day.
                    if (StartDate != DateTime.MinValue)
                    {
                        if (StartDate > DateTime.Today)
                        {
                            result = false;
                            throw new Exception(Resources.LocalizedText.error_msg_043 + StartDate.ToString());
                        }
                    }

                    if (result)
                    {
                        if (EndDate != DateTime.MinValue)
                        {
                            // An end date of today still passes; only a date before today fails.
                            if (EndDate < DateTime.Today)
                            {
                                result = false;
                                throw new Exception(Resources.LocalizedText.error_msg_044 + EndDate.ToString());
                            }
                        }
                    }
                }
                else
                {
                    // The message appends DisplayName as it stood before this call, because no row
                    // was loaded.
                    dsUser.Dispose();
                    //#1520 UserManage Enhancements
                    throw new Exception(Resources.LocalizedText.error_msg_042 + DisplayName);
                }

                // Reached only when neither date check threw, so the value is always true.
                return result;
            }
            catch (Exception e)
            {
                result = false;
                LogAction(name + ":WEB", "Error", "User", "UserDateInRange", "User '" + name + "' had the following error | " + e.Message);
                ExceptionHandler newGUIException = new ExceptionHandler();
                newGUIException.Reason = e.Message;
                throw;
            }
        }

		/// <summary>
		/// Fills DisplayName, FirstName, Surname and JobFunction for the current UserId, which must
		/// be set first. It returns true or throws the localized not-found error.
		/// </summary>
		public bool GetUser()
		{

			try
			{


				// The LEFT OUTER JOIN keeps users who have no searchable-field row. Their missing
				// columns come back as NULL and become empty strings.
				String strSqlQuery = @"SELECT u.Id, u.DisplayName, sfd.Forename, sfd.Surname, sfd.JobFunction
                                FROM DUser AS u LEFT OUTER JOIN
                                    DSearchableFieldData AS sfd ON sfd.UserId = u.Id
                                WHERE (u.Id = @UserId)";

				SqlParameter[] colParams = new SqlParameter[1];

				colParams[0] = new SqlParameter("@UserId", SqlDbType.Int);
				colParams[0].Value = UserId;

				DataSet dsUser = ReturnDataSet(strSqlQuery, colParams);

				if (dsUser.Tables[0].Rows.Count != 0)
				{
					DataRow rowUser = dsUser.Tables[0].Rows[0];

					DisplayName   = rowUser.ItemArray.GetValue(1).ToString();
					FirstName     = rowUser.ItemArray.GetValue(2).ToString();
					Surname       = rowUser.ItemArray.GetValue(3).ToString();
					JobFunction   = rowUser.ItemArray.GetValue(4).ToString();

					return true;
				}
				else
				{
					throw new Exception(Resources.LocalizedText.error_msg_027);
				}

			}
			catch (Exception e)
			{
				// The error log takes the account name from the web session's "User" object, so
				// this needs a live HTTP context that holds one.
				User newUser = (User)System.Web.HttpContext.Current.Session["User"];
				LogAction(newUser.Username + ":WEB", "Error", "User", "GetUser", "User '" + newUser.Username + "' had the following error | " + e.Message);
				ExceptionHandler newGUIException = new ExceptionHandler();
				newGUIException.Reason = e.Message;
				throw;
			}
		}

        /// <summary>
        /// Reads the minimum password length from the first DPasswordPolicy row, stores it in
        /// Policy and returns it. If no row exists, it throws the localized error.
        /// </summary>
        public int GetPasswordPolicy()
        {

            try
            {
                String strSqlQuery = @"SELECT DPP.MinimumLength
                                FROM DPasswordPolicy AS DPP ";

                DataSet ppUser = ReturnDataSet(strSqlQuery);

                if (ppUser.Tables[0].Rows.Count != 0)
                {
                    DataRow rowUser = ppUser.Tables[0].Rows[0];

                    // A NULL value turns into an empty string, so int.Parse throws. The catch then
                    // logs and rethrows the error.
                    Policy = int.Parse(rowUser.ItemArray.GetValue(0).ToString());
                    // A stored minimum of 0 is replaced by 5, so the caller never gets a zero
                    // length.
                    if (Policy == 0)
                    {
                        Policy = 5;
                    }

                    return Policy;
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_027);
                }

            }
            catch (Exception e)
            {
                User newUser = (User)System.Web.HttpContext.Current.Session["User"];
                ExceptionHandler newGUIException = new ExceptionHandler();
                LogAction(newUser.Username + ":WEB", "Error", "User", "GetPasswordPolicy", "User '" + newUser.Username + "' had the following error | " + e.Message);
                newGUIException.Reason = e.Message;
                throw;
            }
        }

		/// <summary>
		/// Stores a new password for accname, reloads the user's dates and flags, records the old
		/// password in the history and clears the must-change flag. It returns true or throws. The
		/// new password is encrypted exactly as CheckCredentials does it, so the next login with it
		/// matches.
		/// </summary>
		public bool UpdateCredentials(string accname, string newpassword, string oldpassword)
		{

			try
			{
               
                string strSqlQuery = "";
                // UTF-16 bytes, then encryption, then a trailing '\0' — CheckCredentials rebuilds
                // its comparison value in this same order.
                byte[] password = ASCIIEncoding.Unicode.GetBytes(newpassword);
				// begin #EA-27
				TripleDesCypherSHA1 des_sha = new TripleDesCypherSHA1();
				string encryptedPassword =
					des_sha.EncryptBytesToBase64String(password, Broker.ENC_PASSWORD, Broker.ENC_SALT);
				// end #EA-27
				encryptedPassword = encryptedPassword + '\0';

				// The encrypted text, including the '\0', is stored as ASCII bytes.
				// CheckCredentials decodes it back with Encoding.ASCII.
				password = ASCIIEncoding.ASCII.GetBytes(encryptedPassword);

                // #1539 Changing the LastModifed to Today's date when Updating the Credentials
                // #1553 Fixed the syntax Error
				strSqlQuery = "UPDATE DUserCredentials SET " +
                                    "Data=@Data,LastModified=Convert(datetime, GETDATE()) " +

								   "WHERE UserId = (SELECT Id FROM DUser WHERE (AccountName = @UserName));SELECT @@rowcount AS 'RowsChanged';";

                // The UPDATE also resets LastModified to the current time, which is the value
                // IspasswordExpired measures the password age from.
                SqlParameter[] colParams = new SqlParameter[2];

                colParams[0] = new SqlParameter("@Data", SqlDbType.Image);
                colParams[0].Value = password;

                colParams[1] = new SqlParameter("@UserName", SqlDbType.NVarChar);
                colParams[1].Value = accname;
                
                DataSet recordsAffect = ReturnDataSet(strSqlQuery, colParams);

                // A row count of 0 means no account matched, and the code throws error_msg_020.
                // Otherwise UserDateInRange reloads UserId and PasswordMustChange for this
                // account, and the history and flag updates below use them. It can also throw if
                // the account is outside its date range.
                if (recordsAffect.Tables[0].Rows.Count != 0 && Convert.ToInt32(recordsAffect.Tables[0].Rows[0].ItemArray[0]) != 0)
                {
                    //UserInRange if password has mustchange set to true
                    UserDateInRange(accname);

                    //Get Password History Count from db

                    String pwdHistoryCnt = @"SELECT Id FROM DPasswordHistory WHERE UserId = (SELECT Id FROM DUser WHERE (AccountName = @UserName) ) ";

                    SqlParameter[] colPwdParam = new SqlParameter[1];
                    colPwdParam[0] = new SqlParameter("@UserName", SqlDbType.NVarChar);
                    colPwdParam[0].Value = accname;
                    // Only the number of rows is used below, as the count of history entries this
                    // user already has.
                    DataSet dsPwdhistoryCnt = ReturnDataSet(pwdHistoryCnt, colPwdParam);

                    // A PasswordHistory of 0 or less turns off history recording completely.
                    Passwordpolicy objPolicy = new Passwordpolicy();
                    objPolicy.GetPasswordPolicy();
                    if (objPolicy.PasswordHistory > 0)
                    {


                        // The old password is encrypted the same way, but it is stored as a
                        // VarChar string without the trailing '\0'.
                        byte[] oldPassword = ASCIIEncoding.Unicode.GetBytes(oldpassword);
                        string encryptedOldPassword =
                            des_sha.EncryptBytesToBase64String(oldPassword, Broker.ENC_PASSWORD, Broker.ENC_SALT);

                        // Once the history is full, the oldest entry by TimeAdded is overwritten.
                        // With a limit of 3 and 3 rows, the oldest is replaced; with 2 rows, a new
                        // one is inserted.
                        if (dsPwdhistoryCnt.Tables[0].Rows.Count >= objPolicy.PasswordHistory) 
                        {

                            // #1524 Enhancement for Password History
                            string strPwdhistorySqlQuery = @"UPDATE DPasswordHistory
                                            SET Data=@Datas,TimeAdded=Convert(datetime, GETDATE()) WHERE Id = (SELECT TOP 1 Id FROM 
                                            DPasswordHistory WHERE UserId = @UserId ORDER BY TimeAdded ASC);SELECT @@rowcount AS 'RowsChanged';";

                            SqlParameter[] historyParams = new SqlParameter[2];

                            historyParams[0] = new SqlParameter("@Datas", SqlDbType.VarChar);
                            historyParams[0].Value = encryptedOldPassword;


                            historyParams[1] = new SqlParameter("@UserId", SqlDbType.Int);
                            historyParams[1].Value = UserId;
                            DataSet recordsAffects = ReturnDataSet(strPwdhistorySqlQuery, historyParams);
                            
                        }
                        else
                        {
                           // While the history is below its limit, a new entry is added with the
                           // current time.
                           string strPwdhistorySqlQuery =
                                    "INSERT INTO DPasswordHistory ( " +
                                                @"UserId, TimeAdded, Data) 
                                                VALUES (@UserId, Convert(datetime, GETDATE()), @Datas);";
                            SqlParameter[] historyParams = new SqlParameter[2];
                            historyParams[0] = new SqlParameter("@UserId", SqlDbType.Int);
                            historyParams[0].Value = UserId;
                            historyParams[1] = new SqlParameter("@Datas", SqlDbType.VarChar);
                            historyParams[1].Value = encryptedOldPassword;
                            ReturnDataSet(strPwdhistorySqlQuery, historyParams);
                        }

                        
                    }

                    //#1520 update PasswordMustChange = false
                    if (PasswordMustChange)
                    {
                        // Runs only when UserDateInRange found the must-change flag set. The flag
                        // is then cleared in DUser so the next CheckPasswordPolicy call no longer
                        // forces a change.
                        String strPwdStatusSqlQuery = @"UPDATE DUser SET 
                                    PasswordMustChange = 'False'
                                   WHERE Id = @UserId;SELECT @@rowcount AS 'RowsChanged';";

                        SqlParameter[] colUserParams = new SqlParameter[1];

                        colUserParams[0] = new SqlParameter("@UserId", SqlDbType.Int);
                        colUserParams[0].Value = UserId;
                        DataSet rowsAffected = ReturnDataSet(strPwdStatusSqlQuery, colUserParams);
                        // The trailing SELECT @@rowcount always returns a row, so the in-memory
                        // flag is cleared whenever this batch runs.
                        if (rowsAffected.Tables[0].Rows.Count > 0)
                        {
                            PasswordMustChange = false;
                        }
                    }
				    // The success log records that the password changed, but not the password
				    // itself.
				    LogAction(accname + ":WEB", "Update", "DUserCredentials", "UpdateCredentials", " 'Password' Credentials for User '" + accname + "'");
					return true;
				}
				else
				{
					recordsAffect.Dispose();
					throw new Exception(Resources.LocalizedText.error_msg_020);
				}

			}
			catch (Exception e)
			{
				LogAction(accname + ":WEB", "Error", "User", "UpdateCredentials", "User '" + accname + "' had the following error | " + e.Message);
				ExceptionHandler newGUIException = new ExceptionHandler();
				newGUIException.Reason = e.Message;
				throw;
			}
		}

        /// <summary>
        /// Replaces the separator in a date string built for sqlLocale with the user's own culture
        /// separator. A neutral or two-letter language falls back to ".". Any exception, such as an
        /// unknown culture name or a null language, returns the input unchanged.
        /// </summary>
        public string ChangeDateSeparator(string Sqldateresult, int sqlLocale, string userlanguage)
		{
			try
			{

                string dateSeparator = ".";
                // Only names longer than two characters can be specific cultures, such as "DE-DE".
                // A name like "DE" keeps ".".
                if (userlanguage.Length > 2)
                {
                    // get a new instance of CultureInfo class and see IsNeutralCulture method
                    System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(userlanguage);
                    if (culture.IsNeutralCulture == false)
                    {
                        dateSeparator = culture.DateTimeFormat.DateSeparator;
                    }
                }

                // For the German and French codes, "/" is replaced unless the language is in the
                // default list that IsdefaultLanguage also checks. Those languages keep "/". For
                // example, "dd/mm/yy" with "DE-DE" becomes "dd.mm.yy".
                if (sqlLocale == (int)Constants.sqluserlanguage.German || sqlLocale == (int)Constants.sqluserlanguage.French)
				{
                    if (userlanguage == "EN-GB" || userlanguage == "FR" || userlanguage == "FR-FR" ||
                        userlanguage == "IT-IT" || userlanguage == "EN")
                    { }
                    else 
                    { 
                        Sqldateresult = Sqldateresult.Replace("/", dateSeparator); 
                    }
				}
				// For the Dutch code, "-" is the separator that gets replaced instead.
				if(sqlLocale == (int)Constants.sqluserlanguage.Dutch)
				{
                    Sqldateresult = Sqldateresult.Replace("-",dateSeparator);

                }
                return Sqldateresult;
			}
			catch (Exception)
			{
                
				// Falls back to the unchanged input, so a failure never stops the date from being
				// shown.
				return Sqldateresult;
			}
		}

        /// <summary>
        /// True for the same case-sensitive list of languages that GetSqlLocale maps to 103 and
        /// that use "dd/mm/yy".
        /// </summary>
        public bool IsdefaultLanguage(string userlanguage)
        {
            if (userlanguage == "EN-GB" || userlanguage == "FR" || userlanguage == "FR-FR" ||
                  userlanguage == "IT-IT" || userlanguage == "EN")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

		/// <summary>
		/// #1520 User Management Enhancements
        /// Checks whether the password is still valid
        /// 
        /// results :
        /// false - password must change or has expired
        /// true - password is still valid
		/// </summary>
		/// <param name="userid"></param>
		/// <param name="username"></param>
		/// <returns></returns>
		public bool CheckPasswordPolicy(int userid, string username)
        {
            // PasswordMustChange is tested first, so the expiry query is skipped when a change is
            // already required. Both values depend on UserDateInRange having loaded this object's
            // flags.
            try
            {
				/* 
				 * Since #1559, PasswordPolicy is a Live Implementation, if any 
				 * changes is done to PasswordPolicy setting, It should do last modifed
				 * to all the users immediatly 
				 * Reason: 
					if MaximumAge were changed, then PasswordExpired will verifiy with #1559
				 */
                //#1520 UserManage Enhancements
                if (PasswordMustChange || IspasswordExpired(userid))
                {
                    // Any error from IspasswordExpired is logged under both the id and the name,
                    // then rethrown.
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                LogAction(userid + ":WEB", "Error", "User", "CheckPasswordPolicy", "Username '" + username + "' had the following error | " + e.Message);
                ExceptionHandler newGUIException = new ExceptionHandler();
                newGUIException.Reason = e.Message;
                throw;
            }
        }

        //#1520 Check Db for IspasswordExpired
        public bool IspasswordExpired(int userid)
        {
            // Returns true when the password's LastModified is at least MaximumAge days old. It
            // always returns false when the account's password never expires or the policy's
            // MaxAge is 0 or less.
            try
            {
                Passwordpolicy pwdPolicy = new Passwordpolicy();
                pwdPolicy.GetPasswordPolicy();
                // This reads the instance flag, not a value from the database. Its default of true
                // means false is returned unless UserDateInRange ran first.
                if (!PasswordNeverExpires)
                {
                    if (pwdPolicy.MaxAge > 0)
                    {
                        // Counts policy rows where now minus MaximumAge days is on or after
                        // LastModified. With MaximumAge 90 and a change 100 days ago, the count is
                        // 1 and the password is expired. A missing credential row compares with
                        // NULL and counts 0.
                        String IsPwdExpired = @"SELECT COUNT (*) FROM DPasswordPolicy AS Dpp 
                                WHERE DATEADD(day,-Dpp.MaximumAge,GETDATE()) >=
                               (SELECT Duc.LastModified FROM DUserCredentials AS Duc 
                               WHERE Duc.UserId = (SELECT Id FROM DUser WHERE 
                               Id = @UserId))";
                        SqlParameter[] colParams = new SqlParameter[1];

                        colParams[0] = new SqlParameter("@UserId", SqlDbType.Int);
                        colParams[0].Value = userid;

                        DataSet dsPassword = ReturnDataSet(IsPwdExpired, colParams);
                        if (dsPassword.Tables[0].Rows.Count != 0)
                        {
                            DataRow rowUser = dsPassword.Tables[0].Rows[0];
                            int IsOk = 0;

                            // COUNT(*) comes back as an int, so the cast holds. Any value above 0
                            // means expired.
                            IsOk = (int)rowUser.ItemArray.GetValue(0);
                            // check if pdw has expired or not
                            if (IsOk > 0)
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
                            dsPassword.Dispose();

                            throw new Exception(Resources.LocalizedText.error_msg_047);
                        }
                    }
                    else
                        return false;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                LogAction(userid + ":WEB", "Error", "User", "IsPasswordExpired",
                    "UserId '" + userid + "' had the following error | " + e.Message);
                ExceptionHandler newGUIException = new ExceptionHandler();
                newGUIException.Reason = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Adds one to the account's failed-login count and stamps the time, or with IsReset sets
        /// the count to 0 and the date to NULL. CheckCredentials calls it after each password
        /// check, and IsTooManyAttempts reads the count.
        /// </summary>
        public bool UpdateFailedLoginCount(string username, bool IsReset)
        {
            try
            {
                string strSqlQuery = "";

                // If the column is NULL, SQL keeps NULL + 1 as NULL. Such rows are also skipped by
                // IsTooManyAttempts, so counting only starts after a reset to 0.
                if (IsReset == false)
                {
                    strSqlQuery = @"UPDATE DUser SET 
                                    FailedLoginCount = FailedLoginCount + 1, FailedLoginDate = GetDate()
                                   WHERE AccountName = @UserName;SELECT @@rowcount AS 'RowsChanged';";
                }
                else
                {
                    // Clearing FailedLoginDate as well leaves a successful login with no record of
                    // a past failure.
                    strSqlQuery = @"UPDATE DUser SET 
                                    FailedLoginCount = 0, FailedLoginDate = NULL
                                   WHERE AccountName = @UserName;SELECT @@rowcount AS 'RowsChanged';";
                }

                SqlParameter[] colParams = new SqlParameter[1];

                colParams[0] = new SqlParameter("@UserName", SqlDbType.VarChar);
                colParams[0].Value = username;

                // The trailing SELECT @@rowcount sends back one row even when no account name
                // matched.
                DataSet recordsAffect = ReturnDataSet(strSqlQuery, colParams);

                // Only the presence of the row-count row is tested here, not its value.
                if (recordsAffect.Tables[0].Rows.Count != 0)
                {
                    return true;
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_020);
                }
            }
            catch (Exception e)
            {
                LogAction(username + ":WEB", "Error", "User", "UpdateFailedLoginCount", "User '" + username + "' had the following error | " + e.Message);
                ExceptionHandler newGUIException = new ExceptionHandler();
                newGUIException.Reason = e.Message;
                throw;
            }
        }
		#endregion
    }
}
