/*
 * Loads the server, database and sync settings from text files beside the service binary into the
 * shared lObj object, and builds an Entity Framework connection string from those values. It also
 * writes error, transaction and response logs, compresses and encrypts strings, sends HTTP form,
 * JSON and multipart PDF requests, runs SQL maintenance and checks internet access. The HTTP
 * helpers store the status code and body on lObj (the Ord pair or the Inv pair) as well as
 * returning the body text, so callers can read the status after each call and pass it to
 * CheckStatusErr. CheckServerName has to run before GetSqlConnectionString or updateConfigFile,
 * because both read the values it sets. SQL text is built here as strings and run through
 * ExecuteQuery and ExecuteDataReader, which this class reaches through its base class.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data.EntityClient;
using System.Net.NetworkInformation;
using System.Globalization;
using Newtonsoft.Json;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.ServiceProcess;
using System.Management;

namespace DalvaTix
{
    /// <summary>
    /// Holds no state of its own apart from a constant. Every method reads or writes settings and
    /// response values through lObj, so state set by one call, such as a status code, stays visible
    /// to later calls.
    /// </summary>
    public class OrdLib : OrdSqlf, ILib
    {
        /// <summary>
        /// Chunk size for the stream copies in Compress and Decompress. A 40000-byte input is
        /// copied in three reads of 16384, 16384 and 7232 bytes.
        /// </summary>
        private const Int32 BufferSize = 16384;

        /// <summary>
        /// Loads the connection and sync settings from text files next to the service binary.
        /// Missing ServerName.txt or ServerDetail.txt only logs a message and leaves the earlier
        /// lObj values in place. A missing SyncDetail.txt turns gNetwork off.
        /// </summary>
        public void CheckServerName()
        {
            String[] lSyncLines;
            String lFileServName = AppDomain.CurrentDomain.BaseDirectory + "\\ServerName.txt";
            if (File.Exists(lFileServName))
            {
                String[] lLines = File.ReadAllLines(lFileServName);
                // The file needs at least two lines, with the server on the first and the database
                // on the second. A file with only one line leaves both earlier values unchanged.
                if (lLines.Count() > 1)
                {
                    lObj.gServerName = lLines[0].ToString();
                    lObj.gDBaseName = lLines[1].ToString();
                }
            }
            // Reaching this check only logs a message. The method carries on with whatever values
            // are already set.
            if (lObj.gServerName == "" || lObj.gDBaseName == "")
            {
                WriteErroLog("Database Server Name not specified.", "");
            }
            String lFileServDetails = AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetail.txt";
            if (File.Exists(lFileServDetails))
            {
                String[] lLines = File.ReadAllLines(lFileServDetails);
                if (lLines.Count() > 0)
                {
                    // The first line is the user ID and the optional second line is the password.
                    // A one-line file replaces the user ID but keeps the earlier password.
                    lObj.gServerUserID = lLines[0].ToString();
                    if (lLines.Count() > 1)
                        lObj.gServerUserPWD = lLines[1].ToString();
                }
            }
            if (lObj.gServerUserID.Trim() == "")
            {
                WriteErroLog("Database Server Details not specified.", "");
            }
            String lFileSyncDetail = AppDomain.CurrentDomain.BaseDirectory + "\\SyncDetail.txt";
            // When the file is missing, an empty array stands in for it, so the branch below
            // switches gNetwork off.
            lSyncLines = File.Exists(lFileSyncDetail) ? System.IO.File.ReadAllLines(lFileSyncDetail) : new String[0];
            // The sync file is read as three lines: address, user name and password. Only a file
            // that holds all three turns gNetwork on.
            if (lSyncLines.Count() > 2)
            {
                lObj.gIpAddress = lSyncLines[0].ToString();
                lObj.gUserName = lSyncLines[1].ToString();
                lObj.gPassword = lSyncLines[2].ToString();
                lObj.gNetwork = true;
            }
            else
                lObj.gNetwork = false;
            // The interval is always reset to 60, whatever the files contain.
            lObj.gInterval = 60;
        }

        /// <summary>
        /// Builds a SQL Server login string (SQL authentication, not Windows) from the values
        /// CheckServerName loaded, then wraps it in an Entity Framework EntityClient string.
        /// </summary>
        public String GetSqlConnectionString()
        {
            SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder();
            sqlBuilder.DataSource = lObj.gServerName;
            sqlBuilder.InitialCatalog = lObj.gDBaseName;
            sqlBuilder.UserID = lObj.gServerUserID;
            sqlBuilder.Password = lObj.gServerUserPWD;
            sqlBuilder.IntegratedSecurity = false;
            // Multiple active result sets let one connection keep several readers open at the same
            // time.
            sqlBuilder.MultipleActiveResultSets = true;

            EntityConnectionStringBuilder entityBuilder = new EntityConnectionStringBuilder();
            entityBuilder.Provider = "System.Data.SqlClient";
            // The provider string ends with an App tag, so the server sees the connection under
            // that application name.
            entityBuilder.ProviderConnectionString = sqlBuilder.ToString() + ";App=EntityFramework;";
            entityBuilder.Metadata = "res://*/DataAccesModel.csdl|" + "res://*/DataAccesModel.ssdl|" + "res://*/DataAccesModel.msl";
            return entityBuilder.ToString();
        }

        /// <summary>
        /// Appends one entry to ErrLogFileEx.txt under lObj.mDir. The entry holds the calling
        /// method's name, its line number and the exception message, but not the stack trace.
        /// </summary>
        public void WriteErroLog(Exception ex)
        {
            try
            {

                if (!Directory.Exists(lObj.mDir))
                {
                    Directory.CreateDirectory(lObj.mDir);
                }
                // Frame 1 of the stack trace is the method that called this logger, so the log
                // shows the caller and not WriteErroLog.
                StreamWriter sw; StackTrace stackTrace = new StackTrace();
                // The file line number can only be read when debug symbols are present. Without
                // them it is logged as 0.
                StackFrame stackFrame = new StackFrame(1, true);
                sw = new StreamWriter(lObj.mDir + "\\ErrLogFileEx.txt", true);
                sw.WriteLine(stackTrace.GetFrame(1).GetMethod().Name + " \n\t Error at Line Number: " + stackFrame.GetFileLineNumber() + " \n\t " + DateTime.Now.ToString() + " : \n\t" + ex.Message.ToString().Trim() + Environment.NewLine + "\n-------------------------------------------------------------------------------\n");
                sw.Flush();
                sw.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends a timestamped message under lObj.mDir. lFileName is a file name relative to that
        /// folder, and a blank name falls back to ErrLogFile.txt.
        /// </summary>
        public void WriteErroLog(String message, String lFileName = "")
        {
            StreamWriter sw; StackTrace stackTrace = new StackTrace();
            try
            {
                if (!Directory.Exists(lObj.mDir))
                {
                    Directory.CreateDirectory(lObj.mDir);
                }
                if (lFileName.Trim() == "") lFileName = "ErrLogFile.txt";
                sw = new StreamWriter(lObj.mDir + "\\" + lFileName, true);
                // The caller's method name comes from frame 1, and the trimmed message follows the
                // timestamp.
                sw.WriteLine(stackTrace.GetFrame(1).GetMethod().Name + " \n\t " + DateTime.Now.ToString() + " : \n\t" + message.ToString().Trim() + Environment.NewLine + "\n--------------------------------------------------------------------------------\n");
                sw.Flush();
                sw.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends a timestamped message to TransLogFile.txt in a TransPeriodLog folder under the
        /// binary's directory, not under lObj.mDir. Every error is swallowed.
        /// </summary>
        public void CreateTransLog(String message, String lFileName = "")
        {
            String lDir = AppDomain.CurrentDomain.BaseDirectory.ToString().Trim() + "\\TransPeriodLog";
            try
            {
                if (!System.IO.Directory.Exists(lDir))
                {
                    System.IO.Directory.CreateDirectory(lDir);
                }
                StreamWriter sw;
                StackTrace stackTrace = new StackTrace();
                sw = new StreamWriter(lDir + "\\TransLogFile.txt", true);
                // The message is written as given, without trimming, unlike the error loggers.
                sw.WriteLine(DateTime.Now.ToString() + " : \n\t" + message + Environment.NewLine + "\n-------------------------------------------------------------------------------\n");
                sw.Flush();
                sw.Close();

            }
            catch
            {

            }
        }

        /// <summary>
        /// Replaces the log file with a single entry instead of appending. A blank lFileName maps
        /// to ErrLogFile.txt under lObj.mDir, so the file always holds only the latest message.
        /// </summary>
        public void CreateErroLog(String message, String lFileName = "")
        {
            StackTrace stackTrace = new StackTrace();
            try
            {
                if (!Directory.Exists(lObj.mDir))
                {
                    Directory.CreateDirectory(lObj.mDir);
                }
                if (lFileName.Trim() == "") lFileName = lObj.mDir + "\\ErrLogFile.txt"; else lFileName = lObj.mDir + "\\" + lFileName;
                if (File.Exists(lFileName))
                {
                    // Deleting first means the file's creation time is reset on every write.
                    // DeleteOldLogFiles looks at that time.
                    File.Delete(lFileName);
                }
                File.WriteAllText(lFileName, stackTrace.GetFrame(1).GetMethod().Name + " \n\t " + message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overwrites one file under lObj.mDir (WriteFile.txt by default) with an optional status
        /// line, an optional response line and the message.
        /// </summary>
        public void WriteFile(String lFileName = "", String message = "", Int32 lStatusCode = 0, String lResponse = "")
        {
            StackTrace stackTrace = new StackTrace();
            StackFrame stackFrame = new StackFrame(1, true);
            String lStatus = lStatusCode.ToString();
            try
            {
                if (!Directory.Exists(lObj.mDir))
                {
                    Directory.CreateDirectory(lObj.mDir);
                }
                if (lFileName.Trim() == "") lFileName = lObj.mDir + "\\WriteFile.txt"; else lFileName = lObj.mDir + "\\" + lFileName;
                if (File.Exists(lFileName))
                {
                    File.Delete(lFileName);
                }
                // A status code of 0 means no status line. For example, code 404, response "x" and
                // message "m" give "StatusCode :404 \n\t Response:x\n\tm", while code 0 and an
                // empty response give just "m".
                if (lStatus != "0")
                {
                    lStatus = "StatusCode :" + lStatus + " \n\t ";
                }
                else
                    lStatus = "";
                if (lResponse != "")
                {
                    lResponse = "Response:" + lResponse + "\n\t";
                }
                File.WriteAllText(lFileName, lStatus + lResponse + message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Compresses UTF-8 text with Deflate and returns Base64 of a 4-byte length prefix followed
        /// by the compressed bytes. DecompressString reverses it.
        /// </summary>
        public String CompressString(String text)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            var ms = new MemoryStream();
            // leaveOpen is true so that ms survives the disposal of the Deflate stream. Disposing
            // flushes the final compressed block, so ms has to be read after this using block
            // ends.
            using (var deflateStream = new System.IO.Compression.DeflateStream(ms, CompressionMode.Compress, true))
            {
                deflateStream.Write(buffer, 0, buffer.Length);
            }

            ms.Position = 0;

            var compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);

            var prefixedBuffer = new byte[compressed.Length + 4];
            Buffer.BlockCopy(compressed, 0, prefixedBuffer, 4, compressed.Length);
            // The prefix holds the UTF-8 byte count, not the character count, in the machine's
            // byte order. For example, "héllo" is 5 characters but 6 bytes, so the prefix stores
            // 6.
            Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, prefixedBuffer, 0, 4);
            return Convert.ToBase64String(prefixedBuffer);
        }

        /// <summary>
        /// Reverses CompressString. It reads the 4-byte length, inflates the remaining bytes into a
        /// buffer of exactly that size and decodes the buffer as UTF-8. Input shorter than 4 bytes
        /// makes BitConverter throw.
        /// </summary>
        public string DecompressString(string compressedText)
        {
            byte[] prefixedBuffer = Convert.FromBase64String(compressedText);
            using (var ms = new MemoryStream())
            {
                int msgLength = BitConverter.ToInt32(prefixedBuffer, 0);
                // Only the bytes after the prefix go into the stream, so the Deflate reader starts
                // at the compressed data.
                ms.Write(prefixedBuffer, 4, prefixedBuffer.Length - 4);

                var buffer = new byte[msgLength];

                ms.Position = 0;
                using (var deflateStream = new System.IO.Compression.DeflateStream(ms, CompressionMode.Decompress))
                {
                    Int32 read, total = 0;
                    // Read may return fewer bytes than asked for, so the loop keeps reading until
                    // the buffer is full or the stream ends. If the data ends early, the unfilled
                    // tail stays zero and decodes as NUL characters.
                    while (total < buffer.Length && (read = deflateStream.Read(buffer, total, buffer.Length - total)) > 0)
                        total += read;
                }

                return Encoding.UTF8.GetString(buffer);
            }

        }

        /// <summary>
        /// Deflate-compresses from the input stream's current position to its end. It returns a new
        /// MemoryStream rewound to position 0, which the caller owns. The input stream is not
        /// closed.
        /// </summary>
        public Stream Compress(Stream inputStream)
        {
            MemoryStream outStream = new MemoryStream();

            // leaveOpen keeps outStream usable after the Deflate stream is disposed. That disposal
            // writes the last block, so the Seek has to come after the using block.
            using (DeflateStream deflateStream = new DeflateStream(outStream, CompressionMode.Compress, true))
            {
                int read;
                byte[] buffer = new byte[BufferSize];
                while ((read = inputStream.Read(buffer, 0, BufferSize)) > 0)
                {
                    deflateStream.Write(buffer, 0, read);
                }
            }

            outStream.Seek(0, SeekOrigin.Begin);

            return outStream;
        }

        /// <summary>
        /// Inflates the input into a new MemoryStream rewound to 0. leaveOpen is true, so the
        /// caller's input stream stays open and remains the caller's to dispose.
        /// </summary>
        public Stream Decompress(Stream inputStream)
        {
            MemoryStream outStream = new MemoryStream();

            using (var deflateStream = new DeflateStream(inputStream, CompressionMode.Decompress, true))
            {
                int read;
                var buffer = new byte[BufferSize];
                while ((read = deflateStream.Read(buffer, 0, BufferSize)) > 0)
                {
                    outStream.Write(buffer, 0, read);
                }
            }

            outStream.Seek(0, SeekOrigin.Begin);

            return outStream;
        }

        /// <summary>
        /// DESCRIPTION 
        ///     This method can be used to post requests via Web services 
        ///     Basic Authentication method is used to generate the authentication token.
        /// </summary>
        /// <param name="ReqURL">URL to which the request has to be posted</param>
        /// <param name="ReqString">The request string that is to be posted</param>
        /// <returns>Returns response received from the service URL as string</returns>
        public String PostRequestToken(String ReqURL = "", String ReqString = "", String lUtype = "")
        {
            // The status code is only kept in this local variable. Unlike the other HTTP helpers,
            // nothing is stored on lObj.
            Int32 lstatusCode = 0;
            String Response = "";
            try
            {
                // ServicePointManager settings are process-wide, so this protocol choice also
                // applies to every other request the process makes afterwards.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls 
                    | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    
                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(new Uri(ReqURL));
                // The timeout is in milliseconds, so 500000 allows 500 seconds.
                webReq.Timeout = 500000;
                webReq.Method = "POST";
                webReq.KeepAlive = true;
                webReq.Accept = "*";
                webReq.Headers.Add("Port", "443");

                // Basic credentials are "user:password" from lObj.lUserId and lObj.gPwd, encoded
                // in ISO-8859-1 and then Base64. For example, "u:p" becomes "dTpw".
                String encoded = System.Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(lObj.lUserId + ":" + lObj.gPwd));
                webReq.Headers.Add("Authorization", "Basic " + encoded);
                webReq.ContentType = "application/x-www-form-urlencoded";
                // The body is written in ASCII, so any character outside ASCII is sent as '?'.
                using (StreamWriter writer = new StreamWriter(webReq.GetRequestStream(), Encoding.ASCII))
                {
                    writer.Write(ReqString);
                    writer.Close();
                }

                // GetResponse throws a WebException for 4xx and 5xx replies, so only success
                // bodies are read here. Error bodies are read in the catch below.
                using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse())
                {
                    lstatusCode = Convert.ToInt32(webResp.StatusCode);
                    StreamReader sr = new StreamReader(webResp.GetResponseStream());
                    Response = sr.ReadToEnd().Trim();
                    sr.Close();
                }
                return Response.Trim();
            }
            catch (WebException ex)
            {
                // A WebException with no HTTP response, such as a timeout or a name lookup
                // failure, returns " Message :" followed by the exception text, because Response
                // is still empty at that point.
                HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse == null)
                    return Response + " Message :" + ex.Message;
                StreamReader reader = new StreamReader(ex.Response.GetResponseStream());
                Response = reader.ReadToEnd();
                lstatusCode = Convert.ToInt32(errorResponse.StatusCode);
                reader.Close();

                // For an HTTP error, the raw body is returned untrimmed and without any marker, so
                // callers cannot tell it from a success body by the text alone.
                return Response;
            }
            catch (Exception ex)
            {

                WebException webexception = ex as WebException;
                HttpWebResponse errorResponse = webexception == null ? null : webexception.Response as HttpWebResponse;

                if (errorResponse != null)
                    lstatusCode = Convert.ToInt32(errorResponse.StatusCode);
                return Response + " Message :" + ex.Message;
            }
        }
        /// <summary>
        /// DESCRIPTION 
        ///     This method can be used to post requests via Web services 
        ///     Authentication token method is used to generate the authentication token.
        ///     StatusCode = 401, indicates that the request requires user authentication information.
        ///     StatusCode=0, no error
        /// </summary>
        /// <param name="ReqURL">URL to which the request has to be posted</param>
        /// <param name="ReqString">The request string that is to be posted</param>
        /// <returns>Returns response received from the service URL as string</returns>
        public String PostRequest(String ReqURL = "", String ReqString = "", String lUtype = "")
        {
            // Sends a JSON body with a bearer token and a customer-code header. Status and body go
            // into lObj.mStatusCodeOrd and lObj.mStrResponseOrd, which CheckStatusErr and the
            // caller read afterwards.
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls 
                    | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(new Uri(ReqURL));
                // 900000 ms allows 15 minutes.
                webReq.Timeout = 900000;
                webReq.Method = "POST";
                webReq.KeepAlive = true;
                webReq.Headers.Add("Authorization", "Bearer " + lObj.lAuthToken);
                webReq.ContentType = "application/json";
                webReq.Headers.Add("customer-code", lObj.gCustomerCode);
                // Only the FILLRACKS type adds an API key header. Any other lUtype sends just the
                // bearer token and customer code.
                switch (lUtype)
                {
                    case("FILLRACKS"):
                        webReq.Headers.Add("x-api-key", lObj.gFillRacksWhatsAppApiKey);
                        break;
                }
                using (StreamWriter writer = new StreamWriter(webReq.GetRequestStream(), Encoding.ASCII))
                {
                    writer.Write(ReqString);
                    writer.Close();
                }

                using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse())
                {
                    lObj.mStatusCodeOrd = Convert.ToInt32(webResp.StatusCode);
                    StreamReader sr = new StreamReader(webResp.GetResponseStream());
                    lObj.mStrResponseOrd = sr.ReadToEnd().Trim();
                    // A non-200 reply with an empty body stores the status name instead, so the
                    // returned text is never blank for an error. For example, 401 with no body
                    // gives "Unauthorized".
                    if (lObj.mStatusCodeOrd != 200 && lObj.mStrResponseOrd == "")
                    {
                        lObj.mStrResponseOrd = webResp.StatusCode.ToString();
                    }
                    sr.Close();
                }
                return lObj.mStrResponseOrd.Trim();
            }
            catch (WebException ex)
            {
                // Without an HTTP response, mStatusCodeOrd and mStrResponseOrd stay as the
                // previous call left them, and the exception message is appended to that older
                // text.
                HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse == null)
                    return lObj.mStrResponseOrd + " Message :" + ex.Message;
                StreamReader reader = new StreamReader(ex.Response.GetResponseStream());
                // HTTP error replies arrive here because GetResponse throws for them. Their body
                // and code overwrite the Ord pair, using the same empty-body rule as a success.
                lObj.mStrResponseOrd = reader.ReadToEnd();
                lObj.mStatusCodeOrd = Convert.ToInt32(errorResponse.StatusCode);
                if (lObj.mStatusCodeOrd != 200 && lObj.mStrResponseOrd == "")
                {
                    lObj.mStrResponseOrd = errorResponse.StatusCode.ToString();
                }
                reader.Close();
                return lObj.mStrResponseOrd;
            }
            catch (Exception ex)
            {

                WebException webexception = ex as WebException;
                HttpWebResponse errorResponse = webexception == null ? null : webexception.Response as HttpWebResponse;

                if (errorResponse != null)
                {
                    lObj.mStatusCodeOrd = Convert.ToInt32(errorResponse.StatusCode);
                    if (lObj.mStatusCodeOrd != 200 && lObj.mStrResponseOrd == "")
                    {
                        lObj.mStrResponseOrd = errorResponse.StatusCode.ToString();
                    }
                }
                return lObj.mStrResponseOrd + " Message :" + ex.Message;
            }
        }

        /// <summary>
        /// This method can be used to upload  requests via Web services
        /// </summary>
        /// <param name="nfileBytes">file content that is to be posted</param>
        /// <param name="ReqURL">URL to which the request has to be posted</param>
        /// <returns>Returns response received from the service URL as string</returns>
        public String UploadPdfFile(byte[] nfileBytes, String ReqURL = "", String ReqString = "", String Feilds = "",
            String Values = "", String TemplateId = "", String TemplateName = "", String businessId = "",
            String lAuthToken = "", String lfilename = "")
        {
            try
            {
                // The boundary is built from the current tick count in hex, which keeps it
                // distinct per request and unlikely to appear inside the PDF bytes.
                String boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");

                Dictionary<String, String> pairs = new Dictionary<string, string>();

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls 
                    | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(new Uri(ReqURL));
                webReq.Timeout = 900000;
                webReq.Method = "POST";
                webReq.KeepAlive = true;
                // ReadWriteTimeout limits each stream read and write separately from Timeout. Both
                // are 15 minutes here, since the PDF upload can be large.
                webReq.ReadWriteTimeout = 900000;
                webReq.ContentType = "multipart/form-data; boundary=" + boundary;

                // Feilds and Values are parallel comma lists. Field names lose leading and
                // trailing '#' and values lose surrounding spaces. For example, "#a#,#b#" with "x,
                // y" gives a=x and b=y.
                if (Feilds.Trim() != "" && Feilds.Trim() != "")
                {
                    var paramName = Feilds.Split(',');
                    for (var i = 0; i < paramName.Length; i++)
                    {
                        paramName[i] = paramName[i].Trim('#');
                    }
                    var paramValue = Values.Split(',');
                    for (var i = 0; i < paramValue.Length; i++)
                    {
                        paramValue[i] = paramValue[i].Trim();
                    }
                    // Zip stops at the shorter list, so extra names or values are dropped. A
                    // repeated field name makes ToDictionary throw, and the general catch then
                    // returns before any request is sent.
                    pairs = paramName.Zip(paramValue, (key, value) => new { Key = key, Value = value })
                           .ToDictionary(pair => pair.Key, pair => pair.Value);

                }
                // A Vdt value given as dd/MM/yyyy or dd-MM-yyyy is rewritten as yyyy-MM-dd. Any
                // other shape makes ParseExact throw, which also ends the call in the general
                // catch.
                if (pairs.ContainsKey("Vdt"))
                {
                    String Vdt = pairs["Vdt"].ToString().Trim().Replace("/", "-");
                    DateTime Vdtdt = DateTime.ParseExact(Vdt.Trim(), "dd-MM-yyyy", CultureInfo.InvariantCulture);
                    pairs["Vdt"] = Vdtdt.ToString("yyyy-MM-dd");
                }

                using (Stream reqStream = webReq.GetRequestStream())
                {
                    // The file part always goes first. Template fields follow only for the
                    // template names checked below, so any other name sends the PDF alone.
                    WriteFilePart(reqStream, boundary, nfileBytes, lfilename);

                    // INVOICE and DISPATCH FINALISE send the same fixed set of fields. DUE LIST
                    // below adds saleAmount, and otherwise the sets match.
                    if (TemplateName.Trim() == "INVOICE"  || TemplateName.Trim() == "DISPATCH FINALISE")
                    {
                        WriteParameter(reqStream, boundary, "businessId", businessId);
                        WriteParameter(reqStream, boundary, "authKey", lAuthToken);
                        WriteParameter(reqStream, boundary, "country_code", "91");
                        WriteParameter(reqStream, boundary, "customerMobile", ReqString);
                        WriteParameter(reqStream, boundary, "customerName", "Alex");
                        WriteParameter(reqStream, boundary, "communicationType", "2");
                        WriteParameter(reqStream, boundary, "waTemplateName", TemplateId);
                        WriteParameter(reqStream, boundary, "waTemplateLang", "en");
                        WriteParameter(reqStream, boundary, "mediaType", "document");
                        // Template variables are numbered var1 to varN in the order the
                        // dictionary's key collection yields them, after a varCount field giving
                        // N. With no pairs, only varCount 0 is sent.
                        if (pairs.Count > 0)
                        {
                            ICollection<string> keys = pairs.Keys;
                            WriteParameter(reqStream, boundary, "varCount", pairs.Count.ToString().Trim());
                            for (var i = 0; i < keys.Count; i++)
                            {
                                var key = keys.ElementAt(i);
                                WriteParameter(reqStream, boundary, "var" + Convert.ToString(i + 1), pairs[key]);
                            }
                        }
                        else
                        {
                            WriteParameter(reqStream, boundary, "varCount", pairs.Count.ToString().Trim());
                        }
                    }
                    if (TemplateName.Trim() == "DUE LIST")
                    {
                        WriteParameter(reqStream, boundary, "businessId", businessId);
                        WriteParameter(reqStream, boundary, "authKey", lAuthToken);
                        WriteParameter(reqStream, boundary, "country_code", "91");
                        WriteParameter(reqStream, boundary, "customerMobile", ReqString);
                        WriteParameter(reqStream, boundary, "customerName", "Alex");
                        WriteParameter(reqStream, boundary, "saleAmount", "100");
                        WriteParameter(reqStream, boundary, "communicationType", "2");
                        WriteParameter(reqStream, boundary, "waTemplateName", TemplateId);
                        WriteParameter(reqStream, boundary, "waTemplateLang", "en");
                        WriteParameter(reqStream, boundary, "mediaType", "document");
                        if (pairs.Count > 0)
                        {
                            ICollection<string> keys = pairs.Keys;
                            WriteParameter(reqStream, boundary, "varCount", pairs.Count.ToString().Trim());
                            for (var i = 0; i < keys.Count; i++)
                            {
                                var key = keys.ElementAt(i);
                                WriteParameter(reqStream, boundary, "var" + Convert.ToString(i + 1), pairs[key]);
                            }
                        }
                        else
                        {
                            WriteParameter(reqStream, boundary, "varCount", pairs.Count.ToString().Trim());
                        }
                    }

                    // The closing boundary carries a trailing "--", which marks the end of the
                    // multipart body for the server.
                    byte[] boundarybytes = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n");
                    reqStream.Write(boundarybytes, 0, boundarybytes.Length);
                }
                using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse())
                {
                    // Results go into the Inv pair on lObj, not the Ord pair, so a PDF upload does
                    // not disturb the status that CheckStatusErr inspects.
                    lObj.mStatusCodeInv = Convert.ToInt32(webResp.StatusCode);
                    StreamReader sr = new StreamReader(webResp.GetResponseStream());
                    lObj.mStrResponseInv = sr.ReadToEnd().Trim();
                    if (lObj.mStatusCodeInv != 200 && lObj.mStrResponseInv == "")
                    {
                        lObj.mStrResponseInv = webResp.StatusCode.ToString();
                    }
                    sr.Close();
                }
                return lObj.mStrResponseInv.Trim();
            }
            catch (WebException ex)
            {
                HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse == null)
                    return lObj.mStrResponseInv + " Message :" + ex.Message;
                StreamReader reader = new StreamReader(ex.Response.GetResponseStream());
                lObj.mStrResponseInv = reader.ReadToEnd();
                lObj.mStatusCodeInv = Convert.ToInt32(errorResponse.StatusCode);
                if (lObj.mStatusCodeInv != 200 && lObj.mStrResponseInv == "")
                {
                    lObj.mStrResponseInv = errorResponse.StatusCode.ToString();
                }
                reader.Close();
                return lObj.mStrResponseInv;
            }
            catch (Exception ex)
            {

                WebException webexception = ex as WebException;
                HttpWebResponse errorResponse = webexception == null ? null : webexception.Response as HttpWebResponse;

                if (errorResponse != null)
                {
                    lObj.mStatusCodeInv = Convert.ToInt32(errorResponse.StatusCode);
                    if (lObj.mStatusCodeInv != 200 && lObj.mStrResponseInv == "")
                    {
                        lObj.mStrResponseInv = errorResponse.StatusCode.ToString();
                    }
                    // The error response is closed here, whereas the WebException catch above
                    // leaves closing to its reader.
                    errorResponse.Close();
                }
                return lObj.mStrResponseInv + " Message :" + ex.Message;
            }
        }

        /// <summary>
        /// Writes one multipart file part: boundary, headers, raw bytes, CRLF. Write errors are
        /// passed on to the caller.
        /// </summary>
        private static void WriteFilePart(Stream stream, String boundary, byte[] nfileBytes, String filename)
        {
            try
            {
                byte[] boundarybytes = Encoding.ASCII.GetBytes("--" + boundary + "\r\n");
                // The filename goes into the header as ASCII, so characters outside ASCII are
                // replaced. The part is declared as a PDF document.
                byte[] data = Encoding.ASCII.GetBytes("Content-Disposition: form-data; name=\"file\"; filename=\"" + filename + "\"" + "\r\nContent-Type: application/pdf" + "\r\n\r\n");
                byte[] fileBytes = nfileBytes;
                byte[] crlf = Encoding.ASCII.GetBytes("\r\n");
                stream.Write(boundarybytes, 0, boundarybytes.Length);
                stream.Write(data, 0, data.Length);
                stream.Write(fileBytes, 0, fileBytes.Length);
                stream.Write(crlf, 0, crlf.Length);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes one text field as a multipart part: the boundary line, the header, a blank line,
        /// the value and a CRLF. For example, varCount with 2 gives "--B\r\nContent-Disposition:
        /// form-data; name=\"varCount\"\r\n\r\n2\r\n".
        /// </summary>
        private static void WriteParameter(Stream stream, string boundary, string paramName, string paramValue)
        {
            try
            {
                byte[] boundarybytes = Encoding.ASCII.GetBytes("--" + boundary + "\r\n");
                // The header and value are encoded in UTF-8, so values outside ASCII keep their
                // characters, unlike the ASCII file header in WriteFilePart.
                byte[] data = Encoding.UTF8.GetBytes("Content-Disposition: form-data; name=\"" + paramName + "\"" + "\r\n\r\n" + paramValue + "\r\n");
                stream.Write(boundarybytes, 0, boundarybytes.Length);
                stream.Write(data, 0, data.Length);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends a GET request that always carries the FillRacks API key header and stores the
        /// status and body in the Ord pair. Unlike PostRequest, it leaves an empty error body
        /// empty.
        /// </summary>
        public String GetRequest(String URI)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls 
                    | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // No Timeout is set, so the platform default of 100 seconds applies.
                WebRequest webReq = WebRequest.Create(URI);
                webReq.Method = "GET";
                webReq.Headers["x-api-key"] = lObj.gFillRacksWhatsAppApiKey;
                using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse())
                {
                    lObj.mStatusCodeOrd = (Int32)webResp.StatusCode;
                    StreamReader sr = new StreamReader(webResp.GetResponseStream());
                    lObj.mStrResponseOrd = sr.ReadToEnd().Trim();
                    sr.Close();
                }
                return lObj.mStrResponseOrd.Trim();
            }
            catch (WebException ex)
            {
                HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse == null)
                    return lObj.mStrResponseOrd + " Message :" + ex.Message;
                StreamReader reader = new StreamReader(ex.Response.GetResponseStream());
                lObj.mStrResponseOrd = reader.ReadToEnd();
                lObj.mStatusCodeOrd = (Int32)errorResponse.StatusCode;
                reader.Close();
                return lObj.mStrResponseOrd;
            }
            catch (Exception ex)
            {
                return lObj.mStrResponseOrd + " Message :" + ex.Message;
            }
        }
        /// <summary>
        ///  A delegate for validating the server's certificate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        public bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Its signature matches RemoteCertificateValidationCallback. It accepts a server
            // certificate only when the platform's own chain and name checks found no error.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// DESCRIPTION 
        ///     From Web services read and check the statuscode
        /// </summary>
        /// <param>NA</param>
        /// <returns>Returns Bool:True if there is error, else false </returns>
        public Boolean CheckStatusErr()
        {
            // Returns true when mStatusCodeOrd marks an error. For example, 400, 401, 403 to 405
            // and 412 are true through the switch. 402 stays false. 408 is true through the check
            // after the switch. 500 is true, while 200, 0 and 399 are false.
            Boolean Ret = false;

            switch (lObj.mStatusCodeOrd)
            {
                case (400):
                    Ret = true; break;
                case (401):
                    Ret = true; break;
                case (403):
                    Ret = true; break;
                case (404):
                    Ret = true; break;
                case (405):
                    Ret = true; break;
                case (412):
                    Ret = true; break;
                case (402):
                    break;
                case (408):
                    break;
                default:
                    Ret = false;

                    break;
            }
            // Every code above 400 except 402 counts as an error, whatever the switch decided. The
            // switch cases above 400 therefore only repeat this rule.
            if (lObj.mStatusCodeOrd > 400 && lObj.mStatusCodeOrd != 402)
            {
                Ret = true;
            }
            return Ret;
        }

        /// <summary>
        /// Using Http webrequest, checks the internet connection by connecting to google.
        /// </summary>
        /// <returns>true if connect successful, otherwise false.</returns>
        public Boolean CheckForInternetConnection()
        {
            // Tries an HTTP read of a well-known public web site and falls back to a ping when
            // that throws. Disposing the stream without reading it is enough to prove a
            // connection.
            try
            {
                using (WebClient client = new WebClient())
                using (var stream = client.OpenRead("http://www.google.com"))
                {
                    return true;
                }
            }
            catch
            {
                return CheckForInternetPing();
            }
        }

        /// <summary>
        /// Pings google.com to check for internet connection.
        /// </summary>
        /// <returns>true if connect successful, otherwise false.</returns>
        public Boolean CheckForInternetPing()
        {
            try
            {
                Ping ping = new Ping();
                String host = "google.com";
                // Sends a 32-byte payload and waits at most 1000 ms. A timeout returns a status
                // other than Success, so the result is false.
                byte[] buffer = new byte[32];
                Int32 timeout = 1000;
                PingOptions pingOptions = new PingOptions();
                PingReply reply = ping.Send(host, timeout, buffer, pingOptions);
                return (reply.Status == IPStatus.Success);
            }
            catch
            {
                // Any exception, such as a failed name lookup or missing ping rights, is treated
                // as no connection.
                return false;
            }
        }

        /// <summary>
        /// Converts the datatable to strings.
        /// </summary>
        /// <param name="dt">Datatable</param>
        /// <returns>Converted datatable.</returns>
        public System.Data.DataTable ConvertOfString(System.Data.DataTable dt)
        {
            // Clone copies only the schema, so the copy has no rows yet. A column's DataType can
            // only be changed while its table is empty, which is why the types are switched before
            // the rows are imported.
            System.Data.DataTable dtCloned = dt.Clone();

            for (Int32 i = 0; i < dtCloned.Columns.Count; i++)
            {
                if (dtCloned.Columns[i].DataType != typeof(string))
                    dtCloned.Columns[i].DataType = typeof(string);
            }

            foreach (System.Data.DataRow row in dt.Rows)
            {
                // ImportRow converts each value to the new string column type. For example, an int
                // 5 becomes "5", and DBNull stays DBNull. The source table is left unchanged.
                dtCloned.ImportRow(row);
            }

            return dtCloned;
        }

        /// <summary>
        /// Update the specified connectionString to the config file.
        /// </summary>
        /// <param name="con">The Connection string to set.</param>
        public void updateConfigFile(String con)
        {
            // Edits App.Config in the binary's directory. Load and Save errors are not caught, so
            // they reach the caller.
            String xmlPath = AppDomain.CurrentDomain.BaseDirectory + "\\App.Config";
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlPath);
            // Looks for the connection string named conn under connectionStrings, directly below
            // the document's root element.
            XmlNodeList confServers = xmlDoc.DocumentElement.SelectNodes(String.Format("connectionStrings/add[@name='{0}']", "conn"));
            XmlNode node;

            if (confServers.Count == 0)
            {
                // It's a new server being added
                node = xmlDoc.CreateNode(XmlNodeType.Element, "add", null);
                XmlAttribute createdAtt = xmlDoc.CreateAttribute("name");
                createdAtt.Value = "conn";
                node.Attributes.Append(createdAtt);
                createdAtt = xmlDoc.CreateAttribute("connectionString");
                createdAtt.Value = "";
                node.Attributes.Append(createdAtt);
                createdAtt = xmlDoc.CreateAttribute("providerName");
                createdAtt.Value = "System.Data.SqlClient";
                node.Attributes.Append(createdAtt);
            }
            else
            {
                // The database already in use
                node = confServers[0];
            }

            // set the connection string
            SqlConnectionStringBuilder b = new SqlConnectionStringBuilder(con);
            // The given connection string is kept as it is, except for the database, which is
            // always replaced with lObj.gDBaseName.
            b.InitialCatalog = lObj.gDBaseName;
            node.Attributes["connectionString"].Value = b.ConnectionString;

            // Only a newly created node is appended. This needs a connectionStrings element to
            // exist already under the root; without it, indexing the empty node list gives null
            // and the append throws.
            if (confServers.Count == 0)
                xmlDoc.DocumentElement.SelectNodes("connectionStrings")[0].AppendChild(node);

            xmlDoc.Save(xmlPath);
        }

        /// <summary>
        /// Escapes single quotes so that a value can be placed inside a SQL string literal.
        /// </summary>
        private static String SqlEscape(String value)
        {
            // Doubling quotes keeps the value inside its SQL literal. For example, it's becomes
            // it''s, and null is returned as null.
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Alters the dataType of a given table.
        /// </summary>
        /// <param name="lTable">Table name.</param>
        /// <param name="oldType">Source dataType.</param>
        /// <param name="newType">target dataType.</param>
        public void AlterDataType(String lTable, String oldType, String newType)
        {
            // Builds and runs dynamic T-SQL that joins one ALTER COLUMN per column of the table
            // whose type name is oldType, keeping each column's nullability. For example, with int
            // columns A (nullable) and B (not null), and int changed to bigint, it runs "ALTER
            // TABLE T ALTER COLUMN A bigint NULL;ALTER TABLE T ALTER COLUMN B bigint NOT NULL;".
            // When nothing matches, an empty batch runs.
            String lQuery = @"declare @Sql nvarchar(max)=N'';
                            select @Sql+='ALTER TABLE ' + OBJECT_NAME(o.object_id) +
                            ' ALTER COLUMN ' + c.name + ' " + SqlEscape(newType) + @" ' + CASE WHEN c.is_nullable = 0 THEN 'NOT NULL;' ELSE 'NULL;' END
                            from sys.objects o inner join sys.columns c on o.object_id = c.object_id                            
                            inner join sys.types t on c.system_type_id = t.system_type_id
                            where o.object_id=object_id('" + SqlEscape(lTable) + @"')  and t.name='" + SqlEscape(oldType) + @"';
                            Print @Sql; Exec Sp_executesql @Sql;
                            ";
            ExecuteQuery(lQuery);
        }

        /// <summary>
        /// Check whether the table is present in database.
        /// </summary>
        /// <param name="lTableName">Table name</param>
        /// <returns>true or false</returns>
        public Boolean CheckTableExist(String lTableName, String lTableType = "T")
        {
            String lquery = "";
            // T checks for a user table (type U) and P for a stored procedure. The comparison
            // ignores case, and only these two values build a query.
            if (lTableType.ToUpper() == "T")
            {
                lquery = String.Format("select * from sys.objects where type = 'U' and name ='{0}'", SqlEscape(lTableName));
            }
            else if (lTableType.ToUpper() == "P")//Stored Procedure
                lquery = String.Format("select * from sys.objects where type = 'P' and name ='{0}'", SqlEscape(lTableName));

            SqlDataReader r = ExecuteDataReader(lquery);
            // The reader is closed on both paths before returning, so the connection is free for
            // the next command. The result is true when at least one row matched.
            if (r.HasRows)
            {
                r.Close();
                return true;
            }
            r.Close();
            return false;
        }
        /// <summary>
        /// Creates a Stored Procedure to delete transaction data from sales tables.
        /// </summary>
        public void Create_DeleteSP1RefProc()
        {
            String lQuery = "";
            try
            {
                // The procedure deletes rows from eight tables whose Vdt, Vtype and Vno match the
                // Vdt, Vtyp and vno columns of the table named in @TableName. The name is joined
                // straight into the dynamic SQL.
                lQuery = @"CREATE PROCEDURE [dbo].[AP_DeleteSP1Ref]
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
                // CREATE PROCEDURE fails when the procedure already exists. Any exception thrown
                // here is swallowed, so repeated calls leave the existing procedure in place.
                ExecuteQuery(lQuery);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates a Stored Procedure to delete transaction data from receipt tables.
        /// </summary>
        public void Create_DeletePymtRefProc()
        {
            String lQuery = "";
            try
            {
                // This variant clears only Trn, Billost and Adjstmnt, and its staging table names
                // the type column Vtype rather than Vtyp.
                lQuery = @"CREATE PROCEDURE [dbo].[AP_DeletePymtRef]
                        @TableName nvarchar(50) AS BEGIN declare @lQuery nvarchar(MAX)=null;                      
                        set @lQuery='delete from t from Trn t with(tablock) inner join ' + @TableName  + ' s1 
                        on (s1.Vdt=t.Vdt and s1.Vtype=t.Vtype and s1.vno=t.Vno) ;';
                        set @lQuery=@lQuery + 'delete from t from Billost t with(tablock) inner join ' + @TableName  + ' s1 
                        on (s1.Vdt=t.Vdt and s1.Vtype=t.Vtype and s1.vno=t.Vno) ;';
                        set @lQuery=@lQuery + 'delete from t from Adjstmnt t with(tablock) inner join ' + @TableName  + ' s1 
                        on (s1.Vdt=t.Vdt and s1.Vtype=t.Vtype and s1.vno=t.Vno) ;';                                             
                        exec (@lQuery);   
                        END";
                ExecuteQuery(lQuery);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the log files which were created or last written before today.
        /// </summary>
        public void DeleteOldLogFiles()
        {
            try
            {
                String lLogDir = lObj.mDir;
                List<String> lFileList = new List<string>();
                String[] StrSearchPattern;
                System.DateTime dtCreate, dtUpdate;
                // Formatting today as a date-only string and parsing it back gives today at
                // midnight, parsed under the current culture. Any file stamped before that moment
                // qualifies for deletion.
                DateTime lDt = Convert.ToDateTime(DateTime.Now.ToString("dd-MMM-yyyy"));

                StrSearchPattern = new[] { "*.json", "*.txt" };

                // Every subfolder of lObj.mDir is searched as well, for both json and txt files.
                foreach (var ext in StrSearchPattern)
                    lFileList.AddRange(Directory.GetFiles(lLogDir, "*" + ext, SearchOption.AllDirectories).ToList());

                foreach (var item in lFileList)
                {
                    dtCreate  = File.GetCreationTime(item);
                    dtUpdate = File.GetLastWriteTime(item);
                    try
                    {
                        // A file is deleted when either its creation time or its last write time
                        // is before today. A file created yesterday and written today is still
                        // removed.
                        if (dtCreate < lDt | dtUpdate < lDt)
                            File.Delete(item);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Drop the table from database.
        /// </summary>
        /// <param name="ltableName">Table name.</param>
        public void DropTable(String ltableName)
        {
            try
            {
                // Any error, including a table that does not exist, is swallowed, so the caller
                // gets no sign of whether the drop happened.
                ExecuteQuery("SET NOCOUNT ON drop table " + ltableName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Create/Write the error in Service's event log.
        /// </summary>
        /// <param name="ServiceName">Sevice name.</param>
        /// <param name="message">Error Description.</param>
        /// <param name="EvtType">EntryType. By default Error.</param>
        public void CreateEventLog(String ServiceName, String message, EventLogEntryType EvtType = EventLogEntryType.Error)
        {
            try
            {
                // Creating an event source registers it under the Application log. That normally
                // needs administrator rights, and any failure here or in WriteEntry is swallowed,
                // so the message is lost.
                if (!System.Diagnostics.EventLog.SourceExists(ServiceName))
                    System.Diagnostics.EventLog.CreateEventSource(
                        ServiceName, "Application");

                System.Diagnostics.EventLog.WriteEntry(ServiceName, message, EvtType);
            }
            catch { }
        }

        /// <summary>
        /// Encrypts the plain text.
        /// </summary>
        /// <param name="encryptString">Text to encrypt.</param>
        /// <returns>Encrypted text.</returns>
        public static String Encrypt(String encryptString)
        {
            String EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
            // The text is encoded as UTF-16, so Decrypt has to decode with the same encoding. For
            // example, "abc" is 6 bytes, padded to one 16-byte AES block, and gives 24 Base64
            // characters.
            byte[] clearBytes = Encoding.Unicode.GetBytes(encryptString);
            Aes encryptor = Aes.Create();
            // PBKDF2 turns the key string and a fixed 13-byte salt into a stream of bytes. The
            // first 32 bytes become the AES-256 key and the next 16 the IV, so both are the same
            // on every call and equal text always gives equal output.
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            encryptor.Key = pdb.GetBytes(32);
            encryptor.IV = pdb.GetBytes(16);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(clearBytes, 0, clearBytes.Length);
            // Closing the CryptoStream writes the final padded block. ms must not be read before
            // this point.
            cs.Close();
            encryptString = Convert.ToBase64String(ms.ToArray());
            return encryptString;
        }

        /// <summary>
        /// Decrypts the Encrypted text.
        /// </summary>
        /// <param name="cipherText">Text to decrypt.</param>
        /// <returns>Decrypted text.</returns>
        public static String Decrypt(String cipherText)
        {
            String EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
            // A '+' in Base64 often turns into a space after URL or form decoding, so spaces are
            // mapped back to '+' before decoding.
            cipherText = cipherText.Replace(" ", "+");
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            Aes encryptor = Aes.Create();
            // The key and IV are derived exactly as in Encrypt, from the same key string, salt and
            // byte order, so text from Encrypt decrypts back to the original.
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            encryptor.Key = pdb.GetBytes(32);
            encryptor.IV = pdb.GetBytes(16);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(cipherBytes, 0, cipherBytes.Length);
            // Closing flushes the last block and removes the padding. Wrong or damaged input makes
            // this throw a CryptographicException, which reaches the caller.
            cs.Close();
            cipherText = Encoding.Unicode.GetString(ms.ToArray());
            return cipherText;
        }
    }
}
