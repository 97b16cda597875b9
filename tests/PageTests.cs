/*
 * Drives the surgery-record page over HTTP against the site that SiteFixture starts. Each test
 * signs in as a given user, hospital and authority group, so each client carries its own session.
 * GET calls check the rendered lists and form menu, the countJSon and loadJSon endpoints, and the
 * qryDetail record and forms map; POST calls check doVerify and doSave against the SQLite file.
 * Expected values come from the seeded data, in which an H001 admin counts three records and an
 * H002 admin two. All tests share one database, so rows one test writes, such as T002's verify row
 * or T003's saved forms, stay for the tests after it.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web;
using Xunit;

/// <summary>
/// Tests in the site collection share one SiteFixture and run one after another, not in parallel.
/// </summary>
[Collection("site")]
public class PageTests
{
    private const string Page = "Modules/Basic/mnt_Basic_mnt_05.aspx";
    private readonly SiteFixture m_Site;

    public PageTests(SiteFixture site)
    {
        m_Site = site;
    }

    /// <summary>
    /// The query is appended to the page path relative to the client's BaseAddress. GetStringAsync
    /// throws on a non-success status, so an error page fails the test here.
    /// </summary>
    private static string Get(HttpClient client, string query)
    {
        return client.GetStringAsync(Page + query).Result;
    }

    /// <summary>
    /// nameValues alternates name and value; an odd count makes nameValues[i + 1] throw, and a
    /// repeated name keeps its last value. The body is returned whatever the status code, so error
    /// JSON can be asserted.
    /// </summary>
    private static string Post(HttpClient client, params string[] nameValues)
    {
        Dictionary<string, string> form = new Dictionary<string, string>();
        for (int i = 0; i < nameValues.Length; i += 2) form[nameValues[i]] = nameValues[i + 1];
        return client.PostAsync(Page, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
    }

    [Fact]
    public void PageOpensWithListsAndTheRecordsFormDialog()
    {
        HttpClient client = m_Site.SignIn("u1", "H001", "admin");
        // The value key is Hospital_ID, Trans_ID and operative number joined by @. Attributes are
        // HTML-encoded, so decoding lets the JSON be matched with plain quotes.
        string html = HttpUtility.HtmlDecode(Get(client, "?value=H001@T001@1"));
        Assert.Contains("\"qryDoctor_ID\" source=\"[{\"value\":\"D01\",\"text\":\"Dr. Chen\"},{\"value\":\"D02\"", html);
        Assert.Contains("\"selectSM_SURGERYID\" source=\"[{\"value\":\"S01\",\"text\":\"Coronary Artery Bypass\"}]", html);
        Assert.Contains("\"divHOSPITAL_ID\" source=\"[{\"value\":\"H001\",\"text\":\"Central Hospital\"}]\" value=\"H001\"", html);
        // Label texts stay as {l10n_...} tokens in the page.
        Assert.Contains("\"divGENDER\" source=\"[{\"value\":\"F\",\"text\":\"{l10n_Word_BSC.Female}\"}", html);
        Assert.Contains("\"divRACE_ID\" source=\"[{\"value\":\"1\",\"text\":\"{l10n_Word_BSC.Asian}\"}", html);
        // The menu lists the distinct surgery-group and table pairs of the record's surgery, with
        // SGY_ removed.
        Assert.Contains("menu=\"[{\"CP_SURGERYGROUP\":\"Preoperative\",\"CP_TABLENAME\":\"Preoperative_Examine\"},{\"CP_SURGERYGROUP\":\"Operative\"", html);
        Assert.Contains("\"CP_TABLENAME\":\"Operation\",\"CP_COLUMNNAME\":\"Blood_Loss\",\"CP_TYPE\":2", html);
        // Without a value the page has no surgery to map, and the menu is an empty array.
        Assert.Contains("menu=\"[]\"", HttpUtility.HtmlDecode(Get(client, "")));
        // The script path is relative to Modules/Basic; fetching Scripts/Proj.js confirms it is
        // served.
        Assert.Contains("<script src=\"../../Scripts/Proj.js\">", html);
        Assert.Contains("function l10n", client.GetStringAsync("Scripts/Proj.js").Result);
    }

    [Fact]
    public void CountAndListFollowTheFiltersPagingAndOrder()
    {
        HttpClient client = m_Site.SignIn("u1", "H001", "admin");
        Assert.Equal("3", Get(client, "?action=countJSon"));
        Assert.Equal("2", Get(client, "?action=countJSon&qryDoctor_ID=D01"));
        Assert.Equal("1", Get(client, "?action=countJSon&qryPATIENT_ID=P002"));
        Assert.Equal("1", Get(client, "?action=countJSon&qryPATIENT_NAME=Chang%20Yu"));
        // Only two of the three H001 records fall in the February to March admission range.
        Assert.Equal("2", Get(client, "?action=countJSon&qryDate_of_AdmissionS=2026-02-01&qryDate_of_AdmissionE=2026-03-31"));
        Assert.Equal("1", Get(client, "?action=countJSon&qryDate_of_DischargeS=2026-01-20"));

        // index is a zero-based page number and size a page length, so size=2 and index=0 give
        // ROWNUM 1 and 2.
        string first = Get(client, "?action=loadJSon&size=2&index=0&qryDoctor_ID=D01");
        Assert.StartsWith("[{\"ROWNUM\":1,\"PATIENT_ID\":\"P001\",\"PATIENT_NAME\":\"Wang Da\",\"Trans_ID\":\"T001\",\"GENDER\":\"Male\",\"Doctor\":\"Dr. Chen\"", first);
        // Dates come as yyyy/MM/dd, and Function holds the label token, then |||, then the record
        // key.
        Assert.Contains("\"Date_of_Admission\":\"2026/01/05\",\"Date_of_Discharge\":\"2026/01/20\",\"Function\":\"{l10n_Common.edit}|||H001@T001@1\"}", first);
        Assert.Contains("\"PATIENT_ID\":\"P003\"", first);
        // Without the doctor filter there are three records, so page 1 of size 2 holds only ROWNUM
        // 3.
        string second = Get(client, "?action=loadJSon&size=2&index=1");
        Assert.StartsWith("[{\"ROWNUM\":3,\"PATIENT_ID\":\"P003\"", second);
        Assert.DoesNotContain("\"ROWNUM\":4", second);
        // column=[Trans_ID] limits the output to ROWNUM and Trans_ID. The order "order by
        // [PATIENT_ID] desc" puts P003, and so T003, first.
        Assert.Equal("[{\"ROWNUM\":1,\"Trans_ID\":\"T003\"}]", Get(client, "?action=loadJSon&size=1&index=0&column=%5BTrans_ID%5D&order=order%20by%20%5BPATIENT_ID%5D%20desc"));
        // a column or order outside the pattern falls back to the default
        Assert.StartsWith("[{\"ROWNUM\":1,\"PATIENT_ID\":\"P001\",\"PATIENT_NAME\"", Get(client, "?action=loadJSon&size=1&index=0&column=1;drop&order=x;y"));
        // A page past the data returns the noDataFound token, not an empty array.
        Assert.Equal("{l10n_Common.noDataFound}", Get(client, "?action=loadJSon&size=2&index=5"));

        // The session hospital scopes the count, so the H002 user sees two records.
        HttpClient other = m_Site.SignIn("u2", "H002", "admin");
        Assert.Equal("2", Get(other, "?action=countJSon"));
    }

    [Fact]
    public void DetailGivesTheRecordThenTheFormsMapByRights()
    {
        // The answer has two parts split on |||: the record JSON, then the HTML of the forms map.
        string[] admin = Get(m_Site.SignIn("u1", "H001", "admin"), "?action=qryDetail&value=H001@T001@1").Split("|||");
        Assert.StartsWith("[{\"KEY\":\"H001@T001@1\",\"Trans_ID\":\"T001\"", admin[0]);
        Assert.Contains("\"PATIENT_NAME\":\"Wang Da\"", admin[0]);
        // Form columns appear as Table_Column keys, null where no form row was saved.
        Assert.Contains("\"Operation_Blood_Loss\":null", admin[0]);
        Assert.DoesNotContain("H002@", admin[0]);
        // Each form's hidden input holds the key plus the table name, which is the vkey format
        // doVerify takes.
        Assert.Contains("<input type='hidden' id='hidOperation' value='H001@T001@1@Operation' />", admin[1]);
        // An empty class suffix shows a button and "hide" hides it; before any verify, admin sees
        // Verify and not Unverify.
        Assert.Contains("class='btnVerify '", admin[1]);
        Assert.Contains("class='btnUnverify hide'", admin[1]);

        // A doctor gets Verify but no Unverify; a nurse gets neither, yet still sees the forms.
        string doctor = Get(m_Site.SignIn("u2", "H001", "doctor"), "?action=qryDetail&value=H001@T001@1");
        Assert.Contains("btnVerify", doctor);
        Assert.DoesNotContain("btnUnverify", doctor);
        string nurse = Get(m_Site.SignIn("u3", "H001", "nurse"), "?action=qryDetail&value=H001@T001@1");
        Assert.DoesNotContain("btnVerify", nurse);
        Assert.Contains("Preoperative Examine", nurse);

        // An unknown Trans_ID still returns the ||| separator after the noDataFound token.
        Assert.StartsWith("{l10n_Common.noDataFound}|||", Get(m_Site.SignIn("u1", "H001", "admin"), "?action=qryDetail&value=H001@T404@1"));

        // another hospital's user sees only its own records; an operation only its own operative-level form rows
        HttpClient other = m_Site.SignIn("u4", "H002", "admin");
        // The hospital in the session overrides the one in the key, so H001@T002@1 finds nothing
        // for H002.
        Assert.StartsWith("{l10n_Common.noDataFound}|||", Get(other, "?action=qryDetail&value=H001@T002@1"));
        string second = Get(other, "?action=qryDetail&value=H002@T001@2");
        // Only operative number 2's form row may appear, so 150 must show and 500 must not.
        Assert.Contains("\"Operation_Blood_Loss\":150", second);
        Assert.DoesNotContain("\"Operation_Blood_Loss\":500", second);
    }

    [Fact]
    public void VerifyMarksOneFormAndUnverifyUndoesIt()
    {
        HttpClient client = m_Site.SignIn("u1", "H001", "admin");
        // vkey is the record key plus @ and the table name; status Y verifies. The message token
        // is wrapped in @.
        Assert.Equal("{\"kind\":\"Success\",\"msg\":\"@l10n_Common.updateSuccess@\"}", Post(client, "action", "doVerify", "vkey", "H001@T002@1@Operation", "status", "Y"));
        string detail = Get(client, "?action=qryDetail&value=H001@T002@1");
        // CP_VERIFY carries the comma list of verified tables.
        Assert.Contains("\"CP_VERIFY\":\"Operation\"", detail);
        Assert.Contains("class='btnUnverify ' l10n='{l10n_Basic_mnt_05.btnUnverify}' /><input type='hidden' id='hidOperation'", detail);

        Post(client, "action", "doVerify", "vkey", "H001@T002@1@Operation", "status", "N");
        Assert.Contains("\"CP_VERIFY\":\"\"", Get(client, "?action=qryDetail&value=H001@T002@1"));
        // Unverify keeps the single row, setting VR_ISVERIFIED to N and VR_UPDUSER to the
        // signed-in user; sqlite3 joins columns with |.
        Assert.Equal("1|N|u1", m_Site.Sql("select count(*), max(VR_ISVERIFIED), max(VR_UPDUSER) from BSC_VERIFY where VR_TRANSID='T002'"));

        // A vkey without a table name changes nothing: one row, still N.
        Post(client, "action", "doVerify", "vkey", "H001@T002@1", "status", "Y");
        Assert.Equal("1|N", m_Site.Sql("select count(*), max(VR_ISVERIFIED) from BSC_VERIFY where VR_TRANSID='T002'"));
    }

    [Fact]
    public void SaveInsertsThenUpdatesAndLeavesVerifiedFormsAlone()
    {
        HttpClient client = m_Site.SignIn("u1", "H001", "admin");
        // Form names are txt or div plus Table_Column. Values sit at even-plus-one indexes: 7 is
        // weight, 9 anesthesia and 13 complication, which the later steps overwrite.
        string[] fields = { "action", "doSave", "hidKEY", "H001@T003@1", "selectSM_SURGERYID", "S01", "txtPreoperative_Examine_Weight", "70",
            "divOperation_Anesthesia", "XX", "txtOperation_Blood_Loss", "300", "divPostoperative_Complication", "Fever" };
        Assert.Equal("{\"kind\":\"Success\",\"msg\":\"@l10n_Common.saveSuccess@\"}", Post(client, fields));
        // The first save inserts the Operation row with operative number 1, stores XX as sent and
        // records the session user as Entry_ID.
        Assert.Equal("1|XX|300|u1", m_Site.Sql("select Operative_No, Anesthesia, Blood_Loss, Entry_ID from SGY_Operation where Trans_ID='T003'"));

        // on update a ref field keeps only a code of its BSC_WORD type, unless CP_OTHER is Y
        Post(client, fields);
        string detail = Get(client, "?action=qryDetail&value=H001@T003@1");
        Assert.Contains("\"Preoperative_Examine_Weight\":\"70\",\"Operation_Anesthesia\":null,\"Operation_Blood_Loss\":300,\"Postoperative_Examine_Wound\":null,\"Postoperative_Complication\":\"Fever\"", detail);
        fields[9] = "GA";
        Post(client, fields);
        // A count of 1 shows repeated saves update the row rather than insert another.
        Assert.Equal("GA|1", m_Site.Sql("select Anesthesia, count(*) from SGY_Operation where Trans_ID='T003'"));

        // With Postoperative verified, a save leaves that form at Fever but still writes 71 to the
        // unverified Preoperative_Examine.
        Post(client, "action", "doVerify", "vkey", "H001@T003@1@Postoperative", "status", "Y");
        fields[13] = "I";
        fields[7] = "71";
        Post(client, fields);
        Assert.Equal("Fever", m_Site.Sql("select Complication from SGY_Postoperative where Trans_ID='T003'"));
        Assert.Equal("71", m_Site.Sql("select Weight from SGY_Preoperative_Examine where Trans_ID='T003'"));

        // a user of another hospital saves under its own hospital, whatever the key names
        fields[7] = "72";
        // The H002 user's save with an H001 key leaves H001's weight at 71.
        Post(m_Site.SignIn("u4", "H002", "admin"), fields);
        Assert.Equal("71", m_Site.Sql("select Weight from SGY_Preoperative_Examine where Hospital_ID='H001' and Trans_ID='T003'"));
    }

    [Fact]
    public void FailedSaveRollsBackAndIsLogged()
    {
        HttpClient client = m_Site.SignIn("u1", "H001", "admin");
        // Saving T001 with only a weight fails on Blood_Loss.
        string answer = Post(client, "action", "doSave", "hidKEY", "H001@T001@1", "selectSM_SURGERYID", "S01", "txtPreoperative_Examine_Weight", "80");
        Assert.StartsWith("{\"kind\":\"Error\",\"msg\":\"@l10n_Common.saveFailed@\\u003cbr/\\u003e", answer);
        Assert.Contains("Blood_Loss", answer);
        // No Preoperative_Examine row is left for T001, though its own field was valid, so the
        // failed save was rolled back.
        Assert.Equal("0", m_Site.Sql("select count(*) from SGY_Preoperative_Examine where Trans_ID='T001'"));
        // SiteFixture deletes error.log at start, so its content comes from this run.
        Assert.Contains("Blood_Loss", System.IO.File.ReadAllText(System.IO.Path.Combine(m_Site.Root, "src/App_Data/error.log")));
    }
}
