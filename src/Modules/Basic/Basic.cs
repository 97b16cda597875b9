/*
 * Reads lookup data for the surgery-record page from the Master ODBC source: doctor and surgery
 * lists for a hospital, the surgery stored on one medical record, the form columns mapped to a
 * surgery, the forms already verified for an operation, and an authority group's competence
 * string. Every public method goes through Query or QueryFld. Each of those creates a new DB
 * object from the Master settings, so the class holds no state and its calls need no order. Table
 * names come back with SGY_ removed, except from the one-argument GetSurgeryColumns.
 */
using System.Collections.Generic;
using System.Data;
using System.Text;
using BaseClass.Config;
using BaseClass.Data;

/// <summary>模組 Basic 的商業邏輯</summary>
public class Basic
{
    /// <summary>
    /// The ? placeholders are positional, so aParams must come in the order the placeholders appear
    /// in sql. A non-null Exception after the query is rethrown, so a failed query reaches the
    /// caller as an exception rather than as an empty table.
    /// </summary>
    private DataTable Query(string sql, params DBParam[] aParams)
    {
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Master));
        DataTable dt = new DataTable();
        db.Query(ref dt, sql, aParams);
        if (db.Exception != null) throw db.Exception;
        return dt;
    }

    /// <summary>
    /// Used where one value is wanted, such as a record's surgery ID or a group's competence;
    /// sDefault is handed on after the parameters.
    /// </summary>
    private string QueryFld(string sql, string sDefault, params DBParam[] aParams)
    {
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Master));
        return db.QueryFld(sql, aParams, sDefault);
    }

    /// <summary>醫師：Doctor_ID, Doctor_Name</summary>
    public DataTable GetDoctorList(string sHospitalID)
    {
        return Query("select Doctor_ID, Doctor_Name from Doctor where Hospital_ID=? order by Doctor_ID", new DBParam("@Hospital_ID", sHospitalID));
    }

    /// <summary>術式：SGY_SURGERYID, SGY_SURGERYNAME</summary>
    public DataTable GetSurgeryList(string sHospitalID)
    {
        return Query("select SGY_SURGERYID, SGY_SURGERYNAME from BSC_SURGERY where SGY_HOSPITALID=? order by SGY_SURGERYID", new DBParam("@SGY_HOSPITALID", sHospitalID));
    }

    /// <summary>就醫紀錄的術式</summary>
    public string GetSurgeryID(string sHospitalID, string sTransID, string sOperativeNo)
    {
        StringBuilder sbSql = new StringBuilder();
        sbSql.Append(" select SM_SURGERYID from Seek_Medical_Advice_Record");
        sbSql.Append(" where Hospital_ID=? and Trans_ID=? and SM_OPERATIVENO=?");
        return QueryFld(sbSql.ToString(), "", new DBParam("@Hospital_ID", sHospitalID), new DBParam("@Trans_ID", sTransID), new DBParam("@SM_OPERATIVENO", sOperativeNo));
    }

    /// <summary>術式的表單欄位 (CP_TABLENAME 不含 SGY_)；dtForms 為每張表單一列：CP_SURGERYGROUP, CP_TABLENAME</summary>
    public DataTable GetSurgeryColumns(string sSurgeryID, ref DataTable dtForms)
    {
        StringBuilder sbSql = new StringBuilder();
        // replace removes SGY_ wherever it occurs, so SGY_Operation comes back as Operation, the
        // same form as the names GetVerifyTables returns.
        sbSql.Append(" select CP_COMPARISONID, CP_SURGERYGROUP, replace(CP_TABLENAME,'SGY_','') as CP_TABLENAME, CP_COLUMNNAME");
        sbSql.Append(" , CP_TYPE, CP_COLUMNISREF, CP_COLUMNREFCODE, CP_OTHER, SYS_COLTYPE");
        sbSql.Append(" from BSC_COMPARISON where CP_SURGERYID=? order by CP_COMPARISONID");
        DataTable dt = Query(sbSql.ToString(), new DBParam("@CP_SURGERYID", sSurgeryID));
        // ToTable(true, ...) keeps each distinct pair once, in the order first met. For example,
        // (Preoperative, Preoperative_Examine) twice and then (Operative, Operation) once give two
        // rows.
        dtForms = dt.DefaultView.ToTable(true, "CP_SURGERYGROUP", "CP_TABLENAME");
        return dt;
    }

    /// <summary>術式的表單欄位：CP_TABLENAME (含 SGY_), CP_COLUMNNAME, CP_SURGERYGROUP</summary>
    public DataTable GetSurgeryColumns(string sSurgeryID)
    {
        return Query("select CP_TABLENAME, CP_COLUMNNAME, CP_SURGERYGROUP from BSC_COMPARISON where CP_SURGERYID=? order by CP_COMPARISONID", new DBParam("@CP_SURGERYID", sSurgeryID));
    }

    /// <summary>已驗證的表單 (不含 SGY_)，以逗號分隔</summary>
    public string GetVerifyTables(string sHospitalID, string sTransID, string sOperativeNo)
    {
        StringBuilder sbSql = new StringBuilder();
        sbSql.Append(" select replace(VR_TABLENAME,'SGY_','') from BSC_VERIFY");
        sbSql.Append(" where VR_HOSPITALID=? and VR_TRANSID=? and VR_OPERATIVENO=? and VR_ISVERIFIED='Y'");
        DataTable dt = Query(sbSql.ToString(), new DBParam("@VR_HOSPITALID", sHospitalID), new DBParam("@VR_TRANSID", sTransID), new DBParam("@VR_OPERATIVENO", sOperativeNo));
        List<string> lstTables = new List<string>();
        foreach (DataRow dr in dt.Rows)
        {
            lstTables.Add(dr[0].ToString());
        }
        // With no verified rows the result is an empty string; with two it is, for example,
        // Operation,Postoperative.
        return string.Join(",", lstTables.ToArray());
    }

    /// <summary>權限群組的職能，如 E,V (第二項為 V 時可驗證)</summary>
    public string GetCompetence(string sAuthority)
    {
        // The default is a lone comma, which has the same two-item shape as E,V with both items
        // empty.
        return QueryFld("select AU_COMPETENCE from BSC_AUTHORITY where AU_GROUP=?", ",", new DBParam("@AU_GROUP", sAuthority));
    }
}
