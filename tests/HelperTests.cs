/*
 * Tests the helper, CSV result, encryption, settings and HTTP classes without a database. Each
 * test builds a fresh object, feeds it input and checks the returned strings, files or flags. The
 * request-file test works under a new GUID name in the temp path. The settings test writes to the
 * stored settings. The HTTP test runs a local HttpListener on a port from FreePort, which SqlTests
 * also uses.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using saWebSqlHelper;

public class HelperTests
{
    [Fact]
    public void Version()
    {
        Assert.Equal("0.0.0.9", new saWebSqlHelper.saWebSqlHelper().GetVersion());
    }

    [Fact]
    public void EchoReadsTheRequestFileOnceAndRefusesAnIdLeavingTheFolder()
    {
        string sPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // Unter Linux steht der Request-Datei-Name mit dem Backslash neben dem Ordner.
        File.WriteAllText(sPath + "\\r1.request", "a=ä");
        IsaWebSqlHelper objHelper = new saWebSqlHelper.saWebSqlHelper();
        objHelper.SetRequest("r1", sPath);
        // Echo consumes the request file: the file is deleted after the first read. After that,
        // Echo returns null and EchoBase64 returns an empty string.
        Assert.Equal("a=ä", objHelper.Echo());
        Assert.False(File.Exists(sPath + "\\r1.request"));
        Assert.Null(objHelper.Echo());

        File.WriteAllText(sPath + "\\r2.request", "a=ä");
        objHelper.SetRequest("r2", sPath);
        Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("a=ä")), objHelper.EchoBase64());
        Assert.False(File.Exists(sPath + "\\r2.request"));
        Assert.Equal("", objHelper.EchoBase64());

        // An id that climbs out of the folder must make Echo throw ArgumentException instead of
        // reading a file.
        objHelper.SetRequest("/../x", sPath);
        Assert.Throws<ArgumentException>(() => objHelper.Echo());
    }

    [Fact]
    public void RequestParameters()
    {
        IsaWebSqlHelper objHelper = new saWebSqlHelper.saWebSqlHelper();
        Assert.True(objHelper.ParseRequestFromString("asp_purpose=dbo.p&asp_content=1%3Bx+y&empty="));
        // EchoParameters writes name, tab and value on each line and leaves out the empty
        // parameter. The URI-encoded form keeps that parameter and writes the escape in lower case
        // (%3b).
        Assert.Equal("asp_purpose:\tdbo.p\r\nasp_content:\t1;x y\r\n", objHelper.EchoParameters());
        Assert.Equal("asp_purpose=dbo.p&asp_content=1%3bx+y&empty=", objHelper.EchoParameters_UriEncoded());
        // AddParameter refuses a name that already exists and returns false, whereas SetParameter
        // overwrites it.
        Assert.False(objHelper.AddParameter("asp_purpose", "other"));
        Assert.True(objHelper.AddParameter("itc_knr", "7"));
        objHelper.SetParameter("asp_purpose", "dbo.q");
        Assert.Equal("dbo.q", objHelper.GetParameter("asp_purpose"));
        Assert.Equal("", objHelper.GetParameter("missing"));
        objHelper.ClearParameters();
        Assert.Equal("", objHelper.GetParameter("itc_knr"));

        objHelper = new saWebSqlHelper.saWebSqlHelper();
        // A repeated name keeps its last value, a name without '=' reads as an empty string, and
        // the trailing '&' is accepted.
        Assert.True(objHelper.ParseRequestFromString("a=1&b&a=2&"));
        Assert.Equal("2", objHelper.GetParameter("a"));
        Assert.Equal("", objHelper.GetParameter("b"));
    }

    [Fact]
    public void CsvResultIsWalkedByPositionAndName()
    {
        saWebSqlResult objResult = new saWebSqlResult();
        // The test expects \s to decode to ';', \n to a newline and \\ to a backslash in field
        // values, while getRowRaw returns the row still encoded.
        objResult.bsResult = "Name;Text\r\nA;x\\sy\\nz\r\nB;\\\\\r\n";
        IsaWebSqlCsvResult objCsv = objResult.GetCsvResult();
        Assert.Equal("Text", objCsv.getFieldName(1));
        Assert.Equal("", objCsv.getFieldName(2));
        Assert.Equal("x;y\nz", objCsv.getFieldValue(1));
        Assert.Equal("A;x\\sy\\nz", objCsv.getRowRaw(0));
        Assert.True(objCsv.setPosition(1));
        Assert.Equal("\\", objCsv.getFieldValueByName("Text"));
        Assert.Equal("", objCsv.getFieldValueByName("Missing"));
        Assert.False(objCsv.setPosition(2));
        // The first line is empty here, so Attach fails even though the text is not empty.
        Assert.False(objCsv.Attach("\r\n"));
    }

    [Fact]
    public void WriteBlobResultToFileWritesTheBytesOfABlobResultOnly()
    {
        string sFile = Path.GetTempFileName();
        byte[] data = { 0, 1, 2, 255 };
        IsaWebSqlHelper objHelper = new saWebSqlHelper.saWebSqlHelper();
        // The first line must be the BlobData header and the second the Base64 bytes. Any other
        // header makes the method return false.
        Assert.True(objHelper.WriteBlobResultToFile(sFile, "BlobData\r\n" + Convert.ToBase64String(data) + "\r\n"));
        Assert.Equal(data, File.ReadAllBytes(sFile));
        Assert.False(objHelper.WriteBlobResultToFile(sFile, "Other\r\nAAEC/w==\r\n"));
    }

    [Fact]
    public void EncryptThenDecryptGivesTheTextBackWithTheSameKeyOnly()
    {
        IsaWebSqlEncrypt objEncrypt = new saWebSqlEncrypt();
        string sEncrypted = objEncrypt.EncryptString("geheim", "Grüße; Welt");
        Assert.NotEqual("Grüße; Welt", sEncrypted);
        Assert.Equal("Grüße; Welt", objEncrypt.DecryptString("geheim", sEncrypted));
        // A different key must not give the text back. The test only requires a different result,
        // not an error.
        Assert.NotEqual("Grüße; Welt", objEncrypt.DecryptString("anders", sEncrypted));
    }

    [Fact]
    public void SetSettingThenGetSettingGivesTheValueBack()
    {
        saWebSqlHelperTools.SetSetting("testvalue", "Driver=FreeTDS;Port=1");
        Assert.Equal("Driver=FreeTDS;Port=1", saWebSqlHelperTools.GetSetting("testvalue"));
        Assert.Equal("dflt", saWebSqlHelperTools.GetSetting("missing", "dflt"));
        // The default applies both to an unknown name and to knr, so the test assumes that no knr
        // setting is stored.
        Assert.Equal("dflt", saWebSqlHelperTools.GetSetting("knr", "dflt"));
    }

    [Fact]
    public async Task CallSimpleRequestGetsAndPosts()
    {
        int nPort = FreePort();
        using HttpListener objListener = new HttpListener();
        objListener.Prefixes.Add("http://127.0.0.1:" + nPort + "/");
        objListener.Start();
        // The server answers exactly two requests by echoing method, content type and body, so
        // each of the two calls below sends one request. Awaiting the task makes the test fail if
        // the server threw.
        Task objServer = Task.Run(() =>
        {
            for (int n = 0; n < 2; n++)
            {
                HttpListenerContext ctx = objListener.GetContext();
                // The body is read as UTF-8 without a BOM, so the 'ü' in the posted form compares
                // equal.
                string sBody = new StreamReader(ctx.Request.InputStream, new UTF8Encoding(false), false).ReadToEnd();
                byte[] reply = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + ":" + ctx.Request.ContentType + ":" + sBody);
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                ctx.Response.OutputStream.Write(reply);
                ctx.Response.Close();
            }
        });
        IsaWebSqlHttpRequest objRequest = new saWebSqlHttpRequest();
        string sUri = "http://127.0.0.1:" + nPort + "/x";
        Assert.Equal("GET::", objRequest.callSimpleRequest(sUri, "GET", "", ""));
        Assert.True(objRequest.getSuccess());
        Assert.Equal("text/plain; charset=utf-8", objRequest.getContentType());
        // The method is passed in lower case and still arrives at the server as POST.
        Assert.Equal("POST:application/x-www-form-urlencoded:a=ü", objRequest.callSimpleRequest(sUri, "post", "application/x-www-form-urlencoded", "a=ü"));
        await objServer;

        // A port that was just freed and has no listener makes the call fail: the result is empty,
        // getSuccess is false and an error message is set.
        Assert.Equal("", objRequest.callSimpleRequest("http://127.0.0.1:" + FreePort() + "/", "GET", "", ""));
        Assert.False(objRequest.getSuccess());
        Assert.NotEqual("", objRequest.getErrorMessage());
    }

    internal static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is read back and released so the caller
        // can bind it again.
        TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
        objListener.Start();
        int nPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
        objListener.Stop();
        return nPort;
    }
}
