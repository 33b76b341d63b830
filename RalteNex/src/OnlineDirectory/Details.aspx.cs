/*
 * Renders the directory details page for either the logged-in user or, when a "vid" value is
 * present, another user the broker says is visible to them. Page_Load refreshes the Permissions
 * object in Session first, then runs each Build method. Every Build method reads
 * Session["Permissions"] or Session["User"] and appends HTML LiteralControls to a container panel.
 * Empty lists become warning messages chosen by permission values. Two static page methods serve
 * client calls: an extension search that returns a rendered drop-down list, and a password change
 * that returns short code strings or HTML messages.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.SqlClient;

namespace RalteNex.OnlineDirectory
{
    public partial class Details : System.Web.UI.Page
    {
        /// <summary>
        /// Applies the language code stored in Session["lang"] to the request thread before
        /// controls are built, so every Resources.LocalizedText lookup below resolves in that
        /// language. CurrentCulture gets a specific culture, while CurrentUICulture takes the name
        /// as given. When no language is stored, the thread cultures are left as they are and
        /// base.InitializeCulture is not called.
        /// </summary>
        protected override void InitializeCulture()
        {
            if (this.Session["lang"] != null)
            {
                String selectedLanguage = this.Session["lang"].ToString();
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(selectedLanguage);
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(selectedLanguage);
                base.InitializeCulture();
            }
        }


        /// <summary>
        /// Does all its work only for authenticated requests. An anonymous request gets the markup
        /// with no headings, panels or messages filled in. The order of steps matters: Permissions
        /// must be in Session before any Build method runs, because those methods read it from
        /// Session and do not take it as an argument.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (User.Identity.IsAuthenticated)
            {
                // The session user can be missing while the authentication cookie is still valid,
                // for example after the session has expired.
                User LoggedInUser = (User)Session["User"];
                if (LoggedInUser == null)
                {
                    // Response.Redirect(string) ends the response, so the rest of the method never
                    // runs with a null LoggedInUser.
                    Response.Redirect("~/login.aspx");
                }

                Permissions Perms = new Permissions();
                Perms.GetUserPermissions(LoggedInUser.UserId);
                // Rebuilt on every load, so a changed permission takes effect on the next request.
                // BuildExtensions, BuildRelationships, BuildNotes, BuildAddress, BuildCustomData
                // and BuildUserHighlight all read this session entry.
                Session["Permissions"] = Perms;

                Broker _broker = new Broker();

                // These four session values are stored for use outside this page; nothing in this
                // file reads them back.
                Session["accusername"] = LoggedInUser.Username;
                Session["userdateformat"] = LoggedInUser.GetJavascriptDateFormat();
                Session["passwordpolicy"] = LoggedInUser.GetPasswordPolicy();
                Session["cannotchangepwd"] = LoggedInUser.PwdCannotChangePassword;
                // Search mode depends only on whether "vid" is present, not on its value.
                // Request[...] looks in the query string, form, cookies and server variables, in
                // that order.
                LoggedInUser.SearchMode = (Request["vid"]) != null ? true : false;
                LoggedInUser.GlobalSearch = "";

                //Set page's headings
                ExtensionsHeader.Text = Resources.LocalizedText.Headings_Extensions;
                RelatedUserHeading.Text = Resources.LocalizedText.Headings_Related_Users;
                NoteHeader.Text = Resources.LocalizedText.Headings_User_Notes;
                DetailsHeading.Text = Resources.LocalizedText.Headings_Details;
                HighlightHeader.Text = Resources.LocalizedText.Headings_Highlight;

                //Set Dialogs' texts
                AddNoteTitle_text.Text = Resources.LocalizedText.Label_title;
                AddNoteStart_text.Text = Resources.LocalizedText.Label_start;
                AddNoteEnd_text.Text = Resources.LocalizedText.Label_end;
                AddNoteText_text.Text = Resources.LocalizedText.Label_Text;

                //Set Dialogs' tooltips
                dialog.ToolTip = Resources.LocalizedText.Dialog_Header_001;                                                             //Add New Extension Dialog
                dialog_extension.ToolTip = Resources.LocalizedText.Dialog_Header_002;                                                   //Confirm Delete Dialog
                Delete_Notice.ToolTip = Resources.LocalizedText.Dialog_Header_003;                                                      //Delete Notice Dialog
                AjaxError.ToolTip = Resources.LocalizedText.Dialog_Header_004;                                                          //Ajax error Dialog
                dialog_details.ToolTip = Resources.LocalizedText.Dialog_Header_005;                                                     //Edit Details Dialog
                address_presets.ToolTip = Resources.LocalizedText.Dialog_Header_006;                                                    //Address Presets Dialog
                ChangeProfileImage.ToolTip = Resources.LocalizedText.Dialog_Header_007;                                                 //Change Profile Image Dialog                
                Note_Dialog.ToolTip = Resources.LocalizedText.MainMenu_MyDetails_AddNote;                                               //Add/Edit a Note
                Add_Relation.ToolTip = Resources.LocalizedText.MainMenu_MyDetails_Add_Relation;                                         //Add New Relationship Dialog

                // In search mode the viewed id comes from "vid". A value that is not a number
                // makes Convert.ToInt32 throw, and nothing on this page catches that exception.
                int userid = LoggedInUser.SearchMode ? Convert.ToInt32(Request["vid"]) : LoggedInUser.UserId;

                //Check User Hierarchies
                if (userid != LoggedInUser.UserId)
                {
                    // When viewing someone else, the broker decides visibility. A hidden user
                    // sends the viewer to their own details page with err=020 and no vid, and the
                    // Notes section there then shows warning_msg_020.
                    if (!_broker.CheckIfUserIsVisible(userid, LoggedInUser.UserId))
                    {
                        Response.Redirect("Details.aspx?err=020");
                    }
                }

                // A second User object describes the person being displayed. SearchMode is copied
                // before GetUser runs, and ViewMode is set afterwards, so ViewMode is true exactly
                // when the page was opened with "vid".
                User VisibleUser = new User();
                VisibleUser.UserId = userid;
                VisibleUser.SearchMode = LoggedInUser.SearchMode;
                VisibleUser.GetUser();
                VisibleUser.ViewMode = LoggedInUser.SearchMode;                                           //For View Mode

                DisplayName.Text = VisibleUser.DisplayName;
                // Adds the viewed user's id as a query string to the image URL from the markup.
                ProfileImage.ImageUrl = ProfileImage.ImageUrl + "?UserId=" + VisibleUser.UserId;

                // The Build methods return false only when their data call returns null. The
                // message is then chosen by permissions. With EditWebUser and ViewExtension both
                // equal to 2, another user's page shows only warning_msg_014, and the viewer's own
                // page adds warning_msg_028. Any other permission combination adds
                // warning_msg_027.
                if (!BuildExtensions(VisibleUser))                                                         //Setup Extensions
                {
                    //Display relevant message
                    if ((Perms.EditWebUser == 2) && (Perms.ViewExtension == 2) )
                    {
                        if(LoggedInUser.UserId != userid)
                            ExtensionContainer.Controls.Add(new LiteralControl("<div class='ui-state-highlight warning-text'>" + Resources.LocalizedText.warning_msg_014 + "</div>"));
                        else
                            ExtensionContainer.Controls.Add(new LiteralControl("<div class='ui-state-highlight warning-text'>" 
                                                                                + Resources.LocalizedText.warning_msg_014 + " "
                                                                                + Resources.LocalizedText.warning_msg_028 + "</div>"));
                    }
                    else
                    {
                        ExtensionContainer.Controls.Add(new LiteralControl("<div class='ui-state-highlight warning-text'>"
                                                                                + Resources.LocalizedText.warning_msg_014 + " "
                                                                                + Resources.LocalizedText.warning_msg_027 + "</div>"));
                    }
                }

                // Same pattern as for extensions, but the condition uses ViewUsers. The extra
                // message is warning_msg_029 on the viewer's own page, and warning_msg_030 when
                // the permissions are lacking.
                if (!BuildRelationships(VisibleUser))                                                           //Setup Relationships
                {
                    //Display relevant message
                    if ((Perms.EditWebUser == 2) && (Perms.ViewUsers == 2))
                    {
                        if (LoggedInUser.UserId != userid)
                            RelationshipContainer.Controls.Add(new LiteralControl("<div class='ui-state-highlight warning-text'>" + Resources.LocalizedText.warning_msg_015 + "</div>"));
                        else
                            RelationshipContainer.Controls.Add(new LiteralControl("<div class='ui-state-highlight warning-text'>"
                                                                                    + Resources.LocalizedText.warning_msg_015 + " "
                                                                                    + Resources.LocalizedText.warning_msg_029 + "</div>"));
                    }
                    else 
                    {
                        RelationshipContainer.Controls.Add(new LiteralControl("<div class='ui-state-highlight warning-text'>"
                                                                                + Resources.LocalizedText.warning_msg_015 + " "
                                                                                + Resources.LocalizedText.warning_msg_030 + "</div>"));
                    }
                }


                // Any "err" value shows warning_msg_020. The only value this page itself sets is
                // 020, in the visibility redirect above.
                if (Request["err"] != null)                                                                //Setup Notes section
                {
                    NotesContainer.Controls.Add(new LiteralControl("<div class='ui-state-error warning-text'>" + Resources.LocalizedText.warning_msg_020 + "</div>"));
                }
                // The dialog bodies are filled on every load, whatever user is shown.
                Delete_Notice.Controls.Add(new LiteralControl("<p>" + Resources.LocalizedText.Dialog_003_content + "</p>"));
                AjaxError.Controls.Add(new LiteralControl("<div class='ui-state-error warning-text'>" + Resources.LocalizedText.Dialog_Error_msg_001 + "</div>"));

                // Notices about expired notes (above the list) and future notes (below it) appear
                // only on the viewer's own page. Both are built for the logged-in user's id.
                if (!VisibleUser.ViewMode)
                    NotesContainer.Controls.Add(new LiteralControl(_broker.NotifyOfExpiredNotes(LoggedInUser.UserId)));


                // A null note list adds the no-notes message. An empty array returns true and adds
                // nothing.
                if (!BuildNotes(VisibleUser))
                    NotesContainer.Controls.Add(new LiteralControl("<div class='ui-state-highlight warning-text no-notes'>" + Resources.LocalizedText.warning_msg_016 + "</div>"));


                if (!VisibleUser.ViewMode)
                    NotesContainer.Controls.Add(new LiteralControl(_broker.NotifyOfFutureNotes(LoggedInUser.UserId)));

                // BuildPersonalDetails, BuildAddress, BuildDepartments and BuildCustomData all
                // append to the same accordion panel, so this call order is the order of the
                // accordion sections. Each of these methods catches its own exceptions, so one
                // failing section does not stop the later ones. Their return values are not used
                // here.
                BuildMainMenu(VisibleUser);
                BuildPersonalDetails(VisibleUser);
                BuildAddress(VisibleUser);
                BuildDepartments(VisibleUser);
                BuildCustomData(VisibleUser);
                BuildUserHighlight(VisibleUser);

                
            }
            
        }

        /// <summary>
        /// Gets all the extensions for the currently viewed user and adds it to the Extensions accordion
        /// </summary>
        public bool BuildExtensions(User VisibleUser)
        {
            // The extension list decides the result: null returns false so Page_Load can show a
            // message, while an empty array returns true and adds nothing. In view mode every
            // extension is rendered read-only.
            Permissions Perms = (Permissions)Session["Permissions"];
            Extension _extensions = new Extension();
            Extension[] ext;
            ext = _extensions.GetUserExtensionList(VisibleUser.UserId);
            if (ext != null)
            {
                for (int i = 0; i < ext.Length; i++)
                {
                    if (VisibleUser.ViewMode)
                    {
                        ExtensionContainer.Controls.Add(new LiteralControl(ext[i].ConstructHTML(false)));
                    }
                    else
                    {
                        // Editing is allowed only when EditWebUser and ViewExtension both equal 2.
                        // The value is the same on every pass of the loop.
                        bool _editmode = ((Perms.EditWebUser == 2) && (Perms.ViewExtension == 2)) ? true : false;
                        ExtensionContainer.Controls.Add(new LiteralControl(ext[i].ConstructHTML(_editmode)));
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gets all the relationships for the currently viewed user and adds it to the Relationship accordion
        /// </summary>
        public bool BuildRelationships(User VisibleUser)
        {
            Permissions Perms = (Permissions)Session["Permissions"];
            
            Relationships _relationships = new Relationships();
            
            User[] relations;
            // The related users come back as User objects. Only their UserId is used, to load each
            // relation's own HTML.
            relations = _relationships.GetRelationshipsList(VisibleUser.UserId);
            if (relations != null)
            {
                for (int i = 0; i < relations.Length; i++)
                {
                    // A fresh Relationships instance is made for each related user, so each row is
                    // rendered from its own RelationId only.
                    Relationships _relation = new Relationships();
                    _relation.RelationId = relations[i].UserId;
                    if(VisibleUser.ViewMode)
                    {
                        // This branch runs only in view mode, so ConstructHTML always receives
                        // true here.
                        RelationshipContainer.Controls.Add(new LiteralControl(_relation.ConstructHTML(VisibleUser.ViewMode)));
                    }
                    else
                    {
                        bool _editmode = (Perms.EditWebUser >= 2) ? false : true;
                        RelationshipContainer.Controls.Add(new LiteralControl(_relation.ConstructHTML(_editmode)));
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Gets all the notes for the currently viewed user and adds it to the Notes container
        /// </summary>
        public bool BuildNotes(User VisibleUser)
        {
            Permissions Perms = (Permissions)Session["Permissions"];
            Note _notes = new Note();
            Note[] viewnotes;
            // Null notes return false, which makes Page_Load show warning_msg_016. An empty array
            // returns true with nothing added.
            viewnotes = _notes.GetUserNotes(VisibleUser.UserId);
            if (viewnotes != null)
            {
                for (int i = 0; i < viewnotes.Length; i++)
                {
                    // Edit and delete controls are enabled per note only outside view mode, and
                    // only when EditWebUser and the matching system-notes permission both equal 2.
                    // The first two ConstructHTML flags are always false on this page.
                    bool editlevel = !VisibleUser.ViewMode  && (Perms.EditSystemNotes == 2) && (Perms.EditWebUser == 2) ? true : false;
                    bool deletelevel = !VisibleUser.ViewMode && (Perms.DeleteSystemNotes == 2) && (Perms.EditWebUser == 2) ? true : false;

                    string html = viewnotes[i].ConstructHTML(false, false, editlevel, deletelevel);
                    NotesContainer.Controls.Add(new LiteralControl(html));
                }
                return true;
            }
            else
            {
                return false;
            }
        }






        /// <summary>
        /// Use database view [vw_Users_PersonalDetails] to build the Personal section on User Details Page
        /// </summary>
        public bool BuildPersonalDetails(User VisibleUser)
        {
            try
            {
                // The personal section needs only the viewed user's id. DisplayHTML builds the
                // whole accordion header and body itself.
                Personal _personal = new Personal();
                User LoggedInUser = (User)Session["User"];
                //Pass attributes to get details
                _personal.UserId = VisibleUser.UserId;
                //build LiteralControl and place it in the accordion container
                //   Title      |     Surname      |     FirstName      |     OtherName      |
                //   Department |     Position     |     Position2      |     Company        |
                //   JobTitle   |     EmailDisplay |     UserDefinedIcon |     UserDeletable  |
                //   NTAccount  |     UserUniqueID |     EmailCorrect    |     ViewMode       |
                accordion.Controls.Add(new LiteralControl(_personal.DisplayHTML() ) ); 

                return true;
            }
            catch (Exception ex)
            {
                // On failure a Personal header with the exception message is still added, so the
                // accordion keeps its section order.
                accordion.Controls.Add(new LiteralControl( "<h3><a href='#'>" + Resources.LocalizedText.Accordion_Header_Personal + "</a></h3>\r\n\t                        <div class='personal_details'><div class='ui-state-error warning-text'>" + ex.Message + "</div></div>"));
                return false;
            }
        }


        /// <summary>
        /// Use database view [vw_Users_Address] to build the Addresses section on User Details Page
        /// </summary>
        public bool BuildAddress(User VisibleUser)
        {
            try
            {
                Address _address = new Address();
                User LoggedInUser = (User)Session["User"];
                //Pass attributes to get details
                _address.UserId = VisibleUser.UserId;
                // GetUserAddress must load the address before DisplayHTML renders it with the
                // current permissions and view mode.
                _address.GetUserAddress();
                //build LiteralControl and place it in the accordion container
                //   AddressLine1   |     AddressLine2  |     AddressLine3     |     AddressLine4     |
                //   AddressLine5   |     Telephone1    |     Telephone2       |     Fax1             |
                //   Fax2           |     Mobile        |     Pager            |     UserDeletable    |
                //   UserID         |     AddressCorrect|     ViewMode         |     UserDefinedIcon  |
                accordion.Controls.Add(new LiteralControl(_address.DisplayHTML((Permissions)Session["Permissions"], VisibleUser.ViewMode)));


                return true;
            }
            catch (Exception ex)
            {
                // On failure the Address section is replaced by its header and the exception
                // message.
                accordion.Controls.Add(new LiteralControl("<h3><a href='#'>"+ Resources.LocalizedText.Accordion_Header_Address + "</a></h3>\r\n\t                        <div class='address_details'><div class='ui-state-error warning-text'>" + ex.Message + "</div></div>"));
                return false;
            }
        }

        /// <summary>
        /// Use database view [vw_Users_Department] to build the Department section on User Details Page
        /// </summary>
        public bool BuildDepartments(User VisibleUser)
        {
            try
            {
                Department _department = new Department();

                // When the department list is null, no Departments section is added at all, and
                // the method still returns true.
                Department[] dpts = _department.GetUserDepartments(VisibleUser.UserId);
                if (dpts != null)
                {
                    string rows = "";
                    for (int i = 0; i < dpts.Length; i++)
                    {
                        // Each department becomes one row. Its id goes in the DptId attribute, its
                        // description in rel (shown as a tooltip through the 'tip' class), and its
                        // name as the cell text, all HTML-encoded.
                        rows = rows + "<tr>\r\n                                      <td class='tip' DptId='" + HttpUtility.HtmlEncode(dpts[i].Id) + "' rel='" + HttpUtility.HtmlEncode(dpts[i].Description) + "'>" + HttpUtility.HtmlEncode(dpts[i].Name) + "</td>\r\n                                  </tr>";
                    }
                    //build LiteralControl and place it in the accordion container
                    accordion.Controls.Add(new LiteralControl("<h3><a href='#'>" + Resources.LocalizedText.Accordion_Header_Departments + "</a></h3>\r\n                                <div class='department_details'>\r\n\t                                <table>\r\n                                        " + rows + "\r\n                                    </table>\r\n                                </div>"));

                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception replaces the section with its header and the error message.
                accordion.Controls.Add(new LiteralControl("<h3><a href='#'>" + Resources.LocalizedText.Accordion_Header_Departments + "</a></h3>\r\n\t                        <div id='department_details'><div class='ui-state-error warning-text'>" + ex.Message + "</div></div>"));
                return false;
            }
        }


        /// <summary>
        /// Use database view [vw_Users_CustomData] to build the Custom Data section on User Details Page
        /// </summary>
        public bool BuildCustomData(User VisibleUser)
        {
            try
            {
                CustomData _customdata = new CustomData();
                User LoggedInUser = (User)Session["User"];

                // The SQL locale value is passed to the data query and is also used below to
                // decide how Date values are adjusted.
                int localesetting = LoggedInUser.GetSqlLocale();

                // The data is fetched before the permission check, for the pair of logged-in user
                // and viewed user, using the locale and language.
                CustomData[] custom = _customdata.GetUserCustomData(LoggedInUser.UserId, VisibleUser.UserId, localesetting, LoggedInUser.Language);

                Permissions Perms = (Permissions)Session["Permissions"];
                // Only ViewField values 2 and 3 show the data. Any other value shows the
                // warning_msg_032 section instead. A null result under an allowed permission adds
                // no section at all.
                if (Perms.ViewField == 2 || Perms.ViewField == 3)
                {
                    if (custom != null)
                    {
                        //initialize html string
                        string rows = "";
                        //loop through custom data and construct LiteralControl
                        for (int i = 0; i < custom.Length; i++)
                        {

                            // Each value is rendered by its Type string. Unrecognised types fall
                            // to the default row, which is the same as the Date row apart from the
                            // date adjustment.
                            switch (custom[i].Type)
                            {

                                case "Image":
                                    // The link and the 50px thumbnail both point to
                                    // ImageGenerator.aspx, with the viewed user's id and the
                                    // field's column name as query values.
                                    rows = rows + "<tr>\r\n                                              <td>" + HttpUtility.HtmlEncode(custom[i].Name) + ":</td><td><a class='lightBox' href='ImageGenerator.aspx?UserId=" + VisibleUser.UserId + "&COLUMN=" + HttpUtility.HtmlEncode(custom[i].ColName) + "' ><img src='ImageGenerator.aspx?UserId=" + VisibleUser.UserId + "&COLUMN=" + HttpUtility.HtmlEncode(custom[i].ColName) + "' height='50px' width='50px'></a></td>\r\n                                          </tr>";
                                    break;
                                case "Email":
                                    rows = rows + "<tr>\r\n                                              <td>" + HttpUtility.HtmlEncode(custom[i].Name) + ":</td><td><a href='mailto:" + HttpUtility.HtmlEncode(custom[i].StringValue) + "'>" + HttpUtility.HtmlEncode(custom[i].StringValue) + "</a></td>\r\n                                          </tr>";
                                    break;

                                case "URL":
                                    if (custom[i].StringValue.TrimStart().StartsWith("http://", StringComparison.OrdinalIgnoreCase) || custom[i].StringValue.TrimStart().StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                                        rows = rows + "<tr>\r\n                                      <td>" + HttpUtility.HtmlEncode(custom[i].Name) + ":</td><td><a href='" + HttpUtility.HtmlEncode(custom[i].StringValue) + "' target='_blank'>" + HttpUtility.HtmlEncode(custom[i].StringValue) + "</a></td>\r\n                                  </tr>";
                                    else
                                        rows = rows + "<tr>\r\n                                      <td>" + HttpUtility.HtmlEncode(custom[i].Name) + ":</td><td><a href='http://" + HttpUtility.HtmlEncode(custom[i].StringValue) + "' target='_blank'>" + HttpUtility.HtmlEncode(custom[i].StringValue) + "</a></td>\r\n                                  </tr>";
                                    break;

                                case "Date":
                                    // Only for locale values 111, 110 and 103, and only for a
                                    // non-empty value, does ChangeDateSeparator rewrite the date.
                                    // It writes the result back into the array element. Dates
                                    // under every other locale are shown as returned.
                                    switch (localesetting)
                                    {
                                        case 111:
                                        case 110:
                                        case 103:
                                            if (custom[i].StringValue != "")
                                            {
                                                custom[i].StringValue = LoggedInUser.ChangeDateSeparator(custom[i].StringValue, localesetting, LoggedInUser.Language);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    rows = rows + "<tr>\r\n                                      <td>" + HttpUtility.HtmlEncode(custom[i].Name) + ":</td><td><div class='UDFDefault'>" + HttpUtility.HtmlEncode(custom[i].StringValue) + "</div></td>\r\n                                  </tr>";
                                    break;

                                default:
                                    rows = rows + "<tr>\r\n                                      <td>" + HttpUtility.HtmlEncode(custom[i].Name) + ":</td><td><div class='UDFDefault'>" + HttpUtility.HtmlEncode(custom[i].StringValue) + "</div></td>\r\n                                  </tr>";
                                    break;
                            }
                        }
                        //build LiteralControl and place it in the accordion container
                        string html = "<h3><a href='#'>" + Resources.LocalizedText.Accordion_Header_CustomData + "</a></h3>\r\n\r\n                                <div class='custom_details'>\r\n\t                                <table>\r\n                                        " + rows + "\r\n                                    </table>\r\n                                </div>";

                        accordion.Controls.Add(new LiteralControl(html));
                    }
                }
                else
                {
                    accordion.Controls.Add(new LiteralControl("<h3><a href='#'>" + Resources.LocalizedText.Accordion_Header_CustomData + "</a></h3>\r\n                                <div class='personal_details'>\r\n\t                                <table>\r\n                                        <tr><td><div class='ui-state-error warning-text'>" + Resources.LocalizedText.warning_msg_032 + "</div></td></tr>\r\n                                    </table>\r\n                                </div>"));
                }
                return true;
            }
            catch (Exception ex)
            {
                // The error section reuses the 'personal_details' class and shows the exception
                // message in place of the data.
                accordion.Controls.Add(new LiteralControl("<h3><a href='#'>" + Resources.LocalizedText.Accordion_Header_CustomData + "</a></h3>\r\n                                <div class='personal_details'>\r\n\t                                <table>\r\n                                        <tr><td><div class='ui-state-error warning-text'>" + ex.Message + "</div></td></tr>\r\n                                    </table>\r\n                                </div>"));
                return false;
            }
        }


        /// <summary>
        /// Builds User Detail Page Menu
        /// </summary>
        public bool BuildMainMenu(User VisibleUser)
        {
            try
            {
                Broker _broker = new Broker();
                User LoggedInUser = (User)Session["User"];
                //sets if this is a search mode
                LoggedInUser.SearchMode = VisibleUser.SearchMode;
                myslidemenu.Controls.Add(new LiteralControl(_broker.BuildUserMenu(LoggedInUser)));
                return true;
            }
            catch (Exception ex)
            {
                // A failing menu build shows the error inside the menu panel, and the other
                // sections are not affected.
                myslidemenu.Controls.Add(new LiteralControl("<div class='ui-state-error warning-text'>" + ex.Message + "</div>"));
                return false;
            }
        }

        /// <summary>
        /// gets user highlight and renders it on the container
        /// </summary>
        public void BuildUserHighlight(User VisibleUser)
        {

            try
            {
                Permissions Perms = (Permissions)Session["Permissions"];
                Highlight _highlight = new Highlight();
                _highlight.UserId = VisibleUser.UserId;
                string html;
                string removediv;
                // GetUserHighlight returns true when a highlight exists and loads its name,
                // description and colours into _highlight.
                if (_highlight.GetUserHighlight())
                {
                    removediv = "";
                    if ((Perms.EditWebUser == 2) && (Perms.ViewHighlight == 2))
                    {
                        // The remove icon appears only when EditWebUser and ViewHighlight both
                        // equal 2 and the page is not in view mode. Clicking it calls the client
                        // function RemoveHighlight with the viewed user's id.
                        removediv = (VisibleUser.ViewMode) ? "" : "<img class='remove tip' src='../images/remove.gif' rel='Remove' onclick='RemoveHighlight(" + VisibleUser.UserId + ")' />";
                    }

                    // The stored foreground and background values go through ConvertFromWin32Color
                    // before being used as CSS colours. The name and description are HTML-encoded.
                    html = "<table cellpadding='0' cellspacing='0' class='highlightTable' style='background-color:" + _highlight.ConvertFromWin32Color(_highlight.HighlightBackgroundColour) + ";'><tr>\r\n                                                                            <td style='color:" + _highlight.ConvertFromWin32Color(_highlight.HighlightForegroundColour) + "'><div style='position:relative'>" + HttpUtility.HtmlEncode(_highlight.HighlightName) + "<div style='width:18px;position:absolute;top:0;right:0;'>" + removediv + "</div></div></td></tr>\r\n                                                                        <tr><td style='color:" + _highlight.ConvertFromWin32Color(_highlight.HighlightForegroundColour) + "'>" + HttpUtility.HtmlEncode(_highlight.HighlightDescription) + "</td></tr></table>";
                    HighlightContainer.Controls.Add(new LiteralControl(html));
                }
                else
                {
                    if ((Perms.EditWebUser == 2) && (Perms.ViewHighlight == 2))
                    {
                        // Without a highlight, permitted viewers on their own page get
                        // warning_msg_017, warning_msg_018 and a link that calls
                        // ToggleHighlight(). In view mode they get only warning_msg_017.
                        string message = (!VisibleUser.ViewMode) ? Resources.LocalizedText.warning_msg_017 + " " + Resources.LocalizedText.warning_msg_018 + " <a class='warning_link' href='javascript:ToggleHighlight()'>" + Resources.LocalizedText.warning_msg_002 + "</a>" : Resources.LocalizedText.warning_msg_017;
                        html = message;
                        HighlightContainer.Controls.Add(new LiteralControl("<div class='ui-state-highlight warning-text'>" + html + "</div>"));
                    }
                    else
                    {
                        // Viewers without both permissions get warning_msg_017 followed by
                        // warning_msg_024.
                        html = Resources.LocalizedText.warning_msg_017 + " " + Resources.LocalizedText.warning_msg_024;
                        HighlightContainer.Controls.Add(new LiteralControl("<div class='ui-state-highlight warning-text'>" + html + "</div>"));
                    }
                }

            }
            catch (Exception ex)
            {
                // The method returns nothing, so errors show only as this message in the highlight
                // container.
                HighlightContainer.Controls.Add(new LiteralControl("<div class='ui-state-error warning-text'>" + ex.Message + "</div>"));
            }
        }
        
        /// <summary>
        /// Pulls out available Extensions within the Permissions allowed for a particular UserID
        /// </summary>
        /// <param name="q">Beginning of the extension number to search for</param>
        /// <returns>string</returns>
        [System.Web.Services.WebMethod]
        public static string SearchForExtension(string q)
        {
            // This is a static page method, so it has no page instance. It reads the user through
            // HttpContext.Current.Session.
            Broker _broker;

            try
            {
                _broker = new Broker();
                // Finds extensions whose number begins with the search text, leaving out every
                // extension already linked to the logged-in user's id in DUserExtension. The outer
                // inner join keeps only extensions whose PabxId matches a DPabx row.
                string sqlstmt = @"SELECT de.ExtensionNumber, de.Id, dp.PabxCode
                                    FROM DExtension de
                                    inner join DPabx dp on
										dp.Id = de.PabxId
                                    WHERE (de.Id NOT IN
                                              (SELECT due.ExtensionId
                                                FROM DUserExtension AS due INNER JOIN
                                                       DExtension AS de ON de.Id = due.ExtensionId INNER JOIN
                                                       DPabx AS dp ON dp.Id = de.PabxId
                                                WHERE (due.UserId = @UserId))) AND ExtensionNumber LIKE @Search";

                User LoggedInUser = (User)HttpContext.Current.Session["User"];
                SqlParameter[] parms = new SqlParameter[2]
                    {
                        new SqlParameter("@UserId",SqlDbType.Int),
                        new SqlParameter("@Search",SqlDbType.NVarChar)
                    };
                parms[0].Value = LoggedInUser.UserId;
                // The search text is a prefix in LIKE: "12" becomes "12%" and matches 120 or 1234.
                // A null q becomes "%" and matches every number. A % or _ inside q acts as a
                // wildcard.
                parms[1].Value = q + "%";

                DataSet recordSet = _broker.ReturnDataSet(sqlstmt, parms);
                //manage the returning value.
                if (recordSet.Tables[0].Rows.Count > 0)
                {
                    System.Web.UI.WebControls.DropDownList dynamicDd = new DropDownList();
                    dynamicDd.ID = "AvailableExtension";
                    dynamicDd.Attributes.Add("name", "AvailableExtension");

                    for (int i = 0; i < recordSet.Tables[0].Rows.Count; i++)
                    {
                        DataRow dbrecord = recordSet.Tables[0].Rows[i];
                        // The item text is "PabxCode/ExtensionNumber" and the value is the
                        // extension Id, read by column position in the SELECT order: 0 is the
                        // number, 1 the Id, 2 the PabxCode. For example, PABX code A, number 1200
                        // and Id 7 give the text "A/1200" and the value "7".
                        ListItem listitem = new ListItem(dbrecord.ItemArray.GetValue(2).ToString() + "/" + dbrecord.ItemArray.GetValue(0).ToString(), dbrecord.ItemArray.GetValue(1).ToString());
                        dynamicDd.Items.Add(listitem);
                    }
                    // The broker turns the drop-down into an HTML string, which is returned to the
                    // client as is.
                    string test = _broker.RenderControl(dynamicDd);
                    return test;
                }
                else
                {
                    // No matching extensions returns warning_msg_025 inside a highlight div.
                    return "<div class='ui-state-highlight warning-text'>" + Resources.LocalizedText.warning_msg_025 + "</div>";
                }

            }
            catch (Exception ex)
            {
                _broker = new Broker();
                User LoggedInUser = (User)HttpContext.Current.Session["User"];
                // Errors are logged under the logged-in user's name, and the message is also
                // returned to the caller as HTML.
                _broker.LogAction(LoggedInUser.Username, "Error", "Details", "SearchForExtension", LoggedInUser.Username + " has encountered the following error | " + ex.Message);
                return "<div class='ui-state-error warning-text'>" + ex.Message + "</div>";
            }
        }

        /// <summary>
        /// Call ChangePassword method in this class to change the password
        /// </summary>
        /// <param name="accname">User Account Name</param>
        /// <param name="passwd">Account's password</param>
        /// <returns></returns>
        [System.Web.Services.WebMethod]
        public static string Changepassword(string accname, string passwd, string newpasswd, string confnewpasswd)
        {
            try
            {
                User _user = new User();

                // Runs before the attempt check, with the account name as its only input.
                _user.UserDateInRange(accname);
                // The && stops early, so CheckCredentials is not called once IsTooManyAttempts is
                // true. Either a lockout or wrong credentials returns "1".
                if (!_user.IsTooManyAttempts(accname) && _user.CheckCredentials(accname, passwd, false))
                {
                    // The new and confirmation passwords are compared after trimming, and a
                    // mismatch returns "2". A new password equal to the old one, after trimming,
                    // returns "4". The untrimmed new password is what gets checked and saved
                    // later.
                    if (newpasswd.ToString().Trim().Equals(confnewpasswd.ToString().Trim()))
                    {
                        if (passwd.ToString().Trim().Equals(newpasswd.ToString().Trim()))
                        {
                            //return with an error that the new password is the same with the old password
                            return "4";
                        }
                        
                        //validate those new password for the password policy compliance
                        Passwordpolicy _pass = new Passwordpolicy();
                        _pass.GetPasswordPolicy();
                        // The complexity result is an integer code that selects the reply. Codes 1
                        // to 39 return the policy summary, 45 returns "45", and 50 returns the
                        // once-a-day message. Every other value, including 0 and values such as 40
                        // or 51, goes on to UpdateCredentials.
                        int errorcodelevel = _pass.CheckPasswordComplexity(_user.UserId, accname, newpasswd);

                        if (errorcodelevel > 0 && errorcodelevel < 40)
                        {
                            string errormsg1 = "<p>" + Resources.LocalizedText.ppolicy_message_01 + "</p>";
                            // The summary always states the minimum length, then adds one line for
                            // each rule the loaded policy turns on.
                            errormsg1 = errormsg1 + "<p>" + Resources.LocalizedText.ppolicy_message_02 + " " + _pass.MinLength + " " + Resources.LocalizedText.ppolicy_message_03 + "</p>";

                            if (_pass.PwdUpperChar == true)
                            {
                                errormsg1 = errormsg1 + "<p>" + Resources.LocalizedText.ppolicy_message_04 + "</p>";
                            }

                            if (_pass.PwdLowerChar == true)
                            {
                                errormsg1 = errormsg1 + "<p>" + Resources.LocalizedText.ppolicy_message_05 + "</p>";
                            }

                            if (_pass.PwdNumericChar == true)
                            {
                                errormsg1 = errormsg1 + "<p>" + Resources.LocalizedText.ppolicy_message_06 + "</p>";
                            }

                            if (_pass.PwdNonAlphaChar == true)
                            {
                                errormsg1 = errormsg1 + "<p>" + Resources.LocalizedText.ppolicy_message_07 + "</p>";
                            }

                            if (_pass.PwdNotAccountName == true)
                            {
                                errormsg1 = errormsg1 + "<p>" + Resources.LocalizedText.ppolicy_message_08 + "</p>";
                            }

                            if (_pass.PwdNotUserName == true)
                            {
                                errormsg1 = errormsg1 + "<p>" + Resources.LocalizedText.ppolicy_message_09 + "</p>";
                            }

                            return errormsg1;
                        }
                        else if (errorcodelevel == 45) //password is within the acceptable history level
                        {
                            return "45";
                        }
                        else if (errorcodelevel == 50)//users can only change password once in a day
                        {
                            // Code 50 returns ppolicy_message_15 and ppolicy_message_12 as two
                            // paragraphs.
                            string errormsg2 = "<p>" + Resources.LocalizedText.ppolicy_message_15 + "</p><p>" + Resources.LocalizedText.ppolicy_message_12 + "</p>";
                            return errormsg2;
                        }
                        else
                        {
                            
                            // Both the new and the old password go to UpdateCredentials. Success
                            // returns "3" and failure returns "5".
                            if (_user.UpdateCredentials(accname, newpasswd, passwd))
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
            catch (Exception ex)
            {
                // Any exception, including a null argument reaching Trim, returns its message text
                // in place of a code.
                return ex.Message;
            }
        }



    }
}
