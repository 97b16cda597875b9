/*
 * Reads connection-string entries from the configuration and builds message JSON for the client.
 * The entry name is the DsnKinds name plus a provider suffix, so Master gives "Master_Odbc" or
 * "Master_SqlClient". A missing entry gives null. GenMsgObj(MsgKinds.Error, "x") yields
 * {"kind":"Error","msg":"x"}.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Web.Script.Serialization;

namespace BaseClass.Config
{
    /// <summary>專案設定 (web.config)</summary>
    public static class ProjSettings
    {
        public enum DsnKinds
        {
            Master
        }

        public enum MsgKinds
        {
            Success,
            Error
        }

        /// <summary>web.config 的 {kind}_Odbc：? 參數</summary>
        public static ConnectionStringSettings GetOdbcConnSettings(DsnKinds kind)
        {
            return ConfigurationManager.ConnectionStrings[kind + "_Odbc"];
        }

        /// <summary>web.config 的 {kind}_SqlClient：@name 參數</summary>
        public static ConnectionStringSettings GetSqlClientConnSettings(DsnKinds kind)
        {
            return ConfigurationManager.ConnectionStrings[kind + "_SqlClient"];
        }

        /// <summary>{"kind":"Success","msg":"…"}</summary>
        public static string GenMsgObj(MsgKinds kind, string msg)
        {
            Dictionary<string, string> dicMsg = new Dictionary<string, string>();
            dicMsg["kind"] = kind.ToString();
            dicMsg["msg"] = msg;
            return new JavaScriptSerializer().Serialize(dicMsg);
        }
    }
}
