// Die folgenden Datenstrukturen und Methodendefinitionen
// sind Teil der Definition für COM.

using System;

namespace saWebSqlHelper
{
    /// <summary>
    /// Dual COM interface: the Guid is the identity clients bind to, the DispIds are what
    /// late-bound callers invoke by, and early-bound callers reach members by their vtable order,
    /// so changing any of the three breaks clients built against the registered type library.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("bdaf8e27-16c4-4dd9-b835-5bbba1af7027")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    public interface IsaWebSqlResult
    {
        /// <summary>
        /// DispIds only need to be unique within one interface, which is why numbering starts again
        /// at 1001 in most interfaces of this file.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1001)]
        String GetResult();
        [System.Runtime.InteropServices.DispId(1002)]
        String GetErrorMessage();
        /// <summary>
        /// Returns a second COM interface rather than text, so a caller receives an object it can
        /// call further instead of parsing the result itself.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1003)]
        IsaWebSqlCsvResult GetCsvResult();

    }


    /// <summary>
    /// Reader over semicolon-separated result text. saWebSqlReader.GetPermissionGranted uses it in
    /// this order: Attach the output of saWebSqlReader.ExecuteSql, call setPosition(0), and only if
    /// that returns true read getFieldName and getFieldValue by column index.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("644835b9-4682-4c94-8706-77745e1fd443")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    public interface IsaWebSqlCsvResult
    {
        /// <summary>
        /// Attach reports success as a bool, but the shown caller ignores it and relies on
        /// setPosition returning false instead.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1001)]
        bool Attach(String csvText);
        /// <summary>
        /// Indices are zero-based as the shown caller uses them: it reads position 0 as the first
        /// data row, with getFieldName taking names from the header line and getFieldValue taking
        /// values from the selected row.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1002)]
        bool setPosition(int n);
        [System.Runtime.InteropServices.DispId(1003)]
        String getFieldName(int n);
        [System.Runtime.InteropServices.DispId(1004)]
        String getFieldValue(int n);
        [System.Runtime.InteropServices.DispId(1005)]
        String getFieldValueByName(String bsName);
        [System.Runtime.InteropServices.DispId(1006)]
        String getRowRaw(int n);
    }

    // -------------------------------------------------------------

    [System.Runtime.InteropServices.GuidAttribute("6bcbcbf3-9ee4-4952-bb95-0d21af81b322")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    public interface IsaWebSqlHelper
    {
        /// <summary>
        /// Top-level COM surface. Its execute members return IsaWebSqlResult objects, whereas the
        /// IsaWebSqlReader execute members return plain strings.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1001)]
        String GetVersion();

        [System.Runtime.InteropServices.DispId(1002)]
        void SetRequest(String bsId, String bsPath);

        [System.Runtime.InteropServices.DispId(1003)]
        String Echo();

        [System.Runtime.InteropServices.DispId(1004)]
        String EchoParameters();

        [System.Runtime.InteropServices.DispId(1005)]
        String EchoParameters_UriEncoded();

        [System.Runtime.InteropServices.DispId(1006)]
        String EchoBase64();

        [System.Runtime.InteropServices.DispId(1007)]
        bool ParseRequest();

        [System.Runtime.InteropServices.DispId(1008)]
        bool ParseRequestFromString(String bsRequest);

        [System.Runtime.InteropServices.DispId(1009)]
        bool AddParameter(String bsName, String bsValue);

        [System.Runtime.InteropServices.DispId(1010)]
        String GetParameter(String bsName);

        [System.Runtime.InteropServices.DispId(1011)]
        void SetParameter(String bsName, String bsValue);

        [System.Runtime.InteropServices.DispId(1012)]
        void ClearParameters();

        [System.Runtime.InteropServices.DispId(1013)]
        String GetTempPath();

        [System.Runtime.InteropServices.DispId(1014)]
        String CreateGuid();

        [System.Runtime.InteropServices.DispId(1015)]
        bool WriteBlobResultToFile(String bsFileName, String bsBase64Data);

        /// <summary>
        /// Unlike IsaWebSqlReader.ExecuteSql_PutFileRef, which works on the connection already
        /// opened by Connect, this also takes a connection string.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1016)]
        String ExecuteSql_PutFileRef(String bsConnect, String bsOriginalFileName, String bsBase64Data);

        /// <summary>
        /// The ExecuteSql variants take only a connection string, so whatever statement they run
        /// must come from the object's own state rather than from their arguments.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1017)]
        IsaWebSqlResult ExecuteSql(String bsConnect);

        [System.Runtime.InteropServices.DispId(1018)]
        IsaWebSqlResult ExecuteSql_Direct(String bsConnect);

        [System.Runtime.InteropServices.DispId(1019)]
        IsaWebSqlResult ExecuteSql_HybridMode(String bsConnect);

        [System.Runtime.InteropServices.DispId(1020)]
        IsaWebSqlResult ExecuteSql_ReadBlob_HybridMode(String bsConnect);

        /// <summary>
        /// Takes the same bsOriginalFileName and bsBase64Data pair that
        /// saWebSqlReader.ExecuteSql_AsLines_WithFileRefStamp passes to ExecuteSql_PutFileRef.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1021)]
        IsaWebSqlResult ExecuteSql_HybridMode_WithBlob(String bsConnect, String bsOriginalFileName, String bsBase64Data);
    }

    // -------------------------------------------------------------

    [System.Runtime.InteropServices.GuidAttribute("54e58afe-fadd-4892-b834-35bb87a3597a")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    public interface IsaWebSqlHttpRequest
    {
        /// <summary>
        /// DispIds here start at 101. getSuccess, getErrorMessage and getContentType take no
        /// arguments, so they can only report on state left by an earlier callSimpleRequest.
        /// </summary>
        [System.Runtime.InteropServices.DispId(101)]
        bool getSuccess();
        [System.Runtime.InteropServices.DispId(102)]
        String getErrorMessage();
        [System.Runtime.InteropServices.DispId(103)]
        String getContentType();
        [System.Runtime.InteropServices.DispId(104)]
        String callSimpleRequest(String bsURI, String bsMethod, String bsPostedContentType, String bsDataToPost);
    };


    [System.Runtime.InteropServices.GuidAttribute("4d3aec1e-3ab3-447f-9900-cf789d55aab3")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    public interface IsaWebSqlReader
    {
        /// <summary>
        /// In saWebSqlReader, Error is derived from ErrorMessage being non-empty, so the two cannot
        /// disagree. Through COM both are read-only, although the class also has a public setter on
        /// ErrorMessage.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1001)]
        bool Error 
        { get; }

        [System.Runtime.InteropServices.DispId(1002)]
        String ErrorMessage
        { get; }

        /// <summary>
        /// Every execute member runs on the connection this opens, so Connect must succeed first.
        /// Calling Connect again closes the previous connection.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1003)]
        bool Connect(String bsConnectString);

        [System.Runtime.InteropServices.DispId(1004)]
        void Close();

        /// <summary>
        /// Changes which permission procedure GetPermissionGranted calls and disables its
        /// session-id path until it is set back to false.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1005)]
        void SetHybridMode(bool bHybridMode);

        /// <summary>
        /// knr and uid are passed by ref so that a granted check can overwrite them with the values
        /// returned by the database.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1006)]
        bool GetPermissionGranted(String sqlProcName, bool fUseSessionId, ref String knr, ref String uid, String pwd, String session_id, String session_addr);

        [System.Runtime.InteropServices.DispId(1007)]
        String ExecuteSql(String bsStatement);

        [System.Runtime.InteropServices.DispId(1008)]
        int ExecuteSql_PutBlobFromFile(String bsFileName);

        [System.Runtime.InteropServices.DispId(1009)]
        String ExecuteSql_PutFileRef(String bsOriginalFileName, String bsBase64Data);

        /// <summary>
        /// bsParameterLines holds newline-separated rows of semicolon-separated values, and each
        /// non-empty row becomes one EXECUTE of sqlProcName.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1010)]
        String ExecuteSql_AsLines_direct(String sqlProcName, String bsParameterLines);

        [System.Runtime.InteropServices.DispId(1011)]
        String ExecuteSql_AsLines(String sqlProcName, String bsParameterLines, bool fWithTransaction, bool WithKnrAndUid, bool fUseSessionId, String knr, String uid, String pwd, String session_id, String session_addr);

        [System.Runtime.InteropServices.DispId(1012)]
        String ExecuteSql_AsLines_WithFileRefStamp(String sqlProcName, String bsParameterLines, bool fWithTransaction, bool WithKnrAndUid, bool fUseSessionId, String knr, String uid, String pwd, String session_id, String session_addr, String bsOriginalFileName, String bsBase64Data);

        /// <summary>
        /// The blob methods return two lines: the name of column 0, then the base64 of that
        /// column's bytes concatenated over all rows.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1013)]
        String ExecuteSql_GetBlob(String bsStatement);

        [System.Runtime.InteropServices.DispId(1014)]
        String ExecuteSql_GetBlob_AsLines(String sqlProcName, String bsParameterLines, bool fWithTransaction, bool WithKnrAndUid, bool fUseSessionId, String knr, String uid, String pwd, String session_id, String session_addr);

     }

    [System.Runtime.InteropServices.GuidAttribute("bb3755a5-5ae0-42ae-956b-01adea094195")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    public interface IsaWebSqlEncrypt
    {
        /// <summary>
        /// Both take and return strings, so encrypted output crosses COM as text.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1001)]
        String EncryptString(String bsKey, String stringToEncrypt);

        [System.Runtime.InteropServices.DispId(1002)]
        String DecryptString(String bsKey, String stringToDecrypt);
    }
};
