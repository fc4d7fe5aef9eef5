/*
 * Serves one web request at a time to COM callers. A request is named by an id and a folder, and
 * its URL-encoded parameters come from a ".request" file that is read and then deleted. SetRequest
 * must come first, because it clears any earlier parameters. Parsing is lazy and happens at most
 * once per request, since the file is gone after the first read. The ExecuteSql variants only read
 * parameters already present, so ParseRequest, AddParameter or SetParameter must run before them.
 * Each variant then runs a reader object and wraps the reader's text and error in a result object.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace saWebSqlHelper
{
    /// <summary>
    /// Implementierung der IsaWebSqlHelper Interface
    /// 
    /// Methoden: siehe Interface-Dokumentation.
    /// </summary>
    [Guid("fa070170-6715-413e-ab51-49c3659dbd43")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class saWebSqlHelper : IsaWebSqlHelper
    {
        /// <summary>
        /// Together the id and the folder name the request file; GetFileNameInRequestPath rejects
        /// ids that lead outside the folder.
        /// </summary>
        public string? RequestId { get; set; }
        public string? RequestPath { get; set; }
        /// <summary>
        /// Null means the request has not been parsed yet. ParseRequest reads the request file only
        /// while this is null, and SetRequest resets it for each new request.
        /// </summary>
        public Dictionary<string,string?>? RequestParams { get; set; }

        public string GetVersion()
        {
            return "0.0.0.9";
        }

        public void SetRequest(string bsId, string bsPath)
        {
            RequestId = bsId;
            RequestPath = bsPath;
            RequestParams = null;
        }

        /// <summary>
        /// Returns the raw request body and deletes the file, so a later ParseRequest without a
        /// string finds nothing to read. Returns null if the file can't be read.
        /// </summary>
        public string? Echo()
        {
            return saWebSqlHelperTools.ReadFileAndDeleteAfter(GetRequestFileName());
        }

        /// <summary>
        /// Only parameters with a non-empty value are listed, each as one "key:\tvalue" line ending
        /// in CRLF.
        /// </summary>
        public string EchoParameters()
        {
            StringBuilder sb = new StringBuilder();
            if (ParseRequest() && null != RequestParams)
            {
                foreach (KeyValuePair<string, string?> Para in RequestParams)
                {
                    if (!string.IsNullOrEmpty(Para.Value))
                    {
                        sb.AppendFormat("{0}:\t{1}\r\n", Para.Key, Para.Value);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds a query string from every parameter, including empty ones. A null value becomes
        /// "name=" because UrlEncode of null returns null, which formats as empty text.
        /// </summary>
        public string EchoParameters_UriEncoded()
        {
            StringBuilder sb = new StringBuilder();
            string sDelimiter = "";
            if (ParseRequest() && null != RequestParams)
            {
                foreach (KeyValuePair<string, string?> Para in RequestParams)
                {
                    sb.AppendFormat("{0}{1}={2}", sDelimiter, Para.Key, saWebSqlHelperTools.encodeUriParameter(Para.Value));
                    sDelimiter = "&";
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A missing or unreadable request file is encoded as an empty string, so the result is ""
        /// rather than null.
        /// </summary>
        public string EchoBase64()
        {
            var bytes = Encoding.UTF8.GetBytes(saWebSqlHelperTools.ReadFileAndDeleteAfter(GetRequestFileName()) ?? "");
            return Convert.ToBase64String(bytes);
        }

        public bool ParseRequest()
        {
            return ParseRequest(null);
        }

        public bool ParseRequestFromString(string bsRequest)
        {
            return ParseRequest(bsRequest);
        }

        /// <summary>
        /// A duplicate name returns false and keeps the first value. Creating the dictionary here
        /// also makes a later ParseRequest skip reading the request file.
        /// </summary>
        public bool AddParameter(string bsName, string? bsValue)
        {
            if(null == RequestParams) { RequestParams = new Dictionary<string, string?>(); }
            if(RequestParams.ContainsKey(bsName)) { return false; }
            RequestParams.Add(bsName, bsValue);
            return true;
        }

        /// <summary>
        /// An unparsed request and a missing name both give "", while a name stored with a null
        /// value gives null.
        /// </summary>
        public string? GetParameter(string bsName)
        {
            if(null == RequestParams || !RequestParams.ContainsKey(bsName)) { return ""; }
            return RequestParams[bsName];
        }

        public void SetParameter(string bsName, string? bsValue)
        {
            if (null == RequestParams) { RequestParams = new Dictionary<string, string?>(); }
            if (RequestParams.ContainsKey(bsName)) { RequestParams[bsName] = bsValue; }
            else { AddParameter(bsName, bsValue); }
        }

        public void ClearParameters()
        {
            RequestParams = new Dictionary<string, string?>();
        }

        /// <summary>
        /// For example, "a=1&amp;b=x%20y&amp;c" yields a → "1", b → "x y" and c → "". Empty
        /// segments from "&amp;&amp;" are skipped and a repeated name keeps its last value. Only
        /// the text between the first and the second '=' is kept, so "a=1=2" gives "1". Only values
        /// are URL-decoded.
        /// </summary>
        private bool ParseRequest(string? RequestData)
        {
            if (null == RequestParams)
            {
                if (RequestData == null)
                {
                    RequestData = saWebSqlHelperTools.ReadFileAndDeleteAfter(GetRequestFileName());
                }
                // Missing or empty data leaves RequestParams null, so the method returns false and
                // a later call will try again.
                if(!string.IsNullOrEmpty(RequestData))
                {
                    RequestParams = new Dictionary<string, string?>();
                    foreach(string sKeyValue in RequestData.Split(new char[] {'&'}, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] param = sKeyValue.Split(new char[] { '=' });
                        RequestParams[param[0]] = saWebSqlHelperTools.decodeUriParameter(param.Length > 1 ? param[1] : "");
                    }
                }
            }
            // True only when at least one parameter exists, counting parameters added before
            // parsing.
            return null != RequestParams && RequestParams.Count > 0;
        }

        private string GetRequestFileName()
        {
            return GetFileNameInRequestPath(".request");
        }

        private string GetResponseFileName()
        {
            return GetFileNameInRequestPath(".response");
        }

        /// <summary>
        /// Both paths are normalized with GetFullPath and compared ignoring case. An id such as
        /// "..\x" resolves outside the folder and throws, as does a name that resolves to the
        /// folder itself.
        /// </summary>
        private string GetFileNameInRequestPath(string sExtension)
        {
            string sBase = Path.GetFullPath(RequestPath + "\\");
            string sFileName = Path.GetFullPath(RequestPath + "\\" + RequestId + sExtension);
            if (!sFileName.StartsWith(sBase, StringComparison.OrdinalIgnoreCase) || sFileName.Length == sBase.Length)
            {
                throw new ArgumentException("Ungültige Request-Id.");
            }
            return sFileName;
        }

        public string GetTempPath()
        {
            return Path.GetTempPath();
        }

        /// <summary>
        /// COM-Methode EXECUTE SQL mit Verbindung.
        /// </summary>
        /// <param name="bsConnect"></param>
        /// <returns></returns>
        public IsaWebSqlResult ExecuteSql(string bsConnect)
        {
            // Empty connection text falls back to the stored "connect" setting, which GetSetting
            // decrypts.
            if (string.IsNullOrEmpty(bsConnect)) { bsConnect = saWebSqlHelperTools.GetSetting("connect"); }
            saWebSqlResult objResult = new saWebSqlResult();
            IsaWebSqlReader objMyQuery = new saWebSqlReader();
            string? purpose = GetParameter("asp_purpose"); // Anwendungs-Zweck
            string? content = GetParameter("asp_content"); // Daten
            // A missing parameter gives "", which differs from "0". So only an explicit "0" turns
            // the transaction off, and asp_byKnr works the same way.
            bool bInTransaction = GetParameter("asp_transaction") != "0"; // im Transaktionsrahmen
            bool bByKnr = GetParameter("asp_byKnr") != "0"; // Verbindung : Kunde ODER User
            string? sessionId = GetParameter("asp_session_id");
            string? bsRemoteAddr = GetParameter("remote_addr");
            string? sKnr = GetParameter("itc_knr");
            string? sUid = GetParameter("itc_uid");
            string? sPwd = GetParameter("itc_pwd");

            // A non-empty session id switches the reader to spooled execution.
            bool bSpooled = (false == string.IsNullOrEmpty(sessionId));

            // The reader is closed only after a successful connect. Its error text is copied even
            // when result text came back, so one result can carry both.
            if (objMyQuery.Connect(bsConnect))
            {
                objResult.bsResult = objMyQuery.ExecuteSql_AsLines(purpose, content, bInTransaction, bByKnr, bSpooled, sKnr, sUid, sPwd, sessionId, bsRemoteAddr);
                objResult.bsError = objMyQuery.ErrorMessage;
                objMyQuery.Close();
            }
            else
            {
                objResult.bsError = "Keine Verbindung zur Datenquelle.";
            }
            return objResult;
        }

        /// <summary>
        /// Durch diesen Aufruf ist der Request nicht mehr in PHP und wird weiterhin Windows verarbeitet.
        /// </summary>
        /// <param name="bsConnect"></param>
        /// <returns></returns>
        public IsaWebSqlResult ExecuteSql_HybridMode(string bsConnect)
        {
            if (string.IsNullOrEmpty(bsConnect)) { bsConnect = saWebSqlHelperTools.GetSetting("connect"); }
            saWebSqlResult objResult = new saWebSqlResult();
            IsaWebSqlReader objMyQuery = new saWebSqlReader();
            string? purpose = GetParameter("asp_purpose"); // Anwendungs-Zweck
            string? content = GetParameter("asp_content"); // Daten
            bool bInTransaction = GetParameter("asp_transaction") != "0"; // im Transaktionsrahmen
            bool bByKnr = GetParameter("asp_byKnr") != "0"; // Verbindung : Kunde ODER User

            // None Hybrid-Mode Paramers are unavailable.
            // Remote info unavailable in Thin-Mode and will be supplied by PHP.

            string? sessionId = "";
            string? bsRemoteAddr = "";
            string? sKnr = GetParameter("itc_knr");
            string? sUid = GetParameter("itc_uid");
            string? sPwd = "";

            // None Hybrid-Mode 'InSpool'-Behaviour is unavailable.
            bool bSpooled = false;

            // Hybrid mode is set before Connect. Of the identity parameters only itc_knr and
            // itc_uid are forwarded; the rest are passed as empty strings.
            objMyQuery.SetHybridMode(true);

            if (objMyQuery.Connect(bsConnect))
            {
                objResult.bsResult = objMyQuery.ExecuteSql_AsLines(purpose, content, bInTransaction, bByKnr, bSpooled, sKnr, sUid, sPwd, sessionId, bsRemoteAddr);
                objResult.bsError = objMyQuery.ErrorMessage;
                objMyQuery.Close();
            }
            else
            {
                objResult.bsError = "Keine Verbindung zur Datenquelle.";
            }
            return objResult;
        }

        /// <summary>
        /// Durch diesen Aufruf ist der Request nicht mehr in PHP und wird weiterhin Windows verarbeitet.
        /// 
        /// Die Binärdaten werden in diesem Aufruf an den AngFileRef-Blob (Stpro) durchgereicht.
        /// </summary>
        /// <param name="bsConnect"></param>
        /// <returns></returns>
        public IsaWebSqlResult ExecuteSql_HybridMode_WithBlob(string bsConnect, string bsOriginalFileName, string bsBase64Data)
        {
            if (string.IsNullOrEmpty(bsConnect)) { bsConnect = saWebSqlHelperTools.GetSetting("connect"); }
            saWebSqlResult objResult = new saWebSqlResult();
            IsaWebSqlReader objMyQuery = new saWebSqlReader();
            string? purpose = GetParameter("asp_purpose"); // Anwendungs-Zweck
            string? content = GetParameter("asp_content"); // Daten
            bool bInTransaction = GetParameter("asp_transaction") != "0"; // im Transaktionsrahmen
            bool bByKnr = GetParameter("asp_byKnr") != "0"; // Verbindung : Kunde ODER User

            // None Hybrid-Mode Paramers are unavailable.
            // Remote info unavailable in Thin-Mode and will be supplied by PHP.

            string? sessionId = "";
            string? bsRemoteAddr = "";
            string? sKnr = GetParameter("itc_knr");
            string? sUid = GetParameter("itc_uid");
            string? sPwd = "";

            // None Hybrid-Mode 'InSpool'-Behaviour is unavailable.
            bool bSpooled = false;

            // Same setup as ExecuteSql_HybridMode, except that the original file name and the
            // Base64 data are passed to the reader along with the SQL.
            objMyQuery.SetHybridMode(true);

            if (objMyQuery.Connect(bsConnect))
            {
                objResult.bsResult = objMyQuery.ExecuteSql_AsLines_WithFileRefStamp(purpose, content, bInTransaction, bByKnr, bSpooled, sKnr, sUid, sPwd, sessionId, bsRemoteAddr, bsOriginalFileName, bsBase64Data);
                objResult.bsError = objMyQuery.ErrorMessage;
                objMyQuery.Close();
            }
            else
            {
                objResult.bsError = "Keine Verbindung zur Datenquelle.";
            }
            return objResult;
        }

        /// <summary>
        /// Fall SingleStringBlob abfragen
        /// </summary>
        /// <param name="bsConnect"></param>
        /// <returns></returns>
        public IsaWebSqlResult ExecuteSql_ReadBlob_HybridMode(string bsConnect)
        {
            if (string.IsNullOrEmpty(bsConnect)) { bsConnect = saWebSqlHelperTools.GetSetting("connect"); }
            saWebSqlResult objResult = new saWebSqlResult();
            IsaWebSqlReader objMyQuery = new saWebSqlReader();
            string? purpose = GetParameter("asp_purpose"); // Anwendungs-Zweck
            string? content = GetParameter("asp_content"); // Daten
            bool bInTransaction = GetParameter("asp_transaction") != "0"; // im Transaktionsrahmen
            bool bByKnr = GetParameter("asp_byKnr") != "0"; // Verbindung : Kunde ODER User

            // None Hybrid-Mode Paramers are unavailable.
            // Remote info unavailable in Thin-Mode and will be supplied by PHP.

            string? sessionId = "";
            string? bsRemoteAddr = "";
            string? sKnr = GetParameter("itc_knr");
            string? sUid = GetParameter("itc_uid");
            string? sPwd = "";

            // None Hybrid-Mode 'InSpool'-Behaviour is unavailable.
            bool bSpooled = false;

            // Same setup as ExecuteSql_HybridMode, but the reader's blob query is called instead
            // of the line-based one.
            objMyQuery.SetHybridMode(true);

            if (objMyQuery.Connect(bsConnect))
            {
                objResult.bsResult = objMyQuery.ExecuteSql_GetBlob_AsLines(purpose, content, bInTransaction, bByKnr, bSpooled, sKnr, sUid, sPwd, sessionId, bsRemoteAddr);
                objResult.bsError = objMyQuery.ErrorMessage;
                objMyQuery.Close();
            }
            else
            {
                objResult.bsError = "Keine Verbindung zur Datenquelle.";
            }
            return objResult;
        }

        /// <summary>
        /// mit COM-Methode EXECUTE SQL ohne Verbindung.
        /// 
        /// z. B. für Explain-Abfragen von ZADE-Daten.
        /// </summary>
        /// <param name="bsConnect"></param>
        /// <returns></returns>
        public IsaWebSqlResult ExecuteSql_Direct(string bsConnect)
        {
            if (string.IsNullOrEmpty(bsConnect)) { bsConnect = saWebSqlHelperTools.GetSetting("connect"); }
            saWebSqlResult objResult = new saWebSqlResult();
            IsaWebSqlReader objMyQuery = new saWebSqlReader();
            string? purpose = GetParameter("asp_purpose"); // Anwendungs-Zweck
            string? content = GetParameter("asp_content"); // Daten
            // Only purpose and content reach the reader; transaction, identity and spool
            // parameters are not read.
            if (objMyQuery.Connect(bsConnect))
            {
                // Ausführung ohne weitere Parameter durch direkt gebundene Transaktion.
                objResult.bsResult = objMyQuery.ExecuteSql_AsLines_direct(purpose, content);
                objResult.bsError = objMyQuery.ErrorMessage;
                objMyQuery.Close();
            }
            else
            {
                objResult.bsError = "Keine Verbindung zur Datenquelle.";
            }
            return objResult;
        }

        public string CreateGuid()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Expects CSV text whose first field is named "BlobData" and whose first row holds the
        /// Base64 bytes. Any other shape, invalid Base64 or a write error returns false.
        /// </summary>
        public bool WriteBlobResultToFile(string bsFileName, string bsBase64Data)
        {
            try
            {
                saWebSqlCsvResult objResult = new saWebSqlCsvResult();
                if (objResult.Attach(bsBase64Data) && objResult.getFieldName(0) == "BlobData")
                {
                    byte[] bResult = Convert.FromBase64String(objResult.getRowRaw(0));
                    File.WriteAllBytes(bsFileName, bResult);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// mit COM-Methode PutFileRef
        /// </summary>
        /// <param name="bsConnect"></param>
        /// <returns></returns>
        public string ExecuteSql_PutFileRef(string bsConnect, string bsOriginalFileName, string bsBase64Data)
        {
            // Unlike the other Execute methods, this returns the reader's text directly and leaves
            // out the error text. A failed connect returns null.
            if (string.IsNullOrEmpty(bsConnect)) { bsConnect = saWebSqlHelperTools.GetSetting("connect"); }
            saWebSqlResult objResult = new saWebSqlResult();
            IsaWebSqlReader objMyQuery = new saWebSqlReader();
            if (objMyQuery.Connect(bsConnect))
            {
                objResult.bsResult = objMyQuery.ExecuteSql_PutFileRef(bsOriginalFileName, bsBase64Data);
                objResult.bsError = objMyQuery.ErrorMessage;
                objMyQuery.Close();
            }
            return objResult.bsResult;
        }
    }
}
