/*
 * Holds the text and error message of one SQL execution for COM callers and maps null to "" in
 * both getters. GetCsvResult hands the text to a CSV parser object and returns that object
 * whatever Attach reports.
 */
using System;
using System.Runtime.InteropServices;

namespace saWebSqlHelper
{
    /// <summary>
    /// COM-Ergebnis.
    /// </summary>
    [Guid("165a38bd-537b-424f-828e-d60e0bad19de")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    class saWebSqlResult : IsaWebSqlResult
    {
        public string? bsResult { get; set; }
        public string? bsError { get; set; }

        public string GetResult()
        {
            if (null == bsResult) { return ""; }
            return bsResult;
        }

        public string GetErrorMessage()
        {
            if (null == bsError) { return ""; }
            return bsError;
        }

        public IsaWebSqlCsvResult GetCsvResult()
        {
            IsaWebSqlCsvResult objResult = new saWebSqlCsvResult();
            objResult.Attach(GetResult());
            return objResult;
        }
    }
}
