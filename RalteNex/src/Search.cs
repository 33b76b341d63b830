using System;
using System.Data.SqlClient;
using System.Web;
using RalteNex.Classes;
using System.Linq;
//Search Object - Contains properties related to a Search and 1 mutator function(SearchAttributes)
namespace RalteNex
{
    public class Search : User
    {
        //The ID of this Search
        private int SearchId;
        //Name of this Search
        private string SearchName;
        //Search Description
        private string SearchDescription;
        //Ids of the columns to be displayed
        private string[] ColIds;
        //Names of the columns to be displayed
        private string[] ColNames;
        //If the corresponding column is visible or not
        private bool[] Visible;
        //If the corresponding column editable or not
        private bool[] Editable;
        //If the corresponding column has a predefined value or not
        private string[] Predefined;
        //UserId inherited from the User Class
        private int SearchUserId;
        //Array of Atributes
		private SearchAttribute[] _Attributes;

		public int Id
        {
            get
            {
            return SearchId;
            }
            set
            {
                SearchId = value;
            }
        }

        public string Name
        {
            get
            {
                return SearchName;
            }
            set
            {
                SearchName = value;
            }
        }
        public string Description
        {
            get
            {
                return SearchDescription;
            }
            set
            {
                SearchDescription = value;
            }
        }

        public string[] ColumnIds
        {
            get
            {
                return ColIds;
            }
            set
            {
                ColIds = value;
            }
        }

        public string[] ColumnNames
        {
            get
            {
                return ColNames;
            }

            set
            {
                ColNames = value;
            }
        }

        public bool[] ColumnVisible
        {
            get
            {
                return Visible;
            }
            set
            {
                Visible = value;
            }
        }

        public bool[] ColumnEditable
        {
            get
            {
                return Editable;
            }
            set
            {
                Editable = value;
            }
        }

        public string[] ColumnPredefined
        {
            get
            {
                return Predefined;
            }
            set
            {
                Predefined = value;
            }
        }

        public int UserId
        {
            get
            {
                return SearchUserId;
            }
            set
            {
                SearchUserId = value;
            }
        }
        public SearchAttribute[] Attributes
        {
            get
            {
                return _Attributes;
            }
            set
            {
                _Attributes = value;
            }
        }

        //Returns a list of Searches that are visable to the user
        //if the USerId is 1(administrator) it returns all Serach Views
        public Search[] GetUserSearches(int UserId)
        {
            try
            {
                string Query = "";

                string ExtendedQueryGroupPermission = "";
                string ExtendedQueryFieldPermission = "";
                string ExtendedQueryFieldPermission2 = "";
                string VisibleFieldGroups = "";
                string VisibleFieldGroup = "";

                string BeforeGroupPermissionString = "SELECT DISTINCT DUserSearch.Id,  DUserSearch.Name, DUserSearch.Description FROM DUserSearch WHERE DUserSearch.Id NOT IN (SELECT SearchId FROM DUserToPrivateSearch) AND DUserSearch.Id NOT IN (SELECT Id FROM DUserSearch S LEFT OUTER JOIN DUserSearchToSearchableFieldMap M ON M.UserSearchId = S.Id WHERE M.SearchableFieldMapId NOT IN (SELECT FieldMapId from DFieldToFieldGroup F2FG JOIN DUserGroupToSearchableFieldGroupPermissions P ON P.SearchableFieldGroupId = F2FG.FieldGroupId JOIN DUserToUserGroup U2G ON U2G.GroupId = P.UserGroupId JOIN DUserGroupToUserSearch G2S ON G2S.UserGroupId = U2G.GroupId WHERE U2G.UserId = @UserId ";

                string AfterGroupPermissionString = ")) AND DUserSearch.Id IN (SELECT UserSearchId FROM DUserGroupToUserSearch WHERE UserGroupId IN (SELECT GroupId FROM DUserToUserGroup WHERE UserId=@UserId ))UNION SELECT US.Id, US.Name, US.Description FROM DUserSearch US LEFT OUTER JOIN DUserToPrivateSearch AS U2PS ON US.Id = U2PS.SearchId WHERE U2PS.UserId = @UserId AND U2PS.SearchId IN (Select S2Map.UserSearchId from DUserSearchToSearchableFieldMap S2Map JOIN DSearchableFieldMap Map on Map.Id = S2Map.SearchableFieldMapId JOIN DFieldToFieldGroup F2FG on F2FG.FieldMapId = Map.Id JOIN DSearchableFieldGroup FG on FG.Id = F2FG.FieldGroupId JOIN DUserGroupToSearchableFieldGroupPermissions P on P.SearchableFieldGroupId = FG.Id WHERE P.UserGroupId IN     (SELECT U2UG.GroupId from DUserToUserGroup AS U2UG     WHERE U2UG.UserId = @UserId) ) AND US.Id <> 1";

                string NoPermissionString = "SELECT DISTINCT DUserSearch.Id, DUserSearch.Name, DUserSearch.Description FROM DUserSearch WHERE (DUserSearch.Id <> 1)";

                string SubGroupPermissionString = "select distinct Dus.UserSearchId from DUserSearchToSearchableFieldMap as Dus LEFT OUTER JOIN DFieldToFieldGroup as dg ON dg.FieldMapId = Dus.SearchableFieldMapId where Dus.SearchableFieldMapId IN (select DFg.FieldMapId from DFieldToFieldGroup as DFg LEFT OUTER JOIN DUserGroupToSearchableFieldGroupPermissions as Ds ON Ds.SearchableFieldGroupId = DFg.FieldGroupId where Ds.SearchableFieldGroupId IN (";

                //The rest of the select statement which uses the data retreived in SubGroupPermissionString
                string SecondGroupPermissionString = ")) AND Dus.UserSearchId <> 1";


                if (UserId != 1) //the user is not an administrator
                {
                    Permissions perm = new Permissions();
                     
                    perm.GetVisibleUserGroup(ref VisibleFieldGroup, UserId, ref VisibleFieldGroups);
                    //Permission query which restricts visible Search Views based on the Users Role
                    ExtendedQueryGroupPermission = "AND F2FG.FieldGroupId IN (" + VisibleFieldGroups + ")";

                    //If Fields are in multiple FieldGroups
                    if (VisibleFieldGroup == "")
                    {
                        if (VisibleFieldGroups != "")
                            Query = BeforeGroupPermissionString + ExtendedQueryGroupPermission + AfterGroupPermissionString;
                        else
                            return null;
                    }
                    else
                    {
                        ExtendedQueryFieldPermission = SubGroupPermissionString + VisibleFieldGroup + SecondGroupPermissionString;
                        //Permission query which removes visible Search Views based on the Users Role
                        ExtendedQueryFieldPermission2 = "AND DUserSearch.Id NOT IN (" + ExtendedQueryFieldPermission +")";

                        Query = BeforeGroupPermissionString.TrimEnd() + ")) " + ExtendedQueryFieldPermission2 + "AND DUserSearch.Id IN (SELECT UserSearchId FROM DUserGroupToUserSearch WHERE UserGroupId IN (SELECT GroupId FROM DUserToUserGroup WHERE UserId=@UserId))UNION SELECT US.Id, US.Name, US.Description FROM DUserSearch US LEFT OUTER JOIN DUserToPrivateSearch AS U2PS ON US.Id = U2PS.SearchId WHERE U2PS.UserId = @UserId AND U2PS.SearchId IN (Select S2Map.UserSearchId from DUserSearchToSearchableFieldMap S2Map JOIN DSearchableFieldMap Map on Map.Id = S2Map.SearchableFieldMapId JOIN DFieldToFieldGroup F2FG on F2FG.FieldMapId = Map.Id JOIN DSearchableFieldGroup FG on FG.Id = F2FG.FieldGroupId JOIN DUserGroupToSearchableFieldGroupPermissions P on P.SearchableFieldGroupId = FG.Id WHERE P.UserGroupId IN     (SELECT U2UG.GroupId from DUserToUserGroup AS U2UG     WHERE U2UG.UserId = @UserId) ) AND US.Id <> 1";
                    }
                }
                else
                {
                    Query = NoPermissionString;
                }

                SqlParameter[] Params = new SqlParameter[1];
                Params[0] = new SqlParameter("@UserId", System.Data.SqlDbType.Int);
                Params[0].Value = UserId;

                //query to find all searches
                System.Data.DataSet Result = ReturnDataSet(Query, Params);

                //Use To Determine If the User is Hidden from Global Search or not in DUserGroup SearchFieldGroup Permissions Table
                bool GlobalSearch=false;

                //was there soem resutl to the query
                if (Result.Tables[0].Rows.Count != 0)
                {
                    for(int i=0; i<Result.Tables[0].Rows.Count; i++)
                    {
                        System.Data.DataRow Row = Result.Tables[0].Rows[i];

                        //search 1 is the global search
                         if(Convert.ToInt32(Row.ItemArray.GetValue(0))==1 )
                             GlobalSearch = true;

                    }

                    //if the global search was returned for a user who is not an admin
                    if ((GlobalSearch == true && UserId != 1))
                    {
                        //Query to generate data for GlobalSearch
                            
                        if (VisibleFieldGroup == "")//If Fields are in multiple FieldGroups
                            Query = BeforeGroupPermissionString + ExtendedQueryGroupPermission + ")) AND DUserSearch.Id <> 1UNION SELECT US.Id, US.Name, US.Description FROM DUserSearch US LEFT OUTER JOIN DUserToPrivateSearch AS U2PS ON US.Id = U2PS.SearchId WHERE U2PS.UserId = @UserId AND U2PS.SearchId IN (Select S2Map.UserSearchId from DUserSearchToSearchableFieldMap S2Map JOIN DSearchableFieldMap Map on Map.Id = S2Map.SearchableFieldMapId JOIN DFieldToFieldGroup F2FG on F2FG.FieldMapId = Map.Id JOIN DSearchableFieldGroup FG on FG.Id = F2FG.FieldGroupId JOIN DUserGroupToSearchableFieldGroupPermissions P on P.SearchableFieldGroupId = FG.Id WHERE P.UserGroupId IN     (SELECT U2UG.GroupId from DUserToUserGroup AS U2UG     WHERE U2UG.UserId = @UserId) ) AND US.Id <> 1";
                        else
                        {
                            ExtendedQueryFieldPermission = SubGroupPermissionString + VisibleFieldGroup + SecondGroupPermissionString;
                            //Permission query which removes visible Search Views based on the Users Role
                            ExtendedQueryFieldPermission2 = "AND DUserSearch.Id NOT IN (" + ExtendedQueryFieldPermission + ")";
                            Query = BeforeGroupPermissionString.TrimEnd() + ")) " + ExtendedQueryFieldPermission2 + "AND DUserSearch.Id <> 1UNION SELECT US.Id, US.Name, US.Description FROM DUserSearch US LEFT OUTER JOIN DUserToPrivateSearch AS U2PS ON US.Id = U2PS.SearchId WHERE U2PS.UserId = @UserId AND U2PS.SearchId IN (Select S2Map.UserSearchId from DUserSearchToSearchableFieldMap S2Map JOIN DSearchableFieldMap Map on Map.Id = S2Map.SearchableFieldMapId JOIN DFieldToFieldGroup F2FG on F2FG.FieldMapId = Map.Id JOIN DSearchableFieldGroup FG on FG.Id = F2FG.FieldGroupId JOIN DUserGroupToSearchableFieldGroupPermissions P on P.SearchableFieldGroupId = FG.Id WHERE P.UserGroupId IN     (SELECT U2UG.GroupId from DUserToUserGroup AS U2UG     WHERE U2UG.UserId = @UserId) ) AND US.Id <> 1";

                        }

                        
                        Params = new SqlParameter[1];
                        Params[0] = new SqlParameter("@UserId", System.Data.SqlDbType.Int);
                        Params[0].Value = UserId;

                        //query to find all searches
                        Result = ReturnDataSet(Query, Params);

                        Search[] Searches;
                         //size the Searches list
                        Searches = new Search[Result.Tables[0].Rows.Count];


                        for (int i = 0; i < Result.Tables[0].Rows.Count; i++)
                        {
                            //Data regading the Search           
                            System.Data.DataRow Row = Result.Tables[0].Rows[i];

                            //New instance of Search
                            Search NewSearch = new Search();

                            //Id of the search
                            NewSearch.Id = Convert.ToInt32(Row.ItemArray.GetValue(0));

                            //Name of the Search
                            NewSearch.Name = Row.ItemArray.GetValue(1).ToString();

                            //Description of the search
                            NewSearch.Description = Row.ItemArray.GetValue(2).ToString();

                            //add the new Search to the Searches list
                            Searches[i] = NewSearch;
                        }

                        //return list of Searches
                        return Searches;


                    }// otherwise return the searches of the first query

                        Search[] Searches2;
                        //size the Searches list
                        Searches2 = new Search[Result.Tables[0].Rows.Count];


                        for (int i = 0; i < Result.Tables[0].Rows.Count; i++)
                        {
                            //Data regading the Search           
                            System.Data.DataRow Row = Result.Tables[0].Rows[i];

                            //New instance of Search
                            Search NewSearch = new Search();

                            //Id of the search
                            NewSearch.Id = Convert.ToInt32(Row.ItemArray.GetValue(0));

                            //Name of the Search
                            NewSearch.Name = Row.ItemArray.GetValue(1).ToString();

                            //Description of the search
                            NewSearch.Description = Row.ItemArray.GetValue(2).ToString();

                            //add the new Search to the Searches list
                            Searches2[i] = NewSearch;
                        }

                        //return list of Searches
                        return Searches2;
                    

                }

                 //return null if query did not return records
                 return null;


            }
            catch (Exception ex)
            {
                //get the current user
                User Me = (User)HttpContext.Current.Session["User"];

                LogAction(Me.Username + ":WEB", "Error", "Search", "GetUserSearches",  "User '" + Me.Username + "' had the following error | " + ex.Message);

                ExceptionHandler exH = new ExceptionHandler();
                exH.Reason = ex.Message;
                throw;
            }
        }

        //mehtods to get all the colunms that the particular search referes to
        //Returns false if user does not have access to this search.
        public bool GetSearch(int SearchId)
        {
            try
            {
                bool bFound=false;
                Search[] Searches = GetUserSearches(UserId);
                if (Searches != null)
                {
                        for (int i = 0; i < Searches.Length; i++)
                        {
                            if (Searches[i].Id == SearchId)
                            {
                                bFound = true;
                            }
                        }
                 }
                 else // no data returned. customer does not have permissions to see this search.
                 {
                     return false;
                 }


                if (bFound)
			{
				string Query = @"SELECT 
	                                id, 
	                                Name, 
	                                Description, 
	                                Visible, 
	                                Editable, 
	                                FieldName, 
	                                ColumnName, 
	                                PredefinedValue,
	                                composite,
	                                Field1,
	                                Field2,
	                                Delimiter,
	                                Position,
                                    Type,
                                    Field1Type,
                                    Field2Type
                                FROM 
	                                (SELECT 
		                                us.id, 
		                                us.Name, 
		                                us.Description, 
		                                sts.Visible, 
		                                sts.Editable, 
		                                ff.name AS FieldName, 
		                                ff.ColumnName, 
		                                sts.Position, 
		                                sts.PredefinedValue,
		                                null as Composite,
		                                null as Field1,
		                                null as Field2,
		                                null as Delimiter,
                                        ff.Type,
                                        null as Field1Type,
                                        null as Field2Type
	                                FROM 
		                                DUserSearchToSearchableFieldMap AS sts 
		                                INNER JOIN DUserSearch AS us ON 
			                                us.id = sts.UserSearchId 
		                                INNER JOIN DSearchableFieldMap AS sfm ON 
			                                sts.SearchableFieldMapId = sfm.Id 
		                                INNER JOIN DFixedField AS ff ON 
			                                ff.Id = sfm.FixedFieldId 
	                                WHERE (us.id = @SearchId) 
	                                UNION 
	                                SELECT 
		                                us.id, 
		                                us.Name, 
		                                us.Description, 
		                                sts.Visible, 
		                                sts.Editable, 
		                                df.Name AS FieldName, 
		                                df.ColumnName, 
		                                sts.Position, 
		                                sts.PredefinedValue,
		                                df.Composite,
		                                (select ColumnName from DSearchField_VIEW where Name = df.FieldOne)  as Field1,
		                                (select ColumnName from DSearchField_VIEW where Name = df.FieldTwo)  as Field2,
		                                df.Delimiter, 
                                        df.Type,
                                        (select Type FROM DSearchField_VIEW WHERE Name = df.FieldOne) AS Field1Type,
		                                (select Type FROM DSearchField_VIEW WHERE Name = df.FieldTwo) AS Field2Type 
	                                FROM DUserSearchToSearchableFieldMap AS sts 
		                                INNER JOIN DUserSearch AS us ON 
			                                us.id = sts.UserSearchId 
		                                INNER JOIN DSearchableFieldMap AS sfm ON 
			                                sts.SearchableFieldMapId = sfm.Id 
		                                INNER JOIN DDefinableField AS df ON 
			                                df.Id = sfm.DefinableFieldId 
	                                WHERE (us.id = @SearchId) 
	                                UNION 
	                                SELECT 
		                                us.id, 
		                                us.Name, 
		                                us.Description, 
		                                sts.Visible, 
		                                sts.Editable, 
		                                bof.Name AS FieldName, 
		                                bof.ColumnName, 
		                                sts.Position, 
		                                sts.PredefinedValue,
		                                null as composute,
		                                null as Field1,
		                                null as Field2,
		                                null as Delimiter,
                                        null as Type,
                                        null as Field1Type,
		                                null as Field2Type  
	                                FROM DUserSearchToSearchableFieldMap AS sts 
		                                INNER JOIN DUserSearch AS us ON 
			                                us.id = sts.UserSearchId 
		                                INNER JOIN DSearchableFieldMap AS sfm ON 
			                                sts.SearchableFieldMapId = sfm.Id 
		                                INNER JOIN DBusinessObjectField AS bof ON 
			                                bof.Id = sfm.BusinessObjectId 
	                                WHERE (us.id = @SearchId)) 
                                AS Searcablefields 
                                ORDER BY Position";

			SqlParameter[] Params = new SqlParameter[1];
			Params[0] = new SqlParameter("@SearchId", System.Data.SqlDbType.Int);
			Params[0].Value = SearchId;

			System.Data.DataSet Result = ReturnDataSet(Query, Params);

			if (Result.Tables[0].Rows.Count != 0)
			{
				string[] ColIds = new string[Result.Tables[0].Rows.Count];
				string[] ColNames = new string[Result.Tables[0].Rows.Count];
				string[] Predefined = new string[Result.Tables[0].Rows.Count];
				bool[] Visible = new bool[Result.Tables[0].Rows.Count];
				bool[] Editable = new bool[Result.Tables[0].Rows.Count];

				SearchAttribute[] SearchAttr = new SearchAttribute[Result.Tables[0].Rows.Count];


				for (int i = 0; i < Result.Tables[0].Rows.Count; i++)
				{
					System.Data.DataRow Row = Result.Tables[0].Rows[i];
					ColIds[i] = Row.ItemArray.GetValue(6).ToString();
					ColNames[i] = Row.ItemArray.GetValue(5).ToString();
					Name = Row.ItemArray.GetValue(1).ToString();
					Description = Row.ItemArray.GetValue(2).ToString();
					Visible[i] = Convert.ToBoolean(Row.ItemArray.GetValue(3));
					Editable[i] = Convert.ToBoolean(Row.ItemArray.GetValue(4));
					Predefined[i] = Row.ItemArray.GetValue(7).ToString();

					SearchAttribute TempAttr = new SearchAttribute();
					TempAttr.Visibility = Convert.ToBoolean(Row.ItemArray.GetValue(3));
					TempAttr.Editable = Convert.ToBoolean(Row.ItemArray.GetValue(4));
					TempAttr.FieldName = Row.ItemArray.GetValue(5).ToString();
					TempAttr.ColumnName = Row.ItemArray.GetValue(6).ToString();
					TempAttr.PreDefined = Row.ItemArray.GetValue(7).ToString();					
                    if(Row.ItemArray.GetValue(8) == DBNull.Value)/// composite will be null if Searchable field is fixed
                        TempAttr.Composite = false;
                    else
					    TempAttr.Composite = (bool)Row.ItemArray.GetValue(8);
					TempAttr.Field1 = Row.ItemArray.GetValue(9).ToString();
					TempAttr.Field2 = Row.ItemArray.GetValue(10).ToString();
					TempAttr.Delimiter = Row.ItemArray.GetValue(11).ToString();
					TempAttr.Position = Convert.ToInt32(Row.ItemArray.GetValue(12));
					TempAttr.Type = Row.ItemArray.GetValue(13).ToString();
                    TempAttr.Field1Type = Row.ItemArray.GetValue(14).ToString();
                    TempAttr.Field2Type = Row.ItemArray.GetValue(15).ToString();

					SearchAttr[i] = TempAttr;
				}

				_Attributes = SearchAttr;
				ColumnVisible = Visible;
				ColumnEditable = Editable;
				ColumnPredefined = Predefined;
				ColumnIds = ColIds;
				ColumnNames = ColNames;
				return true;
			}
			else
				throw new Exception(Resources.LocalizedText.error_msg_025);
		}
			else
			    return false;
            }
            catch (Exception ex)
            {
                //get the current user
                User Me = (User)HttpContext.Current.Session["User"];

                LogAction(Me.Username + ":WEB", "Error", "Search", "GetSearch", "User '" + Me.Username + "' had the following error | " + ex.Message);

                ExceptionHandler exH = new ExceptionHandler();
                exH.Reason = ex.Message;
                throw;
            }
        }

        //return the sql column name matchin the name passed into the function.
        private string GetMappedColumnName(System.Collections.Generic.List<Pair<string, string>> NameToColumnList, string Name)
        {
            string ResultColumnName = Name;
            for (int i = 0; i < NameToColumnList.Count; i++)
            {
                if (NameToColumnList[i].First == Name)
                {
                    ResultColumnName = NameToColumnList[i].Second;
                    break;
                }
            }
           
            return ResultColumnName;
        }

        //Get search results method
        public System.Data.DataSet GetSearchResults(string[] Queries, string[] Columns, string ColumnNames, Permissions perms, int Pagination, int PageNumber, SearchAttribute[] SearchAttributes, string GlobalSearchValue, string SortColumn, string SortDirection)
        {
            System.Data.DataSet Results = null;
            try
            {
                int r_start = (PageNumber == 1 ? 1 : (((PageNumber * Pagination) - Pagination) + 1));
	            //Decode the URL-encoded search value
                GlobalSearchValue = Uri.UnescapeDataString(GlobalSearchValue);
                System.Collections.Generic.List<string> FinalColumnList = new System.Collections.Generic.List<string>();
                System.Collections.Generic.List<string> InnerSelectColumnList = new System.Collections.Generic.List<string>();
                System.Collections.Generic.List<Pair<string, string>> NameToColumnList = new System.Collections.Generic.List<Pair<string, string>>(); //Pair(FieldName, ColumnName)
		        //THIS IS A HACK
		        //The client sends a column name for sorting.  what we call coulmns in DSearchField_VIEW.Name may not be what is 
		        //the actual sql table column name if the user runs (Convert To:  [Text|Date])so we need to create a map of friendly names to SQL names
                for(int i = 0; i < SearchAttributes.Length; i++)
                {
                    string FinalColumn = "";
                    if (SearchAttributes[i].ColumnName != "")
                    {
		                if(SearchAttributes[i].Type != "datetime" && SearchAttributes[i].Type != "Date")
		                {
                            FinalColumn = SearchAttributes[i].ColumnName;
		                    FinalColumnList.Add(FinalColumn);
		                    InnerSelectColumnList.Add(FinalColumn);
                        }
                        else
                        {
		                    //This hack is to reset the datetime column name because we process it into a compatible string format in the SQL query
        		            FinalColumn = "DQDateFieldNo" + NameToColumnList.Count.ToString();
		                    FinalColumnList.Add(FinalColumn);
		                    InnerSelectColumnList.Add(FinalColumn);
		                    Pair<string,string> Pair = new Pair<string,string>();
		                    Pair.First =  SearchAttributes[i].ColumnName;
		                    Pair.Second = FinalColumn;
				            NameToColumnList.Add(Pair);
		                }
                    }
                    else
                    {
                        //for composite firled
        				//since the ColumnName is empty the frontend entered field name as the value to be searched
			            //the client needs to strip the brackets
                        if (SearchAttributes[i].Composite)
                        {
                            FinalColumn = "["+SearchAttributes[i].FieldName+"]";
                            FinalColumnList.Add(FinalColumn);
                            InnerSelectColumnList.Add(FinalColumn);
                        }
                    }
                    if(SearchAttributes[i].FieldName == SortColumn)
                        SortColumn = FinalColumn;//This is the column name to be sorted on in the outer sql query
                }

		        //This is what we need to sort on
                if(SortColumn == null || SortColumn.Length == 0 || !FinalColumnList.Contains(SortColumn, StringComparer.OrdinalIgnoreCase))
                    SortColumn = FinalColumnList[0];
                if (!string.Equals((SortDirection ?? "").Trim(), "DESC", StringComparison.OrdinalIgnoreCase))
                    SortDirection = "ASC";
                else
                    SortDirection = "DESC";

                string FinalColumnListString	  = String.Join(",", FinalColumnList.ToArray());
                string InnerSelectColumnListString   = String.Join(",", InnerSelectColumnList.ToArray());
                string SearchWhereClause = "";
                string SearchQuery = BuildSearchQuery(Queries, Columns, ColumnNames, SearchAttributes, GlobalSearchValue);
                SearchQuery += ") AS Results) AS Final WHERE RowNum BETWEEN " + r_start + " AND " + (PageNumber * Convert.ToInt32(Pagination));
                SearchQuery += " ORDER BY ";	//to keep the order stable we sort by the required column and then by the unique search columns
			            
	        //We need to generate table column names if there are any Derived Search fields
	        System.Collections.Generic.List<string> OverParamList = new System.Collections.Generic.List<string>();
            OverParamList.Add(SortColumn + " " + SortDirection + " ");//This is the most important column to order by

	        for (int i = 0; i < SearchAttributes.Length; i++)
	        {
		        if (SearchAttributes[i].Query != "")
		        {
		            string ToAdd = "";
		            if (SearchAttributes[i].Composite)
		            {
                        ToAdd = "[" + SearchAttributes[i].FieldName + "] " + SortDirection + " ";
		            }
		            else//derived
		            {
		                ToAdd = GetMappedColumnName(NameToColumnList, SearchAttributes[i].ColumnName) + " " + SortDirection + " ";
		            }
	                //Check to see if the string to be added is already in the list
			        bool IsUnique = false;
			        for (int j = 0; j < OverParamList.Count; j++)
			        {
			            if (OverParamList[j].ToUpper() == ToAdd.ToUpper())
			            {
			                IsUnique = true;
			                break;
			            }
			        }
                    if(!IsUnique)
		                OverParamList.Add(ToAdd);
		        }
	        }

		    //Creating the main query string
            string OverParamListString =  String.Join(",", OverParamList.ToArray());
            string SelectQuery = "Select distinct UserId," + SearchWhereClause + InnerSelectColumnListString;
            SelectQuery += " from (SELECT ROW_NUMBER() OVER(ORDER BY " + OverParamListString  + ") AS 'RowNum'" 
                                   + ",UserId," + SearchWhereClause + FinalColumnListString
                                   + " FROM ( " + SearchQuery + OverParamListString;

            //Return the results
            Results = ReturnDataSet(SelectQuery);
            return Results;
            }
            catch (Exception ex)
            {
                //get the current user
                User Me = (User)HttpContext.Current.Session["User"];

                LogAction( Me.Username + ":WEB", "Error", "Search", "GetSearchResults",  "User '" + Me.Username + "' had the following error | " + ex.Message);

                ExceptionHandler exH = new ExceptionHandler();
                exH.Reason = ex.Message;
                throw;
            }
        }

        //Count the number of query results
		public int CountResults(string[] Queries, string[] Columns, string ColumnNames, RalteNex.Classes.SearchAttribute[] SearchAttr, string GlobalSearchValue)
        {
            try
            {
                //Build the count query around the search query
                string Query = "SELECT Count(*) " +
                                     "FROM ( " + BuildSearchQuery(Queries, Columns, ColumnNames, SearchAttr, GlobalSearchValue) + " " +
                                               ") AS ResultCount";

                //Execute query
                System.Data.DataSet MyData = ReturnDataSet(Query);
                System.Data.DataRow Row = MyData.Tables[0].Rows[0];
                //Return number of results
                return ((int)Row.ItemArray.GetValue(0));
            }
            catch (Exception ex)
            {
                //Get current user
                User Me = (User)HttpContext.Current.Session["User"];

                LogAction( Me.Username + ":WEB", "Error", "Search", "CountResults",  "User '" + Me.Username + "' had the following error | " + ex.Message);

                ExceptionHandler exH = new ExceptionHandler();
                exH.Reason = ex.Message;
                throw;
            }
        }

        //This is a hack to fix the All columns duplicate column names case because there are different types of field maps.  Whne we made the 
        //selectable columns composite calculateds it needed to be removed.

        private bool CheckCompositeDuplicates(SearchAttribute[] SearchAttributes, string Field)
        {
            bool match = false;
            for (int i = 0; i < SearchAttributes.Length; i++)
            {
                if (SearchAttributes[i].ColumnName == Field)
                {
                    return true;
                }
            }
            return match;
        }

        //Build the SQL expression that selects a search field
        public string PrepareSqlSelectField(SearchAttribute Attr, ref bool IsDateField)
        {
            string Column = "";
            if (Attr.ColumnName != "")
            {
                Column += SqlFieldToString(Attr.ColumnName, Attr.Type, ref IsDateField);
            }
            else if (Attr.FieldName != "")
            {
                if (Attr.Composite)
                {
                    string col1 = SqlFieldToString(Attr.Field1, Attr.Field1Type, ref IsDateField);
                    string col2 = SqlFieldToString(Attr.Field2, Attr.Field2Type, ref IsDateField);
                    Column = Column + "(COALESCE(" + col1 + ", '') + '" + Attr.Delimiter + "' + COALESCE(" + col2 + ", ''))";
                }
                else
                {
                    throw new Exception("ColumnName not found");
                }
            }

            return Column;
        }

        public string SqlFieldToString(string ColumnName, string Type, ref bool IsDateField)
        {
            int DateStyle = 103;
            string Column = "";
            if (Type == "datetime")
            {
                //The date is converted to text using the user's locale style
                User Me = (User)HttpContext.Current.Session["User"];
                DateStyle = Me.GetSqlLocale();
                Column += "(COALESCE(CONVERT(VARCHAR, " + ColumnName + ", " + DateStyle.ToString() + "), ''))";
                IsDateField = true;
            }
            else if (Type == "Date")
            {
                //The "Date" field as of Eclipse Version 1.6.4 is a database field that contains the number of days
                //elapsed from the day 1/1/1900.  The number is calculated by SQL server since we are converting
                //the date field from its original "datetime" format to an integer with this expression:
                //ConvertedField = (CAST(CAST(Field AS DATETIME) AS INT) - 2).
                //The -2 exists to fix a datetime offset which leaves all dates after 1/1/1900 off by 2 days.
                User Me = (User)HttpContext.Current.Session["User"];
                DateStyle = Me.GetSqlLocale();
                Column += "(COALESCE(CONVERT(VARCHAR, CAST((CAST(" + ColumnName + " AS INT)-2) AS DateTime), " + DateStyle.ToString() + "), ''))";
                IsDateField = true;
            }
            else
            {
                Column +=  ColumnName ;
            }
            return Column;
        }


        //Return the complete sql query for getting search results.  It looks through the array of Serach atributes and obtains a list of colulms the Search uses.

        public string BuildSearchQuery(string[] Queries, string[] Columns, string ColumnNames, SearchAttribute[] SearchAttributes, string GlobalSearchValue)
        {
            string SqlQuery = "SELECT DISTINCT UserId, ";
            //departments visible to the user
            string Departments = "";

            try
            {
                string GlobalSearchSQL = "";
                GetGlobalSearchSQL(GlobalSearchValue, ref GlobalSearchSQL);

			System.Collections.Generic.List<string> SelectColumns = new System.Collections.Generic.List<string>();
			System.Collections.Generic.List<string> DateColumns = new System.Collections.Generic.List<string>();

            	for (int i = 0; i < SearchAttributes.Length; i++)
			{
				if (SearchAttributes[i].ColumnName != "") //ColumnName is the table column name.  This is the particular field which the searchableFieldMap corresponds to.along withone field1.
                {
					bool IsSelectedFieldADate = false;
					string SelectField = PrepareSqlSelectField(SearchAttributes[i], ref IsSelectedFieldADate);
					if(IsSelectedFieldADate)
					{
						SelectColumns.Add(SelectField + " AS DQDateFieldNo" + DateColumns.Count.ToString());
						DateColumns.Add(SearchAttributes[i].ColumnName);
					}
					else if (SearchAttributes[i].ColumnName == "ExtensionNumber")
					{
						SelectColumns.Add("case when MainExtension = 0 then ExtensionNumber + ' (alt)' else ExtensionNumber end AS ExtensionNumber");
					}else
						SelectColumns.Add(SelectField);
				}
				else //Composite column name
				{
					if (SearchAttributes[i].Composite)
					{
					    bool IsSelectedFieldADate = false;	 
						string SelectField = PrepareSqlSelectField(SearchAttributes[i], ref IsSelectedFieldADate) + " AS [" + SearchAttributes[i].FieldName + "]";
						SelectColumns.Add(SelectField);
			        }
			    }
		    }
                //Build SELECT clause
                for(int i=0; i < SelectColumns.Count; i++)
                    SqlQuery +=  SelectColumns[i] + ", ";
                for(int i=0; i < DateColumns.Count; i++)
                    SqlQuery +=  DateColumns[i] + ", ";

                SqlQuery = SqlQuery.Substring(0, (SqlQuery.Length -2));
                SqlQuery += " FROM " + "DSearchableFieldData_VIEW V ";

                Permissions perms = new Permissions();
                perms.GetVisibleGroupIds(ref Departments, UserId);


                if (Departments.Length != 0)
                {
                    //if permission eg. 3 then  we recieve the group the users belongs to (1,2,3) not just permission(3)
                    //therefore in the where clause we have to just query for (3) since that is what has been decided to be displayed
                    string GroupDepartment = "(3)";
                    if (Departments.IndexOf(GroupDepartment) == 0)
                        SqlQuery += "INNER JOIN DUserGroupToDepartmentPermissions AS UG2DP \r\n                               ON UG2DP.DepartmentId = V.DepartmentId \r\n                               WHERE UG2DP.DepartmentId IN ( " + Departments + " ) ";
                    else
                        SqlQuery += "WHERE V.DepartmentId IN ( " + Departments + " ) ";
                }
                else if (UserId == 1)//if the user is an admin
                {
                    SqlQuery += "WHERE UserId != 0 ";
                }


                if (Departments.Length > 0 || UserId == 1)
                {
                    string WhereClause = "";

                    if (SearchAttributes.Length > 0)
                    {
                        for (int i = 0; i < SearchAttributes.Length; i++)
                        {
                            if (SearchAttributes[i].Query != null)
                            {
                                if (SearchAttributes[i].Query.Length != 0)
                                {
                                    bool IsSelectedFieldADate = false;
                                    string SelectField = PrepareSqlSelectField(SearchAttributes[i], ref IsSelectedFieldADate);
                                    WhereClause = WhereClause + " AND (" + SelectField + " LIKE '" + SearchAttributes[i].Query.Replace( "'","''" ) + "%') ";
                                }
                            }
                        }
                    }

                    if (WhereClause.Length != 0)
                        SqlQuery += WhereClause;

                    SqlQuery += "AND RawExDirectory <> 1 AND UserId NOT IN ";
                    SqlQuery += "(SELECT Id FROM DUser ";
                    SqlQuery += "WHERE StartDate > getdate() ";
                    SqlQuery += "OR EndDate > '1900-01-01' AND EndDate < getdate()) ";
                    if (GlobalSearchSQL.Length > 0)
                        SqlQuery += " AND " + GlobalSearchSQL + " ";

                    string GroupDepartmentCheck = "(3)";
                    if (Departments.IndexOf(GroupDepartmentCheck) > 0)
                    {
                        SqlQuery += "OR V.UserId IN (SELECT UserId FROM DSearchableFieldData_VIEW V ";
                        SqlQuery += "WHERE V.UserId NOT IN (SELECT UD.UserId FROM DUserToDepartment UD ";
                        SqlQuery += "JOIN DUserToUserGroup UG ON UD.UserId = UG.UserId)) ";
                        if (WhereClause.Length != 0)
                            SqlQuery += WhereClause;

                        SqlQuery += "AND RawExDirectory <> 1 AND UserId NOT IN ";
                        SqlQuery += "(SELECT Id FROM DUser ";
                        SqlQuery += "WHERE StartDate > getdate() ";
                        SqlQuery += "OR EndDate > '1900-01-01' AND EndDate < getdate()) ";
                        if (GlobalSearchSQL.Length > 0)
                            SqlQuery += " AND " + GlobalSearchSQL + " ";

                    }
                    return SqlQuery;
                }
                else
                    throw new Exception("No departments are visible");
            }
            catch (Exception ex)
            {

                User Me = (User)HttpContext.Current.Session["User"];

                LogAction(Me.Username + ":WEB", "Error", "Search", "BuildSearchQuery", "User '" + Me.Username + "' had the following error | " + ex.Message);

                ExceptionHandler exH = new ExceptionHandler();
                exH.Reason = ex.Message;
                throw;
            }
        }

        //open bubble of Visible Fields
        //Constrains GlobalSearchSQL returned value to only look into Columns user is allowed to see

        public void GetGlobalSearchSQL(string GlobalSearchValue, ref string GlobalSearchSQL)
        {
            string VisibleFieldGroup = "";
            string NotVisibleFieldGroup = "";
            bool FieldGroupTrue = false; //check if fieldgroup is true or not
            
            GlobalSearchSQL = "";

            if (GlobalSearchValue.Length > 0)
            {
                Permissions PermissionsUser = new Permissions();
                PermissionsUser.GetVisibleFieldGroups(ref VisibleFieldGroup, ref NotVisibleFieldGroup, ref  FieldGroupTrue, UserId);

                string Query = "";

                if (VisibleFieldGroup.Length > 0)
                {

                    //Get field names using searchable fields view
                    //the where clause queries for the searchableFields that are enabled
                    //second sub query restricts for just ones theyshould see
                    //thrid sub query cancles out ones which they should not see
                    Query += "SELECT DS.Id, DS.Name, DS.ColumnName, DS.Type, DS.Composite, ";
                    Query += "(SELECT ColumnName FROM DSearchField_VIEW WHERE Name = DS.FieldOne) AS FieldOne, ";
                    Query += "(SELECT ColumnName FROM DSearchField_VIEW WHERE Name = DS.FieldTwo) AS FieldTwo, ";
                    Query += "(SELECT Type FROM DSearchField_VIEW WHERE name = DS.FieldOne) AS Field1Type, ";
                    Query += "(SELECT Type FROM DSearchField_VIEW WHERE name = DS.FieldTwo) AS Field2Type, ";
                    Query += "DS.Delimiter FROM DSearchField_VIEW DS ";
                    Query += "JOIN DGlobalSearch ON DGlobalSearch.FieldMapId = DS.Id ";
                    Query += "WHERE DS.Id IN ";
                    Query += "(SELECT Id FROM [dbo].[DSearchField_VIEW] AS DDefinableField ";
                    Query += "WHERE DDefinableField.Id IN ";
                    Query += "    (";
                    Query += "        SELECT DSearchField_VIEW.Id ";
                    Query += "        FROM DSearchField_VIEW ";
                    Query += "        JOIN DFieldToFieldGroup ON DFieldToFieldGroup.FieldMapId = DSearchField_VIEW.Id ";
                    Query += "        WHERE DFieldToFieldGroup.FieldGroupId IN (" + VisibleFieldGroup + ") ";
                    Query += "    ) ";

                    //checks the non visible sub field group to cancle out the fields the current user should not see
                    if (NotVisibleFieldGroup.Length > 0 && NotVisibleFieldGroup != "NULL")
                    {
                        Query += "AND DDefinableField.Id NOT IN ";
                        Query += "    ( ";
                        Query += "        SELECT DSearchField_VIEW.Id ";
                        Query += "        FROM DSearchField_VIEW ";
                        Query += "        JOIN DFieldToFieldGroup ON DFieldToFieldGroup.FieldMapId = DSearchField_VIEW.Id ";
                        Query += "        WHERE DFieldToFieldGroup.FieldGroupId IN (" + NotVisibleFieldGroup + ") ";
                        Query += "    ) ";
                    }

                    Query += ")";

                    System.Data.DataSet Result = ReturnDataSet(Query);
                    if (Result.Tables[0].Rows.Count > 0)
                        GlobalSearchSQL = "(";
                    else
                        throw new Exception("No visible global search fields");
                    bool AtLeastOneColumn = false;
                    for (int i = 0; i < Result.Tables[0].Rows.Count; i++)
                    {
                        SearchAttribute SearchAttr = new SearchAttribute();
                        System.Data.DataRow Row = Result.Tables[0].Rows[i];
                        SearchAttr.FieldName = Row.ItemArray.GetValue(1).ToString();
                        SearchAttr.ColumnName = Row.ItemArray.GetValue(2).ToString();
                        SearchAttr.Type = Row.ItemArray.GetValue(3).ToString();
                        SearchAttr.Composite = Convert.ToBoolean(Row.ItemArray.GetValue(4));
                        if (SearchAttr.Composite)
                        {
                            SearchAttr.Field1 = Row.ItemArray.GetValue(5).ToString();
                            SearchAttr.Field2 = Row.ItemArray.GetValue(6).ToString();
                            SearchAttr.Field1Type = Row.ItemArray.GetValue(7).ToString();
                            SearchAttr.Field2Type = Row.ItemArray.GetValue(8).ToString();
                            SearchAttr.Delimiter = Row.ItemArray.GetValue(9).ToString();
                        }
                        try
                        {
                            bool IsSelectedFieldADate = false;
                            string SelectField = PrepareSqlSelectField(SearchAttr, ref IsSelectedFieldADate);
                            GlobalSearchSQL = GlobalSearchSQL + "(" + SelectField + " LIKE '%" + GlobalSearchValue.Replace("'", "''") + "%') OR ";
                            AtLeastOneColumn = true;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (!AtLeastOneColumn)
                        throw new Exception("No visible global search fields");

                    if (GlobalSearchSQL.Length > 0)
                    {
                        GlobalSearchSQL = GlobalSearchSQL.Substring(0, GlobalSearchSQL.Length - 4);
                        GlobalSearchSQL = GlobalSearchSQL + ")";
                    }
                }
            }
        }

    }
}
