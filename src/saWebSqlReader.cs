/*
 * Runs SQL over one ODBC connection for COM callers and returns the results as text. Connect
 * stores the connection in m_OdbcConnection, and every execute method uses it. Failures are not
 * thrown to the caller; they are recorded in ErrorMessage, which Error reads. Queries come back as
 * a header line of column names plus one semicolon-separated line per row. The AsLines methods
 * first call GetPermissionGranted and then build EXECUTE batches with MakeSqlStatement. Uploads
 * store a file in ut_Blobs in chunks and reference it from ut_FileRef by an MD5 stamp.
 */
using System;
using System.Data.Odbc;
using System.Text;
using System.IO;

namespace saWebSqlHelper
{
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.GuidAttribute("a8812168-9814-4250-b88d-9527bcf308fa")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public partial class saWebSqlReader : IsaWebSqlReader
    {
        // ----- private data -------
        private OdbcConnection m_OdbcConnection;

        // ----- data -------------
        public bool Error
        {
            // There is no separate flag, so clearing ErrorMessage also clears Error.
            get { return !String.IsNullOrEmpty(ErrorMessage); }
        }
        /// <summary>
        /// Set by HandleException or by the AsLines denial path. ExecuteSql, ExecuteSql_GetBlob and
        /// both Put methods reset it on entry, so it describes the latest of those calls.
        /// </summary>
        public String ErrorMessage
        {
            get;
            set;
        }
        /// <summary>
        /// When true, GetPermissionGranted uses the hybrid check procedure and ignores
        /// fUseSessionId.
        /// </summary>
        private bool m_HybridMode;
        
        // ----- public interface -------
        public saWebSqlReader()
        {
            ErrorMessage = null;
            m_OdbcConnection = null;
            m_HybridMode = false;
        }
        // ------
        public bool Connect(String bsConnectString)
        {
            try
            {
                // An existing connection is closed before it is replaced, so reconnecting does not
                // leave the old one open.
                if (m_OdbcConnection != null) m_OdbcConnection.Close();
                m_OdbcConnection = new OdbcConnection(bsConnectString);
                m_OdbcConnection.Open();
            }
            catch (Exception e)
            {
                HandleException(e);
                // On failure the field is cleared, so the return value below is false and a
                // constructed but unopened connection is dropped.
                m_OdbcConnection = null;
            }
            return (m_OdbcConnection == null) ? false : true;
        }
        // ---
        public void Close()
        {
            // Errors from closing are swallowed, and afterwards the object always has no
            // connection and no error.
            try
            {
                if (m_OdbcConnection != null)
                {
                    m_OdbcConnection.Close();
                }
            }
            catch (Exception)
            {
            }
            m_OdbcConnection = null;
            ErrorMessage = null;
        }
        // ---
        public String ExecuteSql(String bsStatement)
        {
            ErrorMessage = null;
            try
            {
                // ---
                OdbcCommand command = new OdbcCommand(bsStatement, m_OdbcConnection);
                OdbcDataReader reader = command.ExecuteReader();
                StringBuilder sb = new StringBuilder();
                // ---
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // The header line holds the column names joined by semicolons, e.g.
                    // 'Granted;Knr;Uid' for the permission check.
                    if (i > 0) sb.Append(";");
                    sb.Append(reader.GetName(i));
                }
                sb.AppendLine();
                // ---
                while (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (i > 0) sb.Append(";");
                        // The separator is appended before the try, so a field whose read throws
                        // still leaves an empty slot and the row keeps its column count.
                        try
                        {
                            // For DateTime columns only the first ten characters of the driver's
                            // string form are kept.
                            if (reader.GetFieldType(i) == typeof(DateTime))
                            {
                                // GetDateTime gibt leider die lokale Uhrzeit zurueck,
                                // daher den Umweg ueber den String
                                sb.Append(reader.GetString(i).Substring(0, 10));
                            }
                            else
                            {
                                // The value is right-trimmed before csvEncode, so trailing spaces
                                // of padded char columns are dropped.
                                sb.Append(saWebSqlHelperTools.csvEncode(reader.GetString(i).TrimEnd()));
                            }
                        }
                        catch (Exception)
                        {
                            // das kommt vor wenn NULL zurueckgegeben wird
                        }
                    }
                    sb.AppendLine();
                }
                // ---
                reader.Close();
                // ---
                return sb.ToString();
            }
            catch (Exception e)
            {
                // A successful query always yields at least a line break after the header, so an
                // empty string only comes from this failure path.
                HandleException(e);
                return "";
            }
        }
        // ---
        public String ExecuteSql_GetBlob(String bsStatement)
        {
            ErrorMessage = null;
            try
            {
                // ---
                OdbcCommand command = new OdbcCommand(bsStatement, m_OdbcConnection);
                // Only column 0 is used. Its name becomes the first output line.
                OdbcDataReader reader = command.ExecuteReader();
                StringBuilder sb = new StringBuilder();
                // der Name
                sb.AppendLine(reader.GetName(0));
                // das Ergebnis wird in eine Datei geschrieben
                String tempPath = System.IO.Path.GetTempPath() + System.IO.Path.GetRandomFileName();
                // Column 0's bytes from each row are appended in order to a random temp file. If
                // column 0 is not byte[], nothing is written, and the second line is the base64 of
                // an empty array, which is empty.
                using (FileStream fs = new FileStream(tempPath, FileMode.OpenOrCreate))
                {
                    // der Reader arbeitet in Häppchen fester Länge und muss daher ggfs. mehrfach aufgerufen werden
                    while (reader.Read() && reader.GetFieldType(0) == typeof(byte[]))
                    {
                        byte[] b = (byte[])reader.GetValue(0);                        
                        fs.Write(b, 0, b.Length);
                    }
                }
                reader.Close();
                // Jetzt die Datei in Base64-Codierung laden
                byte[] data = System.IO.File.ReadAllBytes(tempPath);
                // The whole file is read into memory before it is deleted, so the blob and its
                // base64 text are held at once.
                saWebSqlHelperTools.DeleteFile(tempPath);
                // For example, a blob of bytes 01 02 03 gives the base64 line 'AQID'.
                sb.AppendLine(Convert.ToBase64String(data));
                // ---
                return sb.ToString();
            }
            catch (Exception e)
            {
                HandleException(e);
                return "";
            }
        }
        // ---
        public String ExecuteSql_AsLines_direct(String sqlProcName, String bsParameterLines)
        {
            // No permission check, no transaction and no knr or uid arguments are added.
            String bsCall = MakeSqlStatement(sqlProcName, bsParameterLines, false, false, "", "");
            return ExecuteSql(bsCall);
        }
        // -----------
        public bool GetPermissionGranted(String sqlProcName, bool fUseSessionId, ref String knr, ref String uid, String pwd, String session_id, String session_addr)
        {
            // The session path sends session_id;session_addr;sqlProcName to Check_Permission2. The
            // other path sends pwd;sqlProcName with knr and uid placed first, giving EXECUTE proc
            // 'knr','uid','pwd','sqlProcName'.
            String sParameters;
            String bsPermissionCheck;

            // In hybrid mode the session path is never taken, even when fUseSessionId is true.
            if (fUseSessionId && !m_HybridMode)
            {
                sParameters = session_id + ";" + session_addr + ";" + sqlProcName;
                bsPermissionCheck = MakeSqlStatement("dbo.itcproc_web_Check_Permission2", sParameters, false, false, "", "");
            }
            else
            {
                sParameters = pwd + ";" + sqlProcName;
                bsPermissionCheck = MakeSqlStatement(
                    m_HybridMode
                    ? "dbo.itcproc_hybrid_Check_Permission"
                    : "dbo.itcproc_web_Check_Permission",
                    sParameters, false, true,
                    knr, uid);
            }

            bool granted = false;
            // MS-SQL Server hat einen Bug:
            // Wird bei der Ausführung einer gespeicherten Prozedur eine leere Ergebnismenge zurückgegeben
            // so fehlt die Rergebniszeile im Rückgabe-Kollektion. Das führt zu einem Fehler in .Net
            // sobald der Datendienst versucht, auf die zruückgegebene Tabelle zuzugreifen.
            // Eine leere, spaltenlose Zeile wird von der Anwendung abgefangen.
            IsaWebSqlCsvResult result = new saWebSqlCsvResult();
            // If ExecuteSql fails it returns an empty string and leaves ErrorMessage set, which
            // the AsLines methods then keep instead of their generic denial text.
            result.Attach(ExecuteSql(bsPermissionCheck));
            // Auf die Spaltenreihenfolge muss geachtet werden:
            // Das Ergebnis muss in dieser Reihenfolge stehen!
            // Andernfalls stehen die Nummern in den falschen Variablen in Delphi
            if (result.setPosition(0)
                && (result.getFieldName(0) == "Granted")
                && (result.getFieldName(1) == "Knr")
                && (result.getFieldName(2) == "Uid")
                && (result.getFieldValue(0) == "1"))
            {
                // Access is granted only if the first row has columns Granted, Knr and Uid in that
                // order and Granted is exactly '1'. Values such as 'True' or '0' deny access. On a
                // grant, knr and uid are then replaced by the database values.
                granted = true;
                // zur Sicherheit noch einmal die hochgebuchten Nummern zurückgeben
                knr = result.getFieldValue(1);
                uid = result.getFieldValue(2);
            }
            return granted;
        }
        // -----
        public String ExecuteSql_AsLines(String sqlProcName, String bsParameterLines, bool fWithTransaction, bool WithKnrAndUid, bool fUseSessionId, String knr, String uid, String pwd, String session_id, String session_addr)
        {
            // The check may overwrite knr and uid, and the returned values, not the caller's, go
            // into the statement.
            bool granted = this.GetPermissionGranted(sqlProcName, fUseSessionId, ref knr, ref uid, pwd, session_id, session_addr);

            // ---
            if (granted)
            {
                String bsCall = MakeSqlStatement(sqlProcName, bsParameterLines, fWithTransaction, WithKnrAndUid, knr, uid);
                return ExecuteSql(bsCall);
            }
            else
            {
                // The generic denial message is set only when the check produced no error of its
                // own.
                if (String.IsNullOrEmpty(ErrorMessage))
                {
                    ErrorMessage = "Die Berechtigung fuer den angeforderten Vorgang konnte nicht bestätigt werden.";
                }
                return "";
            }
        }
        // -------
        public String ExecuteSql_AsLines_WithFileRefStamp(String sqlProcName, String bsParameterLines, bool fWithTransaction, bool WithKnrAndUid, bool fUseSessionId, String knr, String uid, String pwd, String session_id, String session_addr, String bsOriginalFileName, String bsBase64Data)
        {
            bool granted = this.GetPermissionGranted(sqlProcName, fUseSessionId, ref knr, ref uid, pwd, session_id, session_addr);

            // ---
            if (granted)
            {
                // die Datei als Blob ablegen, ihr Stempel wird letzter Parameter jedes Aufrufs
                String bsStamp = ExecuteSql_PutFileRef(bsOriginalFileName, bsBase64Data);
                // If storing the file failed, nothing is executed and ErrorMessage keeps that
                // failure.
                if (Error) return "";
                StringBuilder sb = new StringBuilder();
                // The stamp becomes the extra last value of each non-empty line, or the only value
                // when there are no lines. For example, lines 'a;b\r\nc' with stamp S give
                // 'a;b;S\nc;S\n'.
                if (String.IsNullOrEmpty(bsParameterLines)) sb.Append(bsStamp);
                else
                {
                    foreach (String line in bsParameterLines.Replace("\r", "").Split('\n'))
                    {
                        if (!String.IsNullOrEmpty(line)) sb.Append(line + ";" + bsStamp + "\n");
                    }
                }
                String bsCall = MakeSqlStatement(sqlProcName, sb.ToString(), fWithTransaction, WithKnrAndUid, knr, uid);
                return ExecuteSql(bsCall);
            }
            else
            {
                if (String.IsNullOrEmpty(ErrorMessage))
                {
                    ErrorMessage = "Die Berechtigung fuer den angeforderten Vorgang konnte nicht bestätigt werden.";
                }
                return "";
            }
        }
        // -------
        public String ExecuteSql_GetBlob_AsLines(String sqlProcName, String bsParameterLines, bool fWithTransaction, bool WithKnrAndUid, bool fUseSessionId, String knr, String uid, String pwd, String session_id, String session_addr)
        {
            bool granted = this.GetPermissionGranted(sqlProcName, fUseSessionId, ref knr, ref uid, pwd, session_id, session_addr);

            // ---
            if (granted)
            {
                // This uses the same gate as ExecuteSql_AsLines, but the batch runs through
                // ExecuteSql_GetBlob, so only column 0 comes back, as base64.
                String bsCall = MakeSqlStatement(sqlProcName, bsParameterLines, fWithTransaction, WithKnrAndUid, knr, uid);
                return ExecuteSql_GetBlob(bsCall);
            }
            else
            {
                if (String.IsNullOrEmpty(ErrorMessage))
                {
                    ErrorMessage = "Die Berechtigung fuer den angeforderten Vorgang konnte nicht bestätigt werden.";
                }
                return "";
            }
        }
        // ------------
        private String MakeSqlStatement(String procName, String csvLines, bool bWithTransaction, bool WithKnrAndUid, String knr, String uid)
        {
            // Builds one EXECUTE line per non-empty input line. For example, proc p with lines
            // 'x;y\n\nz' and no transaction gives EXECUTE p 'x','y' and EXECUTE p 'z', with values
            // after csvDecode.
            StringBuilder sb = new StringBuilder();

            if (bWithTransaction) sb.AppendLine("BEGIN TRANSACTION");
            // ---
            if (String.IsNullOrEmpty(csvLines))
            {
                // Empty csvLines still runs the procedure once, with only knr and uid or with no
                // arguments.
                sb.AppendLine("EXECUTE " + procName + " " + MakeSqlParameters("", WithKnrAndUid, knr, uid));
            }
            else
            {
                // CR characters are removed first, so both \r\n and \n line ends split the same
                // way.
                csvLines = csvLines.Replace("\r", "");
                foreach (String line in csvLines.Split('\n'))
                {
                    if (!String.IsNullOrEmpty(line))
                    {
                        sb.AppendLine("EXECUTE " + procName + " " + MakeSqlParameters(line, WithKnrAndUid, knr, uid));
                    }
                }
            }
            // ---
            if (bWithTransaction)
            {
                // The transaction is opened and committed in the same batch text, so it spans
                // exactly the EXECUTE lines built here.
                sb.AppendLine("SELECT 1 AS success");
                sb.AppendLine("COMMIT TRANSACTION");
            }
            return sb.ToString();
        }
        // ---
        private String MakeSqlParameters(String line, bool WithKnrAndUid, String knr, String uid)
        {
            StringBuilder sb = new StringBuilder();
            // first means a value has already been written and the next one needs a comma. For
            // example, knr '7', uid '3' and line 'a;b' give '7','3','a','b'.
            bool first = false;
            // ---
            if (WithKnrAndUid)
            {
                sb.Append(MakeSqlParameter(knr)+","+MakeSqlParameter(uid));
                first = true;
            }
            // ---
            foreach (String s in String.IsNullOrEmpty(line) ? new String[0] : line.Split(';'))
            {
                if (first) sb.Append(",");
                // Every semicolon-split part, including empty ones from ';;' or a trailing ';',
                // becomes an argument. MakeSqlParameter passes each through csvDecode(s, true) and
                // wraps it in single quotes, so each reaches the procedure as a string literal.
                sb.Append(MakeSqlParameter(s));
                first = true;
            }
            // ---
            return sb.ToString();
        }
        // ---
        private String MakeSqlParameter(String s)
        {
            // ---
            return "'"+saWebSqlHelperTools.csvDecode(s,true)+"'";
        }
        // ---
        private void HandleException(Exception e)
        {
            // The exception is not rethrown, so COM callers see failures only through Error and
            // ErrorMessage.
            ErrorMessage = saWebSqlHelperTools.GetMessageFromException(e);
        }

        public void SetHybridMode(bool bHybridMode)
        {
            // This only affects later GetPermissionGranted calls.
            m_HybridMode = bHybridMode;
        }


        public int ExecuteSql_PutBlobFromFile(String bsFileName)
        {
            ErrorMessage = null;
            // Returns 0 on failure and also for an empty file, since a zero-byte read never enters
            // the loop.
            long BlobId = 0;
            long RecId = 0;
            try
            {
                // The file is sent in chunks of 16777216 bytes, so a 40 MiB file is sent as 16, 16
                // and 8 MiB chunks.
                int PacketSize = 16777216;
                byte[] buffer = new byte[PacketSize];
                // ---
                using (FileStream fs = File.OpenRead(bsFileName))
                {
                    int bytesread = fs.Read(buffer, 0, buffer.Length);
                    while (bytesread > 0)
                    {
                        // Get Next RecID
                        OdbcCommand command = new OdbcCommand(((RecId <= 0) ? "EXECUTE up_Add_Blobs" : "EXECUTE up_Add_BlobPart " + RecId.ToString()), m_OdbcConnection);
                        // The first chunk calls up_Add_Blobs. Each later chunk calls
                        // up_Add_BlobPart with the previous RecId and takes the RecId it returns.
                        OdbcDataReader reader = command.ExecuteReader();
                        if (reader.Read()) RecId = reader.GetInt64(0);
                        reader.Close();
                        // BlobId is looked up once, from the first record, and identifies the
                        // whole blob.
                        if (BlobId == 0)
                        {
                            // get blobId
                            command = new OdbcCommand("SELECT BlobId FROM ut_Blobs WHERE RecId = " + RecId.ToString(), m_OdbcConnection);
                            reader = command.ExecuteReader();
                            if (reader.Read()) BlobId = reader.GetInt64(0);
                            reader.Close();
                        }
                        // ---
                        command = new OdbcCommand("UPDATE ut_Blobs SET BlobData = ? WHERE RecId = "+RecId.ToString(), m_OdbcConnection);
                        OdbcParameter p = command.CreateParameter();
                        p.OdbcType = System.Data.Odbc.OdbcType.Image;
                        // The full buffer is bound, but Size caps the bytes sent at bytesread, so
                        // a shorter last chunk does not carry leftover bytes from the previous
                        // one.
                        p.Size = bytesread;
                        p.Value = buffer;
                        command.Parameters.Add(p);
                        command.ExecuteNonQuery();
                        // and read next packet
                        bytesread = fs.Read(buffer, 0, buffer.Length);
                    }
                }
                // The long BlobId is cast to int for the COM return value.
                return (int)BlobId;
            }
            catch (Exception e)
            {
                HandleException(e);
                return 0;
            }
        }


        public String ExecuteSql_PutFileRef(String bsOriginalFileName, String bsBase64Data)
        {
            String MD5;
            ErrorMessage = null;
            // convert to a file
            String bsNewFileName = System.IO.Path.GetTempPath() + System.IO.Path.GetRandomFileName();
            // The decoded data goes to a temp file so that getMD5FromFile and
            // ExecuteSql_PutBlobFromFile can both read it. The finally block deletes the file on
            // every path.
            try
            {
                byte[] data = Convert.FromBase64String(bsBase64Data);
                System.IO.File.WriteAllBytes(bsNewFileName, data);
                MD5 = saWebSqlHelperTools.getMD5FromFile(bsNewFileName);
                // For this one hash value nothing is stored, and an empty stamp is returned
                // without setting Error.
                if (MD5 != "D98C1DD404B2008F980980E97E42F8EC")
                {
                    // check if blob already exists
                    String bsCall = "SELECT TOP 1 BlobId FROM ut_FileRef WHERE FileStamp = '" + MD5 + "' ORDER BY LfdNr";
                    // Files are deduplicated by MD5: if a ut_FileRef row already has this stamp,
                    // nothing is stored or appended, and only the stamp is returned.
                    OdbcCommand command = new OdbcCommand(bsCall, m_OdbcConnection);
                    OdbcDataReader reader = command.ExecuteReader();
                    long BlobId = reader.Read() ? reader.GetInt64(0) : 0;
                    reader.Close();
                    // insert when not found
                    if (BlobId == 0)
                    {
                        // save filename and extension
                        String FileHandle = System.IO.Path.GetFileName(bsOriginalFileName).Replace("'", "");
                        // Single quotes are stripped so the names cannot end the quoted literals
                        // they go into. For example, 'C:\docs\report.v2.PDF' gives FileHandle
                        // report.v2.PDF and Extension PDF.
                        String Extension = System.IO.Path.GetExtension(bsOriginalFileName).Replace("'", "").TrimStart('.');
                        // save blob as a new record
                        BlobId = ExecuteSql_PutBlobFromFile(bsNewFileName);
                        // without a stored blob there is nothing to reference
                        if (Error) return "";
                        // reference the new blob
                        bsCall = "EXECUTE up_Append_FileRef '" + MD5 + "',1, " + BlobId.ToString() + ",1,0,'(upload)','','" + FileHandle + "','" + Extension + "'";
                        // The new reference links the MD5 stamp to the BlobId just stored.
                        command = new OdbcCommand(bsCall, m_OdbcConnection);
                        command.ExecuteNonQuery();
                    }
                }
                else
                {
                    MD5 = "";
                }
                // The stamp is what ExecuteSql_AsLines_WithFileRefStamp appends as the last
                // parameter of each line.
                return MD5;
            }
            catch (Exception e)
            {
                HandleException(e);
                return "";
            }
            finally
            {
                // delete the uploaded file
                saWebSqlHelperTools.DeleteFile(bsNewFileName);
            }
        }

    }
}
