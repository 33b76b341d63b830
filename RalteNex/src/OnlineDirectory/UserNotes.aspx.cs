/*
 * Renders a page listing the notes on one directory user, whose id arrives as the vid request
 * value. InitializeCulture applies the session language before the page loads, so the localized
 * heading resolves in that language. Page_Load sends anonymous visitors to the login page and
 * sends viewers who may not see the target to Details.aspx. It then loads the viewed user, fills
 * the menu, name, image and heading, and calls BuildNotes to append one HTML block per note.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading;


namespace RalteNex.OnlineDirectory
{
    public partial class UserNotes : System.Web.UI.Page
    {
        protected override void InitializeCulture()
        {

            // With no lang in session the thread keeps its current culture and
            // base.InitializeCulture is not called.
            if (Session["lang"] != null)
            {
                //Set the culture so the Localized text can be found
                String selectedLanguage = Session["lang"].ToString();
                // CreateSpecificCulture turns a neutral name such as fr into a specific culture
                // for formatting, while the UI culture chooses which resource strings load.
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(selectedLanguage);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(selectedLanguage);

                base.InitializeCulture();
            }
        }
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                #region "Local Variables"
                Broker oBroker = new Broker();
                User oUser = (User)Session["User"];
                #endregion

                #region "Check Login">
                if (oUser == null)
                {
                    // Response.Redirect ends the request with a ThreadAbortException, which the
                    // catch below rethrows, so the null oUser is never dereferenced.
                    Response.Redirect("/login.aspx");

                }
                #endregion

                User UserBeingViewed = new User();
                // Convert.ToInt32 yields 0 for a missing vid and throws FormatException for
                // non-numeric text.
                UserBeingViewed.UserId = Convert.ToInt32(Request["vid"]);
                // Visibility is checked with the viewed id and the viewer's id before any of the
                // viewed user's data is loaded.
                if (!oBroker.CheckIfUserIsVisible(UserBeingViewed.UserId, oUser.UserId))
                {
                    Response.Redirect("Details.aspx?err=020");
                }
                UserBeingViewed.GetUser();
                
                oUser.SearchMode = true;
                myslidemenu.Controls.Add(new LiteralControl(oBroker.BuildUserMenu(oUser)));

                NoteHeader.Text = Resources.LocalizedText.Headings_User_Notes;
                DisplayName.Text = UserBeingViewed.DisplayName;
                // Appends the id as a query string to the image URL set in the markup.
                ProfileImage.ImageUrl += "?UserId=" + UserBeingViewed.UserId;


                BuildNotes(UserBeingViewed.UserId);
            }
            catch (Exception ex)
            {
                ExceptionHandler oExceptionHandler = new ExceptionHandler();
                oExceptionHandler.Reason = ex.Message;
                // The bare throw rethrows the original exception with its stack trace after its
                // message is copied into ExceptionHandler.
                throw;
            }
        }

        

        /// <summary>
        /// Adds each note's HTML to NotesContainer in the order GetUserNotes returns them. Returns
        /// false when that call yields null, and true for an empty array with nothing added;
        /// Page_Load ignores the result.
        /// </summary>
        public bool BuildNotes(int UserId)
        {

            Note oNotes = new Note();
            Note[] Notes = oNotes.GetUserNotes(UserId);
            if (Notes != null)
            {
                for (int i = 0; i < Notes.Length; i++)
                {
                    String ohtml = Notes[i].ConstructHTML(false,false,false,false);
                    NotesContainer.Controls.Add(new LiteralControl(ohtml));
                    

                }
                return true;
            }
            else
            {
                return false;
            }

        }
        

    }
}
