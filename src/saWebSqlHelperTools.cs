/*
 * Static helpers shared by the other classes: file deletion, directory creation, URL and backslash
 * escaping, exception text, MD5 checksums and a settings store. Settings live in one XML document
 * held in a static field. It is loaded on first use from a file named after this assembly, or
 * built from a default template when loading fails. Values are decrypted on read and encrypted on
 * write with an internal key via saWebSqlEncrypt. Changes stay in memory until SaveSettings writes
 * them.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Web;
using System.Security.Cryptography;

namespace saWebSqlHelper
{
    /// <summary>
    /// Statische Hilfsfunktionen für die Anwendung von saWebSqlHelper.
    /// </summary>
    public static class saWebSqlHelperTools
    {
        // Die Konfigurationsdaten werden in einem statischen Container aus der Datei gelesen.
        private static XmlDocument? m_Settings;

        /// <summary>
        /// Löschen einer Datei.
        /// </summary>
        /// <param name="bsFileName">Name der zu löschenden Datei.</param>
        /// <returns>true bei Erfolg</returns>
        static public bool DeleteFile(string bsFileName)
        {
            // Any exception from File.Delete is swallowed and reported as false. A missing file
            // returns true, since File.Delete does not throw for it.
            try
            {
                File.Delete(bsFileName);
                return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Wert URL-codieren.
        /// </summary>
        /// <param name="bsValue"></param>
        /// <returns></returns>
        static public string? encodeUriParameter(string? bsValue)
        {
            return HttpUtility.UrlEncode(bsValue);
        }

        /// <summary>
        /// Wert URL-decodieren.
        /// </summary>
        /// <param name="bsValue"></param>
        /// <returns></returns>
        static public string? decodeUriParameter(string? bsValue)
        {
            return HttpUtility.UrlDecode(bsValue);
        }

        /// <summary>
        /// Datei lesen und anschliessend löschen.
        /// </summary>
        /// <param name="bsFileName"></param>
        /// <returns></returns>
        public static string? ReadFileAndDeleteAfter(string bsFileName)
        {
            // The file is deleted whether reading succeeds or not, so a request body can be read
            // only once. A failed read returns null.
            try
            {
                string result = File.ReadAllText(bsFileName, Encoding.UTF8);
                saWebSqlHelperTools.DeleteFile(bsFileName);
                return result;
            } catch
            {
                saWebSqlHelperTools.DeleteFile(bsFileName);
                return null;
            }
        }

        /// <summary>
        /// Fehlermeldung aus Exception lesen.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        static public string GetMessageFromException(Exception? e)
        {
            // Recurses to the innermost exception that has a non-empty message, then formats it as
            // "TypeName:\r\n\r\nSource\r\nMessage", leaving out the source line when there is
            // none. Null gives "".
            if (e != null)
            {
                if (null != e.InnerException && null != e.InnerException.Message && "" != e.InnerException.Message) { return GetMessageFromException(e.InnerException); }

                string sResult = e.GetType().ToString() + ":\r\n\r\n" + (e.Source != null ? e.Source + "\r\n" : "");
                if (null == e.Message) { return sResult + e.GetType().ToString(); }
                return sResult + e.Message;
            }
            else { return ""; }
        }

        /// <summary>
        /// Sonderzeichen der selbstgestrickten Transportvariante kodieren.
        /// 
        /// Dies ersetzt die überflüssige Codierung der Zoll-Fehlertexte.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        static public string csvEncode(string s)
        {
            // Backslash, semicolon, '=', CR, LF, double quote and tab each become a two-character
            // escape starting with a backslash. For example, "a;b" plus a line feed becomes
            // "a\sb\n", so the output never contains a semicolon, quote or line break.
            StringBuilder sb = new StringBuilder();
            char c;
            for (int n = 0; n < s.Length; n++)
            {
                c = s[n];
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case ';': sb.Append("\\s"); break;
                    case '=': sb.Append("\\="); break;
                    case '\r': sb.Append("\\r"); break; 
                    case '\n': sb.Append("\\n"); break;
                    case '"': sb.Append("\\q"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sonderzeichen der selbstgestrickten Transportvariante dekodieren.
        /// 
        /// Dies ersetzt die überflüssige Codierung der Zoll-Fehlertexte.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        static public string csvDecode(string s, bool bForSql)
        {
            // Reverses csvEncode. After a backslash, r, n, t, s and q map back to CR, LF, tab, ';'
            // and '"', and any other character, such as '=' or a second backslash, is copied as
            // is. With bForSql every single quote, escaped or not, is doubled, e.g. "it's" becomes
            // "it''s". A lone trailing backslash produces nothing.
            StringBuilder sb = new StringBuilder();
            bool bEmbedded = false;
            char c;
            for (int n = 0; n < s.Length; n++)
            {
                c = s[n];
                if (bEmbedded)
                {
                    switch (c)
                    {
                        case 'r': sb.Append('\r'); break;
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 's': sb.Append(';'); break;
                        case 'q': sb.Append('"'); break;
                        case '\'' when bForSql: sb.Append("''"); break;
                        default: sb.Append(c); break;
                    }
                    bEmbedded = false;
                }
                else
                {
                    if(bForSql && (c == '\'')) {
                        sb.Append("''");
                    }
                    else
                    {
                        if (c == '\\') { bEmbedded = true; }
                        else { sb.Append(c); }
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Setting auslesen
        /// </summary>
        /// <param name="bsName">Name der Eigenschaft</param>
        /// <param name="bsParagraph">Name des Abschnitts, Standard = 'default'</param>
        /// <returns></returns>
        static public string GetSetting(string bsName, string bsDefault = null, string bsParagraph = "default")
        {
            // Only the first element with the paragraph's name and its first matching child are
            // examined. A non-empty value is decrypted; one that can't be decrypted comes back as
            // "" because DecryptString swallows the error. bsDefault applies only when the setting
            // is absent or empty.
            string sResult = bsDefault != null ? bsDefault : "";
            OpenSettings();

            XmlNode? objParagraph = m_Settings.DocumentElement.FirstChild;
            while (null != objParagraph)
            {
                if (objParagraph.LocalName == bsParagraph)
                {
                    XmlNode? objSetting = objParagraph.FirstChild;
                    while (null != objSetting)
                    {
                        if (objSetting.LocalName == bsName)
                        {
                            if (!string.IsNullOrEmpty(objSetting.InnerText))
                            {
                                sResult = new saWebSqlEncrypt().DecryptString(GetInternalKey(), objSetting.InnerText);
                            }
                            break;
                        }
                        objSetting = objSetting.NextSibling;
                    }
                    break;
                }
                objParagraph = objParagraph.NextSibling;
            }
            return sResult;
        }

        /// <summary>
        /// Setting schreiben
        /// </summary>
        /// <param name="bsName"></param>
        /// <param name="bsValue"></param>
        /// <param name="bsParagraph"></param>
        static public void SetSetting(string bsName, string bsValue, string bsParagraph = "default")
        {
            // Updates the first matching child, or appends a new element, storing the encrypted
            // value either way. Nothing is written to disk here.
            OpenSettings();
            XmlNode? objParagraph = m_Settings.DocumentElement.FirstChild;
            while (null != objParagraph)
            {
                if (objParagraph.LocalName == bsParagraph)
                {
                    bool bFound = false;
                    XmlNode? objPropertyNode = objParagraph.FirstChild;
                    while (null != objPropertyNode)
                    {
                        if (objPropertyNode.LocalName == bsName)
                        {
                            objPropertyNode.InnerText = new saWebSqlEncrypt().EncryptString(GetInternalKey(), bsValue);
                            bFound = true;
                            break;
                        }
                        objPropertyNode = objPropertyNode.NextSibling;
                    }
                    if (!bFound)
                    {
                        XmlElement objElement = m_Settings.CreateElement(bsName);
                        objElement.InnerText = new saWebSqlEncrypt().EncryptString(GetInternalKey(), bsValue);
                        objParagraph.AppendChild(objElement);
                    }
                    break;
                }
                objParagraph = objParagraph.NextSibling;
            }
            // A null objParagraph means no paragraph of that name exists. One is appended, and the
            // repeated call then finds it and sets the value.
            if (null == objParagraph)
            {
                // Abschnitt fehlt: anlegen und den Wert darin setzen.
                m_Settings.DocumentElement.AppendChild(m_Settings.CreateElement(bsParagraph));
                SetSetting(bsName, bsValue, bsParagraph);
            }
        }

        /// <summary>
        /// Settings-Datei einmalig öffnen.
        /// </summary>
        private static void OpenSettings()
        {
            // Loads only once per process. Any load failure, including a missing or malformed
            // file, falls back to the built-in template with empty entries, which stays in memory
            // until SaveSettings.
            if(null == m_Settings)
            {
                m_Settings = new XmlDocument();
                // Keeps indentation and line breaks, so a saved file keeps the layout it was
                // loaded with.
                m_Settings.PreserveWhitespace = true;
                try {
                    m_Settings.Load(GetSettingsFileName()); 
                }
                catch
                { 
                    // Keine Datei gefunden, es wird eine `Defaults`-Struktur angelegt.
                    m_Settings.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n" +
                        "<settings>" +
                        "\r\n\t<default>" +
                        "\r\n\t\t<connect></connect>" + 
                        "\r\n\t\t<key></key>" + 
                        "\r\n\t\t<https></https>" + 
                        "\r\n\t\t<port></port>" + 
                        "\r\n\t\t<knr></knr>" + 
                        "\r\n\t\t<uid></uid>" +
                        "\r\n\t\t<pwd></pwd>" +
                        "\r\n\t</default>" +
                        "\r\n</settings>");
                }
            }
        }

        private static string GetInternalKey()
        {
            return "INTERNAL_KEY_HERE";
        }

        /// <summary>
        /// Info: Dateiname für Schlüssel-Datei erstellen
        /// </summary>
        /// <returns></returns>
        public static string GetSettingsFileName()
        {
            // The file is "<assembly file name>.Settings.xml" in a fixed subfolder of the common
            // application data folder. CreateDirEx creates that folder before the name is
            // returned.
            string sPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ExampleVendor\\WEB-Server\\";
            
            // Nach Möglichkeit erstellen, wenn es diesen Pfad noch nicht gibt.
            CreateDirEx(sPath); // evtl Return false (write error...)
            return sPath + Path.GetFileName(GetModuleFileName()) + ".Settings.xml";
        }

        /// <summary>
        /// Settings-Datei explizit speichern
        /// </summary>
        public static void SaveSettings()
        {
            // Does nothing if the settings were never opened; save errors reach the caller.
            if (null != m_Settings)
            {
                m_Settings.Save(GetSettingsFileName());
            }
        }

        /// <summary>
        /// Liest den Namen und Pfad des begin-Moduls
        /// </summary>
        /// <returns></returns>
        public static string GetModuleFileName()
        {
            return Assembly.GetExecutingAssembly().Location;
        }

        /// <summary>
        /// Unterverzeichnisse samt beteiligter Ordner-Elternelemente bei Bedarf vorher anlegen.
        /// </summary>
        /// <param name="lpName">Pfadangabe des zu erstellenden Ordnernamens.</param>
        /// <returns>true bei Erfolg.</returns>
        public static bool CreateDirEx(string lpName)
        {
            // letztes Zeichen \ abschneiden.
            if (lpName.Length > 2 && lpName[lpName.Length - 1] == '\\') { lpName = lpName.Substring(0, lpName.Length - 1); }
            // Recursion stops at a drive such as "C:" or at the "\\" prefix of a UNC path. For
            // "C:\A\B\", the trailing backslash is cut to give "C:\A\B". If that folder is
            // missing, the parent "C:\A\" is handled first, which leads to "C:\", cut to "C:" and
            // accepted. The folders are then created from the top down.
            if (lpName.Length == 2)
            {
                if (lpName == "\\\\" || lpName.Substring(1) == ":") { return true; }
            }
            if (!Directory.Exists(lpName))
            {
                int i = lpName.Length;
                // i stops just after the last backslash, so the parent keeps a trailing backslash
                // that the recursive call strips.
                while (i > 2 && lpName[i - 1] != '\\') { i = i - 1; }
                // Get Parent: 
                if (false == CreateDirEx(lpName.Substring(0, i)))
                {
                    return false;
                }

                try
                {
                    Directory.CreateDirectory(lpName);
                }
                catch (Exception) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Prüfsumme einer Datei als MD5-HEX zurückgeben.
        /// </summary>
        /// <param name="bsFileName"></param>
        /// <returns></returns>
        public static string getMD5FromFile(string bsFileName)
        {
            // Any error, such as a missing or locked file, returns an empty string.
            try
            {
                string bsResult = "";
                using (MD5 objMD5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(bsFileName))
                    {
                        // HASH aus Byte-Array erstellen.
                        byte[] bHash = objMD5.ComputeHash(stream);

                        // Ausgabe in Little-Endian und gedreht...

                        byte[] bReturn = new byte[bHash.Length];

                        // Each 4-byte group of the hash is reversed: 00 01 02 03 04 05 06 07 …
                        // becomes 03 02 01 00 07 06 05 04 …, then printed as 32 uppercase hex
                        // digits without dashes.
                        bReturn[0] = bHash[3];
                        bReturn[1] = bHash[2];
                        bReturn[2] = bHash[1];
                        bReturn[3] = bHash[0];

                        bReturn[4] = bHash[7];
                        bReturn[5] = bHash[6];
                        bReturn[6] = bHash[5];
                        bReturn[7] = bHash[4];

                        bReturn[8] = bHash[11];
                        bReturn[9] = bHash[10];
                        bReturn[10] = bHash[9];
                        bReturn[11] = bHash[8];

                        bReturn[12] = bHash[15];
                        bReturn[13] = bHash[14];
                        bReturn[14] = bHash[13];
                        bReturn[15] = bHash[12];

                        bsResult = BitConverter.ToString(bReturn).Replace("-", "");
                    }
                }
                return bsResult;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
