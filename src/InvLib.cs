/*
 * Holds the helpers for an inventory program: start-up settings, the SQL and Entity Framework
 * connection string, text logs, Deflate compression, HTTP calls and database upkeep.
 * CheckServerName fills the server, database, login and sync fields of lObj from text files next
 * to the executable, and GetSqlConnectionString builds its result from those fields, so it must
 * run first. PostRequest, UploadPdfFile and GetRequest store the last HTTP status and body in
 * lObj.mStatusCodeInv and lObj.mStrResponseInv, and CheckStatusErr later reads that status to
 * decide whether the call failed. Failures in logging and setup are mostly swallowed, so callers
 * get no exception from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Xml;
using System.Dynamic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Data.EntityClient;
using System.Globalization;


namespace DalvaTix
{
    /// <summary>
    /// Every member reads or writes the shared settings object lObj, so values set by one call,
    /// such as the last HTTP status, are seen by later calls on the same instance.
    /// </summary>
    public class InvLib : InvSqlf, ILib
    {
        /// <summary>
        /// The chunk size in bytes, 16384, that Compress and Decompress copy per read.
        /// </summary>
        private const int BufferSize = 16 * 1024;
        /// <summary>
        /// Reads settings from up to three files in the application folder. ServerName.txt needs at
        /// least two lines (server, then database). ServerDetail.txt gives the login on its first
        /// line and an optional password on its second. SyncDetail.txt turns on network sync only
        /// when it has three or more lines. A missing value is only logged, not thrown, so later
        /// database calls fail instead.
        /// </summary>
        public void CheckServerName()
        {
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\ServerName.txt"))
            {
                string[] sLines1 = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\ServerName.txt");
                // A file with a single line is ignored whole, so the server name is not set from
                // it alone.
                if (sLines1.Count() > 1) { lObj.gServerName = sLines1[0].ToString(); lObj.gDBaseName = sLines1[1].ToString(); }
            }
            if (lObj.gServerName == "" || lObj.gDBaseName == "")
            {
                WriteErroLog("Database Server Name not specified.", "");
            }
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetail.txt"))
            {
                string[] sLines2 = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetail.txt");
                // The password line is optional; with one line only the user ID is replaced and
                // the password keeps its earlier value.
                if (sLines2.Count() > 0) { lObj.gServerUserID = sLines2[0].ToString(); if (sLines2.Count() > 1) lObj.gServerUserPWD = sLines2[1].ToString(); }
            }
            // Trim is called on the user ID, so this check assumes the field already holds a
            // string before the file is read.
            if (lObj.gServerUserID.Trim() == "")
            {
                WriteErroLog("Database Server Details not specified.", "");
            }
            string sSyncFile = AppDomain.CurrentDomain.BaseDirectory + "\\SyncDetail.txt";
            string[] sLines = File.Exists(sSyncFile) ? File.ReadAllLines(sSyncFile) : new string[0];
            // Three or more lines give IP address, user name and password in that order, and only
            // then is gNetwork set to true; any shorter or missing file clears it.
            if (sLines.Count() > 2) { lObj.gIpAddress = sLines[0].ToString(); lObj.gUserName = sLines[1].ToString(); lObj.gPassword = sLines[2].ToString(); lObj.gNetwork = true; } else { lObj.gNetwork = false; }
            // Sync polling interval, fixed at 60 seconds whatever the files say.
            lObj.gInterval = 60; //in seconds.
        }
        /// <summary>
        /// Builds an Entity Framework connection string from the fields CheckServerName filled. SQL
        /// Server login is used instead of Windows login, and multiple active result sets are
        /// turned on so several readers can stay open on one connection.
        /// </summary>
        public string GetSqlConnectionString()
        {
            SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder();
            sqlBuilder.DataSource = lObj.gServerName;
            sqlBuilder.InitialCatalog = lObj.gDBaseName;
            sqlBuilder.UserID = lObj.gServerUserID;
            sqlBuilder.Password = lObj.gServerUserPWD;
            sqlBuilder.IntegratedSecurity = false;
            sqlBuilder.MultipleActiveResultSets = true;
            EntityConnectionStringBuilder edbBuilder = new EntityConnectionStringBuilder();
            edbBuilder.Provider = "System.Data.SqlClient";
            // The provider part is the plain SQL string plus an App name, wrapped inside the
            // entity string that also names the provider.
            edbBuilder.ProviderConnectionString = sqlBuilder.ToString() + ";App=EntityFramework;";
            // The model's three metadata parts (conceptual, storage, mapping) are loaded from
            // resources embedded in any loaded assembly, which is what the * means.
            edbBuilder.Metadata = @"res://*/DataAccesModel.csdl|res://*/DataAccesModel.ssdl|res://*/DataAccesModel.msl";
            return edbBuilder.ToString();
        }

        #region"LogFile"
        /// <summary>
        /// Appends an exception message to ErrLogFileEx.txt in lObj.mDir, with the caller's method
        /// name, line number and time. Any error while logging is swallowed so a failing log never
        /// hides the first error.
        /// </summary>
        public void WriteErroLog(Exception ex)
        {
            try
            {
                // Creates the log folder on first use so the StreamWriter below does not fail on a
                // missing path.
                if (!Directory.Exists(lObj.mDir)) { Directory.CreateDirectory(lObj.mDir); }
                StreamWriter strmWriter;
                StackTrace st = new StackTrace();
                // Frame 1 is the caller of this method; the line number is read from debug symbols
                // and comes back as 0 when none are deployed.
                StackFrame sf = new StackFrame(1, true);
                // The true argument opens the file for append, so entries build up over time.
                strmWriter = new System.IO.StreamWriter(lObj.mDir + "\\ErrLogFileEx.txt", true);
                strmWriter.WriteLine(st.GetFrame(1).GetMethod().Name + " \n\t Error at Line Number: " + sf.GetFileLineNumber().ToString() + " \n\t " + DateTime.Now.ToString() + " : \n\t" + ex.Message.ToString().Trim() + Environment.NewLine + "\n" + "-------------------------------------------------------------------------------" + "\n");

                strmWriter.Flush();
                strmWriter.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Appends a text message to a log file in lObj.mDir, ErrLogFile.txt by default or the
        /// given name. The name of the calling method, taken from stack frame 1, heads each entry;
        /// for example a call from CheckServerName is logged under that name.
        /// </summary>
        public void WriteErroLog(string message, string lFileName = "")
        {
            StreamWriter strmWriter;
            StackTrace st = new StackTrace();
            try
            {
                if (!Directory.Exists(lObj.mDir)) { Directory.CreateDirectory(lObj.mDir); }
                // An empty or blank name falls back to the default file, so callers can pass "".
                if (lFileName.Trim() == "") lFileName = "ErrLogFile.txt";
                strmWriter = new System.IO.StreamWriter(lObj.mDir + "\\" + lFileName, true);
                strmWriter.WriteLine(st.GetFrame(1).GetMethod().Name + " \n\t " + DateTime.Now.ToString() + " : \n\t" + message.ToString().Trim() + Environment.NewLine + "\n" + "--------------------------------------------------------------------------------" + "\n");
                strmWriter.Flush();
                strmWriter.Close();
            }
            catch
            {

            }
        }
        /// <summary>
        /// Appends a time-stamped message to TransLogFile.txt under a TransPeriodLog folder in the
        /// application folder, not under lObj.mDir like the error logs. Write errors are swallowed.
        /// </summary>
        public void CreateTransLog(string message, string lFileName = "")
        {
            string lDir = AppDomain.CurrentDomain.BaseDirectory.ToString().Trim() + "\\TransPeriodLog";
            try
            {
                if (!Directory.Exists(lDir))
                {
                    Directory.CreateDirectory(lDir);
                }
                StreamWriter strmWriter;
                StackTrace st = new StackTrace();
                strmWriter = new System.IO.StreamWriter(lDir + "\\TransLogFile.txt", true);
                strmWriter.WriteLine(DateTime.Now.ToString() + " : \n\t" + message + Environment.NewLine + "\n" + "-------------------------------------------------------------------------------" + "\n");
                strmWriter.Flush();
                strmWriter.Close();
            }
            catch
            {

            }
        }
        /// <summary>
        /// Writes one message to a file in lObj.mDir, replacing any earlier content, so the file
        /// holds only the latest entry. The caller's method name heads the text.
        /// </summary>
        public void CreateErroLog(string message, string lFileName = "")
        {
            StackTrace st = new StackTrace();
            try
            {
                if (!Directory.Exists(lObj.mDir)) { Directory.CreateDirectory(lObj.mDir); }
                if (lFileName.Trim() == "") lFileName = lObj.mDir + "\\ErrLogFile.txt";
                else lFileName = lObj.mDir + "\\" + lFileName;
                // Deleting first, then WriteAllText, leaves exactly one message in the file.
                if (File.Exists(lFileName))
                {
                    File.Delete(lFileName);
                }

                File.WriteAllText(lFileName, st.GetFrame(1).GetMethod().Name + " \n\t " + message + "");
            }
            catch
            {

            }
        }

        /// <summary>
        /// Overwrites a file in lObj.mDir (WriteFile.txt by default) with an optional status line,
        /// optional response and the message. For example status 404, response "x" and message "m"
        /// give "StatusCode :404 \n\t Response:x\n\tm"; status 0 and an empty response leave only
        /// "m".
        /// </summary>
        public void WriteFile(string lFileName = "", string message = "", int lStatusCode = 0, string lResponse = "")
        {
            StackTrace st = new StackTrace();
            StackFrame sf = new StackFrame(1, true);
            var status_code = lStatusCode.ToString();
            try
            {
                if (!Directory.Exists(lObj.mDir)) { Directory.CreateDirectory(lObj.mDir); }
                if (lFileName.Trim() == "") lFileName = lObj.mDir + "\\WriteFile.txt";
                else lFileName = lObj.mDir + "\\" + lFileName;
                if (File.Exists(lFileName))
                {
                    File.Delete(lFileName);
                }

                // A status of 0 is the default value and means "no status", so no StatusCode
                // prefix is written.
                if (status_code != "0")
                {
                    status_code = "StatusCode :" + status_code + " \n\t ";
                }
                else
                    status_code = "";

                if (lResponse != "")
                {
                    lResponse = "Response:" + lResponse + "\n\t";
                }
                File.WriteAllText(lFileName, status_code + lResponse + message + "");
            }
            catch
            {

            }
        }

        #endregion

        /// <summary>
        /// Turns a string into Base64 text of its Deflate-compressed UTF-8 bytes, prefixed with 4
        /// bytes holding the uncompressed length. For "hello" the prefix holds 5 and the compressed
        /// bytes follow it. DecompressString reads that prefix to size its buffer, so both methods
        /// must keep this layout.
        /// </summary>
        public string CompressString(string text)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            var memoryStream = new MemoryStream();
            // The true argument leaves memoryStream open; disposing the DeflateStream flushes the
            // last compressed block, and the stream must still be readable afterwards.
            using (var deflateStream = new DeflateStream(memoryStream, CompressionMode.Compress, true))
            {
                deflateStream.Write(buffer, 0, buffer.Length);
            }

            // Rewinds so the Read below copies the compressed bytes from the start.
            memoryStream.Position = 0;

            var compressedData = new byte[memoryStream.Length];
            memoryStream.Read(compressedData, 0, compressedData.Length);

            var prefixedBuffer = new byte[compressedData.Length + 4];
            Buffer.BlockCopy(compressedData, 0, prefixedBuffer, 4, compressedData.Length);
            // BitConverter writes the length in the machine's byte order, so the reader must use
            // the same order.
            Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, prefixedBuffer, 0, 4);
            return Convert.ToBase64String(prefixedBuffer);
        }

        /// <summary>
        /// Reverses CompressString: decodes Base64, reads the 4-byte length, then inflates the
        /// remaining bytes into a buffer of exactly that size and decodes it as UTF-8.
        /// </summary>
        public string DecompressString(string compressedText)
        {
            byte[] prefixedBuffer = Convert.FromBase64String(compressedText);
            using (var memoryStream = new MemoryStream())
            {
                int dataLength = BitConverter.ToInt32(prefixedBuffer, 0);
                // Only the bytes after the 4-byte prefix are Deflate data, so the prefix is
                // skipped when filling the stream.
                memoryStream.Write(prefixedBuffer, 4, prefixedBuffer.Length - 4);

                var buffer = new byte[dataLength];

                memoryStream.Position = 0;
                using (var deflateStream = new DeflateStream(memoryStream, CompressionMode.Decompress))
                {
                    int count, total = 0;
                    // Read may return fewer bytes than asked, so the loop keeps reading until the
                    // buffer is full or the stream ends; if it ends early, the rest of the buffer
                    // stays zero bytes.
                    while (total < buffer.Length && (count = deflateStream.Read(buffer, total, buffer.Length - total)) > 0)
                        total += count;
                }

                return Encoding.UTF8.GetString(buffer);
            }
        }


        /// <summary>
        /// Deflate-compresses the rest of inputStream in 16 KB chunks into a new MemoryStream and
        /// returns it rewound to position 0. The caller owns and must dispose the returned stream;
        /// the input stream is not closed.
        /// </summary>
        public Stream Compress(Stream inputStream)
        {
            var outputStream = new MemoryStream();
            // leaveOpen is true so disposing the compressor flushes its last block without closing
            // the output MemoryStream.
            using (var compressionStream = new DeflateStream(outputStream, CompressionMode.Compress, true))
            {
                int count;
                var buffer = new byte[BufferSize];
                while ((count = inputStream.Read(buffer, 0, BufferSize)) > 0)
                {
                    compressionStream.Write(buffer, 0, count);
                }
            }
            // Rewinding lets the caller read the compressed data at once without seeking.
            outputStream.Seek(0, SeekOrigin.Begin);
            return outputStream;
        }

        /// <summary>
        /// Inflates Deflate data from inputStream into a new MemoryStream, 16 KB at a time, and
        /// returns it at position 0. With leaveOpen true the input stream stays open for the caller
        /// to dispose.
        /// </summary>
        public Stream Decompress(Stream inputStream)
        {
            var outputStream = new MemoryStream();
            using (var decompressionStream = new DeflateStream(inputStream, CompressionMode.Decompress, true))
            {
                int count;
                var buffer = new byte[BufferSize];
                while ((count = decompressionStream.Read(buffer, 0, BufferSize)) > 0)
                {
                    outputStream.Write(buffer, 0, count);
                }
            }
            outputStream.Seek(0, SeekOrigin.Begin);
            return outputStream;

        }

        /// <summary>
        /// Sends a form-encoded POST with Basic authentication built from lObj.lUserId and
        /// lObj.gPwd and returns the trimmed response body. On an HTTP error it returns the error
        /// body instead. With no response at all it returns the exception message after a "Message
        /// :" prefix. It does not write to the shared status fields.
        /// </summary>
        public string PostRequestToken(string ReqURL = "", string ReqString = "", string lUtype = "")
        {
            Int32 lStatusCode;
            string lStrResponse = "";
            try
            {
                // Sets the protocols for the whole process, so this also affects other requests
                // made after it.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest webReqAuth = (HttpWebRequest)WebRequest.Create(new Uri(ReqURL));
                // 500000 ms, a little over eight minutes, before the request times out.
                webReqAuth.Timeout = 500000;
                webReqAuth.Method = "POST";
                webReqAuth.KeepAlive = true;
                webReqAuth.Accept = @"*";

                webReqAuth.Headers.Add("Port", "443");
                // "user:pw" would be sent as "Basic dXNlcjpwdw=="; ISO-8859-1 keeps each character
                // below 256 as one byte.
                var svcCredentials = Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(lObj.lUserId + ":" + lObj.gPwd));
                webReqAuth.Headers.Add("Authorization", "Basic " + svcCredentials);
                webReqAuth.ContentType = "application/x-www-form-urlencoded";
                // Writing the body with ASCII turns any character above 127 into '?'.
                using (var streamWriter = new StreamWriter(webReqAuth.GetRequestStream(), Encoding.ASCII))
                {
                    streamWriter.Write(ReqString);
                    streamWriter.Close();
                }

                using (HttpWebResponse resp = (HttpWebResponse)webReqAuth.GetResponse())
                {
                    lStatusCode = Convert.ToInt32(resp.StatusCode);
                    StreamReader reader = new StreamReader(resp.GetResponseStream());
                    lStrResponse = reader.ReadToEnd().Trim();
                    reader.Close();
                }

                return lStrResponse.Trim();
            }
            catch (WebException ex)
            {
                // A WebException carries an HttpWebResponse only when the server answered;
                // timeouts and connection failures have none, so only the message can be returned.
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp == null)
                    return lStrResponse + " " + "Message :" + ex.Message;
                StreamReader reader = new StreamReader(ex.Response.GetResponseStream());
                lStrResponse = reader.ReadToEnd();
                lStatusCode = Convert.ToInt32(resp.StatusCode);
                reader.Close();
                return lStrResponse;
            }
            catch (Exception ex)
            {
                WebException webex = ex as WebException;
                HttpWebResponse httpResponse = webex == null ? null : webex.Response as HttpWebResponse;
                if (httpResponse != null)
                    lStatusCode = Convert.ToInt32(httpResponse.StatusCode);
                return lStrResponse + " " + "Message :" + ex.Message;
            }
        }

        /// <summary>
        /// Sends a JSON POST with a Bearer token from lObj.lAuthToken and the customer code header.
        /// It stores the status and body in lObj.mStatusCodeInv and lObj.mStrResponseInv and
        /// returns the body. Callers then use CheckStatusErr to judge the stored status, since HTTP
        /// errors come back as text instead of exceptions.
        /// </summary>
        public string PostRequest(string ReqURL = "", string ReqString = "", string lUtype = "")
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest webReqAuth = (HttpWebRequest)WebRequest.Create(new Uri(ReqURL));
                // 900000 ms, that is 15 minutes, before the request times out.
                webReqAuth.Timeout = 900000;
                webReqAuth.Method = "POST";
                webReqAuth.KeepAlive = true;
                webReqAuth.Headers.Add("Authorization", "Bearer " + lObj.lAuthToken);
                webReqAuth.ContentType = "application/json";
                webReqAuth.Headers.Add("customer-code", lObj.gCustomerCode);
                // The utype value picks which API key header, if any, is added: "FILLRACKS" and
                // "FILLRACKSQUICK" each use a different lObj key, and any other value sends none.
                if (lUtype == "FILLRACKS") webReqAuth.Headers.Add("x-api-key", lObj.gFillRacksWhatsAppApiKey);
                if (lUtype == "FILLRACKSQUICK") webReqAuth.Headers.Add("x-api-key", lObj.gWhatsAppToken);
                using (var streamWriter = new StreamWriter(webReqAuth.GetRequestStream(), Encoding.ASCII))
                {
                    streamWriter.Write(ReqString);
                    streamWriter.Close();
                }

                using (HttpWebResponse resp = (HttpWebResponse)webReqAuth.GetResponse())
                {
                    lObj.mStatusCodeInv = Convert.ToInt32(resp.StatusCode);
                    StreamReader reader = new StreamReader(resp.GetResponseStream());
                    lObj.mStrResponseInv = reader.ReadToEnd().Trim();

                    // A non-200 reply with an empty body stores the status name, for example
                    // "NotFound" for 404, so callers never get an empty string for a failure.
                    if (lObj.mStatusCodeInv != 200 && lObj.mStrResponseInv == "")
                    {
                        lObj.mStrResponseInv = resp.StatusCode.ToString();
                    }
                    reader.Close();
                }

                return lObj.mStrResponseInv.Trim();
            }
            catch (WebException ex)
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                // Without a server response the shared fields are not updated, so the returned
                // text starts with whatever body the previous call left.
                if (resp == null)
                    return lObj.mStrResponseInv + " " + "Message :" + ex.Message;
                StreamReader reader = new StreamReader(ex.Response.GetResponseStream());
                lObj.mStrResponseInv = reader.ReadToEnd();
                lObj.mStatusCodeInv = Convert.ToInt32(resp.StatusCode);

                if (lObj.mStatusCodeInv != 200 && lObj.mStrResponseInv == "")
                {
                    lObj.mStrResponseInv = resp.StatusCode.ToString();
                }
                reader.Close();
                return lObj.mStrResponseInv;
            }
            catch (Exception ex)
            {
                WebException webex = ex as WebException;
                HttpWebResponse httpResponse = webex == null ? null : webex.Response as HttpWebResponse;
                if (httpResponse != null)
                {
                    lObj.mStatusCodeInv = Convert.ToInt32(httpResponse.StatusCode);
                    if (lObj.mStatusCodeInv != 200 && lObj.mStrResponseInv == "")
                    {
                        lObj.mStrResponseInv = httpResponse.StatusCode.ToString();
                    }
                }
                return lObj.mStrResponseInv + " " + "Message :" + ex.Message;
            }
        }

        /// <summary>
        /// Posts a PDF plus form fields as multipart/form-data and stores the status and body in
        /// the shared lObj fields, like PostRequest. Feilds and Values are parallel comma lists
        /// turned into a name-to-value map. Only the template names "INVOICE", "DISPATCH FINALISE"
        /// and "DUE LIST" add the messaging fields; any other name sends just the file.
        /// </summary>
        public string UploadPdfFile(Byte[] nfileBytes, string ReqURL = "", string ReqString = "", string Feilds = "", string Values = "", string TemplateId = "", string TemplateName = "", string businessId = "", string lAuthToken = "", string lfilename = "")
        {
            // The boundary comes from the current tick count in hex, so it changes on every call
            // and is unlikely to appear inside the PDF bytes.
            var boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");

            Dictionary<string, string> ditNameValueField = new Dictionary<string, string>();

            try
            {
                ditNameValueField = new Dictionary<string, string>();
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest webReqAuth = (HttpWebRequest)WebRequest.Create(new Uri(ReqURL));
                webReqAuth.Timeout = 900000;
                webReqAuth.Method = "POST";
                webReqAuth.KeepAlive = true;
                webReqAuth.ReadWriteTimeout = 900000;
                webReqAuth.ContentType = "multipart/form-data; boundary=" + boundary;

                if (Feilds.Trim() != "")
                {
                    string[] lFieldNames = Feilds.Split(',');
                    for (int f = 0; f < lFieldNames.Length; f++)
                    {
                        // Field names may come wrapped in '#', as in "#Vdt#", which becomes "Vdt".
                        lFieldNames[f] = lFieldNames[f].Trim('#');
                    }
                    string[] lFieldValues = Values.Split(',');
                    for (int v = 0; v < lFieldValues.Length; v++)
                    {
                        lFieldValues[v] = lFieldValues[v].Trim();
                    }
                    // Zip pairs names and values by position and stops at the shorter list;
                    // ToDictionary throws on a repeated name, which the general catch below turns
                    // into a returned message.
                    ditNameValueField = lFieldNames.Zip(lFieldValues, (key, value) => new { Key = key, Value = value })
                                                   .ToDictionary(pair => pair.Key, pair => pair.Value);
                }

                if (ditNameValueField.Count > 0)
                {
                    if (ditNameValueField.ContainsKey("Vdt"))
                    {
                        // "05/Mar/24" becomes "05-Mar-24", is parsed with the invariant culture as
                        // day-month name-two digit year, and is sent as "2024-03-05"; another
                        // format throws and ends the upload through the catch.
                        var date = ditNameValueField["Vdt"].ToString().Trim().Replace("/", "-");
                        var dt = DateTime.ParseExact(date.Trim(), "dd-MMM-yy", CultureInfo.InvariantCulture);
                        ditNameValueField["Vdt"] = dt.ToString("yyyy-MM-dd");
                    }
                }
                using (var stream = webReqAuth.GetRequestStream())
                {
                    // The file part goes first, then the text parameters, then the closing
                    // boundary; every part must come before the closing boundary.
                    WriteFilePart(stream, boundary, nfileBytes, lfilename);

                    if (TemplateName.Trim() == "INVOICE" || TemplateName.Trim() == "DISPATCH FINALISE")
                    {
                        WriteParameter(stream, boundary, "businessId", businessId);
                        WriteParameter(stream, boundary, "authKey", lAuthToken);
                        WriteParameter(stream, boundary, "country_code", "91");
                        WriteParameter(stream, boundary, "customerMobile", ReqString);
                        WriteParameter(stream, boundary, "customerName", "Sample Customer");
                        WriteParameter(stream, boundary, "communicationType", "2");
                        WriteParameter(stream, boundary, "waTemplateName", TemplateId);
                        WriteParameter(stream, boundary, "waTemplateLang", "en");
                        WriteParameter(stream, boundary, "mediaType", "document");
                        if (ditNameValueField.Count > 0)
                        {
                            Dictionary<string, string>.KeyCollection keyColl = ditNameValueField.Keys;
                            // varCount gives the number of template variables, then var1, var2 and
                            // so on carry the values in the dictionary's enumeration order, so the
                            // receiver matches them by position.
                            WriteParameter(stream, boundary, "varCount", ditNameValueField.Count.ToString().Trim());
                            for (int p = 0; p < keyColl.Count; p++)
                            {
                                var key = keyColl.ElementAt(p);
                                WriteParameter(stream, boundary, "var" + Convert.ToString(p + 1), ditNameValueField[key]);
                            }
                        }
                        else
                        {
                            WriteParameter(stream, boundary, "varCount", ditNameValueField.Count.ToString().Trim());
                        }
                    }
                    if (TemplateName.Trim() == "DUE LIST")
                    {
                        WriteParameter(stream, boundary, "businessId", businessId);
                        WriteParameter(stream, boundary, "authKey", lAuthToken);
                        WriteParameter(stream, boundary, "country_code", "91");
                        WriteParameter(stream, boundary, "customerMobile", ReqString);
                        WriteParameter(stream, boundary, "customerName", "Sample Customer");
                        // This template differs from the invoice one only by the extra saleAmount
                        // field.
                        WriteParameter(stream, boundary, "saleAmount", "100");
                        WriteParameter(stream, boundary, "communicationType", "2");
                        WriteParameter(stream, boundary, "waTemplateName", TemplateId);
                        WriteParameter(stream, boundary, "waTemplateLang", "en");
                        WriteParameter(stream, boundary, "mediaType", "document");
                        if (ditNameValueField.Count > 0)
                        {
                            Dictionary<string, string>.KeyCollection keyColl = ditNameValueField.Keys;
                            WriteParameter(stream, boundary, "varCount", ditNameValueField.Count.ToString().Trim());
                            for (int p = 0; p < keyColl.Count; p++)
                            {
                                var key = keyColl.ElementAt(p);
                                WriteParameter(stream, boundary, "var" + Convert.ToString(p + 1), ditNameValueField[key]);
                            }
                        }
                        else
                        {
                            WriteParameter(stream, boundary, "varCount", ditNameValueField.Count.ToString().Trim());
                        }
                    }

                    // Write the terminating boundary  
                    byte[] buffer = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n");
                    // The closing boundary ends with "--", which marks the end of the multipart
                    // body.
                    stream.Write(buffer, 0, buffer.Length);
                }

                using (HttpWebResponse resp = (HttpWebResponse)webReqAuth.GetResponse())
                {
                    // Getting the response sends the finished body; the request stream must
                    // already be closed, which the using block above does.
                    lObj.mStatusCodeInv = Convert.ToInt32(resp.StatusCode);
                    StreamReader reader = new StreamReader(resp.GetResponseStream());
                    lObj.mStrResponseInv = reader.ReadToEnd().Trim();

                    if (lObj.mStatusCodeInv != 200 && lObj.mStrResponseInv == "")
                    {
                        lObj.mStrResponseInv = resp.StatusCode.ToString();
                    }
                    reader.Close();
                }

                return lObj.mStrResponseInv.Trim();
            }
            catch (WebException ex)
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp == null)
                    return lObj.mStrResponseInv + " " + "Message :" + ex.Message;
                StreamReader reader = new StreamReader(ex.Response.GetResponseStream());
                lObj.mStrResponseInv = reader.ReadToEnd();
                lObj.mStatusCodeInv = Convert.ToInt32(resp.StatusCode);

                if (lObj.mStatusCodeInv != 200 && lObj.mStrResponseInv == "")
                {
                    lObj.mStrResponseInv = resp.StatusCode.ToString();
                }
                reader.Close();
                return lObj.mStrResponseInv;
            }
            catch (Exception ex)
            {
                WebException webex = ex as WebException;
                HttpWebResponse httpResponse = webex == null ? null : webex.Response as HttpWebResponse;
                if (httpResponse != null)
                {
                    lObj.mStatusCodeInv = Convert.ToInt32(httpResponse.StatusCode);
                    if (lObj.mStatusCodeInv != 200 && lObj.mStrResponseInv == "")
                    {
                        lObj.mStrResponseInv = httpResponse.StatusCode.ToString();
                    }
                    httpResponse.Close();
                }
                return lObj.mStrResponseInv + " " + "Message :" + ex.Message;
            }
        }
        /// <summary>
        /// Writes one multipart part named "file": the opening boundary, headers giving the file
        /// name and the PDF content type, a blank line, the raw bytes and a closing CRLF. Errors
        /// are rethrown to UploadPdfFile's handlers.
        /// </summary>
        private static void WriteFilePart(Stream stream, string boundary, Byte[] nfileBytes, string filename)
        {
            try
            {
                // Write the boundary  
                byte[] buffer = Encoding.ASCII.GetBytes("--" + boundary + "\r\n");
                stream.Write(buffer, 0, buffer.Length);

                // Write the part header  
                var pheader = "Content-Disposition: form-data; name=\"file\"; filename=\"" + filename + "\"\r\n" +
                              "Content-Type: application/pdf\r\n\r\n";

                buffer = Encoding.ASCII.GetBytes(pheader);
                stream.Write(buffer, 0, buffer.Length);

                // Write the file data  
                buffer = nfileBytes;
                stream.Write(buffer, 0, buffer.Length);
                buffer = Encoding.ASCII.GetBytes("\r\n");
                stream.Write(buffer, 0, buffer.Length);


            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes one text field as a multipart part: the boundary line, then a Content-Disposition
        /// header, a blank line, the value and a CRLF. The value is UTF-8 encoded, so non-ASCII
        /// text survives, unlike the file name.
        /// </summary>
        private static void WriteParameter(Stream stream, string boundary, string paramName, string paramValue)
        {
            try
            {
                byte[] boundaryBytes = Encoding.ASCII.GetBytes("--" + boundary + "\r\n");

                // Write the parameter name
                byte[] valueBytes = Encoding.UTF8.GetBytes("Content-Disposition: form-data; name=\"" + paramName + "\"\r\n\r\n" + paramValue + "\r\n");

                stream.Write(boundaryBytes, 0, boundaryBytes.Length);
                stream.Write(valueBytes, 0, valueBytes.Length);

            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends a GET with the x-api-key header from lObj.gFillRacksWhatsAppApiKey and stores
        /// status and body in the shared lObj fields. Unlike PostRequest, an empty body on a
        /// non-200 reply is kept empty.
        /// </summary>
        public string GetRequest(string URI)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                WebRequest req = WebRequest.Create(URI);
                req.Method = "GET";

                req.Headers["x-api-key"] = lObj.gFillRacksWhatsAppApiKey;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    lObj.mStatusCodeInv = (int)resp.StatusCode;
                    StreamReader reader = new StreamReader(resp.GetResponseStream());
                    lObj.mStrResponseInv = reader.ReadToEnd().Trim();

                    reader.Close();
                }

                return lObj.mStrResponseInv.Trim();
            }
            catch (WebException ex)
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp == null)
                    return lObj.mStrResponseInv + " " + "Message :" + ex.Message;
                StreamReader reader = new StreamReader(ex.Response.GetResponseStream());
                lObj.mStrResponseInv = reader.ReadToEnd();
                lObj.mStatusCodeInv = (int)resp.StatusCode;
                reader.Close();
                return lObj.mStrResponseInv;
            }
            catch (Exception ex)
            {
                return lObj.mStrResponseInv + " " + "Message :" + ex.Message;
            }
        }

        /// <summary>
        /// Matches the RemoteCertificateValidationCallback shape and accepts a server certificate
        /// only when the platform found no chain, name or availability error.
        /// </summary>
        public bool ValidateRemoteCertificate(object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Judges the status stored by the last HTTP call: 400 and every code above 400 except 402
        /// count as errors. For example 404 and 500 return true, while 402, 200 and 399 return
        /// false. The listed cases above 400 also fall under the range check below.
        /// </summary>
        public bool CheckStatusErr()
        {
            var mErr = false;
            switch (lObj.mStatusCodeInv)
            {
                case 400:
                    mErr = true;
                    break;
                case 401:
                    mErr = true;
                    break;
                case 403:
                    mErr = true;
                    break;
                case 404:
                    mErr = true;
                    break;
                case 405:
                    mErr = true;
                    break;
                case 412:
                    mErr = true;
                    break;
                case 402:
                    break;
            }
            // This range check is what catches 5xx and other 4xx codes not listed in the switch.
            if (lObj.mStatusCodeInv > 400 && lObj.mStatusCodeInv != 402)
            {
                mErr = true;
            }
            return mErr;
        }

        /// <summary>
        /// Checks connectivity by opening an HTTP stream to a public web host; any failure there
        /// falls back to a ping, so both must fail before false is returned.
        /// </summary>
        public bool CheckForInternetConnection()
        {
            try
            {
                using (var client = new WebClient())
                {
                    using (client.OpenRead("http://www.google.com"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return CheckForInternetPing();
            }
        }

        /// <summary>
        /// Pings a public host once with a 32-byte payload and a 1000 ms timeout and returns true
        /// only on a success reply; any exception, such as a failed name lookup, gives false.
        /// </summary>
        public bool CheckForInternetPing()
        {
            try
            {
                System.Net.NetworkInformation.Ping myPing;
                System.Net.NetworkInformation.PingReply reply;
                string host;
                byte[] buffer;
                int timeout;
                System.Net.NetworkInformation.PingOptions pingOptions;

                myPing = new System.Net.NetworkInformation.Ping();
                host = "google.com";
                buffer = new byte[32];
                timeout = 1000; // Timeout 1000ms
                pingOptions = new System.Net.NetworkInformation.PingOptions();
                reply = myPing.Send(host, timeout, buffer, pingOptions);
                return (reply.Status == System.Net.NetworkInformation.IPStatus.Success);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a copy of the table with every column changed to string. Clone copies only the
        /// schema, and column types may be changed only while the table is empty, so rows are
        /// imported after the change and each value is converted to text, for example the integer 5
        /// becomes "5".
        /// </summary>
        public System.Data.DataTable ConvertOfString(System.Data.DataTable dt)
        {
            System.Data.DataTable dtstr = dt.Clone();
            for (int i = 0; i < dtstr.Columns.Count; i++)
            {
                if (dtstr.Columns[i].DataType != typeof(string))
                    dtstr.Columns[i].DataType = typeof(string);
            }
            foreach (DataRow dr in dt.Rows)
            {
                dtstr.ImportRow(dr);
            }
            return dtstr;
        }

        /// <summary>
        /// Rewrites the "conn" entry in App.Config in the application folder: the given connection
        /// string is kept but its database is replaced with lObj.gDBaseName. If no such entry
        /// exists, one is created with the SQL Server provider name and added under the first
        /// connectionStrings element, which must already exist.
        /// </summary>
        public void updateConfigFile(string con)
        {
            var configFile = AppDomain.CurrentDomain.BaseDirectory + "\\App.Config";

            // Load the app.config file
            var configDoc = new System.Xml.XmlDocument();
            configDoc.Load(configFile);

            // Get the connection string node by name
            XmlNodeList connectionStringNodes =
                configDoc.DocumentElement.SelectNodes(
                    string.Format("connectionStrings/add[@name='{0}']", "conn"));

            // Create a new node if it doesn't exist
            XmlNode connectionStringNode;
            bool newNode = false;
            if (connectionStringNodes.Count == 0)
            {
                newNode = true;

                connectionStringNode = configDoc.CreateNode(XmlNodeType.Element, "add", null);

                XmlAttribute nameAttribute = configDoc.CreateAttribute("name");
                nameAttribute.Value = "conn";
                connectionStringNode.Attributes.Append(nameAttribute);

                XmlAttribute conStrAttribute = configDoc.CreateAttribute("connectionString");
                conStrAttribute.Value = "";
                connectionStringNode.Attributes.Append(conStrAttribute);

                XmlAttribute conProviderAttribute = configDoc.CreateAttribute("providerName");
                conProviderAttribute.Value = "System.Data.SqlClient";
                connectionStringNode.Attributes.Append(conProviderAttribute);
            }
            else
            {
                connectionStringNode = connectionStringNodes[0];
            }

            // Parse the given connection string
            var conString = new System.Data.SqlClient.SqlConnectionStringBuilder(con);

            // Update out configuration database name
            conString.InitialCatalog = lObj.gDBaseName;

            // Set the new connection string
            connectionStringNode.Attributes["connectionString"].Value = conString.ConnectionString;

            // If it is a new node, append it
            if (newNode)
            {
                configDoc.DocumentElement.SelectNodes("connectionStrings")[0].AppendChild(connectionStringNode);
            }

            // Save the modified configuration file   
            configDoc.Save(configFile);
        }

        /// <summary>
        /// Builds and runs T-SQL that changes every column of lTable whose type is oldType to
        /// newType, keeping each column's nullability. For example, on table Items with a non-null
        /// int column Qty, ("Items", "int", "bigint") runs "ALTER TABLE Items ALTER COLUMN Qty
        /// bigint NOT NULL;". Single quotes in the three inputs are doubled before they are placed
        /// in the literals.
        /// </summary>
        public void AlterDataType(string lTable, string oldType, string newType)
        {
            string lQuery = @"declare @Sql nvarchar(max)=N'';
                            select @Sql+='ALTER TABLE ' + OBJECT_NAME(o.object_id) +
                            ' ALTER COLUMN ' + c.name + ' " + (newType ?? "").Replace("'", "''") + @" ' + CASE WHEN c.is_nullable = 0 THEN 'NOT NULL;' ELSE 'NULL;' END
                            from sys.objects o inner join sys.columns c on o.object_id = c.object_id                            
                            inner join sys.types t on c.system_type_id = t.system_type_id
                            where o.object_id=object_id('" + (lTable ?? "").Replace("'", "''") + "')  and t.name='" + (oldType ?? "").Replace("'", "''") + @"';
                            Print @Sql; Exec Sp_executesql @Sql;
                            ";
            ExecuteQuery(lQuery);
        }

        /// <summary>
        /// Returns whether a user table ("T") or stored procedure ("P") with this exact name
        /// exists, comparing the type letter case-insensitively. The reader is closed on both paths
        /// so the connection can be reused.
        /// </summary>
        public bool CheckTableExist(string lTableName, string lTableType = "T")
        {
            string sqlStr = "";
            string lSafeName = (lTableName ?? "").Replace("'", "''");
            if (lTableType.ToUpper() == "T") //U table, P stored procedure
            {
                sqlStr = $"select * from sys.objects where type = 'U' and name ='{lSafeName}'";
            }
            else if (lTableType.ToUpper() == "P") sqlStr = $"select * from sys.objects where type = 'P' and name ='{lSafeName}'";
            SqlDataReader Rs = ExecuteDataReader(sqlStr);
            if (Rs.HasRows)
            {
                Rs.Close();
                return true;
            }
            else
            {
                Rs.Close();
                return false;
            }
        }

        /// <summary>
        /// Creates the procedure AP_DeleteSP1Ref, which deletes rows from eight tables whose Vdt,
        /// type and Vno match a row of the table named in its argument. The argument table's type
        /// column is Vtyp, while the other tables use Vtype. CREATE fails once the procedure
        /// exists, and that error is ignored, so calling this again does nothing.
        /// </summary>
        public void Create_DeleteSP1RefProc()
        {
            string lQryStr = "";
            try
            {
                lQryStr = @"CREATE PROCEDURE [dbo].[AP_DeleteSP1Ref]
                        @TableName varchar(50) AS BEGIN declare @lQuery nvarchar(MAX)=null; 
                        set @lQuery='delete from t from Salepurchase2 t with(tablock) inner join ' + @TableName  + ' s1 
                        on (s1.Vdt=t.Vdt and s1.Vtyp=t.Vtype and s1.vno=t.Vno) ;';
                        set @lQuery=@lQuery + 'delete from t from SP1GstSumm t with(tablock) inner join ' + @TableName  + ' s1 
                        on (s1.Vdt=t.Vdt and s1.Vtyp=t.Vtype and s1.vno=t.Vno) ;';
                        set @lQuery=@lQuery + 'delete from t from SP1Gst t with(tablock) inner join ' + @TableName  + ' s1 
                        on (s1.Vdt=t.Vdt and s1.Vtyp=t.Vtype and s1.vno=t.Vno) ;';
                        set @lQuery=@lQuery + 'delete from t from Trn t with(tablock) inner join ' + @TableName  + ' s1 
                        on (s1.Vdt=t.Vdt and s1.Vtyp=t.Vtype and s1.vno=t.Vno) ;';
                        set @lQuery=@lQuery + 'delete from t from Billost t with(tablock) inner join ' + @TableName  + ' s1 
                        on (s1.Vdt=t.Vdt and s1.Vtyp=t.Vtype and s1.vno=t.Vno) ;';
                        set @lQuery=@lQuery + 'delete from t from Adjstmnt t with(tablock) inner join ' + @TableName  + ' s1 
                        on (s1.Vdt=t.Vdt and s1.Vtyp=t.Vtype and s1.vno=t.Vno) ;';
                        set @lQuery=@lQuery + 'delete from t from RcptPymt t with(tablock) inner join ' + @TableName  + ' s1 
                        on (s1.Vdt=t.Vdt and s1.Vtyp=t.Vtype and s1.vno=t.Vno) ;';
                        set @lQuery=@lQuery + 'delete from t from Trndet t with(tablock) inner join ' + @TableName  + ' s1 
                        on (s1.Vdt=t.Vdt and s1.Vtyp=t.Vtype and s1.vno=t.Vno) ;';
                        exec (@lQuery);
                        END";
                ExecuteQuery(lQryStr);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Creates AP_DeletePymtRef, the same kind of delete limited to Trn, Billost and Adjstmnt,
        /// where the argument table's type column is Vtype. An error from an existing procedure is
        /// ignored.
        /// </summary>
        public void Create_DeletePymtRefProc()
        {
            string lQryStr = "";
            try
            {
                lQryStr = @"CREATE PROCEDURE [dbo].[AP_DeletePymtRef]
                        @TableName nvarchar(50) AS BEGIN declare @lQuery nvarchar(MAX)=null;                      
                        set @lQuery='delete from t from Trn t with(tablock) inner join ' + @TableName  + ' s1 
                        on (s1.Vdt=t.Vdt and s1.Vtype=t.Vtype and s1.vno=t.Vno) ;';
                        set @lQuery=@lQuery + 'delete from t from Billost t with(tablock) inner join ' + @TableName  + ' s1 
                        on (s1.Vdt=t.Vdt and s1.Vtype=t.Vtype and s1.vno=t.Vno) ;';
                        set @lQuery=@lQuery + 'delete from t from Adjstmnt t with(tablock) inner join ' + @TableName  + ' s1 
                        on (s1.Vdt=t.Vdt and s1.Vtype=t.Vtype and s1.vno=t.Vno) ;';                                             
                        exec (@lQuery);   
                        END";
                ExecuteQuery(lQryStr);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Deletes .json and .txt files under lObj.mDir and its subfolders whose creation or
        /// last-write time is before midnight today. Either time is enough, so a file created
        /// yesterday but written this morning is still deleted. A file that cannot be deleted is
        /// skipped and the rest continue.
        /// </summary>
        public void DeleteOldLogFiles()
        {
            try
            {
                var lDir = lObj.mDir;

                var files = new List<string>();
                // Formatting to a date string and parsing it back drops the time, giving midnight
                // at the start of today.
                var lToday = Convert.ToDateTime(DateTime.Now.ToString("dd-MMM-yyyy"));
                var ext = new string[] { "*.json", "*.txt" };
                foreach (var f in ext)
                    files.AddRange(System.IO.Directory.GetFiles(lDir, "*" + f, System.IO.SearchOption.AllDirectories).ToList());
                foreach (var file in files)
                {
                    var createTime = new FileInfo(file).CreationTime;
                    var lstWriteTime = new FileInfo(file).LastWriteTime;
                    try
                    {
                        if ((createTime < lToday) || (lstWriteTime < lToday)) File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Drops the named table and ignores any error, such as the table not existing. The name is
        /// put into the SQL as given.
        /// </summary>
        public void DropTable(string ltableName)
        {
            try
            {
                ExecuteQuery("SET NOCOUNT ON drop table " + ltableName + "");
            }
            catch
            {

            }
        }

        /// <summary>
        /// Writes an entry to the Windows Application event log under the given source, registering
        /// the source first if needed. Registering a source needs administrator rights; that
        /// failure, like any other here, is ignored.
        /// </summary>
        public void CreateEventLog(string ServiceName, string message, EventLogEntryType EvtType = EventLogEntryType.Error)
        {
            try
            {
                if (!EventLog.SourceExists(ServiceName))
                    EventLog.CreateEventSource(ServiceName, "Application");
                EventLog.WriteEntry(ServiceName, message, EvtType);
            }
            catch { };
        }

        /// <summary>
        /// Encrypts the UTF-16 bytes of the text with AES and returns Base64. The key and IV come
        /// from the same password and salt on every call, so equal inputs always give equal output.
        /// Decrypt must use the same key, salt and derivation order.
        /// </summary>
        public static string Encrypt(string encryptString)
        {
            string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
            byte[] clearBytes = Encoding.Unicode.GetBytes(encryptString);
            using (Aes encryptor = Aes.Create())
            {
                // PBKDF2 gives a stream of bytes: the first 32 become the 256-bit key and the next
                // 16 the IV, so the order of the two GetBytes calls matters.
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey, Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(clearBytes, 0, clearBytes.Length);
                        cs.Close();
                    }
                    encryptString = Convert.ToBase64String(ms.ToArray());
                }
            }
            return encryptString;
        }

        /// <summary>
        /// Reverses Encrypt with the same derived key and IV and decodes the result as UTF-16.
        /// Input that is not valid Base64 or was encrypted differently throws.
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
            // Spaces are turned back into '+' before decoding, so Base64 text whose plus signs
            // became spaces, as happens in URL query strings, still decodes.
            cipherText = cipherText.Replace(" ", "+");
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            using (Aes encryptor = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey, Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(cipherBytes, 0, cipherBytes.Length);
                        cs.Close();
                    }
                    cipherText = Encoding.Unicode.GetString(ms.ToArray());
                }
            }
            return cipherText;
        }
    }
}
