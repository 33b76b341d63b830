/*
 * Renders the search page for the signed-in user from a saved search profile. The session user's
 * culture is applied first, then the profile chosen by the "sid" request value is loaded. Unknown
 * profiles send the user to the details page. A per-session UserSearch is kept in step with that
 * profile, and its attributes become header cells with sort links and filter inputs, or hidden
 * inputs, in ColPlaceHolder. Every profile value written into markup passes through EncodeHtml,
 * and any exception is shown as an error block instead of the grid.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Data.SqlClient;
using RalteNex.Classes;


namespace RalteNex.OnlineDirectory
{
    public partial class Searches : System.Web.UI.Page
    {
        /// <summary>
        /// Runs before Page_Load. CurrentCulture needs a specific culture for number and date
        /// formatting, so CreateSpecificCulture turns a neutral tag such as "fr" into "fr-FR". The
        /// UI culture keeps the tag as given, for picking resource text. With no "lang" in session
        /// the thread culture is left untouched.
        /// </summary>
        protected override void InitializeCulture()
        {
            if (Session["lang"] != null)
            {
                String selectedLanguage = Session["lang"].ToString();
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(selectedLanguage);
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(selectedLanguage);
                // The base call is reached only when a language was stored, so it sits inside the
                // null check.
                base.InitializeCulture();
            }
        }
        
        protected void Page_Load(object sender, EventArgs e)
        {
            #region OnlineDirectory

            
            try
            {
                Broker b = new Broker();
                
                // The user object is put into session by the login page once authentication
                // succeeds. Without it the request is sent back to sign in.
                User u = (User)Session["User"];
                
                if (u == null)
                {
                    Response.Redirect("~/login.aspx");
                }

                int Locale = u.GetSqlLocale();
                // The raw global search text and the search-mode flag are stored on the shared
                // session user, so later requests see them too.
                u.GlobalSearch = Request["globalsearch"];
                u.SearchMode = true;
                myslidemenu.Controls.Add(new LiteralControl(b.BuildUserMenu(u)));
                Search s = new Search();
                // Convert.ToInt32 of a missing "sid" gives 0. A non-numeric value throws
                // FormatException, which the catch below shows as an error.
                s.Id = Convert.ToInt32(Request["sid"]);
                s.UserId = u.UserId;
                // GetSearch fills the profile's name, description and attributes. When it reports
                // false there is nothing to render, so the user goes to the details page.
                if (!s.GetSearch(Convert.ToInt32(Request["sid"])))
                {
                    Response.Redirect("~/OnlineDirectory/Details.aspx");
                }

                // The session keeps one UserSearch at a time. It is reused while the same profile
                // is open and replaced with a fresh one, holding only the new SearchId, when the
                // user switches profiles. This drops state built for the previous search.
                if (Session["Search"] != null)
                {
                    UserSearch us = (UserSearch)Session["Search"];
                    if (us.SearchId == s.Id)
                    {
                    }
                    else
                    {
                        UserSearch new_us = new UserSearch();
                        new_us.SearchId = s.Id;
                        Session["Search"] = new_us;
                    }
                }
                else
                {
                    UserSearch new_us = new UserSearch();
                    new_us.SearchId = s.Id;
                    Session["Search"] = new_us;
                }

                bool FirstColumn = true;
                // The description part of the heading is added only when the description is
                // non-empty.
                if (s.Description != "")
                {
                    SearchIdentity.Controls.Add(new LiteralControl("<div  style='float:left;'><table style='border-spacing: 0px;font-size: 8px;'><tr><td><h2>" + EncodeHtml(s.Name) + "</h2></td><td> </td><td><h2>- " + EncodeHtml(s.Description) + "</h2></td><tr></table></div>"));
                }
                else
                {
                    SearchIdentity.Controls.Add(new LiteralControl("<div  style='float:left;'><table style='border-spacing: 0px;font-size: 8px;'><tr><td><h2>" + EncodeHtml(s.Name) + "</h2></td><tr></table></div>"));
                }

                // FirstColumn marks the first visible attribute, whatever its editability. Only
                // that column's sort image gets the ascending glyph as its initial source. For
                // example, with attributes [hidden A, visible B, visible C], B shows the glyph.
                FirstColumn = true;
                foreach (SearchAttribute csa in s.Attributes)
                {
                    if (csa.Visibility)
                    {
                        // Spaces become underscores so the image id has no spaces. For example,
                        // "Last Name" gives "Last_Name_image".
                        string FieldNameImage = csa.FieldName.Replace(" ","_") + "_image";
                        // Editable columns get a live filter input. Non-editable ones get the same
                        // input disabled, with a forced black text colour so the predefined value
                        // stays readable.
                        if (csa.Editable)
                        {
                            if (FirstColumn)
                            {
                                // The field name sits in a JavaScript string inside an HTML
                                // attribute, so it is JavaScript-escaped first and HTML-encoded
                                // second. The input carries every attribute of the profile column
                                // as custom attributes for the client script. The bool flags
                                // render as "True" or "False".
                                ColPlaceHolder.Controls.Add(new LiteralControl("<th width='110'><a href='JavaScript:SortColumn(\"" + EncodeHtml(HttpUtility.JavaScriptStringEncode(csa.FieldName)) + "\")' style='text-decoration: none; outline: 0;'><img id='" + EncodeHtml(FieldNameImage) + "' class='SortGlyph' src='../images/sort_asc.gif'/>" + EncodeHtml(csa.FieldName) + "</a><br/><input class='SearchInput' autocomplete='off' type='text' id='" + EncodeHtml(csa.FieldName) + "' name='" + EncodeHtml(csa.FieldName) + "' Position='" + EncodeHtml(csa.Position) + "' Delimiter='" + EncodeHtml(csa.Delimiter) + "' Field2='" + EncodeHtml(csa.Field2) + "' Field1='" + EncodeHtml(csa.Field1) + "' Composite='" + EncodeHtml(csa.Composite) + "' PredefinedValue='" + EncodeHtml(csa.PreDefined) + "'  Editable='" + csa.Editable + "' Visibility='" + csa.Visibility + "' ColumnName='" + EncodeHtml(csa.ColumnName) + "' value='" + EncodeHtml(csa.PreDefined) + "' FieldType='" + EncodeHtml(csa.Type) + "' Field1Type='" + EncodeHtml(csa.Field1Type) + "' Field2Type='" + EncodeHtml(csa.Field2Type) + "'></th>"));
                                FirstColumn = false;
                            }
                            else
                            {
                                ColPlaceHolder.Controls.Add(new LiteralControl("<th width='110'><a href='JavaScript:SortColumn(\"" + EncodeHtml(HttpUtility.JavaScriptStringEncode(csa.FieldName)) + "\")' style='text-decoration: none; outline: 0;'><img id='" + EncodeHtml(FieldNameImage) + "' class='SortGlyph'/>" + EncodeHtml(csa.FieldName) + "</a><br/><input class='SearchInput' autocomplete='off' type='text' id='" + EncodeHtml(csa.FieldName) + "' name='" + EncodeHtml(csa.FieldName) + "' Position='" + EncodeHtml(csa.Position) + "' Delimiter='" + EncodeHtml(csa.Delimiter) + "' Field2='" + EncodeHtml(csa.Field2) + "' Field1='" + EncodeHtml(csa.Field1) + "' Composite='" + EncodeHtml(csa.Composite) + "' PredefinedValue='" + EncodeHtml(csa.PreDefined) + "'  Editable='" + csa.Editable + "' Visibility='" + csa.Visibility + "' ColumnName='" + EncodeHtml(csa.ColumnName) + "' value='" + EncodeHtml(csa.PreDefined) + "' FieldType='" + EncodeHtml(csa.Type) + "' Field1Type='" + EncodeHtml(csa.Field1Type) + "' Field2Type='" + EncodeHtml(csa.Field2Type) + "'></th>"));
                            }
                        }
                        else
                        {
                            if (FirstColumn)
                            {
                                ColPlaceHolder.Controls.Add(new LiteralControl("<th width='110'><a href='JavaScript:SortColumn(\"" + EncodeHtml(HttpUtility.JavaScriptStringEncode(csa.FieldName)) + "\")' style='text-decoration: none; outline: 0;'><img id='" + EncodeHtml(FieldNameImage) + "' class='SortGlyph' src='../images/sort_asc.gif'/>" + EncodeHtml(csa.FieldName) + "</a><br/><input class='SearchInput' autocomplete='off' style='color:#000 !important;' disabled type='text' id='" + EncodeHtml(csa.FieldName) + "' name='" + EncodeHtml(csa.FieldName) + "' Position='" + EncodeHtml(csa.Position) + "' Delimiter='" + EncodeHtml(csa.Delimiter) + "' Field2='" + EncodeHtml(csa.Field2) + "' Field1='" + EncodeHtml(csa.Field1) + "' Composite='" + EncodeHtml(csa.Composite) + "' PredefinedValue='" + EncodeHtml(csa.PreDefined) + "'  Editable='" + csa.Editable + "' Visibility='" + csa.Visibility + "' ColumnName='" + EncodeHtml(csa.ColumnName) + "' value='" + EncodeHtml(csa.PreDefined) + "' FieldType='" + EncodeHtml(csa.Type) + "' Field1Type='" + EncodeHtml(csa.Field1Type) + "' Field2Type='" + EncodeHtml(csa.Field2Type) + "'></th>"));
                                FirstColumn = false;
                            }
                            else
                            {
                                ColPlaceHolder.Controls.Add(new LiteralControl("<th width='110'><a href='JavaScript:SortColumn(\"" + EncodeHtml(HttpUtility.JavaScriptStringEncode(csa.FieldName)) + "\")' style='text-decoration: none; outline: 0;'><img id='" + EncodeHtml(FieldNameImage) + "' class='SortGlyph'/>" + EncodeHtml(csa.FieldName) + "</a><br/><input class='SearchInput' autocomplete='off' style='color:#000 !important;' disabled type='text' id='" + EncodeHtml(csa.FieldName) + "' name='" + EncodeHtml(csa.FieldName) + "' Position='" + EncodeHtml(csa.Position) + "' Delimiter='" + EncodeHtml(csa.Delimiter) + "' Field2='" + EncodeHtml(csa.Field2) + "' Field1='" + EncodeHtml(csa.Field1) + "' Composite='" + EncodeHtml(csa.Composite) + "' PredefinedValue='" + EncodeHtml(csa.PreDefined) + "'  Editable='" + csa.Editable + "' Visibility='" + csa.Visibility + "' ColumnName='" + EncodeHtml(csa.ColumnName) + "' value='" + EncodeHtml(csa.PreDefined) + "' FieldType='" + EncodeHtml(csa.Type) + "' Field1Type='" + EncodeHtml(csa.Field1Type) + "' Field2Type='" + EncodeHtml(csa.Field2Type) + "'></th>"));
                            }
                        }
                    }
                    else
                    {
                        // Invisible attributes still emit an input, as a hidden field, so their
                        // predefined values and settings reach the client with the visible ones.
                        ColPlaceHolder.Controls.Add(new LiteralControl("<input class='SearchInput' autocomplete='off' type='hidden' id='" + EncodeHtml(csa.FieldName) + "' name='" + EncodeHtml(csa.FieldName) + "' Position='" + EncodeHtml(csa.Position) + "' Delimiter='" + EncodeHtml(csa.Delimiter) + "' Field2='" + EncodeHtml(csa.Field2) + "' Field1='" + EncodeHtml(csa.Field1) + "' Composite='" + EncodeHtml(csa.Composite) + "' PredefinedValue='" + EncodeHtml(csa.PreDefined) + "'  Editable='" + csa.Editable + "' Visibility='" + csa.Visibility + "' ColumnName='" + EncodeHtml(csa.ColumnName) + "' value='" + EncodeHtml(csa.PreDefined) + "' FieldType='" + EncodeHtml(csa.Type) + "' Field1Type='" + EncodeHtml(csa.Field1Type) + "' Field2Type='" + EncodeHtml(csa.Field2Type) + "'></th>"));
                    }
                }

                PerPage.Text = Resources.LocalizedText.Search_heading_001;
            }
            catch (Exception ex)
            {
                // Any failure while loading or rendering ends up here, and the exception message
                // replaces the grid in the identity area.
                SearchIdentity.Controls.Add(new LiteralControl("<div class='ui-state-error warning-text'>" + ex.Message + "</div>"));
            }


            #endregion
        }

        /// <summary>
        /// Convert.ToString turns null into an empty string, so null profile values render as empty
        /// attributes rather than failing.
        /// </summary>
        private static string EncodeHtml(object value)
        {
            return HttpUtility.HtmlEncode(Convert.ToString(value));
        }
    }
}
