/*
 * Serves the directory page's asynchronous requests. Page_Load reads the posted "Funtion" field,
 * checks that a User is held in session, and dispatches to one action method that writes either an
 * HTML fragment or a short token such as "True" or "timeout" into the public Output field. The
 * actions combine the session's User and Permissions objects with posted form fields and hand
 * storage and lookup to domain objects such as Note, Extension, Address, Department, CustomData,
 * Search and Highlight. They then assemble markup from what those objects return. Failures inside
 * an action are rethrown to Page_Load, which replaces Output with an error div holding the
 * exception message.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Data;
using RalteNex.Classes;
using System.Xml;


namespace RalteNex.OnlineDirectory
{
    /// <summary>
    /// Page subclass whose only instance state is Output. ASP.NET creates a fresh page object per
    /// request, so nothing here carries over between calls except through Session.
    /// </summary>
    public class AjaxBroker : System.Web.UI.Page
    {
        /// <summary>
        /// Response fragment for the current request. It starts empty. Actions either assign it or
        /// append to it, and any exception makes Page_Load overwrite it, discarding anything an
        /// action had already added.
        /// </summary>
        public string Output = "";
        protected void Page_Load(object sender, System.EventArgs e)
        {
            try
            {
                User userobject = (User)Session["User"];
                if (userobject != null)
                {
                    int thislocale = userobject.GetSqlLocale();
                }

                // Dispatch on the posted operation name. Every named case except CHECK_SESSION
                // first calls CheckUserNotTimedOut, which writes "timeout" and skips the action
                // when no User is in session. The action methods themselves cast and dereference
                // Session["User"] without checking, so they rely on this guard running first.
                switch (Request.Form["Funtion"])
                {
                    case "ADD_NOTE":
                        if (CheckUserNotTimedOut())
                        {
                            AddUserNote();
                        }
                        break;
                    case "REMOVE_NOTE":
                        if (CheckUserNotTimedOut())
                        {
                            RemoveUserNote();
                        }
                        break;
                    case "EDIT_NOTE":
                        if (CheckUserNotTimedOut())
                        {
                            EditUserNote();
                        }
                        break;
                    case "EXPIRED_NOTES":
                        if (CheckUserNotTimedOut())
                        {
                            LoadExpiredNotes();
                        }
                        break;
                    case "FUTURE_NOTES":
                        if (CheckUserNotTimedOut())
                        {
                            LoadFutureNotes();
                        }
                        break;
                    case "BUILD_EXTENSION":
                        if (CheckUserNotTimedOut())
                        {
                            BuildAddExtensionHTML();
                        }
                        break;
                    case "SAVE_EXTENSION":
                        if (CheckUserNotTimedOut())
                        {
                            SaveExtension();
                        }
                        break;
                    case "REMOVE_EXT":
                        if (CheckUserNotTimedOut())
                        {
                            RemoveExtension();
                        }
                        break;
                    case "SEARCH_RELATIONS":
                        if (CheckUserNotTimedOut())
                        {
                            SearchRelations();
                        }
                        break;
                    case "ADD_RELATIONS":
                        if (CheckUserNotTimedOut())
                        {
                            AddRelations();
                        }
                        break;
                    case "REMOVE_REL":
                        if (CheckUserNotTimedOut())
                        {
                            RemoveRelation();
                        }
                        break;
                    case "BUILD_PERSONAL":
                        if (CheckUserNotTimedOut())
                        {
                            BuildEditPersonalDetailsHTML();
                        }
                        break;
                    case "SAVE_PERSONAL":
                        if (CheckUserNotTimedOut())
                        {
                            SavePersonalDetails();
                        }
                        break;
                    case "BUILD_ADDRESS":
                        if (CheckUserNotTimedOut())
                        {
                            BuildEditAddressDetailsHTML();
                        }
                        break;
                    case "BUILD_PRESET_ADDRESSES":
                        if (CheckUserNotTimedOut())
                        {
                            BuildPresetAddressesHTML();
                        }
                        break;
                    case "SAVE_PRESET_ADDRESS":
                        if (CheckUserNotTimedOut())
                        {
                            SavePresetAddress();
                        }
                        break;
                    case "UPDATE_ADDRESS_DISPLAY":
                        if (CheckUserNotTimedOut())
                        {
                            UpdateAddressDisplay();
                        }
                        break;
                    case "SAVE_ADDRESS":
                        if (CheckUserNotTimedOut())
                        {
                            SaveAddress();
                        }
                        break;
                    case "BUILD_DEPARTMENT":
                        if (CheckUserNotTimedOut())
                        {
                            BuildDepartments();
                        }
                        break;
                    case "SAVE_DEPARTMENTS":
                        if (CheckUserNotTimedOut())
                        {
                            SaveDepartments();
                        }
                        break;
                    case "BUILD_CUSTOM":
                        if (CheckUserNotTimedOut())
                        {
                            BuildCustomDetails();
                        }
                        break;
                    case "SAVE_CUSTOM":
                        if (CheckUserNotTimedOut())
                        {
                            SaveCustomData();
                        }
                        break;
                    case "LIVE_SEARCH":
                        if (CheckUserNotTimedOut())
                        {
                            LiveSearch();
                        }
                        break;
                    case "BUILD_PALLET":
                        if (CheckUserNotTimedOut())
                        {
                            BuildPallet();
                        }
                        break;
                    case "SAVE_HIGHLIGHT":
                        if (CheckUserNotTimedOut())
                        {
                            SaveHighlight();
                        }
                        break;
                    case "REMOVE_HIGHLIGHT":
                        if (CheckUserNotTimedOut())
                        {
                            RemoveHighlight();
                        }
                        break;
                    case "DELETE_PROFILE_IMAGE":
                        if (CheckUserNotTimedOut())
                        {
                            DeleteProfileImage();
                        }
                        break;
                    case "DEFAULT_SEARCH":
                        if (CheckUserNotTimedOut())
                        {
                            GetDefaultSearch();
                        }
                        break;
                    // No guard is needed here, because reporting the missing session is this
                    // call's own job. Output ends up empty when the session is alive.
                    case "CHECK_SESSION":
                        CheckUserSession();
                        break;
                    // A posted name matching no case lands here, and so does an absent field,
                    // because a null string in a switch matches no case label. The localized error
                    // thrown here reaches the catch below like any action failure.
                    default:
                        throw new Exception(Resources.LocalizedText.error_msg_028);
                }
            }
            catch (Exception x)
            {
                // Single catch for the whole request: the message of whatever an action threw or
                // rethrew is wrapped in an error-styled div, and this replaces Output entirely.
                Output = "<div class='ui-state-error warning-text'>" + x.Message + "</div>";
            }
        }
        /// <summary>
        /// Picks the saved search the client should open and writes only its id. The user's
        /// DefaultSearchId wins when it matches one of their saved searches. Otherwise the first
        /// saved search is used, and with no saved searches nothing is written. Example: saved ids
        /// 4 and 7 with DefaultSearchId 7 gives "7", with DefaultSearchId 9 gives "4", and a null
        /// or empty array gives "".
        /// </summary>
        public void GetDefaultSearch()
        {
            try
            {
                User currentUser = (User)Session["User"];
                Search search = new Search();
                Search[] usersearches = search.GetUserSearches(currentUser.UserId);
                Boolean defaultExists = false;
                // Cleared before appending, so at most one id ends up in the response.
                Output = "";
                if (usersearches != null)
                {
                    // Linear scan that stops at the first id equal to the stored default; the
                    // order of the returned searches decides the fallback below.
                    for (int i = 0; i < usersearches.Length; i++)
                    {
                        if (usersearches[i].Id == currentUser.DefaultSearchId)
                        {
                            defaultExists = true;
                            break;
                        }
                    }

                    if (defaultExists)
                    {
                        Output += currentUser.DefaultSearchId;
                    }
                    else
                    {
                        if (usersearches.Length > 0)
                        {
                            Output += usersearches[0].Id;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Pattern shared by the action methods: the message is recorded on a new
                // ExceptionHandler and the original exception is rethrown with "throw;", which
                // keeps its stack trace, so Page_Load's catch produces the error output.
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = ex.Message;
                throw;
            }
        }

        //Add user note
        public void AddUserNote()
        {
            try
            {
                // Builds a note from the posted fields, validates its date order, saves it for the
                // session user, and returns the note rendered as HTML. A missing NoteId converts
                // to 0, while a non-numeric one throws a FormatException that becomes the error
                // div.
                Note unote = new Note();

                unote.Id = Convert.ToInt32(Request.Form["NoteId"]);
                // Title, dates and content are HTML-encoded before they are stored, so the note
                // carries the encoded text from this point on, including into the date parsing
                // below.
                unote.Title = HttpUtility.HtmlEncode(Request.Form["NoteTitle"]);
                unote.StartDate = HttpUtility.HtmlEncode(Request.Form["NoteStart"]);
                unote.EndDate = HttpUtility.HtmlEncode(Request.Form["NoteEnd"]);
                unote.Content = HttpUtility.HtmlEncode(Request.Form["NoteText"]);

                // The dates are compared only when both are non-empty; leaving either blank skips
                // the order check.
                if (unote.StartDate != "" && unote.EndDate != "")
                {
                    // The strings are parsed with the server's current culture. A positive
                    // CompareTo means the start is later than the end, which throws the localized
                    // error. Equal dates pass.
                    if (Convert.ToDateTime(unote.StartDate).CompareTo(Convert.ToDateTime(unote.EndDate)) > 0)
                    {
                        throw new Exception(Resources.LocalizedText.error_msg_004);
                    }
                }

                User user = (User)Session["User"];

                // Author and Username come from the session user, not from the form, so a client
                // cannot post them.
                unote.Author = user.DisplayName;
                unote.Username = user.Username;

                // When Save returns false nothing is written, and the client receives an empty
                // response rather than an error.
                if (unote.Save(user.UserId) == true)
                {
                    RalteNex.Permissions upermissions = (RalteNex.Permissions)Session["Permissions"];
                    // The rendered note's edit and delete controls follow the session Permissions:
                    // each flag is true only when its setting equals 2, and any other value turns
                    // that control off.
                    Boolean editable = upermissions.EditSystemNotes == 2 ? true : false;
                    Boolean deletable = upermissions.DeleteSystemNotes == 2 ? true : false;
                    Output = unote.ConstructHTML(false, false, editable, deletable);
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        //Remove user note
        public void RemoveUserNote()
        {
            try
            {
                // Removal is keyed by the posted NoteId together with the session user's Username.
                // Output is "True" only when Remove reports success and stays empty otherwise.
                Note unote = new Note();
                User user = (User)Session["User"];

                unote.Username = user.Username;
                unote.Id = Convert.ToInt32(Request.Form["NoteId"]);

                if (unote.Remove() == true)
                {
                    Output = "True";
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        //Edit user note
        public void EditUserNote()
        {
            try
            {
                // Loads the stored note identified by NoteId and the session Username, then
                // returns an edit form pre-filled with its title, dates and text.
                Note unote = new Note();
                User user = (User)Session["User"];
                unote.Username = user.Username;
                unote.Id = Convert.ToInt32(Request.Form["NoteId"]);
                unote.GetNote();
                string dateFormat = user.GetJavascriptDateFormat();
                // A non-empty stored date is reparsed with the current culture and rewritten as
                // day/month/year. An empty date stays empty, and a string that culture cannot
                // parse throws, so the request returns the error div.
                unote.StartDate = unote.StartDate == "" ? unote.StartDate : string.Format("{0:dd/MM/yyyy}", DateTime.Parse(unote.StartDate));
                unote.EndDate = unote.EndDate == "" ? unote.EndDate : string.Format("{0:dd/MM/yyyy}", DateTime.Parse(unote.EndDate));
                // Each date is written twice, into a hidden input and a visible text input with
                // the same value. The title and content are inserted as stored; AddUserNote
                // HTML-encodes them before saving.
                Output = @"<table><tbody>
                                <tr valign='top'>
                                    <td colspan='2'><span id='EditTitle_text'>" + Resources.LocalizedText.Label_title + @"</span><br/><input type='text' id='EditTitle' size='47' name='EditTitle' value='" + unote.Title + @"'/></td>
                                </tr>
                                <tr valign='top'><td><span id='EditStart_text'>" + Resources.LocalizedText.Label_start + @"</span><br/><input type='hidden' id='EditStart' name='EditStart' value='" + unote.StartDate + @"'/><input type='text' id='altInputEditStart' name='altInputEditStart' value='" + unote.StartDate + @"'/></td>
                                    <td><span id='EditEnd_text'>" + Resources.LocalizedText.Label_end + @"</span><br/><input type='hidden' id='EditEnd' name='EditEnd' value='" + unote.EndDate + @"'/><input type='text' id='altInputEditEnd' name='altInputEditEnd' value='" + unote.EndDate + @"'/></td>
                                </tr>
                                <tr valign='top'><td colspan='2'><span id='EditNoteText_text'>" + Resources.LocalizedText.Label_Text + "</span><br/><textarea style='height: 100px;' id='EditNoteText' cols='37' rows='2' name='EditNoteText'>" + unote.Content + @"</textarea></td>
                                </tr>
                        </tbody></table>";

            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        //Load and notify expired notes.
        public void LoadExpiredNotes()
        {
            try
            {
                // Returns every expired note of the session user inside a hideable block, after a
                // notice built by the Note object and a warning that links to a page reload.
                Note unote = new Note();
                User user = (User)Session["User"];

                Note[] expnote = unote.GetExpiredUserNotes(user.UserId);


                // A null array is treated as "no expired notes" and raises the localized error
                // instead of returning an empty block.
                if (expnote != null)
                {
                    // Appends rather than assigns. Output is still empty at this point in a fresh
                    // request, so the block starts the response.
                    Output = Output +
                    "<div class='expired-hideable'>" +
                    unote.NotifyHideExpiredNotes();
                    Output = Output + unote.BasicWarning(Resources.LocalizedText.warning_msg_005 + ", <a class='warning_link' href='javascript:location.reload(true)'>" + Resources.LocalizedText.warning_msg_002 + "</a> " + Resources.LocalizedText.warning_msg_006);
                    for (int i = 0; i < expnote.Length; ++i)
                    {
                        // The flags passed to ConstructHTML differ from AddUserNote: the first is
                        // true for expired notes, and the last two are always true here rather
                        // than being taken from Permissions.
                        Output = Output + expnote[i].ConstructHTML(true, false, true, true);
                    }
                    // Closes the hideable wrapper opened above, after the last note.
                    Output = Output + "</div>";
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_029);
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        //Load and notify future notes.
        public void LoadFutureNotes()
        {
            try
            {
                // Same construction as the expired-notes block, but it uses the future-notes
                // query, its own notice and warning text, and the future-hideable wrapper class.
                Note unote = new Note();
                User user = (User)Session["User"];

                Note[] futnote = unote.GetFutureUserNotes(user.UserId);


                // A null array raises a separate localized error, so the client can tell an empty
                // future list apart from an empty expired list.
                if (futnote != null)
                {
                    Output = Output + "<div class='future-hideable'>" + unote.NotifyHideFutureNotes();
                    Output = Output + unote.BasicWarning(Resources.LocalizedText.warning_msg_022 + ", <a class='warning_link' href='javascript:location.reload(true)'>" + Resources.LocalizedText.warning_msg_002 + "</a> " + Resources.LocalizedText.warning_msg_006);
                    for (int i = 0; i < futnote.Length; ++i)
                    {
                        // Here the second ConstructHTML flag is the true one, the reverse of the
                        // expired case; edit and delete are again always enabled.
                        Output = Output + futnote[i].ConstructHTML(false, true, true, true);
                    }
                    Output = Output + "</div>";
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_037);
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void BuildAddExtensionHTML()
        {
            try
            {
                Extension ext = new Extension();
                User user = (User)Session["User"];

                // The available extensions are fetched for the session user. A null result throws
                // the localized error, while a non-null result (even an empty one) goes on to
                // produce the form.
                Extension[] availextlist = ext.GetAllExtensionsList(user.UserId);
                if (availextlist != null)
                {
                    DropDownList availextDL = new DropDownList();
                    availextDL.ID = "AvailableExtension";
                    for (int i = 0; i < availextlist.Length; ++i)
                    {
                        ListItem extli = new ListItem(availextlist[i].PabxCode + "/" + availextlist[i].ExtensionNumber,
                            availextlist[i].ExtensionId.ToString());

                        availextDL.Items.Add(extli);
                    }


                    // The returned form has a search box with an instruction mask, an
                    // ExtensionList placeholder holding a hint, and two selects whose option
                    // values are the lowercase strings "false" and "true", matching the string
                    // comparisons in SaveExtension.
                    Output = @"<table><tbody>
                                <tr valign='top'>
                                    <td><span id='AvailableExtension_text'>" + Resources.LocalizedText.Dialog_Subheader_001 + @"</span><br/><div id='ExtensionSearchContainer'><input type='text' id='ExtensionSearch' /><input type='text' id='ExtensionSearchMask' class='ExtensionSearchMask' value='" + Resources.LocalizedText.Instructional_Text_01 + @"' /></div></td>
                                </tr>
                                <tr valign='top'>
                                    <td><div id='ExtensionList'><div class='ui-state-highlight warning-text'>" + Resources.LocalizedText.warning_msg_026 + @"</div></div></td>
                                </tr>
                                <tr valign='top'>
                                    <td><span id='PrimaryExtension_text'>" + Resources.LocalizedText.Dialog_Subheader_003 + "</span><br/><select class='' id='PrimaryExtension' name='PrimaryExtension'><option value='false'>" + Resources.LocalizedText.Selection_option_no + "</option><option value='true'>" + Resources.LocalizedText.Selection_option_yes + @"</option></select></td>
                                </tr>
                                <tr valign='top'>
                                    <td><span id='MainExtension_text'>" + Resources.LocalizedText.Dialog_Subheader_004 + "</span><br/><select class='' id='MainExtension' name='MainExtension'><option value='false'>" + Resources.LocalizedText.Selection_option_no + "</option><option value='true'>" + Resources.LocalizedText.Selection_option_yes + @"</option></select></td>
                                </tr>
                            </tbody></table>";
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_030);
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void SaveExtension()
        {
            try
            {
                // Links the posted extension to the session user, then reloads it through
                // PopulateExtension so that the returned HTML reflects what was stored, not what
                // was posted.
                Extension extension = new Extension();
                User user = (User)Session["User"];
                extension.DisplayName = user.DisplayName;
                extension.Username = user.Username;
                extension.UserId = user.UserId;
                extension.ExtensionId = Convert.ToInt32(Request.Form["ExtensionId"]);
                // An absent form field is null, so calling ToString on it throws and the request
                // reports an error. Only the exact lowercase string "true" yields true; "True" or
                // "1" yield false.
                extension.MainExtension = Request.Form["MainExtension"].ToString() == "true" ? true : false;
                extension.PrimaryUser = Request.Form["PrimaryUser"].ToString() == "true" ? true : false;

                // A failed Save and a failed reload throw different localized messages, which
                // tells the client which of the two steps went wrong.
                if (extension.Save() == true)
                {
                    if (extension.PopulateExtension() == true)
                    {
                        Output = extension.ConstructHTML(true);
                    }
                    else
                    {
                        throw new Exception(Resources.LocalizedText.error_msg_031);
                    }
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_032);
                }


            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void RemoveExtension()
        {
            try
            {
                // Detaches an extension from the session user. The id is posted as "ExtId", not
                // under the "ExtensionId" name that SaveExtension reads.
                Extension extension = new Extension();

                User user = (User)Session["User"];
                extension.Username = user.Username;

                extension.ExtensionId = Convert.ToInt32(Request.Form["ExtId"]);
                extension.UserId = user.UserId;

                // Output is "True" only on success. A false result leaves the response empty
                // without an error.
                if (extension.Remove() == true)
                {
                    Output = "True";
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void SearchRelations()
        {
            try
            {
                // Returns one result block per candidate user matching the query. Each block has a
                // thumbnail from ImageGenerator.aspx, the display name with matches in bold, the
                // job function, and an Add control whose UserId attribute identifies the
                // candidate.
                Relationships relationships = new Relationships();
                User user = (User)Session["User"];
                relationships.UserId = user.UserId;
                // A missing Query field is null here, so ToString throws and the request returns
                // the error div.
                string query = Request.Form["Query"].ToString();
                // The query is HTML-encoded before the lookup, the same encoding that
                // SavePersonalDetails applies to DisplayName before saving.
                User[] availRelations = relationships.GetAvailableRelationshipsList(HttpUtility.HtmlEncode(query));
                for (int i = 0; i < availRelations.Length; ++i)
                {
                    // An empty query is replaced by "%" for highlighting, so Replace normally
                    // bolds nothing. Otherwise every case-sensitive occurrence is wrapped:
                    // DisplayName "banana" with query "an" becomes "b<b>an</b><b>an</b>a", while
                    // "Banana" with query "ban" is left unchanged.
                    string term = query == "" ? "%" : HttpUtility.HtmlEncode(query);
                    string fullname = availRelations[i].DisplayName.Replace(term, "<b>" + term + "</b>");

                    Output = Output + @"<div class='Relation_search'>
                                        <table border='0'>
                                            <tr>
                                                <td rowspan='2' width='30px' ><img src='ImageGenerator.aspx?UserId=" + availRelations[i].UserId + @"' width='25px' height='25px'></td>
                                                <td width='100%'>" + fullname + @"</td>
                                                <td rowspan='2' width='18px'><div class='Add tip' UserId='" + availRelations[i].UserId + @"' rel='" + Resources.LocalizedText.Tooltip_001 + @"'></div></td>
                                            </tr>
                                            <tr>
                                                <td>" + availRelations[i].JobFunction + @"</td>
                                            </tr>
                                        </table>
                                    </div>";
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void AddRelations()
        {
            try
            {
                // Saves the posted RelationId as a relationship of the session user and returns
                // the rendered relationship. Nothing is written when Save returns false.
                Relationships relationships = new Relationships();
                User user = (User)Session["User"];
                relationships.Username = user.Username;
                relationships.UserId = user.UserId;
                relationships.RelationId = Convert.ToInt32(Request.Form["RelationId"]);

                if (relationships.Save() == true)
                {
                    Output = relationships.ConstructHTML();
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void RemoveRelation()
        {
            try
            {
                Relationships relationships = new Relationships();
                User user = (User)Session["User"];
                // The id arrives as "RelId"; the relationship is removed for the session user and
                // "True" is written on success.
                relationships.RelationId = Convert.ToInt32(Request.Form["RelId"]);
                relationships.Username = user.Username;
                relationships.UserId = user.UserId;

                if (relationships.Remove() == true)
                {
                    Output = "True";
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void BuildEditPersonalDetailsHTML()
        {
            try
            {
                // Only UserId is set before EditHTML is called. This differs from the address
                // form, which calls GetUserAddress first.
                Personal personal = new Personal();
                User user = (User)Session["User"];
                personal.UserId = user.UserId;
                Output = personal.EditHTML();
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void BuildEditAddressDetailsHTML()
        {
            try
            {
                // Loads the session user's current address and renders its edit form with the
                // session Permissions. SavePresetAddress also calls this method to redraw the form
                // after a preset has been applied.
                Address address = new Address();
                User user = (User)Session["User"];
                address.UserId = user.UserId;
                address.Username = user.Username;

                address.GetUserAddress();

                Output = address.EditHTML((RalteNex.Permissions)Session["Permissions"]);
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void SavePersonalDetails()
        {
            try
            {
                // Updates the session user's personal details from the posted form and returns the
                // display table. Every posted field must be present, because ToString on an absent
                // (null) field throws before anything is saved.
                Personal personal = new Personal();
                User user = (User)Session["User"];
                personal.Username = user.Username;
                personal.UserId = user.UserId;
                // Each value is HTML-encoded before storage, so later pages that render these
                // fields receive the encoded text.
                personal.DisplayName = HttpUtility.HtmlEncode(Request.Form["DisplayName"].ToString());
                personal.Title = HttpUtility.HtmlEncode(Request.Form["Title"].ToString());
                personal.Forename = HttpUtility.HtmlEncode(Request.Form["Forename"].ToString());
                personal.Surname = HttpUtility.HtmlEncode(Request.Form["Surname"].ToString());
                personal.JobFunction = HttpUtility.HtmlEncode(Request.Form["JobFunction"].ToString());
                personal.Email = HttpUtility.HtmlEncode(Request.Form["Email"].ToString());
                personal.Description = HttpUtility.HtmlEncode(Request.Form["Description"].ToString());

                // On a false Save the response is left empty; only success returns the refreshed
                // table.
                if (personal.Save() == true)
                {
                    Output = personal.DisplayHTMLTable();
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void BuildPresetAddressesHTML()
        {
            try
            {
                // Builds a table with eight localized column headings, followed by one clickable
                // row per preset address of the session user. Each row carries the preset's
                // PostalId in an AddressId attribute.
                Address address = new Address();
                User user = (User)Session["User"];
                address.UserId = user.UserId;
                address.Username = user.Username;

                Address[] paddresses = address.GetUserPresetAddresses();
                Output = @"<div style='width:100%;white-space:nowrap;'>
                            <table class='preset-headings-table' style='border-top:solid 1px #ccc;border-left:solid 1px #ccc;' border='0' cellpadding='0' cellspacing='0'>
                                <tr>
                                    <td class='ui-state-default ui-corner-all table-heading'><span style='font-weight:bold;'>" + Resources.LocalizedText.Accordion_Subheader_PostName + @"</span></td>
                                    <td class='ui-state-default ui-corner-all table-heading'><span style='font-weight:bold;'>" + Resources.LocalizedText.Accordion_Subheader_Adr1 + @"</span></td>
                                    <td class='ui-state-default ui-corner-all table-heading'><span style='font-weight:bold;'>" + Resources.LocalizedText.Accordion_Subheader_Adr2 + @"</span></td>
                                    <td class='ui-state-default ui-corner-all table-heading'><span style='font-weight:bold;'>" + Resources.LocalizedText.Accordion_Subheader_Adr3 + @"</span></td>
                                    <td class='ui-state-default ui-corner-all table-heading'><span style='font-weight:bold;'>" + Resources.LocalizedText.Accordion_Subheader_Adr4 + @"</span></td>
                                    <td class='ui-state-default ui-corner-all table-heading'><span style='font-weight:bold;'>" + Resources.LocalizedText.Accordion_Subheader_County + @"</span></td>
                                    <td class='ui-state-default ui-corner-all table-heading'><span style='font-weight:bold;'>" + Resources.LocalizedText.Accordion_Subheader_Country + @"</span></td>
                                    <td class='ui-state-default ui-corner-all table-heading'><span style='font-weight:bold;'>" + Resources.LocalizedText.Accordion_Subheader_PostCode + @"</span></td>
                                </tr>";

                // A null preset list still yields the heading row, so the client always receives a
                // well-formed table.
                if (paddresses != null)
                {
                    for (int i = 0; i < paddresses.Length; ++i)
                    {
                        // Address values are HTML-encoded here at render time. SaveAddress stores
                        // them as posted.
                        Output = Output + @"<tr class='selectable-row' AddressId='" + paddresses[i].PostalId + @"' style='cursor:pointer;' >
                                        <td>" + HttpUtility.HtmlEncode(paddresses[i].PostalName) + @"</td>
                                        <td>" + HttpUtility.HtmlEncode(paddresses[i].Address1) + @"</td>
                                        <td>" + HttpUtility.HtmlEncode(paddresses[i].Address2) + @"</td>
                                        <td>" + HttpUtility.HtmlEncode(paddresses[i].Address3) + @"</td>
                                        <td>" + HttpUtility.HtmlEncode(paddresses[i].Address4) + @"</td>
                                        <td>" + HttpUtility.HtmlEncode(paddresses[i].County) + @"</td>
                                        <td>" + HttpUtility.HtmlEncode(paddresses[i].Country) + @"</td>
                                        <td>" + HttpUtility.HtmlEncode(paddresses[i].PostCode) + @"</td>
                                    </tr>";
                    }
                }
                // Closes the table and wrapper opened before the loop, in both the empty and the
                // populated case.
                Output = Output + @"</table></div>";
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void SavePresetAddress()
        {
            try
            {
                // Applies the preset identified by the posted Id through SavePreset. On success it
                // regenerates the edit form through BuildEditAddressDetailsHTML, which assigns
                // Output; a false result throws the localized error.
                Address address = new Address();
                User user = (User)Session["User"];
                address.UserId = user.UserId;
                address.Username = user.Username;
                address.PostalId = Convert.ToInt32(Request.Form["Id"]);

                if (address.SavePreset() == true)
                {
                    this.BuildEditAddressDetailsHTML();
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_033);
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void UpdateAddressDisplay()
        {
            try
            {
                // Rebuilds the read-only address table for the session user from stored data. Only
                // UserId is set before GetUserAddress, and DisplayHTMLTable receives the session
                // Permissions and false.
                Address address = new Address();
                User user = (User)Session["User"];
                address.UserId = user.UserId;

                address.GetUserAddress();

                Output = address.DisplayHTMLTable((Permissions)Session["Permissions"],false);
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void SaveAddress()
        {
            try
            {
                // Fills an Address from the posted fields (Id, Name, Adr1 to Adr4, County,
                // Country, Code) without encoding. An absent Id converts to 0, and a non-numeric
                // Id throws.
                Address address = new Address();
                User user = (User)Session["User"];
                address.Username = user.Username;
                address.UserId = user.UserId;
                address.PostalId = Convert.ToInt32(Request.Form["Id"]);
                address.PostalName = Request.Form["Name"];
                address.Address1 = Request.Form["Adr1"];
                address.Address2 = Request.Form["Adr2"];
                address.Address3 = Request.Form["Adr3"];
                address.Address4 = Request.Form["Adr4"];
                address.County = Request.Form["County"];
                address.Country = Request.Form["Country"];
                address.PostCode = Request.Form["Code"];

                // A false Save throws the localized error. On success the stored address is
                // reloaded for display.
                if (address.Save() == true)
                {
                    this.UpdateAddressDisplay();
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_034);
                }
                Output = address.DisplayHTMLTable((Permissions)Session["Permissions"], false);

            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }


        public void BuildDepartments()
        {
            try
            {
                // Returns the department tree markup produced for the session user.
                Department dept = new Department();
                User user = (User)Session["User"];
                Output = dept.GetDepartmentTree(user.UserId);
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void SaveDepartments()
        {
            try
            {
                // Applies a department change posted as two comma-separated id lists: ids in Old
                // are removed, then ids in New are saved, after which the user's departments are
                // read back and returned as table rows. One Department object is reused, with its
                // Id changed before each call.
                Department dept = new Department();
                User user = (User)Session["User"];
                dept.Username = user.Username;
                dept.UserId = user.UserId;

                // An absent field gives an empty array. A present but empty field splits into one
                // empty string, and Convert.ToInt32 on that throws part-way through the loops.
                string[] olddepts = Request.Form["Old"] == null ? new string[0] : Request.Form["Old"].Split(',');
                string[] newdepts = Request.Form["New"] == null ? new string[0] : Request.Form["New"].Split(',');
                string deptl = "";

                /* First remove the old ones */
                for (int i = 0; i < olddepts.Length; ++i)
                {
                    // Removals run before additions, so an id listed in both Old and New ends with
                    // Save applied last. For example, Old "3,5" and New "5,8" removes 3 and 5,
                    // then saves 5 and 8.
                    dept.Id = Convert.ToInt32(olddepts[i]);
                    dept.Remove();
                }
                /*
                    /Now add the new ones
                 */
                for (int i = 0; i < newdepts.Length; ++i)
                {
                    dept.Id = Convert.ToInt32(newdepts[i]);
                    dept.Save();
                }

                // The list is reread from storage rather than built from New, so the response
                // shows what was actually kept.
                Department[] seldepts = dept.GetUserDepartments(dept.UserId);
                for (int i = 0; i < seldepts.Length; ++i)
                {
                    // Each row carries the department id in a DptId attribute and its description
                    // in rel, alongside the name.
                    deptl = deptl + @"<tr>
                                  <td class='tip' DptId='" + seldepts[i].Id + @"' rel='" + seldepts[i].Description + "'>" + seldepts[i].Name + @"</td>
                              </tr>";
                }

                Output = @"<table>
                            " + deptl + @"
                        </table>";

            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void BuildCustomDetails()
        {
            try
            {
                // Builds the edit form for the session user's custom fields: one row per
                // non-composite field, with the input chosen by the field's Type.
                CustomData udata = new CustomData();
                User user = (User)Session["User"];

                // SQL locale of the user, used both for the data query and for the date-separator
                // conversion in the Date case.
                int slocale = user.GetSqlLocale();

                udata.UserId = user.UserId;
                CustomData[] data = udata.GetUserCustomData(udata.UserId, udata.UserId, slocale, user.Language);

                // Permissions are loaded fresh for the user here rather than taken from
                // Session["Permissions"].
                Permissions checkper = new Permissions();

                checkper.GetUserPermissions(udata.UserId);

                // Both ViewField and EditField must equal 2 or 3; any other value throws the
                // localized warning, which then appears as an error div.
                if ((checkper.ViewField == 2 || checkper.ViewField == 3) && (checkper.EditField == 2 || checkper.EditField == 3))
                {
                    if (data != null)
                    {
                        string dateFormat = user.GetJavascriptDateFormat();
                        string customDetails = "";

                        for (int i = 0; i < data.Length; ++i)
                        {
                            // Fields whose Composite value is 1 get no input row in this form.
                            // SaveCustomData's display table does not apply this filter.
                            if (data[i].Composite != 1)
                            {
                                switch (data[i].Type)
                                {
                                    // Image fields get an upload frame pointing at
                                    // ImageUpload.aspx with the field's column name, instead of a
                                    // text input.
                                    case "Image":
                                        customDetails = customDetails + @"<tr>
                                            <td><span class='EditDetailsHeadings'>" + data[i].Name + @"</span><br/>
                                            <iframe id='myframe' frameborder='0' style='width:240px;height:60px;overflow:hidden;' src='ImageUpload.aspx?ColName=" + data[i].ColName + @"' name='frame'></iframe></td>
                                        </tr>";
                                        break;

                                    case "Email":
                                        customDetails = customDetails + @"<tr>
                                            <td><span class='EditDetailsHeadings'>" + data[i].Name + @"</span><br/>
                                            <input type='text' class='CustomInput' FieldType='Email' id='" + data[i].ColName + @"' size='47' name='" + data[i].ColName + @"' value='" + data[i].StringValue + @"'/></td>
                                      </tr>";
                                        break;
                                    case "URL":
                                        customDetails = customDetails + @"<tr>
                                            <td><span class='EditDetailsHeadings'>" + data[i].Name + @"</span><br/>
                                            <input type='text' class='CustomInput' FieldType='URL' onkeypress='return CheckInputLength(this)' id='" + data[i].ColName + @"' size='47' name='" + data[i].ColName + @"' value='" + data[i].StringValue + @"'/></td>
                                        </tr>";
                                        break;
                                    case "Phone number":
                                        customDetails = customDetails + @"<tr>
                                            <td><span class='EditDetailsHeadings'>" + data[i].Name + @"</span><br/>
                                            <input type='text' FieldType='Phone' onkeypress='return CheckInputLength(this)' class='CustomInput' id='" + data[i].ColName + @"' size='47' name='" + data[i].ColName + @"' value='" + data[i].StringValue + @"'/></td>
                                        </tr>";
                                        break;
                                    // For German, Dutch and French SQL locales, a non-empty stored
                                    // date has its separator changed through ChangeDateSeparator
                                    // before it is shown. Other locales, and empty values, are
                                    // shown as stored.
                                    case "Date":
                                        switch (slocale)
                                        {
                                            case (int)Constants.sqluserlanguage.German:
                                            case (int)Constants.sqluserlanguage.Dutch:
                                            case (int)Constants.sqluserlanguage.French:
                                                Boolean isEmpty = data[i].StringValue == "";
                                                if (!isEmpty)
                                                {
                                                    data[i].StringValue = user.ChangeDateSeparator(data[i].StringValue, slocale, user.Language);
                                                }
                                                break;
                                        }

                                        // The read-only input is made into a jQuery UI datepicker
                                        // using the user's JavaScript date format. The shared
                                        // picker's z-index is raised, and the value is set again
                                        // after the picker is attached.
                                        customDetails = customDetails + @"<tr>
                                            <td><span class='EditDetailsHeadings'>" + data[i].Name + @"</span><br/>
                                                <input type='text' readonly class='CustomInput' FieldType='Date' DateTime='true' id='" + data[i].ColName + @"' style='width:100px;' name='" + data[i].ColName + @"' value='" + data[i].StringValue + @"'/>
                                            </td>
                                            <script type='text/javascript'>
                                            $('#" + data[i].ColName + @"').datepicker();
                                            $('#" + data[i].ColName + @"').datepicker('option', { dateFormat: '" + dateFormat + @"' });
                                            $('#ui-datepicker-div').css({'z-index':'10001'});
                                            $('#" + data[i].ColName + @"').val('" + data[i].StringValue + @"')
                                            </script>
                                        </tr>";
                                        break;
                                    case "Boolean":
                                        // A radio button is checked only for the exact strings
                                        // "True" or "False"; any other stored value leaves both
                                        // unchecked.
                                        string trueChecked = (data[i].StringValue == "True" ? "checked='checked'" : "");
                                        string falseChecked = (data[i].StringValue == "False" ? "checked='checked'" : "");

                                        // The hidden input, whose id is the column name, holds the
                                        // submitted value. Each radio's onclick copies its own
                                        // value into that hidden input.
                                        customDetails = customDetails + @"<tr>
                                            <td><span class='EditDetailsHeadings'>" + data[i].Name + @"</span><br/>
                                            " + Resources.LocalizedText.Custom_subHeading_true + @"
                                            <input class='' FieldType='Bool' type='radio' " + trueChecked + @" name='" + data[i].ColName + @"' onclick=""$('#" + data[i].ColName + @"').val($(this).val());"" value='True' style='width:20px;' />" +
                                                     Resources.LocalizedText.Custom_subHeading_false + @"<input class='' type='radio' FieldType='Bool' " + falseChecked + @" name='" + data[i].ColName + @"' onclick=""$('#" + data[i].ColName + @"').val($(this).val());"" value='False' style='width:20px;' /><input class='CustomInput' FieldType='Bool' type='hidden' id='" + data[i].ColName + @"' name='" + data[i].ColName + @"' value='" + data[i].StringValue + @"'  /></tr>";
                                        break;
                                    default:
                                        // Any other type, including an unrecognised one, falls
                                        // back to a plain text input with the length check on key
                                        // presses.
                                        customDetails = customDetails + @"<tr>
                                            <td><span class='EditDetailsHeadings'>" + data[i].Name + @"</span><br/>
                                            <input type='text' FieldType='Default' onkeypress='return CheckInputLength(this)' class='CustomInput' id='" + data[i].ColName + @"' size='47' name='" + data[i].ColName + @"' value='" + data[i].StringValue + @"'/></td>
                                        </tr>";
                                        break;
                                }
                            }
                        }
                        // A null data array throws the localized error. An empty array produces an
                        // empty table.
                        Output = @"<div class='personal_details'>

                                <table>
                                    " + customDetails + @"
                                </table>
                            </div>";
                    }
                    else
                    {
                        throw new Exception(Resources.LocalizedText.error_msg_035);
                    }
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.warning_msg_031);
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void SaveCustomData()
        {
            try
            {
                // Saves every posted key, value and type triple for the session user, then rereads
                // all of their custom data and returns it as a read-only two-column table.
                CustomData udata = new CustomData();
                User user = (User)Session["User"];
                udata.Username = user.Username;
                udata.UserId = user.UserId;

                int slocale = user.GetSqlLocale();

                // Key and Types are split on commas, while Values is read with GetValues, so a
                // value may itself contain commas. The three arrays are matched by position in
                // Key, and having fewer values or types than keys causes an index error that
                // becomes the error div.
                string[] keys = Request.Form["Key"].Split(',');
                string[] values = Request.Form.GetValues("Values");
                string[] types = Request.Form["Types"].Split(',');

                for (int i = 0; i < keys.Length; ++i)
                {
                    udata.ColName = keys[i];
                    // Values are HTML-encoded before each Save. The same CustomData object is
                    // reused, with ColName, StringValue and Type overwritten on every pass.
                    udata.StringValue = HttpUtility.HtmlEncode(values[i]);
                    udata.Type = types[i];

                    udata.Save();
                }

                CustomData[] data = udata.GetUserCustomData(udata.UserId, udata.UserId, slocale, user.Language);
                if (data != null)
                {
                    string customDetails = "";

                    for (int i = 0; i < data.Length; ++i)
                    {
                        switch (data[i].Type)
                        {
                            // The rnd parameter appended to both image URLs makes every response's
                            // URLs differ, so the browser fetches the newly saved image instead of
                            // reusing a cached one.
                            case "Image":
                                customDetails = customDetails + @"<tr>
                                              <td>" + data[i].Name + @":</td><td><a class='NewlightBox'  href='ImageGenerator.aspx?UserId=" + udata.UserId + @"&COLUMN=" + data[i].ColName + @"&rnd=" + RandomNumber(1, 1000000) + @"' ><img src='ImageGenerator.aspx?UserId=" + udata.UserId + @"&COLUMN=" + data[i].ColName + @"&rnd=" + RandomNumber(1, 1000000) + @"' height='25px' width='25px'></a></td>
                                          </tr>";
                                break;
                            case "Email":
                                customDetails = customDetails + @"<tr>
                                              <td>" + data[i].Name + @":</td><td><a href='mailto:" + data[i].StringValue + @"'>" + data[i].StringValue + @"</a></td>
                                          </tr>";
                                break;
                            case "URL":
                                if (data[i].StringValue.StartsWith("http://") || data[i].StringValue.StartsWith("https://"))
                                {
                                    customDetails = customDetails + @"<tr>
                                      <td>" + data[i].Name + @":</td><td><a href='" + data[i].StringValue + @"' target='_blank'>" + data[i].StringValue + @"</a></td>
                                  </tr>";
                                    break;
                                }
                                else
                                {
                                    customDetails = customDetails + @"<tr>
                                      <td>" + data[i].Name + @":</td><td><a href='http://" + data[i].StringValue + @"' target='_blank'>" + data[i].StringValue + @"</a></td>
                                  </tr>";
                                    break;
                                }
                            case "Date":
                                // The same locale-dependent separator change as in the edit form
                                // is applied before the value is shown.
                                switch (slocale)
                                {
                                    case (int)Constants.sqluserlanguage.German:
                                    case (int)Constants.sqluserlanguage.Dutch:
                                    case (int)Constants.sqluserlanguage.French:
                                        Boolean isEmpty = data[i].StringValue == "";
                                        if (!isEmpty)
                                        {
                                            data[i].StringValue = user.ChangeDateSeparator(data[i].StringValue, slocale, user.Language);
                                        }
                                        break;
                                }

                                customDetails = customDetails + @"<tr>
                                      <td>" + data[i].Name + @":</td><td><div class='UDFDefault'>" + data[i].StringValue + @"</div></td>
                                  </tr>";
                                break;
                            default:
                                customDetails = customDetails + @"<tr>
                                      <td>" + data[i].Name + @":</td><td><div class='UDFDefault'>" + data[i].StringValue + @"</div></td>
                                  </tr>";
                                break;
                        }
                    }
                    // A null result after saving throws its own localized error. Otherwise the
                    // rows built above are returned inside a table.
                    Output = @"<table>
                                    " + customDetails + @"
                                </table>";
                }
                else
                {
                    throw new Exception(Resources.LocalizedText.error_msg_036);
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void LiveSearch()
        {
            try
            {
                // Runs the live directory search and returns table rows: one row per result for
                // the requested page, then a pagination row, or a single notice row when nothing
                // matches.
                Search search = new Search();
                User user = (User)Session["User"];
                search.UserId = user.UserId;

                int slocale = user.GetSqlLocale();

                // All three fields are comma-split. Query and Column go to the search unchanged,
                // while visible is indexed per displayed result column further down. A missing
                // field throws here.
                string[] query = Request.Form["Query"].Split(',');
                string[] columns = Request.Form["Column"].Split(',');
                string[] visible = Request.Form["visible"].Split(',');

                //the xml contains the attributes from the current active filter
                XmlDocument xmldoc = new XmlDocument();
                // No resolver is set, so external resources referenced by the posted XML are not
                // fetched while it loads.
                xmldoc.XmlResolver = null;
                // The posted filter description is URL-decoded and then parsed. Malformed XML
                // throws, and the request returns the error div.
                xmldoc.LoadXml(HttpUtility.UrlDecode(Request.Form["SearchAttr"]));

                //collecting all recorded attributes
                XmlNodeList attrList = xmldoc.GetElementsByTagName("Attribute");

                //constucting a new array of filter attributes for searching
                SearchAttribute[] searchAttr = new SearchAttribute[attrList.Count];
                string[] extraClasses = new string[searchAttr.Length];
                string[] extraClassesMail = new string[searchAttr.Length];

                string[][] CompositeArr = new String[searchAttr.Length][];
                
                // The children of each Attribute element are read purely by position, 0 to 13:
                // visibility, editable, field name, column name, predefined, composite, field 1,
                // field 2, delimiter, position, query, type, field 1 type and field 2 type. A
                // missing child leaves a null node, and reading its InnerText throws.
                for (int i = 0; i < searchAttr.Length; ++i)
                {
                    SearchAttribute attr = new SearchAttribute();
                    attr.Visibility = Convert.ToBoolean(attrList[i].ChildNodes[0].InnerText);
                    attr.Editable = Convert.ToBoolean(attrList[i].ChildNodes[1].InnerText);
                    attr.FieldName = attrList[i].ChildNodes[2].InnerText;
                    attr.ColumnName = attrList[i].ChildNodes[3].InnerText;
                    attr.PreDefined = attrList[i].ChildNodes[4].InnerText;
                    attr.Composite = Convert.ToBoolean(attrList[i].ChildNodes[5].InnerText);
                    attr.Field1 = attrList[i].ChildNodes[6].InnerText;
                    attr.Field2 = attrList[i].ChildNodes[7].InnerText;
                    attr.Delimiter = (attrList[i].ChildNodes[8].InnerText);

                    if (attr.Delimiter == "" && attr.Composite == true )
                    {
                        attr.Delimiter = " ";// defauts to a space to encase any thing incase of custom delimeter 
                    }
                    
                    attr.Position = Convert.ToInt32(attrList[i].ChildNodes[9].InnerText);
                    // After the URL-decode of the whole document, the query text is
                    // percent-unescaped a second time.
                    attr.Query = System.Uri.UnescapeDataString(attrList[i].ChildNodes[10].InnerText);
                    attr.Type = attrList[i].ChildNodes[11].InnerText;

                    // The extraClasses and extraClassesMail arrays are indexed like the
                    // attributes. Only URL or Email attributes fill their slot with the column
                    // name; other slots stay null, and CheckThiscolumn never matches a null slot.
                    if (attr.Type == "URL")
                    {
                        extraClasses[i] = attr.ColumnName;
                    }
                    if (attr.Type == "Email")
                    {
                        extraClassesMail[i] = attr.ColumnName;
                    }

                    attr.Field1Type = attrList[i].ChildNodes[12].InnerText;
                    attr.Field2Type = attrList[i].ChildNodes[13].InnerText;

                    // CompositeArr keeps name, field 1 type, field 2 type and delimiter only for
                    // composite attributes that have a Date or datetime part. Every other slot
                    // holds four empty strings, so CheckCompo finds only the composite date
                    // columns.
                    if (attr.Composite == true)
                    {
                        if (attr.Field2Type == "Date" || attr.Field1Type == "Date" || attr.Field2Type == "datetime" || attr.Field1Type == "datetime")
                        {
                            CompositeArr[i] = new String[4];
                            CompositeArr[i][0] = attr.FieldName;//composiete names
                            CompositeArr[i][1] = attr.Field1Type;//field1Type
                            CompositeArr[i][2] = attr.Field2Type;//field2Type
                            CompositeArr[i][3] = attr.Delimiter;//delimeter
                        }
                        else
                        {
                            CompositeArr[i] = new String[4];
                            CompositeArr[i][0] = "";
                            CompositeArr[i][1] = "";
                            CompositeArr[i][2] = "";
                            CompositeArr[i][3] = "";
                        }
                    }
                    else
                    {
                        CompositeArr[i] = new String[4];
                        CompositeArr[i][0] = "";
                        CompositeArr[i][1] = "";
                        CompositeArr[i][2] = "";
                        CompositeArr[i][3] = "";
                    }

                    searchAttr[i] = attr;
                }

                String headerQuery = Request.Form["Column"];

                // A missing value converts to 0, while a non-numeric one throws.
                int paging = Convert.ToInt32(Request.Form["Pagination"]);
                int pageNumber = Convert.ToInt32(Request.Form["PageNumber"]);

                user.GlobalSearch = Request.Form["GlobalSearch"];
                user.SortColumn = Request.Form["SortColumn"];
                user.SortDirection = Request.Form["SortDirection"];

                // An empty sort column falls back to the first attribute's field name, in
                // ascending order. This needs at least one Attribute element, and an absent
                // SortColumn field makes Length throw.
                if (user.SortColumn.Length == 0)
                {
                    user.SortColumn = searchAttr[0].FieldName;
                    user.SortDirection = "ASC";
                }

                // The placeholder text of the global search box, whether plain or %20-encoded, is
                // treated as no global search.
                if (user.GlobalSearch == "Global Search" || user.GlobalSearch == "Global%20Search") user.GlobalSearch = "";

                // The UserSearch object held in session is updated in place, so later requests
                // that read Session["Search"] see this query, column set, page size and page
                // number.
                if ((UserSearch)Session["Search"] != null)
                {
                    UserSearch currSearch = (UserSearch)Session["Search"];
                    currSearch.Queries = query;
                    currSearch.Columns = columns;
                    currSearch.ColumnNames = headerQuery;
                    currSearch.Paging = paging;
                    currSearch.PageNumber = pageNumber;

                }

                // Fetches only the requested page. Column 0 of each row is the user id, and a
                // MainExtension column may follow it.
                DataSet results = search.GetSearchResults(query, columns, headerQuery, (RalteNex.Permissions)Session["Permissions"], paging, pageNumber, searchAttr, user.GlobalSearch, user.SortColumn, user.SortDirection);

                if (results.Tables[0].Rows.Count != 0)
                {
                    for (int i = 0; i < results.Tables[0].Rows.Count; ++i)
                    {
                        DataRow row = results.Tables[0].Rows[i];

                        string columnBuild = "";
                        string spanurl = "";
                        string spanurlmail = "";
                        string urlvalues = "";
                        string newDisplayvalue = "";
                        // mainExtension is reset for each row and becomes true only when that
                        // row's MainExtension column holds "True". The ExtensionNumber "(alt)"
                        // marker depends on it.
                        bool mainExtension = false;

                        Note note = new Note();
                        Relationships relationship = new Relationships();

                        //if there is a main extension the number of visible fields doesn uot add up with column/data rows  
                        /* User name, image, note icon, rel icon will have the main extension data but not shown on the main template */
                        int extSubtract = 1;
                        // Maps each result column onto the visible flags. Example: with columns
                        // UserId, MainExtension, Name, Ext, the MainExtension column sets
                        // extSubtract to 2, so Name at index 2 reads visible[0] and Ext at index 3
                        // reads visible[1]. Without MainExtension, Name at index 1 reads
                        // visible[0].
                        for (int j = 0; j < row.ItemArray.Length; ++j)
                        {
                            /* Add name, image, note icon and rel icon */
                            if (j == 0)
                            {
                                // The id column becomes the photo cell. The image links to
                                // Details.aspx, and note and relation icons are added only when
                                // the respective counts for that user are non-zero.
                                string notes = "";
                                string relico = "";
                                if (note.CountUserNotes(Convert.ToInt32(row.ItemArray.GetValue(j))) != 0)
                                {

                                    notes = "<a target='_blank' href='UserNotes.aspx?vid=" + row.ItemArray.GetValue(j) + "' title='" + Resources.LocalizedText.Tooltip_002 + "'><img src='../images/UserHasNotes.gif' /></a>";
                                }
                                if (relationship.CountRelationships(Convert.ToInt32(row.ItemArray.GetValue(j))) != 0)
                                {
                                    relico = "<a target='_blank' href='UserRelations.aspx?vid=" + row.ItemArray.GetValue(j) + "' title='" + Resources.LocalizedText.Tooltip_003 + "'><img src='../images/UserHasRelation.gif' /></a>";
                                }
                                columnBuild = columnBuild + @"<td>
                                                <a target='_blank' href='Details.aspx?vid=" + row.ItemArray.GetValue(j) + @"'><img class='SearchImage' src='ImageGenerator.aspx?UserId=" + row.ItemArray.GetValue(j) + @"' width='50px' height='50px'/></a>" + notes + @"
                                                " + relico + @"
                                                </td>";
                                continue;
                            }

                            /* In the search results set the main extension as the display field if it exists 
                             * note that this is sorted first in the search query
                             */

                            if (row.Table.Columns[j].ColumnName == "MainExtension")
                            {
                                // The MainExtension column itself is never rendered; it only
                                // shifts the visible index and records the row's flag.
                                extSubtract = 2;
                                mainExtension = row.ItemArray.GetValue(j).ToString() == "True" ? true : false;

                            }
                            /* Add all other colum data  based on what is set as visible*/
                            else if (visible[j - extSubtract] == "True")
                            {
                                urlvalues = "";

                                // Returns the CompositeArr index for this column, or -1 when it is
                                // not a composite date column.
                                int indexCompo = CheckCompo(CompositeArr, row.Table.Columns[j].ColumnName);

                                // compoDefLang stays true unless the column is a composite date,
                                // the locale is German, Dutch or French, and IsdefaultLanguage
                                // reports false for the user's language. Only then is the value
                                // re-split below.
                                Boolean compoDefLang = true;
                                if (indexCompo > -1)
                                {
                                    switch (slocale)
                                    {
                                        case (int)Constants.sqluserlanguage.German:
                                        case (int)Constants.sqluserlanguage.Dutch:
                                        case (int)Constants.sqluserlanguage.French:
                                            compoDefLang = user.IsdefaultLanguage(user.Language);
                                            break;
                                    }
                                }

                                if (!compoDefLang)
                                {
                                    // Splits at the first delimiter into at most two parts,
                                    // converts whichever part is a date, and rejoins them with the
                                    // delimiter plus a space. For example, "x;y" with delimiter
                                    // ";" becomes "x; y".
                                    string[] compval = row.ItemArray.GetValue(j).ToString().Split(new string[] { CompositeArr[indexCompo][3] }, 2, StringSplitOptions.None);
                                    if (CompositeArr[indexCompo][1] == "Date" || CompositeArr[indexCompo][1] == "datetime")
                                    {
                                        compval[0] = user.ChangeDateSeparator(compval[0], slocale, user.Language);
                                    }
                                    if (CompositeArr[indexCompo][2] == "Date" || CompositeArr[indexCompo][2] == "datetime")
                                    {
                                        compval[1] = user.ChangeDateSeparator(compval[1], slocale, user.Language);
                                    }
                                    if (CompositeArr[indexCompo][1] == "Date" || CompositeArr[indexCompo][1] == "datetime" || CompositeArr[indexCompo][2] == "Date" || CompositeArr[indexCompo][2] == "datetime")
                                    {
                                        newDisplayvalue = compval[0] + CompositeArr[indexCompo][3] + " " + compval[1];
                                    }
                                }


                                // A non-null extension number in a row whose main extension flag
                                // is false is marked with an "(alt)" suffix.
                                if (row.Table.Columns[j].ColumnName == "ExtensionNumber" && !mainExtension && row.ItemArray.GetValue(j) != DBNull.Value)
                                {
                                    urlvalues = "(alt)";
                                }



                                // A column named EmailAddress, or any column from an Email
                                // attribute, becomes a mailto link.
                                if (row.Table.Columns[j].ColumnName == "EmailAddress" || CheckThiscolumn(extraClassesMail, row.Table.Columns[j].ColumnName))
                                {
                                    spanurlmail = "<a href='mailto:" + row.ItemArray.GetValue(j) + "'>";
                                }
                                
                                // Columns whose names contain DQDateFieldNo get their separator
                                // changed in the three listed locales, but only when the value is
                                // non-empty and the user's language is not the default.
                                if (row.Table.Columns[j].ColumnName.ToString().Contains("DQDateFieldNo"))
                                {
                                    switch (slocale)
                                    {
                                        case (int)Constants.sqluserlanguage.German:
                                        case (int)Constants.sqluserlanguage.Dutch:
                                        case (int)Constants.sqluserlanguage.French:
                                            Boolean isDefLang = row.ItemArray.GetValue(j).ToString() == "" ? true : user.IsdefaultLanguage(user.Language);
                                            if (!isDefLang)
                                            {
                                                newDisplayvalue = user.ChangeDateSeparator(row.ItemArray.GetValue(j).ToString(), slocale, user.Language);
                                            }
                                            break;
                                    }
                                }
                                if (CheckThiscolumn(extraClasses, row.Table.Columns[j].ColumnName))
                                {
                                    if (row.ItemArray.GetValue(j).ToString().StartsWith("http://") || row.ItemArray.GetValue(j).ToString().StartsWith("https://"))
                                    {
                                        spanurl = "<a href='" + row.ItemArray.GetValue(j) + "' target='_blank'>";
                                    }
                                    else
                                    {
                                        spanurl = "<a href='http://" + row.ItemArray.GetValue(j) + "' target='_blank'>";
                                    }

                                }


                                // Precedence for the cell: mail link, then URL link, then
                                // converted value, then the raw value. Each branch clears the
                                // marker it used so it does not carry into the next column.
                                // urlvalues is appended in the first three branches only.
                                if (spanurlmail != "")
                                {
                                    columnBuild = columnBuild + @"<td>" + spanurlmail + row.ItemArray.GetValue(j) + "</a>" + urlvalues + @"</td>";
                                    spanurlmail = "";
                                }
                                else if (spanurl != "")
                                {
                                    columnBuild = columnBuild + @"<td>" + spanurl + row.ItemArray.GetValue(j) + "</a>" + urlvalues + @"</td>";
                                    spanurl = "";
                                }
                                else if (newDisplayvalue != "")
                                {
                                    columnBuild = columnBuild + @"<td>" + newDisplayvalue + urlvalues + @"</td>";
                                    newDisplayvalue = "";
                                }
                                else
                                {
                                    columnBuild = columnBuild + @"<td>" + row.ItemArray.GetValue(j) + @"</td>";
                                }


                            }
                        }



                        /* Possible Highlight for the current row? check this first */
                        Highlight highlight = new Highlight();
                        // Looks up the highlight of the user in this row, keyed by the id in
                        // column 0.
                        highlight.UserId = Convert.ToInt32(row.ItemArray.GetValue(0));
                        highlight.GetUserHighlight();

                        string adtnlstyle = "";
                        string forestyle = "";
                        string backstyle = "";

                        // A colour value of 0 is treated as unset, and no declaration is emitted
                        // for it. Blink adds a background image instead of a colour.
                        if (highlight.HighlightForegroundColour != 0)
                        {
                            forestyle = "color:" + highlight.ConvertFromWin32Color(highlight.HighlightForegroundColour) + ";";
                        }

                        if (highlight.HighlightBackgroundColour != 0)
                        {
                            backstyle = "background-color:" + highlight.ConvertFromWin32Color(highlight.HighlightBackgroundColour) + ";";
                        }

                        if (highlight.HighlightBlink == true)
                        {
                            adtnlstyle = "background-image:url(\"../images/blink.gif\");";
                        }



                        // Up to three CSS declarations are joined directly into the row's style
                        // attribute, in front of the cells built above.
                        Output = Output + @"<tr class='SearchRows' style=" + forestyle + backstyle + adtnlstyle + ">" + columnBuild + @"</tr>";
                    }

                    int results_count = search.CountResults(query, columns, headerQuery, searchAttr, user.GlobalSearch);
                    string pagiLinkList = "";

                    // The total is obtained by re-running the search as page 1 with a page size of
                    // 100000 and counting its rows, so the pager never counts more than 100000
                    // results.
                    DataSet ds2 = search.GetSearchResults(query, columns, headerQuery, (Permissions)Session["Permissions"], 100000, 1, searchAttr, user.GlobalSearch, user.SortColumn, user.SortDirection);
                    int TotalResults = ds2.Tables[0].Rows.Count;


                    // Example: page size 20 and 45 total results gives pagCount "20,45" and pages
                    // 2.25, which Math.Ceiling turns into three links.
                    string pagCount = paging.ToString() + "," + TotalResults.ToString();
                    float pages = (float)TotalResults / paging;

                    for (int j = 0; j < Math.Ceiling(pages); ++j)
                    {
                        // The link for the current page gets the active-page class. Every link
                        // calls StartSearch with its one-based page number.
                        if (j + 1 == pageNumber)
                        {
                            pagiLinkList = pagiLinkList + @"<a class='page-link active-page' href='javascript:StartSearch(" + (j + 1) + @");'>" + (j + 1) + "</a>";
                        }
                        else
                        {
                            pagiLinkList = pagiLinkList + @"<a class='page-link' href='javascript:StartSearch(" + (j + 1) + @");'>" + (j + 1) + "</a>";
                        }
                    }

                   
                    // The colspan is one more than the number of posted columns, to cover the
                    // photo cell. The hidden cell carries the page size and the total.
                    Output = Output + @"<tr class='SearchRows'><td class='pagination' colspan='" + (columns.Length + 1) + @"'>" + pagiLinkList + @"</td><td id='ResultsInforTotal' style='display:none;'>" + pagCount + @"</td></tr>";
                }

                else
                {
                    // With no rows on the requested page, Output is replaced by a single notice
                    // row spanning the same width.
                    Output = @"<tr class='SearchRows'>
                                    <td colspan='" + (columns.Length + 1) + @"'><div class='ui-state-highlight warning-text'>" + Resources.LocalizedText.warning_msg_012 + @"</div></td>
                                </tr>";
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void BuildPallet()
        {
            try
            {
                // Renders every defined highlight as a small table coloured with its own
                // foreground and background, with its id in the hid attribute. Unlike the search
                // rows, no colour is skipped when it is 0.
                Highlight highlight = new Highlight();
                Highlight[] allHighlightList = highlight.GetAllHighlights();

                if (allHighlightList != null)
                {
                    string prehilightHTML = "";
                    for (int i = 0; i < allHighlightList.Length; ++i)
                    {
                        prehilightHTML = prehilightHTML + @"<table cellpadding='0' cellspacing='0' class='highlightTable pallet-table' hid='" + allHighlightList[i].HighlightId + @"' style='background-color:" + highlight.ConvertFromWin32Color(allHighlightList[i].HighlightBackgroundColour) + @";'><tr>
                                                                            <td style='color:" + highlight.ConvertFromWin32Color(allHighlightList[i].HighlightForegroundColour) + @"'><div style='position:relative'>" + allHighlightList[i].HighlightName + @"</div></td></tr>
                                                                        <tr><td style='color:" + highlight.ConvertFromWin32Color(allHighlightList[i].HighlightForegroundColour) + @"'>" + allHighlightList[i].HighlightDescription + @"</td></tr></table>";
                    }

                    Output = "<div class='highlight-pallet'>" + prehilightHTML + "</div>";
                }
                else
                {
                    // A null highlight list is not treated as an error: the palette wrapper is
                    // returned with a localized notice inside it.
                    Output = "<div class='highlight-pallet'><div class='ui-state-highlight warning-text'>" + Resources.LocalizedText.error_msg_001 + "</div></div>";
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }



        public void SaveHighlight()
        {
            try
            {
                // Assigns the posted highlight id to the session user. When it can be read back,
                // it returns a card with a remove button that calls RemoveHighlight with the
                // user's id; otherwise it returns a warning with a ToggleHighlight link. A false
                // Save leaves Output empty.
                Highlight highlight = new Highlight();
                User user = (User)Session["User"];
                highlight.UserId = user.UserId;
                highlight.Username = user.Username;
                highlight.HighlightId = Convert.ToInt32(Request.Form["Hid"]);


                if (highlight.Save() == true)
                {
                    if (highlight.GetUserHighlight() == true)
                    {
                        string removeImg = "<img class='remove tip' src='../images/remove.gif' rel='Remove' onclick='RemoveHighlight(" + highlight.UserId + @")' />";

                        string individualhighlightHTML = @"<table cellpadding='0' cellspacing='0' class='highlightTable' style='background-color:" + highlight.ConvertFromWin32Color(highlight.HighlightBackgroundColour) + @";'><tr>
                                                                            <td style='color:" + highlight.ConvertFromWin32Color(highlight.HighlightForegroundColour) + @"'><div style='position:relative;width: 276px;'>" + highlight.HighlightName + @"<div style='width:18px;position:absolute;top:0;right:0;'>" + removeImg + @"</div></div></td></tr>
                                                                        <tr><td style='color:" + highlight.ConvertFromWin32Color(highlight.HighlightForegroundColour) + @"'>" + highlight.HighlightDescription + @"</td></tr></table>";

                        Output = individualhighlightHTML;
                    }
                    else
                    {
                        string outputMessage = Resources.LocalizedText.warning_msg_017 + " " + Resources.LocalizedText.warning_msg_018 + " <a class='warning_link' href='javascript:ToggleHighlight()'>" + Resources.LocalizedText.warning_msg_002 + "</a>";

                        Output = "<div class='ui-state-highlight warning-text'>" + outputMessage + "</div>";
                    }
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        public void RemoveHighlight()
        {
            try
            {
                // Expressed as a Save with HighlightId 0. Afterwards the same read-back runs as in
                // SaveHighlight: a highlight that is still found is rendered as a card, otherwise
                // the warning is returned.
                Highlight highlight = new Highlight();
                User user = (User)Session["User"];
                highlight.UserId = user.UserId;
                highlight.Username = user.Username;
                highlight.HighlightId = 0;
                if (highlight.Save() == true)
                {
                    if (highlight.GetUserHighlight() == true)
                    {
                        string removeImg = "<img class='remove tip' src='../images/remove.gif' rel='Remove' onclick='RemoveHighlight(" + highlight.UserId + @")' />";

                        string individualhighlightHTML = @"<table cellpadding='0' cellspacing='0' class='highlightTable' style='background-color:" + highlight.ConvertFromWin32Color(highlight.HighlightBackgroundColour) + @";'><tr>
                                                                            <td style='color:" + highlight.ConvertFromWin32Color(highlight.HighlightForegroundColour) + @"'><div style='position:relative;width: 276px;'>" + highlight.HighlightName + @"<div style='width:18px;position:absolute;top:0;right:0;'>" + removeImg + @"</div></div></td></tr>
                                                                        <tr><td style='color:" + highlight.ConvertFromWin32Color(highlight.HighlightForegroundColour) + @"'>" + highlight.HighlightDescription + @"</td></tr></table>";

                        Output = individualhighlightHTML;
                    }
                    else
                    {
                        string outputMessage = Resources.LocalizedText.warning_msg_017 + " " + Resources.LocalizedText.warning_msg_018 + " <a class='warning_link' href='javascript:ToggleHighlight()'>" + Resources.LocalizedText.warning_msg_002 + "</a>";

                        Output = "<div class='ui-state-highlight warning-text'>" + outputMessage + "</div>";
                    }
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }


        private int RandomNumber(int min, int max)
        {
            Random random = new Random();
            // Random.Next excludes the upper bound, so RandomNumber(1, 1000000) returns a value
            // from 1 to 999999.
            return random.Next(min, max);
        }


        private bool CheckUserNotTimedOut()
        {
            // When no User is in session, the literal "timeout" becomes the whole response and the
            // caller skips its action.
            User user = (User)Session["User"];
            if (user == null)
            {
                Output = "timeout";
                return false;
            }
            else
            {
                return true;
            }
        }

        public void CheckUserSession()
        {
            // Output is cleared first, so a live session answers with an empty body and an expired
            // one with "timeout".
            User user = (User)Session["User"];
            Output = "";
            if (user == null)
            {
                Output = "timeout";
            }
        }

        public void DeleteProfileImage()
        {
            try
            {
                // Clears the Image1 column of the session user's row and fails when no row was
                // changed. On success Output stays empty.
                string StrSql = "";
                string LogPath = "";
                User user = (User)Session["User"];
                Broker robj = new Broker();

                // The UPDATE and the SELECT of @@rowcount run as one batch, so the first returned
                // table holds the number of rows that the UPDATE changed.
                StrSql = "UPDATE DSearchableFieldData SET Image1 = @Data WHERE UserId=@UserId;SELECT @@rowcount AS 'RowsChanged';";

                SqlParameter[] sparam = new SqlParameter[2];

                sparam[0] = new SqlParameter("@UserId", SqlDbType.Int);
                sparam[0].Value = user.UserId;

                // A binary parameter with DBNull stores NULL in Image1 instead of an empty byte
                // array.
                sparam[1] = new SqlParameter("@Data", SqlDbType.Binary);
                sparam[1].Value = DBNull.Value;

                DataSet ds = robj.ReturnDataSet(StrSql, sparam);

                // The log entry is written before the result is checked, so the attempt is logged
                // even when no row changed.
                robj.LogAction(user.Username + ":WEB", LogPath, "CustomData", "Save", "Delete Image1|<binary>");

                // Zero rows changed, for example when the user has no row in DSearchableFieldData,
                // counts as failure and throws the message below.
                bool imageremoved = ds.Tables[0].Rows.Count != 0 && Convert.ToInt32(ds.Tables[0].Rows[0].ItemArray[0]) != 0;

                if (!imageremoved)
                {
                    throw new Exception("system could not remove your image."); 
                }
            }
            catch (Exception x)
            {
                ExceptionHandler ehandler = new ExceptionHandler();
                ehandler.Reason = x.Message;
                throw;
            }
        }

        /// <summary>
        /// Returns true on the first exact, case-sensitive match. Null slots left in the LiveSearch
        /// arrays never match a column name.
        /// </summary>
        public bool CheckThiscolumn(string[] existingColumns, string thiscolumn)
        {
            bool result = false;
            for (int i = 0; i < existingColumns.Length; i++)
            {
                if (existingColumns[i] == thiscolumn)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Compares only the first element of each entry, the composite field name, and returns the
        /// first matching index or -1. Entries filled with empty strings therefore cannot match a
        /// real column.
        /// </summary>
        public int CheckCompo(string[][] Compoarray, string Compocolumn)
        {
            int result = -1;
            for (int i = 0; i < Compoarray.Length; i++)
            {
                if (Compoarray[i][0] == Compocolumn)
                {
                    result = i;
                    break;
                }
            }
            return result;
        }
    }
}
