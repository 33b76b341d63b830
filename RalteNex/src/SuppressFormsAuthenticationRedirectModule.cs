/*
 * Turns a login redirect into a 401 for script requests. Init hooks EndRequest, and that handler
 * rewrites any 302 to a login page on a request flagged XMLHttpRequest.
 */
using System;
using System.Web;


public class SuppressFormsAuthenticationRedirectModule : IHttpModule
{
    public void Dispose()
    {
    }

    public void Init(HttpApplication context)
    {
        context.EndRequest += context_EndRequest;
    }

    void context_EndRequest(object sender, EventArgs e)
    {
        HttpApplication app = (HttpApplication)sender;

        // The null check must precede ToUpper. Upper-casing makes the match ignore case, so
        // "/Login.aspx?ReturnUrl=x" matches.
        if (app.Response.StatusCode == 302 &&
            app.Request.Headers["X-Requested-With"] == "XMLHttpRequest" &&
            app.Response.RedirectLocation != null &&
            app.Response.RedirectLocation.ToUpper().Contains("LOGIN.ASPX"))
        {
            // Clearing headers drops the Location header, so the client is not redirected.
            app.Response.ClearHeaders();
            app.Response.ClearContent();
            app.Response.StatusCode = 401;
        }
    }

}
