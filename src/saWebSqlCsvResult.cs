/*
 * Holds a CSV result text and lets a caller walk it row by row. Attach splits the text into a
 * header of field names and a list of raw row strings, then selects the first row. setPosition
 * splits one stored row into the current fields, and the getters read from those arrays. Rows are
 * kept encoded, and only the value a caller asks for is passed through csvDecode.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace saWebSqlHelper
{
    /// <summary>
    /// COM-Ergebnis im CSV-Format: erste Zeile Feldnamen, dann eine Zeile je Datensatz,
    /// Werte durch ';' getrennt und mit csvEncode codiert.
    /// </summary>
    [Guid("3f0b6c52-8d1e-4a57-9c2b-7e41d5a9f186")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class saWebSqlCsvResult : IsaWebSqlCsvResult
    {
        private string[] m_FieldNames = new string[0];
        private List<string> m_Rows = new List<string>();
        /// <summary>
        /// Holds the fields of the selected row. It stays empty until setPosition succeeds, so
        /// getFieldValue returns "" before then, and also when there are no data rows.
        /// </summary>
        private string[] m_CurrentRow = new string[0];

        public bool Attach(string csvText)
        {
            // All state is reset first, so a failed Attach leaves an empty result rather than the
            // previous one.
            m_FieldNames = new string[0];
            m_Rows = new List<string>();
            m_CurrentRow = new string[0];
            if (string.IsNullOrEmpty(csvText)) { return false; }

            // For example, "Name;Text\r\nA;x\sy\nz\r\nB;\\\r\n" splits into four lines, the last
            // one empty. That gives nCount 3, so rows 0 and 1 are kept.
            string[] lines = csvText.Replace("\r\n", "\n").Split('\n');
            // Eine leere, spaltenlose Kopfzeile liefert kein Ergebnis.
            if (lines[0].Length == 0) { return false; }
            m_FieldNames = lines[0].Split(';');
            // Die letzte Zeile endet mit einem Zeilenumbruch, danach folgt kein Datensatz mehr.
            int nCount = (lines[lines.Length - 1].Length == 0) ? lines.Length - 1 : lines.Length;
            for (int n = 1; n < nCount; n++) { m_Rows.Add(lines[n]); }
            // Selects the first row. With no data rows this returns false, but Attach still
            // reports true and the current row stays empty.
            setPosition(0);
            return true;
        }

        public bool setPosition(int n)
        {
            if (n < 0 || n >= m_Rows.Count) { return false; }
            m_CurrentRow = m_Rows[n].Split(';');
            return true;
        }

        public string getFieldName(int n)
        {
            return (n >= 0 && n < m_FieldNames.Length) ? m_FieldNames[n] : "";
        }

        public string getFieldValue(int n)
        {
            return (n >= 0 && n < m_CurrentRow.Length) ? saWebSqlHelperTools.csvDecode(m_CurrentRow[n], false) : "";
        }

        public string getFieldValueByName(string bsName)
        {
            // A missing name gives IndexOf -1, which getFieldValue turns into "". With duplicate
            // field names the first one wins.
            return getFieldValue(Array.IndexOf(m_FieldNames, bsName));
        }

        public string getRowRaw(int n)
        {
            return (n >= 0 && n < m_Rows.Count) ? m_Rows[n] : "";
        }
    }
}
