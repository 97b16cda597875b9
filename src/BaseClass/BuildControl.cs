/*
 * Builds the data behind dropdown lists from the Master database and returns the options as a JSON
 * array of {value, text} objects. GetSysType returns the hospital code/name table as it is. The
 * three-argument ArrayObjectFilter reads the code/name pairs of one WD_TYPE from a {sys}_WORD
 * table and wraps each name as a localization placeholder. It then passes the table to the
 * DataTable overload, which serializes it.
 */
using System.Collections.Generic;
using System.Data;
using System.Web.Script.Serialization;
using BaseClass.Config;
using BaseClass.Data;

namespace BaseClass
{
    /// <summary>下拉選單的資料</summary>
    public class BuildControl
    {
        /// <summary>醫院</summary>
        public DataTable GetSysType()
        {
            DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Master));
            DataTable dt = new DataTable();
            // Query's true/false result is not checked, so the caller gets whatever Query put into
            // dt, which may be no rows.
            db.Query(ref dt, "select HPT_HOSPITALID, HPT_HOSPITALNAME from BSC_HOSPITAL order by HPT_HOSPITALID");
            return dt;
        }

        /// <summary>第一欄為 value，第二欄為 text</summary>
        public string ArrayObjectFilter(DataTable dt)
        {
            List<Dictionary<string, object>> lstItems = new List<Dictionary<string, object>>();
            foreach (DataRow dr in dt.Rows)
            {
                Dictionary<string, object> dicItem = new Dictionary<string, object>();
                // Columns are taken by position, so dt needs at least two columns or the indexer
                // throws; row ("A01","Alpha") becomes {"value":"A01","text":"Alpha"}.
                dicItem["value"] = dr[0];
                dicItem["text"] = dr[1];
                lstItems.Add(dicItem);
            }
            return new JavaScriptSerializer().Serialize(lstItems);
        }

        /// <summary>{sys}_WORD 的代碼，text 為 {l10nName.WD_NAME}</summary>
        public string ArrayObjectFilter(string l10nName, string sys, string type)
        {
            DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Master));
            DataTable dt = new DataTable();
            // sys becomes part of the table name text itself, while type is bound through the
            // positional ? parameter.
            db.Query(ref dt, "select WD_CODE, WD_NAME from " + sys + "_WORD where WD_TYPE=? order by WD_CODE", new DBParam("@WD_TYPE", type));
            foreach (DataRow dr in dt.Rows)
            {
                // For example, l10nName "Lbl" and WD_NAME "M" give "{Lbl.M}".
                dr["WD_NAME"] = "{" + l10nName + "." + dr["WD_NAME"] + "}";
            }
            return ArrayObjectFilter(dt);
        }
    }
}
