/*
 * Runs the helper and reader against the SQL server script stubs/sqlserver.py, started once per
 * test class on a free port. SqlServerStub launches the script, waits for its first output line
 * and exposes a FreeTDS connection string. SqlTests gets that string through the xUnit class
 * fixture. The Request, PutFile and Query helpers build a parsed helper, store Base64 content, and
 * run one statement on a fresh reader connection. Each test combines them to check stamps, blob
 * counts, CSV fields and error messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using saWebSqlHelper;

/// <summary>Startet den SQL-Server-Ersatz stubs/sqlserver.py auf einem freien Port.</summary>
public sealed class SqlServerStub : IDisposable
{
    private readonly Process m_Process;
    public string Connect { get; }

    public SqlServerStub()
    {
        string sDir = AppContext.BaseDirectory;
        // Walks up from the test binary folder until an ancestor contains stubs/sqlserver.py, so
        // the tests work from any build output depth. The script must exist in some ancestor.
        while (!File.Exists(Path.Combine(sDir, "stubs", "sqlserver.py"))) { sDir = Path.GetDirectoryName(sDir)!; }
        int nPort = HelperTests.FreePort();
        m_Process = Process.Start(new ProcessStartInfo("python3", Path.Combine(sDir, "stubs", "sqlserver.py") + " " + nPort)
        { RedirectStandardOutput = true })!;
        // Blocks until the script prints its first line, so no test connects before the server is
        // listening.
        m_Process.StandardOutput.ReadLine(); // "listening on ..."
        Connect = "Driver=FreeTDS;Server=127.0.0.1;Port=" + nPort + ";TDS_Version=7.4;Database=web;UID=web;PWD=web";
    }

    public void Dispose()
    {
        // Kill is followed by WaitForExit, so the process has ended before the fixture is
        // finished.
        m_Process.Kill();
        m_Process.WaitForExit();
    }
}

/// <summary>
/// The class fixture gives all tests here one shared server, so blobs stored by one test stay
/// visible to the others.
/// </summary>
public class SqlTests : IClassFixture<SqlServerStub>
{
    private readonly string m_Connect;

    public SqlTests(SqlServerStub objStub)
    {
        m_Connect = objStub.Connect;
    }

    private IsaWebSqlHelper Request(string sRequest)
    {
        IsaWebSqlHelper objHelper = new saWebSqlHelper.saWebSqlHelper();
        objHelper.ParseRequestFromString(sRequest);
        return objHelper;
    }

    private string PutFile(string sContent)
    {
        // Stores the content under the handle dir/Datei.txt with a new helper and returns the
        // stamp. For empty content the stamp is an empty string, as the PutFile test expects.
        return new saWebSqlHelper.saWebSqlHelper().ExecuteSql_PutFileRef(m_Connect, "dir/Datei.txt", Convert.ToBase64String(Encoding.UTF8.GetBytes(sContent)));
    }

    private string Query(string sStatement)
    {
        // Each query opens and closes its own reader connection, and the test fails if Connect
        // returns false.
        IsaWebSqlReader objReader = new saWebSqlReader();
        Assert.True(objReader.Connect(m_Connect));
        string sResult = objReader.ExecuteSql(sStatement);
        objReader.Close();
        return sResult;
    }

    [Fact]
    public void PutFileRefStoresTheFileOnceAndReturnsItsStamp()
    {
        string sFile = Path.GetTempFileName();
        File.WriteAllText(sFile, "Rechnung");
        // Blob counts are compared before and after the put rather than to fixed numbers, because
        // other tests in the class also store blobs.
        string sBlobs = Query("SELECT COUNT(*) AS n FROM ut_Blobs");
        string sStamp = PutFile("Rechnung");
        // The stamp equals the MD5 of a file holding the same UTF-8 bytes, so it follows from the
        // content alone.
        Assert.Equal(saWebSqlHelperTools.getMD5FromFile(sFile), sStamp);
        Assert.NotEqual(sBlobs, Query("SELECT COUNT(*) AS n FROM ut_Blobs"));
        sBlobs = Query("SELECT COUNT(*) AS n FROM ut_Blobs");
        // Storing identical content again returns the same stamp and adds no row.
        Assert.Equal(sStamp, PutFile("Rechnung"));
        Assert.Equal(sBlobs, Query("SELECT COUNT(*) AS n FROM ut_Blobs"));
        Assert.Equal("", PutFile(""));

        IsaWebSqlReader objReader = new saWebSqlReader();
        Assert.True(objReader.Connect(m_Connect));
        // A failing statement runs first, so the following put must leave Error false. It also
        // shows that the different handle name keeps the same stamp.
        objReader.ExecuteSql("SELECT x FROM missing");
        Assert.Equal(sStamp, objReader.ExecuteSql_PutFileRef("Datei.txt", Convert.ToBase64String(Encoding.UTF8.GetBytes("Rechnung"))));
        Assert.False(objReader.Error);
        objReader.Close();
    }

    [Fact]
    public void ExecuteSqlRunsTheProcedureAfterThePermissionCheck()
    {
        string sStamp = PutFile("Lieferschein");
        // The checked path accepts three request shapes. The first passes credentials as
        // parameters, the second a session id with a remote address, and the third folds customer
        // and user into asp_content with asp_transaction and asp_byKnr set to 0.
        IsaWebSqlResult objResult = Request("asp_purpose=dbo.itcproc_web_Get_FileRef&asp_content=" + sStamp + "&itc_knr=1001&itc_uid=demo&itc_pwd=demo").ExecuteSql(m_Connect);
        Assert.Equal("", objResult.GetErrorMessage());
        // Line endings are normalised so the comparison does not depend on \r\n in the CSV text.
        Assert.Equal("FileStamp;FileHandle;Extension\n" + sStamp + ";Datei.txt;txt\n", objResult.GetResult().Replace("\r\n", "\n"));

        objResult = Request("asp_purpose=dbo.itcproc_web_Get_FileRef&asp_content=" + sStamp + "&asp_session_id=demo-session&remote_addr=127.0.0.1").ExecuteSql(m_Connect);
        Assert.Equal("Datei.txt", objResult.GetCsvResult().getFieldValueByName("FileHandle"));

        objResult = Request("asp_purpose=dbo.itcproc_web_Get_FileRef&asp_content=1001%3Bdemo%3B" + sStamp + "&asp_transaction=0&asp_byKnr=0&itc_knr=1001&itc_uid=demo&itc_pwd=demo").ExecuteSql(m_Connect);
        Assert.Equal(sStamp, objResult.GetCsvResult().getFieldValue(0));

        // A wrong password yields an empty result and the German permission message.
        objResult = Request("asp_purpose=dbo.itcproc_web_Get_FileRef&asp_content=" + sStamp + "&itc_knr=1001&itc_uid=demo&itc_pwd=wrong").ExecuteSql(m_Connect);
        Assert.Equal("", objResult.GetResult());
        Assert.Equal("Die Berechtigung fuer den angeforderten Vorgang konnte nicht bestätigt werden.", objResult.GetErrorMessage());

        objResult = Request("asp_purpose=dbo.missing&itc_knr=1001&itc_uid=demo&itc_pwd=demo").ExecuteSql(m_Connect);
        Assert.Contains("Could not find stored procedure 'dbo.missing'.", objResult.GetErrorMessage());

        // A connection to a freed port must report the no-connection message.
        objResult = Request("asp_purpose=dbo.itcproc_web_Get_FileRef").ExecuteSql("Driver=FreeTDS;Server=127.0.0.1;Port=" + HelperTests.FreePort() + ";TDS_Version=7.4");
        Assert.Equal("Keine Verbindung zur Datenquelle.", objResult.GetErrorMessage());
    }

    [Fact]
    public void ExecuteSqlDirectRunsTheProcedureWithoutCheck()
    {
        string sStamp = PutFile("Angebot");
        // Direct execution skips the permission check, so customer and user are sent only inside
        // asp_content.
        IsaWebSqlResult objResult = Request("asp_purpose=dbo.itcproc_web_Get_FileRef&asp_content=1001%3Bdemo%3B" + sStamp).ExecuteSql_Direct(m_Connect);
        Assert.Equal(sStamp, objResult.GetCsvResult().getFieldValueByName("FileStamp"));
        // After URL decoding the content holds \' sequences, and the expected Uid shows them
        // turned into plain quotes.
        objResult = Request("asp_purpose=dbo.itcproc_hybrid_Check_Permission&asp_content=1001%3BRock%5C%27n%5C%27Roll").ExecuteSql_Direct(m_Connect);
        Assert.Equal("Rock'n'Roll", objResult.GetCsvResult().getFieldValueByName("Uid"));
        // A procedure call without asp_content must still finish without an error message.
        objResult = Request("asp_purpose=up_Add_Blobs").ExecuteSql_Direct(m_Connect);
        Assert.Equal("", objResult.GetErrorMessage());
    }

    [Fact]
    public void ExecuteSqlHybridModeChecksTheUserWithoutPassword()
    {
        string sStamp = PutFile("Auftrag");
        // Hybrid mode checks customer number and user but no password. The unknown user below gets
        // an empty result.
        IsaWebSqlResult objResult = Request("asp_purpose=dbo.itcproc_web_Get_FileRef&asp_content=" + sStamp + "&itc_knr=1001&itc_uid=demo").ExecuteSql_HybridMode(m_Connect);
        Assert.Equal(sStamp, objResult.GetCsvResult().getFieldValueByName("FileStamp"));
        objResult = Request("asp_purpose=dbo.itcproc_web_Get_FileRef&asp_content=" + sStamp + "&itc_knr=1001&itc_uid=nobody").ExecuteSql_HybridMode(m_Connect);
        Assert.Equal("", objResult.GetResult());
    }

    [Fact]
    public void ReadBlobHybridModeThenWriteBlobResultToFile()
    {
        string sStamp = PutFile("Zeichnung");
        IsaWebSqlHelper objHelper = Request("asp_purpose=dbo.itcproc_web_Get_FileRef_Blob&asp_content=" + sStamp + "&itc_knr=1001&itc_uid=demo");
        // The blob result text is passed straight to WriteBlobResultToFile, which writes the
        // decoded bytes.
        IsaWebSqlResult objResult = objHelper.ExecuteSql_ReadBlob_HybridMode(m_Connect);
        string sFile = Path.GetTempFileName();
        Assert.True(objHelper.WriteBlobResultToFile(sFile, objResult.GetResult()));
        Assert.Equal("Zeichnung", File.ReadAllText(sFile));
    }

    [Fact]
    public void HybridModeWithBlobStoresTheFileAndPassesItsStamp()
    {
        // The blob is stored before the procedure runs. The result carries its stamp, the given
        // file name and the extension taken from it, and a later PutFile with the same content
        // returns that same stamp.
        IsaWebSqlResult objResult = Request("asp_purpose=dbo.itcproc_web_Get_FileRef&itc_knr=1001&itc_uid=demo")
            .ExecuteSql_HybridMode_WithBlob(m_Connect, "Neu.pdf", Convert.ToBase64String(Encoding.UTF8.GetBytes("Neue Datei")));
        IsaWebSqlCsvResult objCsv = objResult.GetCsvResult();
        Assert.Equal(PutFile("Neue Datei"), objCsv.getFieldValueByName("FileStamp"));
        Assert.Equal("Neu.pdf", objCsv.getFieldValueByName("FileHandle"));
        Assert.Equal("pdf", objCsv.getFieldValueByName("Extension"));
    }
}
