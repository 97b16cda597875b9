/*
 * An extension method that serializes every row of a DataTable to a JSON array of
 * column-name/value objects. It maps DBNull to null and, unless bHtmlEncode is false, HTML-encodes
 * string values.
 */
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Script.Serialization;

namespace BaseClass
{
    public static class Convert
    {
        /// <summary>DataTable 轉成 [{"Col":value,…}]</summary>
        public static string ConvDtToJSon(this DataTable dt, bool bHtmlEncode = true)
        {
            List<Dictionary<string, object>> lstRows = new List<Dictionary<string, object>>();
            foreach (DataRow dr in dt.Rows)
            {
                Dictionary<string, object> dicRow = new Dictionary<string, object>();
                foreach (DataColumn dc in dt.Columns)
                {
                    // DBNull becomes null so the serializer writes a JSON null.
                    object objValue = dr[dc] == System.DBNull.Value ? null : dr[dc];
                    // Only strings are encoded, so "a<b" becomes "a&lt;b" while numbers and dates
                    // pass through unchanged.
                    if (bHtmlEncode && objValue is string) objValue = HttpUtility.HtmlEncode((string)objValue);
                    dicRow[dc.ColumnName] = objValue;
                }
                lstRows.Add(dicRow);
            }
            return new JavaScriptSerializer().Serialize(lstRows);
        }
    }
}
