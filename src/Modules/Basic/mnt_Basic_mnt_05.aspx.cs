/*
 * Serves a maintenance page that lists patient admissions, shows the surgery forms for one
 * admission, and saves or verifies those forms. Page_Load first copies the query values into
 * fields through GetRequestValue. If "action" is set, it sends an AJAX request to listJSon,
 * detailJSon with GetMapHtml, doVerify or doSave, writes the result and ends the response;
 * otherwise a first load fills control attributes for the client script. A record is named by a
 * key of hospital, transaction and operative number joined with '@'. The list builds that key, and
 * the detail, map, save and verify paths split it apart.
 */
using System;
using System.Web;
using System.Data;
using System.Text;
using System.Web.UI;
using System.Linq;
using System.Collections.Generic;
using System.Resources;
using System.Web.Profile;
using System.Text.RegularExpressions;
using System.Web.Security;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using BaseClass.Data;
using BaseClass.Config;
using BaseClass;
using System.Web.SessionState;
using ASP;
using System.Xml.Linq;
using System.Web.Caching;

/// <summary>
/// Implementing IRequiresSessionState gives this handler read-write session access, which the
/// UserInfo login lookups run alongside.
/// </summary>
[Program("02-03-05")]
public class Modules_Basic_mnt_Basic_mnt_05 : ProjBasePage, System.Web.SessionState.IRequiresSessionState
{
    protected HtmlGenericControl qryDoctor_ID;
    protected HtmlGenericControl divHOSPITAL_ID;
    protected HtmlInputText txtPATIENT_ID;
    protected HtmlInputText txtPATIENT_NAME;
    protected HtmlInputText txtMedical_Record_Number;
    protected HtmlInputText txtTEL;
    protected HtmlInputText txtTEL1;
    protected HtmlInputText txtTEL2;
    protected HtmlInputText txtADDR;
    protected HtmlGenericControl divGENDER;
    protected HtmlInputText txtBIRTH_DATE;
    protected HtmlGenericControl divRACE_ID;
    protected HtmlInputText txtTrans_ID;
    protected HtmlInputText txtOperative_No;
    protected HtmlGenericControl selectDoctor_ID;
    protected HtmlGenericControl selectSM_SURGERYID;
    protected HtmlInputText txtDate_of_Admission;
    protected HtmlInputText txtDate_of_Discharge;
    protected HtmlInputHidden hidHtml;
    protected HtmlGenericControl divSurgeryMap;
    protected HtmlGenericControl dialogSurgeryForm;
    protected HtmlGenericControl Basic_mnt_05;
    #region Member
    /// <summary>
    /// Chooses the AJAX branch in Page_Load; an empty value means a normal page render.
    /// </summary>
    private string m_Action;
    /// <summary>
    /// Page size for loadJSon, kept as text and parsed with int.Parse in listJSon, so a non-numeric
    /// value throws there.
    /// </summary>
    private string m_Size;
    /// <summary>
    /// Zero-based page number for loadJSon, parsed the same way as m_Size.
    /// </summary>
    private string m_Index;
    /// <summary>
    /// Hospital filter for every list, detail, map and verify query, filled from the login's system
    /// type rather than from the request.
    /// </summary>
    private string m_HOSPITAL_ID;
    private string m_Doctor_ID;
    private string m_PATIENT_NAME;
    private string m_PATIENT_ID;
    /// <summary>
    /// Admission and discharge range bounds, passed as query values; empty bounds switch their
    /// filter off in strInnerSql.
    /// </summary>
    private string m_Date_of_AdmissionS;
    private string m_Date_of_AdmissionE;
    private string m_Date_of_DischargeS;
    private string m_Date_of_DischargeE;
    /// <summary>
    /// Record key in hospital@trans@operative form. Its default "@@" still splits into three empty
    /// parts, so the Length == 3 checks on it pass even when no key was sent.
    /// </summary>
    private string m_Value;
    /// <summary>
    /// ORDER BY text and column list that are pasted straight into SQL text in listJSon, so
    /// GetRequestValue limits their characters before use.
    /// </summary>
    private string m_KeyORDER;
    private string m_KeyCOLUMN;
    /// <summary>
    /// Column list derived from m_KeyCOLUMN by FilterL10nColumn and handed to the client grid
    /// through the page attributes.
    /// </summary>
    private string m_KeyGridColumn;
    /// <summary>
    /// Hides the base Profile property so callers get the typed DefaultProfile without casting.
    /// </summary>
    protected new DefaultProfile Profile
    {
        get { return (DefaultProfile)this.Context.Profile; }
    }

    protected new global_asax ApplicationInstance
    {
        get { return (global_asax)this.Context.ApplicationInstance; }
    }
    /// <summary>
    /// Shared helper used by the detail, map, save and verify-list lookups.
    /// </summary>
    Basic m_Basic = new Basic();
    #endregion

    /// <summary>取得網頁傳送過來的值</summary>
    private void GetRequestValue()
    {
        m_HOSPITAL_ID = UserInfo.GetCurrent().login_SysType;

        //Query Param
        m_Doctor_ID = GetQueryString<string>("qryDoctor_ID", "");
        m_PATIENT_NAME = GetQueryString<string>("qryPATIENT_NAME", "");
        m_PATIENT_ID = GetQueryString<string>("qryPATIENT_ID", "");
        m_Date_of_AdmissionS = GetQueryString<string>("qryDate_of_AdmissionS", "");
        m_Date_of_AdmissionE = GetQueryString<string>("qryDate_of_AdmissionE", "");
        m_Date_of_DischargeS = GetQueryString<string>("qryDate_of_DischargeS", "");
        m_Date_of_DischargeE = GetQueryString<string>("qryDate_of_DischargeE", "");
        m_KeyORDER = GetQueryString<string>("order", " order by [PATIENT_ID] ", true);
        // Only word characters, whitespace, square brackets and commas may pass. For example
        // "order by [PATIENT_NAME] desc" is kept, while anything with a quote, semicolon or
        // parenthesis falls back to the default order.
        if (!Regex.IsMatch(m_KeyORDER ?? "", @"^[\w\s\[\],]*$")) m_KeyORDER = " order by [PATIENT_ID] ";
        m_KeyCOLUMN = GetQueryString<string>("column", "[PATIENT_ID],[PATIENT_NAME],[Trans_ID],[GENDER],[Doctor],[SGY_SURGERYNAME],[Date_of_Admission],[Date_of_Discharge],[Function]", true);
        // Same character rule as the order clause. A rejected list falls back to the full default
        // column set, whose names are all aliases produced by strInnerSql.
        if (!Regex.IsMatch(m_KeyCOLUMN ?? "", @"^[\w\s\[\],]*$")) m_KeyCOLUMN = "[PATIENT_ID],[PATIENT_NAME],[Trans_ID],[GENDER],[Doctor],[SGY_SURGERYNAME],[Date_of_Admission],[Date_of_Discharge],[Function]";
        m_KeyGridColumn = FilterL10nColumn(m_KeyCOLUMN, "l10n_Basic_mnt_05");
        //Other Param
        m_Action = GetQueryString<string>("action", "");
        m_Size = GetQueryString<string>("size", "");
        m_Index = GetQueryString<string>("index", "");
        // Defaults to "@@" so later Split('@') calls yield three elements instead of one.
        m_Value = GetQueryString<string>("value", "@@");
    }

    #region Event
    protected void Page_Load(object sender, EventArgs e)
    {
        // Must run before the switch, because every branch and the page setup read the fields it
        // fills.
        GetRequestValue();

        switch (m_Action)
        {
            case "loadJSon":
            case "countJSon":
                // Clear drops anything already buffered so the body holds only the payload.
                // Response.End then stops the request by raising ThreadAbortException, so AJAX
                // branches never reach the page setup below.
                Response.Clear();
                Response.Write(listJSon(m_Action, m_Size, m_Index));
                Response.End();
                break;
            case "qryDetail":
                Response.Clear();
                // The client receives the record JSON and the form-map HTML in one body, separated
                // by "|||".
                Response.Write(detailJSon(m_Value) + "|||" + GetMapHtml(m_Value));
                Response.End();
                break;
            case "doVerify":
                Response.Clear();
                Response.Write(doVerify());
                Response.End();
                break;
            case "doSave":
                Response.Clear();
                Response.Write(doSave());
                Response.End();
                break;
        }

        // Control sources are set only on the first GET; postbacks keep them through the page
        // state.
        if (!IsPostBack)
        {
            Basic_mnt_05.Attributes["url"] = GetPageUrl();
            Basic_mnt_05.Attributes["params"] = sParams();
            Basic_mnt_05.Attributes["column"] = this.m_KeyGridColumn;

            BuildControl ctrl = new BuildControl();
            // Hospital choice is shown but locked to the login's system type, matching the filter
            // the queries use.
            divHOSPITAL_ID.Attributes["source"] = ctrl.ArrayObjectFilter(ctrl.GetSysType());
            divHOSPITAL_ID.Attributes["value"] = UserInfo.GetCurrent().login_SysType;
            divHOSPITAL_ID.Disabled = true;

            // Word types PG and PR of the BSC word table feed the gender and race selects; the
            // list SQL maps GENDER through the same PG type.
            divGENDER.Attributes["source"] = ctrl.ArrayObjectFilter("l10n_Word_BSC", "BSC", "PG");
            divRACE_ID.Attributes["source"] = ctrl.ArrayObjectFilter("l10n_Word_BSC", "BSC", "PR");

            Basic basic = new Basic();
            // One doctor table feeds both the search filter and the detail select, so both show
            // the same choices.
            DataTable dtDoctor = basic.GetDoctorList(m_HOSPITAL_ID);
            qryDoctor_ID.Attributes["source"] = ctrl.ArrayObjectFilter(dtDoctor);
            qryDoctor_ID.Attributes["firstempty"] = "true";
            selectDoctor_ID.Attributes["source"] = ctrl.ArrayObjectFilter(dtDoctor);
            selectDoctor_ID.Attributes["firstempty"] = "true";

            DataTable dtSurgery = basic.GetSurgeryList(m_HOSPITAL_ID);
            selectSM_SURGERYID.Attributes["source"] = ctrl.ArrayObjectFilter(dtSurgery);
            selectSM_SURGERYID.Attributes["firstempty"] = "true";

            // Because of the "@@" default this branch also runs with no key, looking up a surgery
            // with empty transaction and operative values.
            if (m_Value.Split('@').Length == 3)
            {
                string strSurgeryID = basic.GetSurgeryID(m_HOSPITAL_ID, m_Value.Split('@')[1], m_Value.Split('@')[2]);
                DataTable dtSurgeryGroup = new DataTable();
                // GetSurgeryColumns fills the group table through the ref argument and returns the
                // content table; both go to the dialog as JSON.
                DataTable dtSurgeryContent = basic.GetSurgeryColumns(strSurgeryID, ref dtSurgeryGroup);

                dialogSurgeryForm.Attributes["menu"] = dtSurgeryGroup.ConvDtToJSon(false);
                dialogSurgeryForm.Attributes["content"] = dtSurgeryContent.ConvDtToJSon(false);
            }

            // Detail fields are shown read-only; the page only displays patient and admission
            // data.
            txtPATIENT_ID.Disabled = true;
            txtPATIENT_NAME.Disabled = true;
            txtMedical_Record_Number.Disabled = true;
            txtTEL.Disabled = true;
            txtTEL1.Disabled = true;
            txtTEL2.Disabled = true;
            txtADDR.Disabled = true;
            divGENDER.Disabled = true;
            txtBIRTH_DATE.Disabled = true;
            divRACE_ID.Disabled = true;
            txtTrans_ID.Disabled = true;
            txtOperative_No.Disabled = true;
            selectDoctor_ID.Disabled = true;
            selectSM_SURGERYID.Disabled = true;
            txtDate_of_Admission.Disabled = true;
            txtDate_of_Discharge.Disabled = true;
        }
    }
    #endregion

    /// <summary>
    /// Returns one page of list rows as JSON for loadJSon, or the total matching row count for
    /// countJSon; an unknown action returns "".
    /// </summary>
    private string listJSon(string sAction, string sSize, string sIndex)
    {
        string strReturn = "";
        // The ODBC connection binds '?' placeholders by position, so parameter order must match
        // placeholder order.
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Master));
        int iBegin;
        switch (sAction)
        {
            case "loadJSon":
                // Worked example: size 20, index 2 gives iBegin 40, so the where clause keeps
                // ROWNUM 41 up to but not including 61, which is rows 41 to 60.
                iBegin = (int.Parse(sSize) * int.Parse(sIndex));

                //使用欄位(m_KeyCOLUMN)查詢
                StringBuilder sSqlL = new StringBuilder();
                DBParams lParams = new DBParams();
                // The inner query yields every match, the middle one numbers rows in m_KeyORDER
                // order, and the outer one keeps the requested window with only ROWNUM and the
                // m_KeyCOLUMN columns. Any name in m_KeyCOLUMN or m_KeyORDER must exist among the
                // inner aliases or the query fails.
                sSqlL.Append(" select ROWNUM," + m_KeyCOLUMN + " from (");
                sSqlL.Append(" \tselect  ");
                sSqlL.Append(" \tROW_NUMBER() over (" + m_KeyORDER + ") as ROWNUM,*  ");
                sSqlL.Append(" \tfrom(");
                // strInnerSql adds its 17 filter parameters first, so the two ROWNUM parameters
                // must be added after it, lower bound then upper bound.
                sSqlL.Append(strInnerSql(sAction, ref lParams));
                sSqlL.Append(" \t) as LoadJSon_Inner");
                sSqlL.Append(" ) as LoadJSon_Outer");
                sSqlL.Append(" where ROWNUM>=? ");
                sSqlL.Append(" and ROWNUM<?");
                lParams.Add(new DBParam("@ROWNUM", iBegin + 1));
                lParams.Add(new DBParam("@ROWNUM", iBegin + 1 + int.Parse(sSize)));

                DataTable dtListJSon = new DataTable();
                // On failure the body is the noDataFound token, or the database exception message
                // when there is one, in place of JSON.
                if (!db.Query(ref dtListJSon, sSqlL.ToString(), lParams.ToArray()))
                {
                    strReturn = "{l10n_Common.noDataFound}";
                    if (db.Exception != null) strReturn = db.Exception.Message;
                    break;
                }
                strReturn = BaseClass.Convert.ConvDtToJSon(dtListJSon);
                break;
            case "countJSon":
                // Counts over the same filtered inner query; QueryFld returns "0" when it gets no
                // value.
                StringBuilder sSqlC = new StringBuilder();
                DBParams cParams = new DBParams();
                sSqlC.Append(" select ");
                sSqlC.Append(" count(*)");
                sSqlC.Append(" from (");
                sSqlC.Append(strInnerSql(sAction, ref cParams));
                sSqlC.Append(" ) as CountJSon");
                strReturn = db.QueryFld(sSqlC.ToString(), cParams.ToArray(), "0");
                break;
        }
        return strReturn;
    }

    /// <summary>
    /// Builds the shared SELECT body and appends, through ref, the parameters for its placeholders.
    /// loadJSon gets the display columns and countJSon only Trans_ID.
    /// </summary>
    private string strInnerSql(string sAction, ref DBParams aParams)
    {
        StringBuilder sSql = new StringBuilder();
        switch (sAction)
        {
            case "loadJSon":
                //使用欄位(m_KeyCOLUMN)查詢
                sSql.Append(@" 
                select
                concat('{l10n_Common.edit}', '|||', concat(R.Hospital_ID,'@',Trans_ID,'@',SM_OPERATIVENO)) as [Function] 
                , P.PATIENT_ID
                , PATIENT_NAME
                , (select WD_NAME from BSC_WORD where WD_TYPE='PG' and WD_CODE=GENDER) as GENDER
                , Trans_ID
                , (select Doctor_Name from Doctor D where D.Doctor_ID=R.Doctor_ID) as Doctor
                , SGY_SURGERYNAME
                , convert(varchar(20),Date_of_Admission,111) as Date_of_Admission
                , convert(varchar(20),Date_of_Discharge,111) as Date_of_Discharge
                ");
                break;
            case "countJSon":
                sSql.Append(@" 
                select 
                Trans_ID
                ");
                break;
        }
        // Each optional filter is written as (?='' or ...), so an empty query value turns that
        // filter off instead of matching only empty columns.
        sSql.Append(@"
        from Patient P inner join Seek_Medical_Advice_Record R on R.Hospital_ID=P.HOSPITAL_ID and R.Patient_ID=P.PATIENT_ID
        left join BSC_SURGERY S on S.SGY_HOSPITALID=R.Hospital_ID and S.SGY_SURGERYID=R.SM_SURGERYID
        where R.HOSPITAL_ID=?
		and (?='' or R.Doctor_ID=?)
		and (?='' or R.Date_of_Admission between ? and ? or ? between R.Date_of_Admission and R.Date_of_Admission or ? between R.Date_of_Admission and R.Date_of_Admission)
		and (?='' or R.Date_of_Discharge between ? and ? or ? between R.Date_of_Discharge and R.Date_of_Discharge or ? between R.Date_of_Discharge and R.Date_of_Discharge)
        and (?='' or P.PATIENT_ID=?)
        and (?='' or P.PATIENT_NAME=?)
        ");
        // Seventeen parameters for seventeen placeholders, added in placeholder order: hospital,
        // two doctor, five admission, five discharge, two patient ID, two patient name. Adding or
        // reordering a filter must keep this list in step.
        aParams.Add(new DBParam("@HOSPITAL_ID", m_HOSPITAL_ID));
        aParams.Add(new DBParam("@R.Doctor_ID", m_Doctor_ID));
        aParams.Add(new DBParam("@R.Doctor_ID", m_Doctor_ID));
        // The first admission parameter is start and end joined, so the admission filter is
        // skipped only when both bounds are empty; the discharge filter below works the same way.
        aParams.Add(new DBParam("@Date_of_Admission", m_Date_of_AdmissionS + m_Date_of_AdmissionE));
        aParams.Add(new DBParam("@Date_of_AdmissionS", m_Date_of_AdmissionS));
        aParams.Add(new DBParam("@Date_of_AdmissionE", m_Date_of_AdmissionE));
        aParams.Add(new DBParam("@Date_of_AdmissionS", m_Date_of_AdmissionS));
        aParams.Add(new DBParam("@Date_of_AdmissionE", m_Date_of_AdmissionE));
        aParams.Add(new DBParam("@Date_of_Discharge", m_Date_of_DischargeS + m_Date_of_DischargeE));
        aParams.Add(new DBParam("@Date_of_DischargeS", m_Date_of_DischargeS));
        aParams.Add(new DBParam("@Date_of_DischargeE", m_Date_of_DischargeE));
        aParams.Add(new DBParam("@Date_of_DischargeS", m_Date_of_DischargeS));
        aParams.Add(new DBParam("@Date_of_DischargeE", m_Date_of_DischargeE));
        aParams.Add(new DBParam("@R.PATIENT_ID", m_PATIENT_ID));
        aParams.Add(new DBParam("@R.PATIENT_ID", m_PATIENT_ID));
        aParams.Add(new DBParam("@R.PATIENT_NAME", m_PATIENT_NAME));
        aParams.Add(new DBParam("@R.PATIENT_NAME", m_PATIENT_NAME));
        return sSql.ToString();
    }

    /// <summary>
    /// Builds a small JSON object carrying the URL-encoded column list and order clause for the
    /// client grid.
    /// </summary>
    private string sParams()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("{");
        sb.Append("\"column\": \"" + UrlEncode(m_KeyCOLUMN) + "\",");
        sb.Append("\"order\": \"" + UrlEncode(m_KeyORDER) + "\"");
        sb.Append("}");
        return sb.ToString();
    }

    /// <summary>
    /// Returns the admission and form values of one record as JSON. The result is "" when the key
    /// does not split into three parts.
    /// </summary>
    private string detailJSon(string sValue)
    {
        string strReturn = "";
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Master));
        DataTable dt = new DataTable();

        if (sValue.Split('@').Length == 3)
        {
            StringBuilder sbSql = new StringBuilder();
            // GetSurgerySql returns finished SQL with the values embedded as quoted literals, so
            // Query runs without parameters.
            sbSql.Append(GetSurgerySql(m_HOSPITAL_ID, sValue.Split('@')[1], sValue.Split('@')[2]));
            if (!db.Query(ref dt, sbSql.ToString()))
            {
                strReturn = "{l10n_Common.noDataFound}";
                if (db.Exception != null) strReturn = db.Exception.Message;
            }
            else
            {
                //form authorize: check if tableName in authorize list.         
                dt.Columns.Add("CP_VERIFY");
                dt.Rows[0]["CP_VERIFY"] = m_Basic.GetVerifyTables(m_HOSPITAL_ID, m_Value.Split('@')[1], m_Value.Split('@')[2]);

                strReturn = dt.ConvDtToJSon();
            }
        }
        return strReturn;
    }

    /// <summary>
    /// Writes every editable form of one record in a single transaction and returns a success or
    /// error message object.
    /// </summary>
    private string doSave()
    {
        // The posted surgery select picks which form columns are saved.
        string strSurgeryGroup = GetQueryString<string>("selectSM_SURGERYID", "");
        // This path uses a SqlClient connection, whose parameters bind by name, so the @ names in
        // the batch must match the DBParam names exactly.
        DB db = DB.CreateDB(ProjSettings.GetSqlClientConnSettings(ProjSettings.DsnKinds.Master));
        StringBuilder sbSql = new StringBuilder();
        DBParams dbParams = new DBParams();
        try
        {
            DataTable dtColumns = new DataTable();
            // dtColumns, filled through ref, drives one pass per form table; dtVisible, the return
            // value, supplies the editable columns for that table.
            DataTable dtVisible = m_Basic.GetSurgeryColumns(strSurgeryGroup, ref dtColumns);

            #region 資料表欄位
            //取得不能編輯的table，即不儲存
            string sEdit = GetQueryString("hidKEY", "@@");
            // hidKEY carries the record key; its "@@" default splits into three empty parts.
            string unEdit = m_Basic.GetVerifyTables(m_HOSPITAL_ID, sEdit.Split('@')[1], sEdit.Split('@')[2]);
            //建立table T/insert set欄位
            List<string> column = new List<string>();
            List<string> columnDef = new List<string>();
            //declare欄位
            List<string> declared = new List<string>();
            sbSql.Append("declare @count int");

            foreach (DataRow drColumn in dtColumns.Rows)
            {
                // Wrapping both sides in commas keeps names whole. With unEdit "SGY_A,SGY_B",
                // ",SGY_A,SGY_B," contains ",SGY_A," but not a prefix match such as ",SGY_AB,".
                if (("," + unEdit + ",").Contains("," + drColumn["CP_TABLENAME"] + ","))
                {
                    //不編輯also不儲存
                    continue;
                }
                else
                {
                    // Narrows dtVisible to this table's rows, so each form's columns go into its
                    // own statement.
                    dtVisible.DefaultView.RowFilter = "CP_TABLENAME='" + drColumn["CP_TABLENAME"] + "'";
                    if (dtVisible.DefaultView.Count > 0)
                    {
                        foreach (DataRowView drvColumn in dtVisible.DefaultView)
                        {
                            // For table T and column C the key is "T_C". It names the SQL
                            // parameter @T_C and the form field divT_C or txtT_C.
                            string sKey = drvColumn["CP_TABLENAME"] + "_" + drvColumn["CP_COLUMNNAME"];
                            column.Add(drvColumn["CP_COLUMNNAME"].ToString());
                            //form isRef
                            if (System.Convert.ToBoolean(drvColumn["CP_COLUMNISREF"]))
                            {
                                //form isOther
                                if (drvColumn["CP_OTHER"].ToString().ToUpper() == "Y")
                                {
                                    columnDef.Add(drvColumn["CP_COLUMNNAME"].ToString() + "=isnull((select WD_CODE from BSC_WORD where WD_TYPE='" + drvColumn["CP_COLUMNREFCODE"] + "' and WD_CODE=@" + sKey + "),@" + sKey + ")");
                                }
                                else
                                {
                                    columnDef.Add(drvColumn["CP_COLUMNNAME"].ToString() + "=(select WD_CODE from BSC_WORD where WD_TYPE='" + drvColumn["CP_COLUMNREFCODE"] + "' and WD_CODE=@" + sKey + ")");
                                }
                            }
                            else
                            {
                                columnDef.Add(drvColumn["CP_COLUMNNAME"].ToString() + "=@" + sKey + "");
                            }
                            //form parameter value
                            object objValue = new object();
                            // Type "0" reads the div field and "2" reads the txt field; a missing
                            // field becomes DBNull.Value.
                            switch (drvColumn["CP_TYPE"].ToString())
                            {
                                case "0"://DropDownList
                                    objValue = GetQueryString<object>("div" + sKey, DBNull.Value);
                                    break;
                                case "2"://TextBox
                                    objValue = GetQueryString<object>("txt" + sKey, DBNull.Value);
                                    break;
                                default:
                                    break;
                            }
                            dbParams.Add(new DBParam("@" + sKey, objValue));
                            declared.Add("declare @" + sKey + " " + drvColumn["SYS_COLTYPE"] + "='" + objValue + "'");
                        }
                        //SQL

                        bool isOp = drColumn["CP_SURGERYGROUP"].ToString().ToLower() == "preoperative" ? false : true;
                        string sTableName = drColumn["CP_TABLENAME"].ToString();
                        switch (sTableName)
                        {
                            case "Postoperative":
                            case "Mortality":
                            case "Discharge":
                            case "Readmission":
                            case "Postoperative_Examine":
                                isOp = false;
                                break;
                        }
                        // Upserts one form: {0} is the table, {1} adds Operative_No to the key
                        // when needed, {2}/{3} add it to the insert, {4}/{5} give the columns and
                        // raw parameters, and {6} gives the update assignments. Entry fields are
                        // written only on insert; verify fields are written on both.
                        sbSql.Append(string.Format(@"
                    set @count= (select count(*) from {0}
				        where Hospital_ID=@Hospital_ID and Trans_ID=@Trans_ID {1})
                    if @count=0
			        begin
				        insert into {0} (
                        Hospital_ID, Trans_ID {2}
				        , Entry_ID, Entry_Date, Verify_ID, Verify_Date
				        {4}
				        ) values (
                        @Hospital_ID, @Trans_ID {3}
				        , @Entry_ID, @Entry_Date, @Verify_ID, @Verify_Date
				        {5}
				        )
			        end
			        else
			        begin
				        update {0} set
				        Verify_ID=@Verify_ID, Verify_Date=@Verify_Date
				        {6}
				        where Hospital_ID=@Hospital_ID and Trans_ID=@Trans_ID {1}
			        end;"
            , "SGY_" + sTableName
            , isOp ? " and Operative_No=@Operative_No" : ""
            , isOp ? ", Operative_No" : ""
            , isOp ? ", @Operative_No" : ""
            , column.Count > 0 ? ", " + string.Join(", ", column.ToArray()) : ""
            , column.Count > 0 ? ", @" + sTableName + "_" + string.Join(", @" + sTableName + "_", column.ToArray()) : ""
            , columnDef.Count > 0 ? ", " + string.Join(", ", columnDef.ToArray()) : ""));

                        // Fresh lists per table keep one form's columns out of the next form's
                        // statement.
                        column = new List<string>();
                        columnDef = new List<string>();
                    }
                }
            }
            #endregion

            #region 基本欄位
            // Parameters shared by every statement are added once, after the loop; binding by name
            // makes their position irrelevant.
            dbParams.Add(new DBParam("@Hospital_ID", m_HOSPITAL_ID));
            dbParams.Add(new DBParam("@Trans_ID", sEdit.Split('@')[1]));
            dbParams.Add(new DBParam("@Operative_No", sEdit.Split('@')[2]));

            dbParams.Add(new DBParam("@Entry_ID", UserInfo.GetCurrent().login_UserId));
            dbParams.Add(new DBParam("@Entry_Date", GetSysDateTime()));
            dbParams.Add(new DBParam("@Verify_ID", UserInfo.GetCurrent().login_UserId));
            dbParams.Add(new DBParam("@Verify_Date", GetSysDateTime()));

            declared.Add("declare @Hospital_ID varchar(10)='" + sEdit.Split('@')[0] + "'");
            declared.Add("declare @Trans_ID varchar(12)='" + sEdit.Split('@')[1] + "'");
            declared.Add("declare @Operative_No int='" + sEdit.Split('@')[2] + "'");
            declared.Add("declare @Entry_ID varchar(20)='" + UserInfo.GetCurrent().login_UserId + "'");
            declared.Add("declare @Entry_Date datetime='" + GetSysDateTime() + "'");
            declared.Add("declare @Verify_ID varchar(20)='" + UserInfo.GetCurrent().login_UserId + "'");
            declared.Add("declare @Verify_Date datetime='" + GetSysDateTime() + "'");
            #endregion

            // All table statements run as one batch in one transaction. A database error is
            // rethrown so the catch rolls everything back.
            db.BeginTrans();
            if (!db.ExecuteSQL(sbSql.ToString(), dbParams.ToArray()))
            {
                if (db.Exception != null) throw new Exception(db.Exception.Message);
            }
            db.CommitTrans();

            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Success, "@l10n_Common.saveSuccess@");
        }
        catch (Exception ex)
        {
            db.RollbackTrans();
            WriteErrorLog(ex);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.saveFailed@" + "<br/>" + ex.Message);
        }
    }

    private DataRow GetDetailData(ref DataTable dtColumns)
    {
        try
        {
            string sEdit = GetQueryString("hidKEY", "");
            string unEdit = "";
            //取得不能編輯的table，即不儲存
            if (sEdit.Split('@').Length == 3)
            {
                unEdit = m_Basic.GetVerifyTables(sEdit.Split('@')[0], sEdit.Split('@')[1], sEdit.Split('@')[2]);
            }

            DataTable dt = new DataTable();
            DataRow dr;
            dt.Columns.Add("hidKEY");
            foreach (DataRow drColumn in dtColumns.Select())
            {
                if (("," + unEdit + ",").Contains("," + drColumn["CP_TABLENAME"] + ","))
                {
                    //不儲存
                    dtColumns.Rows.Remove(drColumn);
                }
                else
                {
                    string sKey = drColumn["CP_TABLENAME"] + "|" + drColumn["CP_COLUMNNAME"];
                    switch (drColumn["CP_TYPE"].ToString())
                    {
                        case "0"://DropDownList
                            dt.Columns.Add("div" + sKey);
                            break;
                        case "2"://TextBox
                            dt.Columns.Add("txt" + sKey);
                            break;
                        default:
                            continue;
                    }
                }
            }

            dr = dt.NewRow();
            foreach (DataColumn dc in dt.Columns)
            {
                dr[dc.ColumnName] = GetQueryString<string>(dc.ColumnName.Replace("|", "_"), "");
            }
            dt.Rows.Add(dr);

            return dr;
        }
        catch (System.Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Sets or clears the verified flag of one form table for a record, inserting the BSC_VERIFY
    /// row when none exists.
    /// </summary>
    private string doVerify()
    {
        string sKEY = GetQueryString("vkey", "");
        string status = GetQueryString("status", "");

        DB db = DB.CreateDB(ProjSettings.GetSqlClientConnSettings(ProjSettings.DsnKinds.Master));
        try
        {
            // Expects hospital@trans@operative@table, the shape of the hidden values GetMapHtml
            // writes for each form row.
            if (sKEY.Split('@').Length == 4)
            {
                string sSql = @"
            declare @count int
            set @count= (select count(*) from BSC_VERIFY
				where VR_HOSPITALID=@VR_HOSPITALID
				and VR_TRANSID=@VR_TRANSID
				and VR_OPERATIVENO=@VR_OPERATIVENO
				and VR_TABLENAME=@VR_TABLENAME)
            if @count=0
			begin
				insert into BSC_VERIFY (
				VR_HOSPITALID, VR_TRANSID, VR_OPERATIVENO, VR_TABLENAME, VR_ISVERIFIED
				, VR_UPDDATE, VR_UPDUSER
				) values (
				@VR_HOSPITALID, @VR_TRANSID, @VR_OPERATIVENO, @VR_TABLENAME, @VR_ISVERIFIED
				, @VR_UPDDATE, @VR_UPDUSER
				)
			end
			else
			begin
				update BSC_VERIFY set
				VR_ISVERIFIED=@VR_ISVERIFIED, VR_UPDDATE=@VR_UPDDATE, VR_UPDUSER=@VR_UPDUSER
				where VR_HOSPITALID=@VR_HOSPITALID
				and VR_TRANSID=@VR_TRANSID
				and VR_OPERATIVENO=@VR_OPERATIVENO
				and VR_TABLENAME=@VR_TABLENAME
			end";

                DBParams dbParams = new DBParams();
                // Hospital comes from the login, not from the first part of the key.
                dbParams.Add(new DBParam("@VR_HOSPITALID", m_HOSPITAL_ID));
                dbParams.Add(new DBParam("@VR_TRANSID", sKEY.Split('@')[1]));
                dbParams.Add(new DBParam("@VR_OPERATIVENO", sKEY.Split('@')[2]));
                dbParams.Add(new DBParam("@VR_TABLENAME", "SGY_" + sKEY.Split('@')[3]));
                // The posted status is stored as given in VR_ISVERIFIED.
                dbParams.Add(new DBParam("@VR_ISVERIFIED", status));
                dbParams.Add(new DBParam("@VR_UPDDATE", GetSysDateTime()));
                dbParams.Add(new DBParam("@VR_UPDUSER", UserInfo.GetCurrent().login_UserId));

                if (!db.ExecuteSQL(sSql, dbParams.ToArray()))
                {
                    if (db.Exception != null) throw new Exception(db.Exception.Message);
                }
            }

            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Success, "@l10n_Common.updateSuccess@");
        }
        catch (System.Exception ex)
        {
            WriteErrorLog(ex);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.updateFailed@" + "<br/>" + ex.Message);
        }
    }

    /// <summary>
    /// Builds the HTML table of surgery forms for one record, with verify and unverify buttons and
    /// a hidden key per row, plus a hidden list of comparison IDs.
    /// </summary>
    private string GetMapHtml(string sValue)
    {
        StringBuilder sb = new StringBuilder();
        DataTable dtCID = new DataTable();
        sb.Append(@"
        <table class='GridView' style='table-layout:fixed'>
        <colgroup>
	        <col style='width: 10%' />
	        <col style='width: 20%' />
	        <col style='width: 70%' />
        </colgroup>
        <tr>
            <th class='Index'>No.</th>
            <th class='Center'>Function</th>
            <th>Form Name</th>
        </tr>");

        if (sValue.Split('@').Length == 3)
        {
            string strSurgeryID = m_Basic.GetSurgeryID(m_HOSPITAL_ID, sValue.Split('@')[1], sValue.Split('@')[2]);
            DataTable DtDisplay = new DataTable();
            dtCID = m_Basic.GetSurgeryColumns(strSurgeryID, ref DtDisplay);
            // Tables already verified for this record; rows naming one are flagged "Y" below.
            string[] tableNames = m_Basic.GetVerifyTables(m_HOSPITAL_ID, sValue.Split('@')[1], sValue.Split('@')[2]).Split(',');
            #region 檢查是否已驗證
            DtDisplay.Columns.Add("CP_ISVERIFIED");
            foreach (DataRow dr in DtDisplay.Rows)
            {
                // Comma wrapping matches whole table names only, the same way as in doSave.
                if (("," + String.Join(",", tableNames) + ",").Contains("," + dr["CP_TABLENAME"] + ","))
                {
                    dr["CP_ISVERIFIED"] = "Y";
                }
            }
            #endregion

            bool btnVerify = false;
            bool btnUnverify = false;
            #region admin管理者，可以驗證
            // admin and root users get both buttons. Other users get only the verify button, and
            // only when the second comma field of their competence string is "V".
            bool isAdmin = UserInfo.InAuthorityGroup("admin") || UserInfo.InAuthorityGroup("root");
            if (isAdmin)
            {
                btnVerify = true;
                btnUnverify = true;
            }
            #endregion

            #region 角色權限
            if (!isAdmin)
            {
                string[] Competence = m_Basic.GetCompetence(UserInfo.GetCurrent().login_Authority).Split(',');
                if (Competence[1].ToUpper() == "V")
                {
                    btnVerify = true;
                }
            }
            #endregion

            for (int iR = 0; iR < DtDisplay.Rows.Count; iR++)
            {
                sb.Append("<tr class='" + DtDisplay.Rows[iR]["CP_SURGERYGROUP"] + "'>");
                sb.Append(" <td class='Index'>" + (iR + 1) + "</td>");
                // For verified rows the verify button carries "hide" and the unverify button does
                // not, and the reverse for other rows. The hidden input appends the table name to
                // m_Value to make the four-part key.
                sb.Append(" <td class='Center'>" + (btnVerify ? "<input type='button' class='btnVerify " + (DtDisplay.Rows[iR]["CP_ISVERIFIED"].Equals("Y") ? "hide" : "") + "' l10n='{l10n_Basic_mnt_05.btnVerify}' />" : "") + (btnUnverify ? "<input type='button' class='btnUnverify " + (DtDisplay.Rows[iR]["CP_ISVERIFIED"].Equals("Y") ? "" : "hide") + "' l10n='{l10n_Basic_mnt_05.btnUnverify}' />" : "") + "<input type='hidden' id='hid" + DtDisplay.Rows[iR]["CP_TABLENAME"] + "' value='" + m_Value + "@" + DtDisplay.Rows[iR]["CP_TABLENAME"] + "' /></td>");
                // Underscores in the table name become spaces for the displayed form name.
                sb.Append(" <td>" + DtDisplay.Rows[iR]["CP_TABLENAME"].ToString().Replace("_", " ") + "</td>");
                sb.Append("</tr>");
            }
        }
        else
        {
            sb.Append("<tr><td colspan='3'><span l10n='{l10n_Common.noDataFound}'></span></td></tr>");
        }
        sb.Append("</table>");
        // Lists the comparison IDs of the form columns; the list is empty when the key is not
        // three parts, because dtCID stays empty.
        sb.Append("<input type='hidden' id='hidCP_CID' value='" + string.Join(",", Array.ConvertAll<DataRow, string>(dtCID.Select(), dr => dr["CP_COMPARISONID"].ToString())) + "'>");
        return sb.ToString();
    }

    /// <summary>
    /// Builds one SELECT for the admission, patient and every form column of a record, with all
    /// lookup values embedded as literals.
    /// </summary>
    private string GetSurgerySql(string strHospitalID, string strTransID, string strOperativeNo)
    {
        string rtn = "";
        DB db = DB.CreateDB(ProjSettings.GetSqlClientConnSettings(ProjSettings.DsnKinds.Master));
        DataTable dt = new DataTable();
        try
        {
            StringBuilder sbSql;
            string strSurgeryID = m_Basic.GetSurgeryID(strHospitalID, strTransID, strOperativeNo);
            dt = m_Basic.GetSurgeryColumns(strSurgeryID);

            string sLeftJoin = "";
            List<string> columns = new List<string>();
            string sTableName = "";
            foreach (DataRow dr in dt.Rows)
            {
                // The column table has one row per form column, so the Contains check adds each
                // form table's left join only once.
                if (!sLeftJoin.Contains(" left join " + dr["CP_TABLENAME"] + " on "))
                {
                    //operative-level forms as doSave has them
                    bool isOp = dr["CP_SURGERYGROUP"].ToString().ToLower() != "preoperative" && Array.IndexOf(new string[] { "SGY_Postoperative", "SGY_Mortality", "SGY_Discharge", "SGY_Readmission", "SGY_Postoperative_Examine" }, dr["CP_TABLENAME"].ToString()) < 0;
                    sLeftJoin += "\r\n left join " + dr["CP_TABLENAME"] + " on " + dr["CP_TABLENAME"] + ".TRANS_ID=R.Trans_ID and " + dr["CP_TABLENAME"] + ".Hospital_ID=R.Hospital_ID" + (isOp ? " and " + dr["CP_TABLENAME"] + ".Operative_No=R.SM_OPERATIVENO" : "");
                }
                // Drops the "SGY_" prefix for the alias: table SGY_X with column Y gives [X_Y]. A
                // table name shorter than four characters makes Substring throw.
                sTableName = dr["CP_TABLENAME"].ToString().Substring("SGY_".Length);
                columns.Add(dr["CP_TABLENAME"] + "." + dr["CP_COLUMNNAME"] + " as [" + sTableName + "_" + dr["CP_COLUMNNAME"] + "]");
            }

            sbSql = new StringBuilder();
            // {0} adds the form columns and {1} the joins. {2} to {4} are quoted literals with
            // single quotes doubled; an empty hospital literal matches every hospital.
            sbSql.Append(string.Format(@"
            select
			--匯出時的基本欄位
            --(select HPT_HOSPITALNAME from BSC_HOSPITAL where HPT_HOSPITALID=R.Hospital_ID) as [Hospital]
            --, P.PATIENT_ID as [Patient ID]
            --, P.PATIENT_NAME as[Patient Name]
            --, (select WD_NAME from BSC_WORD where WD_TYPE='PG' and WD_CODE=GENDER) as [Gender]
            --, R.Trans_ID as [Trans ID]
            --, (select Doctor_Name from Doctor D where D.Doctor_ID=R.Doctor_ID) as [Doctor]
            --, (select SGY_SURGERYNAME from BSC_SURGERY where SGY_SURGERYID=R.SM_SURGERYID) as [Surgery Name]
            --, R.Date_of_Admission as [Date of Admission]
            --, R.Date_of_Discharge as [Date of Discharge]
            concat(R.Hospital_ID,'@',R.Trans_ID,'@',R.SM_OPERATIVENO) as [KEY]
			, R.Trans_ID, SM_OPERATIVENO, SM_SURGERYID, Doctor_ID
            , convert(varchar(20),Date_of_Admission,111) as Date_of_Admission
            , convert(varchar(20),Date_of_Discharge,111) as Date_of_Discharge
            , convert(varchar(20),BIRTH_DATE,111) as BIRTH_DATE
            , P.PATIENT_ID, PATIENT_NAME, Medical_Record_Number, TEL, TEL1
            , TEL2, ADDR, GENDER, RACE_OTHER as RACE_ID
            , SM_OPERATIVENO as Operative_No --防止填寫先帶入值
            , SM_OPERATIVENO as ICU_VISTS_ICU_No --預設與Operative_No相同
            , SM_OPERATIVENO as Preoperative_Examine_Examine_No --預設與Operative_No相同
            , SM_OPERATIVENO as Postoperative_Examine_Examine_No --預設與Operative_No相同
            {0}
            from Seek_Medical_Advice_Record R left join Patient P on P.HOSPITAL_ID=R.Hospital_ID and P.PATIENT_ID=R.Patient_ID
            {1}
            where ({2}='' or R.Hospital_ID={2}) and R.Trans_ID={3}
            and (R.SM_OPERATIVENO={4})
            order by R.Patient_ID",
            columns.Count > 0 ? "\r\n," + string.Join("\r\n, ", columns.ToArray()) : "",
            sLeftJoin == "" ? "" : sLeftJoin,
            "'" + (strHospitalID ?? "").Replace("'", "''") + "'",
            "'" + (strTransID ?? "").Replace("'", "''") + "'",
            "'" + (strOperativeNo ?? "").Replace("'", "''") + "'"
            ));

            rtn = sbSql.ToString();
        }
        catch (System.Exception)
        {
            throw;
        }
        return rtn;
    }
}
