/*
 * Keeps the logged-in user's fields in the session under the key "UserInfo" and answers who is
 * logged in and which authority group they belong to.
 */
using System.Web;

namespace BaseClass
{
    /// <summary>登入者資訊，存於 Session</summary>
    public class UserInfo
    {
        public string login_UserId;
        /// <summary>醫院代號</summary>
        public string login_SysType;
        /// <summary>權限群組</summary>
        public string login_Authority;

        public static UserInfo GetCurrent()
        {
            // Returns null when nothing is stored under the key or the stored object is not a
            // UserInfo; ProjBasePage treats that as not logged in.
            return HttpContext.Current.Session["UserInfo"] as UserInfo;
        }

        public static bool InAuthorityGroup(string group)
        {
            UserInfo user = GetCurrent();
            // Comparison ignores case; no logged-in user gives false.
            return user != null && string.Equals(user.login_Authority, group, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
