<%@ Page Language="C#" AutoEventWireup="true" Inherits="Modules_Basic_mnt_Basic_mnt_05" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>{l10n_Basic_mnt_05.title}</title>
    <style>
        label { display: inline-block; width: 150px; }
        .field { display: inline-block; width: 380px; }
        .GridView td, .GridView th { border: 1px solid #bbb; padding: 3px; }
        .hide { display: none; }
        .Error { color: #b00; }
    </style>
</head>
<body>
    <div id="Basic_mnt_05" runat="server">
        <h2>{l10n_Basic_mnt_05.title}</h2>
        <div id="divMsg"></div>
        <fieldset id="fsQuery">
            <legend>{l10n_Common.query}</legend>
            <span class="field"><label>{l10n_Basic_mnt_05.Doctor}</label><span id="qryDoctor_ID" runat="server"></span></span>
            <span class="field"><label>{l10n_Basic_mnt_05.PATIENT_ID}</label><input type="text" id="qryPATIENT_ID" /></span>
            <span class="field"><label>{l10n_Basic_mnt_05.PATIENT_NAME}</label><input type="text" id="qryPATIENT_NAME" /></span><br />
            <span class="field"><label>{l10n_Basic_mnt_05.Date_of_Admission}</label><input type="date" id="qryDate_of_AdmissionS" /> ~ <input type="date" id="qryDate_of_AdmissionE" /></span><br />
            <span class="field"><label>{l10n_Basic_mnt_05.Date_of_Discharge}</label><input type="date" id="qryDate_of_DischargeS" /> ~ <input type="date" id="qryDate_of_DischargeE" /></span><br />
            <span class="field"><label>{l10n_Common.pageSize}</label><input type="number" id="qrySize" value="10" min="1" /></span>
            <input type="button" id="btnQuery" l10n="{l10n_Common.query}" />
            <div id="divGrid"></div>
            <div id="divPager" class="hide">
                <input type="button" id="btnPrev" l10n="{l10n_Common.prev}" />
                <span id="spanPage"></span>
                <input type="button" id="btnNext" l10n="{l10n_Common.next}" />
            </div>
        </fieldset>
        <fieldset id="fsDetail" class="hide">
            <legend>{l10n_Basic_mnt_05.detail}</legend>
            <span class="field"><label>{l10n_Basic_mnt_05.HOSPITAL_ID}</label><span id="divHOSPITAL_ID" runat="server"></span></span>
            <span class="field"><label>{l10n_Basic_mnt_05.PATIENT_ID}</label><input type="text" id="txtPATIENT_ID" runat="server" /></span>
            <span class="field"><label>{l10n_Basic_mnt_05.PATIENT_NAME}</label><input type="text" id="txtPATIENT_NAME" runat="server" /></span><br />
            <span class="field"><label>{l10n_Basic_mnt_05.Medical_Record_Number}</label><input type="text" id="txtMedical_Record_Number" runat="server" /></span>
            <span class="field"><label>{l10n_Basic_mnt_05.GENDER}</label><span id="divGENDER" runat="server"></span></span>
            <span class="field"><label>{l10n_Basic_mnt_05.BIRTH_DATE}</label><input type="text" id="txtBIRTH_DATE" runat="server" /></span><br />
            <span class="field"><label>{l10n_Basic_mnt_05.RACE_ID}</label><span id="divRACE_ID" runat="server"></span></span>
            <span class="field"><label>{l10n_Basic_mnt_05.TEL}</label><input type="text" id="txtTEL" runat="server" /></span>
            <span class="field"><label>{l10n_Basic_mnt_05.TEL1}</label><input type="text" id="txtTEL1" runat="server" /></span><br />
            <span class="field"><label>{l10n_Basic_mnt_05.TEL2}</label><input type="text" id="txtTEL2" runat="server" /></span>
            <span class="field"><label>{l10n_Basic_mnt_05.ADDR}</label><input type="text" id="txtADDR" runat="server" /></span><br />
            <span class="field"><label>{l10n_Basic_mnt_05.Trans_ID}</label><input type="text" id="txtTrans_ID" runat="server" /></span>
            <span class="field"><label>{l10n_Basic_mnt_05.Operative_No}</label><input type="text" id="txtOperative_No" runat="server" /></span>
            <span class="field"><label>{l10n_Basic_mnt_05.Doctor}</label><span id="selectDoctor_ID" runat="server"></span></span><br />
            <span class="field"><label>{l10n_Basic_mnt_05.SGY_SURGERYNAME}</label><span id="selectSM_SURGERYID" runat="server"></span></span>
            <span class="field"><label>{l10n_Basic_mnt_05.Date_of_Admission}</label><input type="text" id="txtDate_of_Admission" runat="server" /></span>
            <span class="field"><label>{l10n_Basic_mnt_05.Date_of_Discharge}</label><input type="text" id="txtDate_of_Discharge" runat="server" /></span>
            <input type="hidden" id="hidHtml" runat="server" />
            <div id="divSurgeryMap" runat="server"></div>
            <div id="dialogSurgeryForm" runat="server"></div>
            <input type="button" id="btnSave" l10n="{l10n_Common.save}" />
        </fieldset>
    </div>
    <script src="../../Scripts/Proj.js"></script>
</body>
</html>
