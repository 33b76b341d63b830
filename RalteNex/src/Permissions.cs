using System;
using System.Data;
using System.Data.SqlClient;
using SOLLETIX.Crypto;
using System.Collections;
using System.Web;

namespace RalteNex
{
	/// <summary>
	/// Gets and decodes user permissions.
	/// </summary>
	public class Permissions : User
	{
		///<value>0 - ADMIN_CONSOLE</value>
		public const int ADMIN_CONSOLE=0;
		///<value>2 - REMOTE_ACCESS</value>
		public const int REMOTE_ACCESS=2;
		///<value>4 - ADD_USERS</value>
		public const int ADD_USERS=4;
		///<value>6 - EDIT_USERS</value>
		public const int EDIT_USERS=6;
		///<value>8 - DELETE_USERS</value>
		public const int DELETE_USERS=8;
		///<value>10 - VIEW_USERS</value>
		public const int VIEW_USERS=10;
		///<value>12 - ADD_FIELD</value>
		public const int ADD_FIELD=12;
		///<value>14 - EDIT_FIELD</value>
		public const int EDIT_FIELD=14;
		///<value>16 - DELETE_FIELD</value>
		public const int DELETE_FIELD=16;
		///<value>18 - VIEW_FIELD</value>
		public const int VIEW_FIELD=18;
		///<value>20 - ADD_POSTALADDRESSES</value>
		public const int ADD_POSTALADDRESSES=20;
		///<value>22 - EDIT_POSTALADDRESSES</value>
		public const int EDIT_POSTALADDRESSES=22;
		///<value>24 - DELETE_POSTALADDRESSES</value>
		public const int DELETE_POSTALADDRESSES=24;
		///<value>26 - VIEW_POSTALADDRESSES</value>
		public const int VIEW_POSTALADDRESSES=26;
		///<value>28 - EDIT_SYSTEM_OPTIONS</value>
		public const int EDIT_SYSTEM_OPTIONS=28;
		///<value>30 - VIEW_SYSTEM_OPTIONS</value>
		public const int VIEW_SYSTEM_OPTIONS=30;
		///<value>32 - DELETE_SYSTEM_OPTIONS</value>
		public const int DELETE_SYSTEM_OPTIONS=32;
		///<value>34 - ADD_SEARCH</value>
		public const int ADD_SEARCH=34;
		///<value>36 - EDIT_SEARCH</value>
		public const int EDIT_SEARCH=36;
		///<value>38 - DELETE_SEARCH</value>
		public const int DELETE_SEARCH=38;
		///<value>40 - VIEW_SEARCH</value>
		public const int VIEW_SEARCH=40;
		///<value>42 - ADD_HIGHLIGHT</value>
		public const int ADD_HIGHLIGHT=42;
		///<value>44 - EDIT_HIGHLIGHT</value>
		public const int EDIT_HIGHLIGHT=44;
		///<value>46 - DELETE_HIGHLIGHT</value>
		public const int DELETE_HIGHLIGHT=46;
		///<value>48 - VIEW_HIGHLIGHT</value>
		public const int VIEW_HIGHLIGHT=48;
		///<value>50 - ADD_SYSTEM_NOTES</value>
		public const int ADD_SYSTEM_NOTES=50;
		///<value>52 - EDIT_SYSTEM_NOTES</value>
		public const int EDIT_SYSTEM_NOTES=52;
		///<value>54 - DELETE_SYSTEM_NOTES</value>
		public const int DELETE_SYSTEM_NOTES=54;
		///<value>56 - VIEW_SYSTEM_NOTES</value>
		public const int VIEW_SYSTEM_NOTES=56;
		///<value>58 - ADD_PABX</value>
		public const int ADD_PABX=58;
		///<value>60 - EDIT_PABX</value>
		public const int EDIT_PABX=60;
		///<value>62 - DELETE_PABX</value>
		public const int DELETE_PABX=62;
		///<value>64 - VIEW_PABX</value>
		public const int VIEW_PABX=64;		
		///<value>66 - ADD_EXTENSION</value>
		public const int ADD_EXTENSION=66;
		///<value>68 - EDIT_EXTENSION</value>
		public const int EDIT_EXTENSION=68;
		///<value>70 - DELETE_EXTENSION</value>
		public const int DELETE_EXTENSION=70;
		///<value>72 - VIEW_EXTENSION</value>
		public const int VIEW_EXTENSION=72;
				///<value>74 - VIEW_CONTENT</value>
		public const int VIEW_CONTENT=74;
				///<value>76 - EDIT_CONTENT</value>
		public const int EDIT_CONTENT=76;
				///<value>80 - EDIT_WEB_USER</value>
		public const int EDIT_WEB_USER=80;

		///<value>0 - GROUP_ADD</value>
		public const int GROUP_ADD=0;
		///<value>2 - GROUP_EDIT</value>
		public const int GROUP_EDIT=2;
		///<value>4 - GROUP_DELETE</value>
		public const int GROUP_DELETE=4;
		///<value>6 - GROUP_VISIBLE</value>
		public const int GROUP_VISIBLE=6;

		//Security Bools.
			
		///<value>Remote access permission bool.</value>
		private int remote_access = 3;
		///<value>Admin permission bool.</value>
		private int admin_console = 3;
		///<value>Edit/View web users permission bool.</value>
		private int edit_web_user = 3;		
		///<value>Add users permission bool.</value>
		private int add_users = 3;
		///<value>Edit users permission bool.</value>
		private int edit_users = 3;
		///<value>Delete users permission bool.</value>
		private int delete_users = 3;
		///<value>View users permission bool.</value>
		private int view_users = 3;
			
		///<value>Add fields permission bool.</value>
		private int add_field = 3;
		///<value>Edit fields permission bool.</value>
		private int edit_field = 3;
		///<value>Delete fields permission bool.</value>
		private int delete_field = 3;
		///<value>View fields permission bool.</value>
		private int view_field = 3;
			
		///<value>Add postal address permission bool.</value>
		private int add_postaladdresses = 3;
		///<value>Edit postal address permission bool.</value>
		private int edit_postaladdresses = 3;
		///<value>Delete postal address permission bool.</value>
		private int delete_postaladdresses = 3;
		///<value>View postal address permission bool.</value>
		private int view_postaladdresses = 3;
			
		///<value>Edit system options permission bool.</value>
		private int edit_system_options = 3;
		///<value>View system options permission bool.</value>
		private int view_system_options = 3;
		///<value>Delete system options permission bool.</value>
		private int delete_system_options = 3;
			
		///<value>Add search permission bool.</value>
		private int add_search = 3;
		///<value>Edit search permission bool.</value>
		private int edit_search = 3;
		///<value>Delete search permission bool.</value>
		private int delete_search = 3;
		///<value>View search permission bool.</value>
		private int view_search = 3;

		///<value>Add highlight permission bool.</value>
		private int add_highlight = 3;
		///<value>Edit highlight permission bool.</value>
		private int edit_highlight = 3;
		///<value>Delete highlight permission bool.</value>
		private int delete_highlight = 3;
		///<value>View highlight permission bool.</value>
		private int view_highlight = 3;
			
		///<value>Add system notes permission bool.</value>
		private int add_system_notes = 3;
		///<value>Edit system notes permission bool.</value>
		private int edit_system_notes = 3;
		///<value>Delete system notes permission bool.</value>
		private int delete_system_notes = 3;
		///<value>View system notes permission bool.</value>
		private int view_system_notes = 3;
			
		///<value>Add PABX permission bool.</value>
		private int add_pabx = 3;
		///<value>Edit PABX permission bool.</value>
		private int edit_pabx = 3;
		///<value>Delete PABX permission bool.</value>
		private int delete_pabx = 3;
		///<value>View PABX permission bool.</value>
		private int view_pabx = 3;
		
		///<value>Add Extension permission bool.</value>
		private int add_extension = 3;
		///<value>Edit Extension permission bool.</value>
		private int edit_extension = 3;
		///<value>Delete Extension permission bool.</value>
		private int delete_extension = 3;
		///<value>View Extension permission bool.</value>
		private int view_extension = 3;

		///<value>View content permission bool.</value>
		private int view_content = 3;
		///<value>Edit content permission bool.</value>
		private int edit_content = 3;

		///<value>Group visible permission bool.</value>
		private int group_visible = 3;

		///<value>Admin permission.</value>
		public int AdminConsole 
		{
			get{return this.admin_console;}
			set{this.admin_console = value;}
		}

		///<value>Remote access permission.</value>
		public int RemoteAccess 
		{
			get{return this.remote_access;}
			set{this.remote_access = value;}
		}

		///<value>Add users permission.</value>
		public int AddUsers 
		{
			get{return this.add_users;}
			set{this.add_users = value;}
		}

		///<value>Edit users permission.</value>
		public int EditUsers 
		{
			get{return this.edit_users;}
			set{this.edit_users = value;}
		}

		///<value>Delete users permission.</value>
		public int DeleteUsers 
		{
			get{return this.delete_users;}
			set{this.delete_users = value;}
		}

		///<value>View users permission.</value>
		public int ViewUsers 
		{
			get{return this.view_users;}
			set{this.view_users = value;}
		}
				
		///<value>Add fields permission.</value>
		public int AddField 
		{
			get{return this.add_field;}
			set{this.add_field = value;}
		}

		///<value>Edit fields permission.</value>
		public int EditField 
		{
			get{return this.edit_field;}
			set{this.edit_field = value;}
		}

		///<value>Delete fields permission.</value>
		public int DeleteField 
		{
			get{return this.delete_field;}
			set{this.delete_field = value;}
		}

		///<value>View fields permission.</value>
		public int ViewField 
		{
			get{return this.view_field;}
			set{this.view_field = value;}
		}
		
		///<value>Add postal address permission.</value>
		public int AddPostalAddresses 
		{
			get{return this.add_postaladdresses;}
			set{this.add_postaladdresses = value;}
		}

		///<value>Edit postal address permission.</value>
		public int EditPostalAddresses 
		{
			get{return this.edit_postaladdresses;}
			set{this.edit_postaladdresses = value;}
		}

		///<value>Delete postal address permission.</value>
		public int DeletePostalAddresses 
		{
			get{return this.delete_postaladdresses;}
			set{this.delete_postaladdresses = value;}
		}

		///<value>View postal address permission.</value>
		public int ViewPostalAddresses 
		{
			get{return this.view_postaladdresses;}
			set{this.view_postaladdresses = value;}
		}
		
		///<value>Edit system options permission.</value>
		public int EditSystemOptions 
		{
			get{return this.edit_system_options;}
			set{this.edit_system_options = value;}
		}

		///<value>View system options permission.</value>
		public int ViewSystemOptions 
		{
			get{return this.view_system_options;}
			set{this.view_system_options = value;}
		}

		///<value>Delete system options permission.</value>
		public int DeleteSystemOptions 
		{
			get{return this.delete_system_options;}
			set{this.delete_system_options = value;}
		}
		
		///<value>Add highlight permission.</value>
		public int AddHighlight 
		{
			get{return this.add_highlight;}
			set{this.add_highlight = value;}
		}

		///<value>Edit highlight permission.</value>
		public int EditHighlight 
		{
			get{return this.edit_highlight;}
			set{this.edit_highlight = value;}
		}

		///<value>Delete highlight permission.</value>
		public int DeleteHighlight 
		{
			get{return this.delete_highlight;}
			set{this.delete_highlight = value;}
		}

		///<value>View highlight permission.</value>
		public int ViewHighlight 
		{
			get{return this.view_highlight;}
			set{this.view_highlight = value;}
		}
		
		///<value>Add search permission.</value>
		public int AddSearch
		{
			get{return this.add_search;}
			set{this.add_search = value;}
		}

		///<value>Edit search permission.</value>
		public int EditSearch
		{
			get{return this.edit_search;}
			set{this.edit_search = value;}
		}

		///<value>Delete search permission.</value>
		public int DeleteSearch
		{
			get{return this.delete_search;}
			set{this.delete_search = value;}
		}

		///<value>View search permission.</value>
		public int ViewSearch
		{
			get{return this.view_search;}
			set{this.view_search = value;}
		}
		
		///<value>Add system notes permission.</value>
		public int AddSystemNotes
		{
			get{return this.add_system_notes;}
			set{this.add_system_notes = value;}
		}

		///<value>Edit system notes permission.</value>
		public int EditSystemNotes
		{
			get{return this.edit_system_notes;}
			set{this.edit_system_notes = value;}
		}

		///<value>Delete system notes permission.</value>
		public int DeleteSystemNotes
		{
			get{return this.delete_system_notes;}
			set{this.delete_system_notes = value;}
		}

		///<value>View system notes permission.</value>
		public int ViewSystemNotes
		{
			get{return this.view_system_notes;}
			set{this.view_system_notes = value;}
		}
		
		///<value>Add PABX permission.</value>
		public int AddPABX
		{
			get{return this.add_pabx;}
			set{this.add_pabx = value;}
		}
		
		///<value>Edit PABX permission.</value>
		public int EditPABX
		{
			get{return this.edit_pabx;}
			set{this.edit_pabx = value;}
		}
		
		///<value>Delete PABX permission.</value>
		public int DeletePABX
		{
			get{return this.delete_pabx;}
			set{this.delete_pabx = value;}
		}
		
		///<value>View PABX permission.</value>
		public int ViewPABX
		{
			get{return this.view_pabx;}
			set{this.view_pabx = value;}
		}		

		///<value>Add extension permission.</value>
		public int AddExtension
		{
			get{return this.add_extension;}
			set{this.add_extension = value;}
		}

		///<value>Edit extension permission.</value>
		public int EditExtension
		{
			get{return this.edit_extension;}
			set{this.edit_extension = value;}
		}

		///<value>Delete extension permission.</value>
		public int DeleteExtension
		{
			get{return this.delete_extension;}
			set{this.delete_extension = value;}
		}

		///<value>View extension permission.</value>
		public int ViewExtension
		{
			get{return this.view_extension;}
			set{this.view_extension = value;}
		}	

		///<value>View content permission.</value>
		public int ViewContent
		{
			get{return this.view_content;}
			set{this.view_content = value;}
		}	

		///<value>Edit content permission.</value>
		public int EditContent
		{
			get{return this.edit_content;}
			set{this.edit_content = value;}
		}

		///<value>Group visible permission.</value>
		public int GroupVisible
		{
			get{return this.group_visible;}
			set{this.group_visible = value;}
		}
		
		///<value>Edit webuser/viewusers permission.</value>
		public int EditWebUser
		{
			get{return this.edit_web_user;}
			set{this.edit_web_user = value;}
		}

		/// <summary>
		/// Retrieves the user permissions
		/// </summary>
		/// <param name="UserId">Id of the user</param>
		/// <returns></returns>
		public bool GetUserPermissions(int UserId)
		{
			try
			{
				string SQL =
					"SELECT u.Id, u.AccountName, u.EncryptedPermissions AS UserPermissions, utug.GroupId, "+
					"ug.GroupName, ug.GroupDescription, ug.EncryptedPermissions AS GroupPermissions, " +
					"ugtsfgp.EncryptedPermissions AS SearchPermissions FROM DUser AS u INNER JOIN DUserToUserGroup AS utug "+
					"ON u.Id = utug.UserId INNER JOIN DUserGroup AS ug ON ug.Id = utug.GroupId LEFT OUTER JOIN DUserGroupToSearchableFieldGroupPermissions "+
					"AS ugtsfgp ON ugtsfgp.UserGroupId = ug.Id WHERE (utug.UserId = @UserId)";

				SqlParameter[] Params = new SqlParameter[1];
				Params[0] = new SqlParameter("@UserId", SqlDbType.Int);
				Params[0].Value = UserId;
			
				DataSet ql = this.ReturnDataSet(SQL, Params);

				if(ql.Tables[0].Rows.Count != 0)
				{
					//only user 1 is special at the moment.
					if(UserId != 1)
					{
						TripleDesCypherSHA1 ncypher = new TripleDesCypherSHA1();
						/*
						 * 0	=	Not Specified
						 * 1	=	Denied Explicitly
						 * 2	=	Allowed Explicitly
						 * 3	=	Inherited
						 */
						for(int i=0; i<ql.Tables[0].Rows.Count;i++)
						{
							DataRow data = ql.Tables[0].Rows[i];
							 Byte[] userPermissions;
							 userPermissions = ncypher.DecryptBytesFromBase64String(data.ItemArray.GetValue(6).ToString(),Broker.ENC_PASSWORD,Broker.ENC_SALT);
								
							 RemoteAccess = this.DecodePermission(userPermissions[REMOTE_ACCESS],RemoteAccess);
							 if( RemoteAccess == 3 && i == ql.Tables[0].Rows.Count-1 && i == 0)
							 {
								return false;
							 }
							ViewSearch = this.DecodePermission(userPermissions[VIEW_SEARCH],ViewSearch);
							ViewHighlight = this.DecodePermission(userPermissions[VIEW_HIGHLIGHT],ViewHighlight);
							DeleteHighlight = this.DecodePermission(userPermissions[DELETE_HIGHLIGHT],DeleteHighlight);
							AddHighlight = this.DecodePermission(userPermissions[ADD_HIGHLIGHT],AddHighlight);

							AddSystemNotes = this.DecodePermission(userPermissions[ADD_SYSTEM_NOTES],AddSystemNotes);
							EditSystemNotes = this.DecodePermission(userPermissions[EDIT_SYSTEM_NOTES],EditSystemNotes);
							DeleteSystemNotes = this.DecodePermission(userPermissions[DELETE_SYSTEM_NOTES],DeleteSystemNotes);
							ViewSystemNotes = this.DecodePermission(userPermissions[VIEW_SYSTEM_NOTES],ViewSystemNotes);
							
							ViewPostalAddresses = this.DecodePermission
								(userPermissions[VIEW_POSTALADDRESSES],ViewPostalAddresses);
							EditPostalAddresses = this.DecodePermission
								(userPermissions[EDIT_POSTALADDRESSES],EditPostalAddresses);
							AddPostalAddresses = this.DecodePermission
								(userPermissions[ADD_POSTALADDRESSES],AddPostalAddresses);
							
							ViewExtension = this.DecodePermission(userPermissions[VIEW_EXTENSION],ViewExtension);
							EditExtension = this.DecodePermission(userPermissions[EDIT_EXTENSION],EditExtension);
							EditWebUser = this.DecodePermission(userPermissions[EDIT_WEB_USER],EditWebUser);
							
							AddUsers = this.DecodePermission(userPermissions[ADD_USERS],AddUsers);
							EditUsers = this.DecodePermission(userPermissions[EDIT_USERS],EditUsers);
							DeleteUsers = this.DecodePermission(userPermissions[DELETE_USERS],DeleteUsers);
							ViewUsers = this.DecodePermission(userPermissions[VIEW_USERS],ViewUsers);
							
							ViewField = this.DecodePermission(userPermissions[VIEW_FIELD],ViewField);
							EditField = this.DecodePermission(userPermissions[EDIT_FIELD],EditField);
						}						
					}
					else
					{
						RemoteAccess = 2;
						ViewSearch = 2;
						ViewHighlight = 2;
						DeleteHighlight = 2;
						AddHighlight = 2;
						AddSystemNotes = 2;
						EditSystemNotes = 2;
						DeleteSystemNotes = 2;
						ViewSystemNotes = 2;
						ViewPostalAddresses = 2;
						EditPostalAddresses = 2;
						AddPostalAddresses = 2;
						ViewExtension = 2;
						EditWebUser = 2;
						AddExtension = 2;
						EditExtension = 2;
						AddUsers = 2;
						DeleteUsers = 2;
						EditUsers = 2;
						ViewUsers = 2;
						ViewField = 2;
						EditField = 2;
					}
					
					return true;
				}
				return false;
			}
			catch(Exception ex)
			{
				User curUser = (User)HttpContext.Current.Session["User"];
				this.LogAction (curUser.Username+":WEB", "Error", "Permissions", "GetUserPermissions", "User '"+curUser.Username+"' had the"+
					" following error | "+ex.Message);
				ExceptionHandler err = new ExceptionHandler();
				err.Reason = ex.Message;			
				throw;
			}
		}
		
		/// <summary>
		/// Decodes the permission
		/// </summary>
		/// <param name="value"></param>
		/// <param name="Permission"></param>
		/// <returns></returns>
		private int DecodePermission(int value, int Permission)
		{
			switch (value)
				{
					case 1: //No Access
						Permission = 1;
						break;
					case 2:
						if (Permission == 2)
						{
							Permission = 2;
						}
						else
						{
							if (Permission != 3)
							{
								Permission = 1;
							}
							else
							{
								Permission = 2;
							}
						}
						break;
					case 3:
						break;
					default:
						break;
				}
			return Permission;
		}
		
		/// <summary>
		/// Gets the id's of the groups visible department.
		/// </summary>
		/// <param name="Query">The query to be filled.</param>
		/// <param name="UserId">The user access to check the permissions of.</param>
		/// <returns></returns>
		public bool GetVisibleGroupIds(ref string Query, int UserId)
		{
			bool GroupsVisible = true;
			
			try
			{
				string SQL = 
					"SELECT DG.Id, DGP.UserGroupId, DG.Hierarchy, DG.Depth, DGP.EncryptedPermissions FROM DDepartment DG JOIN " +
					"DUserGroupToDepartmentPermissions DGP ON DG.Id = DGP.DepartmentId WHERE " + 
					"DGP.UserGroupId IN (SELECT U2UG.GroupId FROM DUserToUserGroup AS U2UG WHERE " +
					"U2UG.UserId = " + UserId + ") ORDER BY DG.Hierarchy";
					
				string EncryptedPermissions;
					
				TripleDesCypherSHA1 ncypher = new TripleDesCypherSHA1();
				DataSet Permissions = ReturnDataSet(SQL);
				ArrayList PermissionObjects = new ArrayList ();
				
				if (Permissions.Tables[0].Rows.Count > 0)
				{
					for (int i = 0; i < Permissions.Tables[0].Rows.Count; i++)
					{
						DUserGroupToDepartmentPermissions GroupPermissions = new DUserGroupToDepartmentPermissions();
						GroupVisible = 3;
						DataRow data = Permissions.Tables[0].Rows[i];
						
						GroupPermissions.Id = Convert.ToInt32(data.ItemArray.GetValue(0));
						GroupPermissions.Hierarchy = data.ItemArray.GetValue(2).ToString();
						GroupPermissions.Depth = Convert.ToInt32(data.ItemArray.GetValue(3));
						
						EncryptedPermissions = data.ItemArray.GetValue(4).ToString();
						
						Byte[] userPermissions = ncypher.DecryptBytesFromBase64String(EncryptedPermissions, Broker.ENC_PASSWORD, Broker.ENC_SALT);
						GroupVisible = this.DecodePermission(userPermissions[GROUP_VISIBLE],GroupVisible);
						
						GroupPermissions.AccessGranted = (GroupVisible == 2 ? true : false);
												
						for (int j = (PermissionObjects.Count - 1); j >= 0; j--)
						{
							if (((DUserGroupToDepartmentPermissions)(PermissionObjects[j])).Id == GroupPermissions.Id)
							{
								if (!GroupPermissions.AccessGranted && ((DUserGroupToDepartmentPermissions)(PermissionObjects[j])).AccessGranted)
								{
									PermissionObjects.Remove(((DUserGroupToDepartmentPermissions)(PermissionObjects[j])));
								}
							}
						}
						
						PermissionObjects.Add(GroupPermissions);
					}
				}
				else
				{
					GroupsVisible = false;
				}

				int AccessFound = 0;
				
				if (PermissionObjects.Count > 0)
				{
					for (int k = 0; k < PermissionObjects.Count; )
					{
						if (((DUserGroupToDepartmentPermissions)(PermissionObjects[k])).AccessGranted)
						{
							GroupsVisible = true;
							if (Query.Length > 0) Query += " UNION ";
							Query += "SELECT ID FROM dbo.GetSubDepartments(" + 
								((DUserGroupToDepartmentPermissions)(PermissionObjects[k])).Id + ")";
							Query += BuildGroupIdQueryRecursively(++k, PermissionObjects, k-1);
							AccessFound++;
						}
						else
						{
							k++;
						}
					}
				}
				
				if (AccessFound == 0)
				{
					GroupsVisible = false;
				}
				
				if (Query.Length > 0) Query += " UNION";
				Query += " SELECT ID FROM dbo.GetSubDepartments(1)";
				
			}
			catch
			{
				GroupsVisible = false;
			}
			
			return GroupsVisible;

		}
		
		private string BuildGroupIdQueryRecursively(int CurrentGroup, ArrayList Groups, int PrevGroup)
		{
			string RetVal = "";
			int i = CurrentGroup;
			while (((i < Groups.Count)) && 
				(((DUserGroupToDepartmentPermissions)(Groups[i])).GetParent(((DUserGroupToDepartmentPermissions)(Groups[PrevGroup])).Hierarchy) ==
				((DUserGroupToDepartmentPermissions)(Groups[i])).GetParent(((DUserGroupToDepartmentPermissions)(Groups[i])).Hierarchy)))
			{
				if ((!((DUserGroupToDepartmentPermissions)(Groups[i])).AccessGranted &&
					((DUserGroupToDepartmentPermissions)(Groups[PrevGroup])).AccessGranted) ||
					(((DUserGroupToDepartmentPermissions)(Groups[i])).AccessGranted &&
					!((DUserGroupToDepartmentPermissions)(Groups[PrevGroup])).AccessGranted))
				{
					if (RetVal.Length > 0) RetVal += " AND "; else RetVal += " WHERE ";
					RetVal += "ID NOT IN (SELECT ID FROM dbo.GetSubDepartments(" +
						((DUserGroupToDepartmentPermissions)(Groups[i])).Id + ")";
						if (!((DUserGroupToDepartmentPermissions)(Groups[PrevGroup])).AccessGranted && ((DUserGroupToDepartmentPermissions)(Groups[i])).AccessGranted)
						{
							RetVal += ") AND ID NOT IN (SELECT ID FROM dbo.GetParentDepartments(" + 
								((DUserGroupToDepartmentPermissions)(Groups[i])).Id + ")";
						}
					
					PrevGroup = i;
					i++;
					RetVal += BuildGroupIdQueryRecursively(i,Groups,PrevGroup);
					RetVal += ")";
				}
				else
				{
					i++;
				}
			}
			return RetVal;
		}
		
		/// <summary>
		/// Gets a query to try and filter out the metadata ids the user can't see.
		/// </summary>
		/// <param name="Query">The query to be filled.</param>
		/// <param name="UserId">The user access to check the permissions of.</param>
		/// <param name="MgQuery"></param>
		/// <returns></returns>
		public bool GetVisibleUserGroup(ref string Query, int UserId, ref string MgQuery)
		{
			string EncryptedPermissions;
			bool addfilter = false;
			string SQL = "select Ds.SearchableFieldGroupId, Ds.EncryptedPermissions, DS.UserGroupId from DUserGroupToSearchableFieldGroupPermissions as Ds where" + 
			" Ds.UserGroupId IN (select du.GroupId from DUserToUserGroup as du where du.UserId = " + UserId + ")";
			TripleDesCypherSHA1 ncypher = new TripleDesCypherSHA1();
			DataSet Permissions = this.ReturnDataSet(SQL);
			ArrayList PermissionObjects = new ArrayList ();
			if(Permissions.Tables[0].Rows.Count >0 )
			{	
				for(int i=0; i<Permissions.Tables[0].Rows.Count;i++)
				{
					DUserGroupToSearchableFieldGroupPermissions p = new DUserGroupToSearchableFieldGroupPermissions();
					GroupVisible = 3;
					DataRow data = Permissions.Tables[0].Rows[i];
					p.FieldId =  Convert.ToInt32(data.ItemArray.GetValue(0));
					EncryptedPermissions = data.ItemArray.GetValue(1).ToString();
					Byte[] userPermissions;
					userPermissions = ncypher.DecryptBytesFromBase64String(EncryptedPermissions,Broker.ENC_PASSWORD,Broker.ENC_SALT);
					GroupVisible = this.DecodePermission(userPermissions[GROUP_VISIBLE],GroupVisible);
					if (GroupVisible == 2)
					{
						PermissionObjects.Add(p.FieldId);
						if(!("," + MgQuery).Contains("," + p.FieldId.ToString().Trim() + ","))
						{
							MgQuery = MgQuery + p.FieldId.ToString().Trim() + ",";
						}
						addfilter = true;
					}
					if( GroupVisible == 1 )
					{
						Query = Query + p.FieldId.ToString().Trim() + ",";
					}
				}

				if(Query.EndsWith(","))
				{
					Query = Query.Remove(Query.Length-1,1);
				}
				if(MgQuery.EndsWith(","))
				{
					MgQuery = MgQuery.Remove(MgQuery.Length-1,1);
				}
			}
			return addfilter;
		}
		
		/// <summary>
		/// Returns true if there was any groups visible then fills the given strings with DSearchableFieldGroup Ids that
		/// are visible and invisible.  Also fills the RootGroupVisible bool.
		/// </summary>
		/// <param name="VisibleGroupIds">The string to fill with the group Ids of visible groups.</param>
		/// <param name="InvisibleGroupIds">The string to fill with the group Ids of invisible groups.</param>
		/// <param name="RootGroupVisible">The bool to fill with if the root group is visible.</param>
		/// <param name="UserId">The user access to check the permissions of.</param>
		/// <returns></returns>
		public bool GetVisibleFieldGroups(ref string VisibleGroupIds, ref string InvisibleGroupIds, ref bool RootGroupVisible, int UserId)
		{
			string EncryptedPermissions;
			bool ret = true;
			RootGroupVisible = false;
			string SQL = "select Ds.SearchableFieldGroupId, Ds.EncryptedPermissions from DUserGroupToSearchableFieldGroupPermissions as Ds where" + 
			" Ds.UserGroupId IN (select du.GroupId from DUserToUserGroup as du where du.UserId = " + UserId + ")";

			DataSet Permissions = this.ReturnDataSet(SQL);
			TripleDesCypherSHA1 ncypher = new TripleDesCypherSHA1();

			ArrayList visiblegroups = new ArrayList();
			ArrayList invisiblegroups = new ArrayList();
			
			if(Permissions.Tables[0].Rows.Count > 0 )
			{
				for(int i=0; i<Permissions.Tables[0].Rows.Count;i++)
				{
					DUserGroupToSearchableFieldGroupPermissions p = new DUserGroupToSearchableFieldGroupPermissions();
					GroupVisible = 3;
					DataRow data = Permissions.Tables[0].Rows[i];
					p.FieldId =  Convert.ToInt32(data.ItemArray.GetValue(0));
					EncryptedPermissions = data.ItemArray.GetValue(1).ToString();
					Byte[] userPermissions;
					userPermissions = ncypher.DecryptBytesFromBase64String(EncryptedPermissions,Broker.ENC_PASSWORD,Broker.ENC_SALT);
					GroupVisible = this.DecodePermission(userPermissions[GROUP_VISIBLE],GroupVisible);
					
					if (GroupVisible == 2)
					{
						if(!invisiblegroups.Contains(p.FieldId) && !visiblegroups.Contains(p.FieldId))
						{
							visiblegroups.Add(p.FieldId);	
							if(p.FieldId == 1) RootGroupVisible = true;
						}
					}
					else if( GroupVisible == 1 )
					{
						if(visiblegroups.Contains(p.FieldId))
						{
							visiblegroups.Remove(p.FieldId);
						}
						invisiblegroups.Add(p.FieldId);
						if(p.FieldId == 1) RootGroupVisible = false;
					}
				}
				if( RootGroupVisible )
				{
					//get all top level fieldgroups we are about to display.  Add them to visible list if they 
					//aren't already invis or viz.
					SQL = "SELECT DSearchableFieldGroup.Id FROM DSearchableFieldGroup WHERE ParentGroupId = 1";
					DataSet tlgroups = this.ReturnDataSet(SQL);
					for(int i=0; i<tlgroups.Tables[0].Rows.Count;i++)
					{
						DataRow data = tlgroups.Tables[0].Rows[i];
						int FieldGroupId = Convert.ToInt32(data.ItemArray.GetValue(0));
						if(!invisiblegroups.Contains(FieldGroupId) && !visiblegroups.Contains(FieldGroupId))
						{
							visiblegroups.Add(FieldGroupId);	
						}
					}
				}
				for(int i=0; i<visiblegroups.Count;++i)
					VisibleGroupIds = VisibleGroupIds + visiblegroups[i] + ", ";
				if(VisibleGroupIds.Length > 0)
					VisibleGroupIds = VisibleGroupIds.Substring(0, VisibleGroupIds.Length - 2);

				for(int i=0; i<invisiblegroups.Count;++i)
					InvisibleGroupIds = InvisibleGroupIds + invisiblegroups[i] + ", ";
				if(InvisibleGroupIds.Length > 0)
					InvisibleGroupIds = InvisibleGroupIds.Substring(0, InvisibleGroupIds.Length - 2);
			}
			return ret;
		}
	}

	/// <summary>
	/// Holds a permissions pair for department permissions.
	/// </summary>
	public class DUserGroupToDepartmentPermissions
	{
		///<value>The id of the department this object is dealing with</value>
		public int Id;
		///<value>The hierarchy of the department this object is dealing with</value>
		public string Hierarchy;
		///<value>The depth of this department</value>
		public int Depth;
		///<value>True if access is granted</value>
		public bool AccessGranted;

		/// <summary>
		/// Gets the first part of the given DUserGroupToDepartmentPermissions.Hierarchy.
		/// </summary>
		/// <param name="Hierarchy">The DUserGroupToDepartmentPermissions.Hierarchy to be split.</param>
		/// <returns>The first part of the given DUserGroupToDepartmentPermissions.Hierarchy</returns>
		public string GetParent(string Hierarchy)
		{
			string[] Levels = Hierarchy.Split('.');
			return Levels[0];
		}
	}

	/// <summary>
	/// Holds a permissions pair for search permissions.
	/// </summary>
	public class DUserGroupToSearchableFieldGroupPermissions
	{
		///<value>The id of the searchable field group this object is dealing with</value>
		public int FieldId;
		///<value>The id of the user group this object is dealing with</value>
		public int GroupId;
		///<value>True if the field group is visible</value>
		public bool Visible;
	}
}
