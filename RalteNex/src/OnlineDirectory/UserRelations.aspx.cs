/*
 * Renders a page listing the users related to one directory user, whose id arrives as the vid
 * request value. InitializeCulture sets the thread cultures from the session language so the
 * localized heading resolves. Page_Load redirects anonymous visitors to login and viewers who may
 * not see the target to Details.aspx. It then fills the menu, name, image and heading and calls
 * BuildRelationships to append one HTML block per related user. Page_Load catches nothing, so its
 * errors propagate to ASP.NET.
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
    public partial class UserRelations : System.Web.UI.Page
    {
        protected override void InitializeCulture()
        {
            
            // Without a session language the default culture stays in effect and the base method
            // is skipped.
            if (Session["lang"] != null)
            {
                //Set the culture so the Localized text can be found
                String selectedLanguage = Session["lang"].ToString();
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(selectedLanguage);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(selectedLanguage);

                base.InitializeCulture();
            }
        }
        protected void Page_Load(object sender, EventArgs e)
        { 
            #region "Local Variables"
            Broker oBroker = new Broker();
            User oUser = (User)Session["User"];
            #endregion

            #region "Check Login">
            if (oUser == null)
            {
                // Response.Redirect ends the request here, so the null oUser is not used below.
                Response.Redirect("/login.aspx");

            }
            #endregion

            User UserBeingViewed = new User();
            // A missing vid becomes 0, and non-numeric text throws FormatException, which reaches
            // ASP.NET unhandled.
            UserBeingViewed.UserId = Convert.ToInt32(Request["vid"]);
            if (!oBroker.CheckIfUserIsVisible(UserBeingViewed.UserId, oUser.UserId))
            {
                Response.Redirect("Details.aspx?err=020");
            }

            UserBeingViewed.GetUser();

            // SearchMode is set on the session's own User object before the menu is built from it.
            oUser.SearchMode = true;
            myslidemenu.Controls.Add(new LiteralControl(oBroker.BuildUserMenu(oUser)));

            DisplayName.Text = UserBeingViewed.DisplayName;
            ProfileImage.ImageUrl += "?UserId=" + UserBeingViewed.UserId;

            RelatedUserHeading.Text = Resources.LocalizedText.Headings_Related_Users;

            BuildRelationships(UserBeingViewed.UserId); 
        }

        /// <summary>
        /// Each related User supplies only its UserId, which becomes the RelationId of a fresh
        /// Relationships object that renders the block. Returns false when GetRelationshipsList
        /// yields null, and true for an empty array with nothing appended.
        /// </summary>
        public bool BuildRelationships(int UserId)
        {
            
            Relationships theseRelationships = new Relationships();
            User[] Relationships = theseRelationships.GetRelationshipsList(UserId);
            if (Relationships != null)
            {
                
                for (int i = 0; i < Relationships.Length; i++)
                {
                    Relationships orelationship = new Relationships();
                    orelationship.RelationId = Relationships[i].UserId;
                    
                    RelationshipContainer.Controls.Add(new LiteralControl(orelationship.ConstructHTML(true)));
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
