-- Schema, Demo-Daten und gespeicherte Prozeduren für den SQL-Server-Ersatz stubs/sqlserver.py (SQLite).
-- Jede Prozedur ist ein Block hinter "-- PROCEDURE name"; ihre Argumente sind ?1, ?2, ...;
-- die Zeilen der letzten Anweisung eines Blocks sind ihr Ergebnis.

CREATE TABLE ut_WebUser (Knr TEXT, Uid TEXT, Pwd TEXT);
CREATE TABLE ut_WebSession (SessionId TEXT, RemoteAddr TEXT, Knr TEXT, Uid TEXT);
CREATE TABLE ut_Blobs (RecId INTEGER PRIMARY KEY AUTOINCREMENT, BlobId INTEGER, BlobData BLOB);
-- Arg2, Arg4 .. Arg7: die weiteren Werte, die up_Append_FileRef übergeben werden
CREATE TABLE ut_FileRef (LfdNr INTEGER PRIMARY KEY AUTOINCREMENT, FileStamp TEXT, Arg2 INTEGER, BlobId INTEGER,
    Arg4 INTEGER, Arg5 INTEGER, Arg6 TEXT, Arg7 TEXT, FileHandle TEXT, Extension TEXT);

INSERT INTO ut_WebUser VALUES ('1001', 'demo', 'demo');
INSERT INTO ut_WebSession VALUES ('demo-session', '127.0.0.1', '1001', 'demo');

-- PROCEDURE dbo.itcproc_web_Check_Permission
SELECT EXISTS (SELECT 1 FROM ut_WebUser WHERE Knr = ?1 AND Uid = ?2 AND Pwd = ?3) AS Granted, ?1 AS Knr, ?2 AS Uid;

-- PROCEDURE dbo.itcproc_web_Check_Permission2
SELECT COUNT(*) > 0 AS Granted, COALESCE(MIN(Knr), '') AS Knr, COALESCE(MIN(Uid), '') AS Uid
    FROM ut_WebSession WHERE SessionId = ?1 AND RemoteAddr = ?2;

-- PROCEDURE dbo.itcproc_hybrid_Check_Permission
SELECT EXISTS (SELECT 1 FROM ut_WebUser WHERE Knr = ?1 AND Uid = ?2) AS Granted, ?1 AS Knr, ?2 AS Uid;

-- PROCEDURE up_Add_Blobs
INSERT INTO ut_Blobs (BlobId) SELECT COALESCE(MAX(BlobId), 0) + 1 FROM ut_Blobs;
SELECT last_insert_rowid() AS RecId;

-- PROCEDURE up_Add_BlobPart
INSERT INTO ut_Blobs (BlobId) SELECT BlobId FROM ut_Blobs WHERE RecId = ?1;
SELECT last_insert_rowid() AS RecId;

-- PROCEDURE up_Append_FileRef
INSERT INTO ut_FileRef (FileStamp, Arg2, BlobId, Arg4, Arg5, Arg6, Arg7, FileHandle, Extension)
    VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9);

-- PROCEDURE dbo.itcproc_web_Get_FileRef
SELECT FileStamp, FileHandle, Extension FROM ut_FileRef WHERE FileStamp = ?3 ORDER BY LfdNr LIMIT 1;

-- PROCEDURE dbo.itcproc_web_Get_FileRef_Blob
SELECT BlobData FROM ut_Blobs
    WHERE BlobId = (SELECT BlobId FROM ut_FileRef WHERE FileStamp = ?3 ORDER BY LfdNr LIMIT 1) ORDER BY RecId;
