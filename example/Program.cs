// Beispiel: übernimmt den Teil der PHP-Seite. Der gepostete Request (url-codierte Formularfelder)
// kommt von der Standardeingabe, die Verbindungszeichenfolge aus dem ersten Argument
// (ohne Argument gilt die gespeicherte Einstellung `connect`).
using System;
using saWebSqlHelper;

IsaWebSqlHelper objHelper = new saWebSqlHelper.saWebSqlHelper();
objHelper.ParseRequestFromString(Console.In.ReadToEnd().Trim());
IsaWebSqlResult objResult = objHelper.ExecuteSql(args.Length > 0 ? args[0] : "");
Console.WriteLine(objResult.GetErrorMessage() != "" ? objResult.GetErrorMessage() : objResult.GetResult());
