/*
 * Sends one synchronous HTTP request per call and keeps the outcome in fields for the caller to
 * query afterwards. callSimpleRequest first resets the success flag, error text and content type.
 * It sends a POST body when asked, and any other method text sends the default GET. It then reads
 * the whole response as UTF-8. The three getters report on the last call only and return ""
 * instead of null.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;

namespace saWebSqlHelper
{
    /// <summary>
    /// Http-Request Helfer
    /// </summary>
    [Guid("ae114d45-e80d-4d4c-b345-dfd94b3c1aa5")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class saWebSqlHttpRequest : IsaWebSqlHttpRequest
    {
        /// <summary>
        /// Reset at the start of every callSimpleRequest, so values from an earlier call never
        /// carry over.
        /// </summary>
        private string? m_ContentType = null;
        private string? m_LastMessage = null;
        private bool m_Success = false;

        /// <summary>
        /// Erfolgszustand feststellen.
        /// </summary>
        /// <returns></returns>
        public bool getSuccess()
        {
            return m_Success;
        }

        /// <summary>
        /// Fehlermeldung holen
        /// </summary>
        /// <returns></returns>
        public string getErrorMessage()
        {
            if (!string.IsNullOrEmpty(m_LastMessage)) { return m_LastMessage; }
            return "";
        }

        /// <summary>
        /// ContentType des letzten Requests holen.
        /// </summary>
        /// <returns></returns>
        public string getContentType()
        {
            if (!string.IsNullOrEmpty(m_ContentType)) { return m_ContentType; }
            return "";
        }

        /// <summary>
        /// Normalen Request von einer URI holen.
        /// </summary>
        /// <param name="bsURI"></param>
        /// <param name="bsMethod"></param>
        /// <param name="bsPostedContentType"></param>
        /// <param name="bsDataToPost"></param>
        /// <returns></returns>
        public string callSimpleRequest(string bsURI, string bsMethod, string bsPostedContentType, string bsDataToPost)
        {
            m_Success = false;
            m_LastMessage = null;
            m_ContentType = null;
            HttpWebRequest objRequest;

            // zu postende Daten schreiben.
            try
            {
                objRequest = (HttpWebRequest)WebRequest.Create(bsURI);
                // The method name is compared ignoring case. For POST the body is written as UTF-8
                // without a byte-order mark, and an empty body still opens and closes the request
                // stream.
                if (!string.IsNullOrEmpty(bsMethod) && bsMethod.ToUpperInvariant() == "POST")
                {
                    objRequest.Method = "POST";
                    if (!string.IsNullOrEmpty(bsPostedContentType))
                    {
                        objRequest.ContentType = bsPostedContentType;
                    }

                    Stream objRequestStream = objRequest.GetRequestStream();

                    if (!string.IsNullOrEmpty(bsDataToPost))
                    {
                        StreamWriter objStreamWriter = new StreamWriter(objRequestStream, new UTF8Encoding(false));
                        objStreamWriter.Write(bsDataToPost);
                        objStreamWriter.Flush();
                    }
                    objRequestStream.Close();
                }
            }
            catch (Exception e)
            {
                // Errors while creating the request or sending the body end here, with m_Success
                // false and the innermost exception message stored.
                m_LastMessage = saWebSqlHelperTools.GetMessageFromException(e);
                return "";
            }

            // Antwort aus dem befragten Webserver holen.
            try
            {
                // GetResponse throws for HTTP error statuses, so those reach the catch below and
                // return "". m_Success is set only after the body was read completely.
                HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse();
                m_ContentType = objResponse.ContentType;
                var objResponseStream = objResponse.GetResponseStream();
                StreamReader objStreamReader = new StreamReader(objResponseStream, Encoding.UTF8);
                string sResult = objStreamReader.ReadToEnd();
                objResponse.Close();
                objStreamReader.Close();

                m_Success = true;
                return sResult;
            }
            catch (Exception e)
            {
                m_LastMessage = saWebSqlHelperTools.GetMessageFromException(e);
                return "";
            }
        }
    }
}
