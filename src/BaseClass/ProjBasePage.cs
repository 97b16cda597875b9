/*
 * Base page for the site: before page initialization it ends any request without a UserInfo in the
 * session, with status 401. It also offers helpers for reading typed request values, building JSON
 * maps of localization placeholders, URL-encoding, formatting the current time, and appending
 * exceptions to a log file. ProgramAttribute tags a page class with a program ID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using BaseClass;

/// <summary>程式代號</summary>
[AttributeUsage(AttributeTargets.Class)]
public class ProgramAttribute : Attribute
{
    public readonly string ID;

    public ProgramAttribute(string id)
    {
        ID = id;
    }
}

/// <summary>專案網頁的基底</summary>
public class ProjBasePage : Page
{
    protected override void OnPreInit(EventArgs e)
    {
        //未登入
        if (UserInfo.GetCurrent() == null)
        {
            // Response.End ends the request, so base.OnPreInit runs only for logged-in users.
            Response.StatusCode = 401;
            Response.End();
        }
        base.OnPreInit(e);
    }

    /// <summary>取得 Request 的值，沒有時傳回 defaultValue</summary>
    public T GetQueryString<T>(string key, T defaultValue, bool bDecode = false)
    {
        // An empty value counts as missing; a value that cannot convert, such as "abc" for int,
        // makes ChangeType throw FormatException.
        string strValue = Request[key];
        if (string.IsNullOrEmpty(strValue)) return defaultValue;
        if (bDecode) strValue = HttpUtility.UrlDecode(strValue);
        return (T)System.Convert.ChangeType(strValue, typeof(T));
    }

    /// <summary>[A],[B] 轉成 {"A":"{l10nName.A}","B":"{l10nName.B}"}</summary>
    public string FilterL10nColumn(string columns, string l10nName)
    {
        Dictionary<string, string> dicColumn = new Dictionary<string, string>();
        foreach (string sColumn in columns.Split(','))
        {
            // "[A], [B]" with l10nName "L" gives {"A":"{L.A}","B":"{L.B}"}; a repeated name keeps
            // a single entry.
            string sName = sColumn.Trim().Trim('[', ']');
            dicColumn[sName] = "{" + l10nName + "." + sName + "}";
        }
        return new JavaScriptSerializer().Serialize(dicColumn);
    }

    public string GetPageUrl()
    {
        return Request.Path;
    }

    public string UrlEncode(string str)
    {
        return HttpUtility.UrlEncode(str);
    }

    public string GetSysDateTime()
    {
        // The invariant culture keeps "/" and ":" literal whatever the server culture is.
        return DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    public void WriteErrorLog(Exception ex)
    {
        // ex is written with its ToString text, including the stack trace; AppendAllText creates
        // the file if it is missing, but the App_Data folder must exist.
        File.AppendAllText(Server.MapPath("~/App_Data/error.log"), GetSysDateTime() + " " + GetPageUrl() + " " + ex + Environment.NewLine);
    }
}

namespace ASP
{
    /// <summary>網站的 HttpApplication (Global.asax 的類別)</summary>
    public class global_asax : HttpApplication
    {
    }
}
