// Stand-in for the hospital system's sign-in service (not rebuilt here): SignIn.axd?user=&hospital=&authority=
// puts that user in the session, as the real sign-in does, and redirects to the surgery-record page.
using System.Web;
using System.Web.SessionState;
using BaseClass;

namespace Stubs
{
    public class SignInHandler : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            UserInfo user = new UserInfo();
            user.login_UserId = context.Request["user"];
            user.login_SysType = context.Request["hospital"];
            user.login_Authority = context.Request["authority"];
            context.Session["UserInfo"] = user;
            context.Response.Redirect("~/Modules/Basic/mnt_Basic_mnt_05.aspx");
        }
    }
}
