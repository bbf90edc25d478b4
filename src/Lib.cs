/*
 * Provides the shared helpers for a service. CheckServerName reads settings from text files beside
 * the executable into the shared lObj fields, and GetSqlConnectionString builds an Entity
 * Framework connection string from them, so the first must run before the second. The class also
 * writes log files, compresses strings and streams with Deflate, and sends HTTP requests (a form
 * POST with Basic auth, a JSON POST, a multipart PDF upload and a GET). The network methods catch
 * their errors and return the message text. PostRequest and GetRequest leave the last status and
 * body in lObj.mStatusCode and lObj.mStrResponse, which CheckStatusErr reads afterwards. The
 * remaining methods run SQL schema and cleanup statements through the inherited ExecuteQuery and
 * ExecuteDataReader.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.EntityClient;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Xml;

namespace DalvaTix
{
    /// <summary>
    /// Instance methods read and write the shared lObj settings. The SQL helpers near the end
    /// depend on the query methods inherited from Sqlf.
    /// </summary>
    public class Lib : Sqlf, ILib
    {
        /// <summary>
        /// Chunk size in bytes (16 KB) that Compress and Decompress use for each read and write.
        /// </summary>
        private const int BufferSize = 16384;
        /// <summary>
        /// Fills lObj from up to three optional files in the application base directory. A missing
        /// file or a file with too few lines leaves the matching fields at whatever they held
        /// before. Missing values are only logged; nothing is thrown.
        /// </summary>
        public void CheckServerName()
        {
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\ServerName.txt"))
            {
                String[] server = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\ServerName.txt");
                // At least two lines are needed: the first is the server and the second is the
                // database. A one-line file is ignored completely.
                if (server.Count() > 1)
                {
                    lObj.gServerName = server[0].ToString();
                    lObj.gDBaseName = server[1].ToString();
                }
            }
            // Logging does not stop the call, so GetSqlConnectionString can still run later and
            // would carry the empty values.
            if (lObj.gServerName == "" || lObj.gDBaseName == "")
            {
                WriteErroLog("Database Server Name not specified.", "");
            }

            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetail.txt"))
            {
                String[] SQLServer = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetail.txt");
                if (SQLServer.Count() > 0)
                {
                    lObj.gServerUserID = SQLServer[0].ToString();
                    // The password line is optional. A one-line file sets only the user ID and
                    // keeps the previous gServerUserPWD.
                    if (SQLServer.Count() > 1)
                        lObj.gServerUserPWD = SQLServer[1].ToString();
                }
            }
            // Only logs when no user ID was found; setup continues.
            if (lObj.gServerUserID.Trim() == "")
            {
                WriteErroLog("Database Server Details not specified.", "");
            }

            // Network sync is switched on only when the file has at least three lines (address,
            // user name, password). With two or fewer lines gNetwork becomes false and the earlier
            // address and credentials stay in place.
            String lSyncFile = AppDomain.CurrentDomain.BaseDirectory + "\\SyncDetail.txt";
            String[] SyncDetail = File.Exists(lSyncFile) ? File.ReadAllLines(lSyncFile) : new String[0];
            if (SyncDetail.Count() > 2)
            {
                lObj.gIpAddress = SyncDetail[0].ToString();
                lObj.gUserName = SyncDetail[1].ToString();
                lObj.gPassword = SyncDetail[2].ToString();
                lObj.gNetwork = true;
            }
            else
            {
                lObj.gNetwork = false;
            }
            // Reset to 60 on every call, whatever the files contain.
            lObj.gInterval = 60;
        }

        /// <summary>
        /// Needs CheckServerName to have run first, because the provider string takes the server,
        /// database and credentials from lObj. SQL authentication is forced by turning
        /// IntegratedSecurity off. MultipleActiveResultSets lets several readers stay open on one
        /// connection at the same time.
        /// </summary>
        public string GetSqlConnectionString()
        {
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();            
            sb.DataSource = lObj.gServerName;
            sb.InitialCatalog = lObj.gDBaseName;
            sb.UserID = lObj.gServerUserID;
            sb.Password = lObj.gServerUserPWD;
            sb.IntegratedSecurity = false;
            sb.MultipleActiveResultSets = true;

            EntityConnectionStringBuilder entityBuilder = new EntityConnectionStringBuilder();
            entityBuilder.Provider = "System.Data.SqlClient";
            // App=EntityFramework is appended to the provider string, so it goes to SQL Server as
            // the application name.
            entityBuilder.ProviderConnectionString = sb.ToString() + ";App=EntityFramework;";
            entityBuilder.Metadata = @"res://*/DataAccesModel.csdl|res://*/DataAccesModel.ssdl|res://*/DataAccesModel.msl";
            return entityBuilder.ToString();
        }

        /// <summary>
        /// Appends the exception message to ErrLogFileEx.txt under lObj.mDir. Each entry is headed
        /// by the calling method's name and a timestamp. Any failure, including directory creation,
        /// is swallowed, so logging never throws back to the caller.
        /// </summary>
        public void WriteErroLog(Exception ex)
        {
            try
            {
                if (!Directory.Exists(lObj.mDir))
                {
                    Directory.CreateDirectory(lObj.mDir);
                }
                StreamWriter sw;
                StackTrace stackTrace = new StackTrace();
                // Frame 1 skips this method and points at the caller. Its line number is only
                // filled when debug symbols are available; otherwise it reads 0.
                StackFrame frame = new StackFrame(1, true);
                sw = new StreamWriter(lObj.mDir + "\\ErrLogFileEx.txt", true);
                sw.WriteLine(stackTrace.GetFrame(1).GetMethod().Name + " \n\t Error at Line Number: " + frame.GetFileLineNumber().ToString() + " \n\t " + DateTime.Now.ToString() + " : \n\t" + ex.Message.ToString().Trim() + Environment.NewLine + "\n-------------------------------------------------------------------------------\n");
                sw.Flush();
                sw.Close();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Appends a text message to a log file under lObj.mDir; an empty or blank name falls back
        /// to ErrLogFile.txt. The entry is headed by the caller's method name and the time.
        /// Failures are swallowed.
        /// </summary>
        public void WriteErroLog(String message, String lFileName = "")
        {
            StreamWriter sw;
            StackTrace stackTrace = new StackTrace();
            try
            {
                if (!Directory.Exists(lObj.mDir))
                {
                    Directory.CreateDirectory(lObj.mDir);
                }
                if (lFileName.Trim() == "")
                    lFileName = "ErrLogFile.txt";
                sw = new StreamWriter(lObj.mDir + "\\" + lFileName, true);
                // GetFrame(1) is the method that called WriteErroLog, not WriteErroLog itself.
                sw.WriteLine(stackTrace.GetFrame(1).GetMethod().Name + " \n\t " + DateTime.Now.ToString() + " : \n\t" + message.ToString().Trim() + Environment.NewLine + "\n--------------------------------------------------------------------------------\n");
                sw.Flush();
                sw.Close();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Writes to a fixed file, TransPeriodLog\TransLogFile.txt under the application base
        /// directory rather than lObj.mDir. Each call appends a timestamped entry, and the folder
        /// is created when missing.
        /// </summary>
        public void CreateTransLog(String message, String lFileName = "")
        {
            String lDir = AppDomain.CurrentDomain.BaseDirectory.ToString().Trim() + "\\TransPeriodLog";
            try
            {
                if (!Directory.Exists(lDir))
                {
                    Directory.CreateDirectory(lDir);
                }
                StreamWriter sw;
                StackTrace stackTrace = new StackTrace();

                sw = new StreamWriter(lDir + "\\TransLogFile.txt", true);
                sw.WriteLine(DateTime.Now.ToString() + " : \n\t" + message + Environment.NewLine + "\n-------------------------------------------------------------------------------\n");
                sw.Flush();
                sw.Close();
            }
            catch
            { }
        }
        /// <summary>
        /// Unlike WriteErroLog, this replaces the target file, so it holds only the latest message
        /// and its caller's name. A non-empty name is taken as relative to lObj.mDir.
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
                if (lFileName.Trim() == "")
                    lFileName = lObj.mDir + "\\ErrLogFile.txt";
                else
                    lFileName = lObj.mDir + "\\" + lFileName;


                // Removing the old file first means nothing from earlier calls survives.
                if (File.Exists(lFileName))
                {
                    File.Delete(lFileName);
                }

                File.WriteAllText(lFileName, stackTrace.GetFrame(1).GetMethod().Name + " \n\t " + message);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Replaces a file under lObj.mDir (WriteFile.txt by default) with optional status and
        /// response prefixes. For example, ("a.txt", "body", 404, "nf") produces "StatusCode :404
        /// \n\t Response:nf\n\tbody". A status of 0 drops the status prefix, and an empty response
        /// drops the response prefix.
        /// </summary>
        public void WriteFile(String lFileName = "", String message = "", int lStatusCode = 0, String lResponse = "")
        {
            StackTrace stackTrace = new StackTrace();
            StackFrame frame = new StackFrame(1, true);
            String StrCode = lStatusCode.ToString();
            try
            {
                if (!Directory.Exists(lObj.mDir))
                {
                    Directory.CreateDirectory(lObj.mDir);
                }
                if (lFileName.Trim() == "")
                    lFileName = lObj.mDir + "\\WriteFile.txt";
                else
                    lFileName = lObj.mDir + "\\" + lFileName;

                if (File.Exists(lFileName))
                {
                    File.Delete(lFileName);
                }
                // Zero is the "no status" value, so it prints nothing, not "StatusCode :0".
                if (StrCode != "0")
                {
                    StrCode = "StatusCode :" + StrCode + " \n\t ";
                }
                else
                    StrCode = "";
                if (lResponse != "")
                {
                    lResponse = "Response:" + lResponse + "\n\t";
                }
                File.WriteAllText(lFileName, StrCode + lResponse + message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns text into base64 of a 4-byte uncompressed length followed by the Deflate data of
        /// its UTF-8 bytes. DecompressString depends on exactly this layout. For example, "abc" is
        /// 3 UTF-8 bytes, so the prefix holds 3 in machine byte order (03 00 00 00 on little-endian
        /// hosts).
        /// </summary>
        public string CompressString(string text)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            var memoryStream = new MemoryStream();
            // leaveOpen is true, so disposing the deflate stream flushes its last block without
            // closing memoryStream, which is read right after.
            using (var deflateStream = new DeflateStream(memoryStream, CompressionMode.Compress, true))
            {
                deflateStream.Write(buffer, 0, buffer.Length);
            }

            // Rewinds to the start; after the writes the position is at the end, and reading from
            // there would give nothing.
            memoryStream.Position = 0;

            var compressedData = new byte[memoryStream.Length];
            memoryStream.Read(compressedData, 0, compressedData.Length);

            var prefixedBuffer = new byte[compressedData.Length + 4];
            Buffer.BlockCopy(compressedData, 0, prefixedBuffer, 4, compressedData.Length);
            // The prefix stores the original byte count, not the compressed size, so the decoder
            // can size its output buffer.
            Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, prefixedBuffer, 0, 4);
            return Convert.ToBase64String(prefixedBuffer);
        }

        /// <summary>
        /// Reverses CompressString. It reads the 4-byte length prefix, inflates the rest into a
        /// buffer of that size and decodes it as UTF-8. Input shorter than 4 bytes makes
        /// BitConverter throw, and bad base64 throws FormatException; neither is caught.
        /// </summary>
        public string DecompressString(string compressedText)
        {
            byte[] prefixedBuffer = Convert.FromBase64String(compressedText);
            using (var memoryStream = new MemoryStream())
            {
                int dataLength = BitConverter.ToInt32(prefixedBuffer, 0);
                memoryStream.Write(prefixedBuffer, 4, prefixedBuffer.Length - 4);

                var buffer = new byte[dataLength];

                memoryStream.Position = 0;
                using (var deflateStream = new DeflateStream(memoryStream, CompressionMode.Decompress))
                {
                    int bytesRead, total = 0;
                    // Read may return fewer bytes than asked for, so the loop continues until the
                    // buffer is full or the stream ends. If the data ends early, the unfilled tail
                    // stays zero bytes and those are decoded into the string too.
                    while (total < buffer.Length && (bytesRead = deflateStream.Read(buffer, total, buffer.Length - total)) > 0)
                        total += bytesRead;
                }

                return Encoding.UTF8.GetString(buffer);
            }
        }
        /// <summary>
        /// Deflates from the input's current position to its end, in BufferSize chunks, into a new
        /// MemoryStream that is rewound to 0 for the caller. There is no length prefix, so the
        /// output pairs with Decompress, not DecompressString. The input stream is neither closed
        /// nor rewound.
        /// </summary>
        public Stream Compress(Stream inputStream)
        {
            var outputStream = new MemoryStream();
            using (var deflateStream = new DeflateStream(outputStream, CompressionMode.Compress, true))
            {
                int bytesRead;
                byte[] buffer = new byte[BufferSize];
                while ((bytesRead = inputStream.Read(buffer, 0, BufferSize)) > 0)
                {
                    deflateStream.Write(buffer, 0, bytesRead);
                }
            }
            outputStream.Seek(0, SeekOrigin.Begin);
            return outputStream;
        }

        /// <summary>
        /// Inflates the whole input into a new MemoryStream rewound to 0. leaveOpen is true, so the
        /// caller's inputStream stays open and remains the caller's to dispose.
        /// </summary>
        public Stream Decompress(Stream inputStream)
        {

            var outputStream = new MemoryStream();
            using (var deflateStream = new DeflateStream(inputStream, CompressionMode.Decompress, true))
            {
                int bytesRead;

                byte[] buffer = new byte[BufferSize];
                while ((bytesRead = deflateStream.Read(buffer, 0, BufferSize)) > 0)
                {
                    outputStream.Write(buffer, 0, bytesRead);
                }
            }
            outputStream.Seek(0, SeekOrigin.Begin);
            return outputStream;
        }


        /// <summary>
        /// Posts a form-encoded body with Basic auth built from lObj.lUserId and lObj.gPwd. On
        /// success it returns the trimmed body. On an HTTP error status it returns the error
        /// response's body unchanged, so the caller has to tell the two apart by content. When no
        /// response arrived, it returns " Message :" plus the exception text.
        /// </summary>
        public string PostRequestToken(string ReqURL = "", string ReqString = "", string lUtype = "")
        {
            int lStatusCode;

            String lStrResponse = "";
            try
            {
                // This sets the protocol list for the whole process, so it also applies to every
                // later request made anywhere in the AppDomain.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(ReqURL));
                // The timeout is in milliseconds, so 500000 is a little over eight minutes.
                httpWebRequest.Timeout = 500000;
                httpWebRequest.Method = "POST";
                httpWebRequest.KeepAlive = true;
                httpWebRequest.Accept = "*";
                httpWebRequest.Headers.Add("Port", "443");
                // "user:password" is encoded as ISO-8859-1 and then base64, which is the value the
                // Basic scheme expects.
                var authEncBytes = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(lObj.lUserId + ":" + lObj.gPwd));
                httpWebRequest.Headers.Add("Authorization", "Basic " + authEncBytes);
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";

                // With ASCII encoding, any non-ASCII character in ReqString is sent as '?'.
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream(), Encoding.ASCII))
                {
                    streamWriter.Write(ReqString);
                    streamWriter.Close();
                }

                using (HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    lStatusCode = Convert.ToInt32(httpResponse.StatusCode);
                    StreamReader reader = new StreamReader(httpResponse.GetResponseStream());
                    lStrResponse = reader.ReadToEnd().Trim();
                    reader.Close();
                }
                return lStrResponse.Trim();
            }
            catch (WebException wex)
            {
                // A WebException without an HttpWebResponse means the server never answered, for
                // example through DNS, connection or timeout failures. One with a response means
                // an HTTP error status, and that response's body is returned.
                HttpWebResponse httpResponse = wex.Response as HttpWebResponse;
                if (httpResponse == null)
                    return lStrResponse + " Message :" + wex.Message;
                StreamReader reader = new StreamReader(wex.Response.GetResponseStream());
                lStrResponse = reader.ReadToEnd();
                lStatusCode = Convert.ToInt32(httpResponse.StatusCode);
                reader.Close();
                return lStrResponse;
            }
            catch (Exception ex)
            {
                WebException wex = ex as WebException;
                HttpWebResponse httpResponse = wex == null ? null : wex.Response as HttpWebResponse;
                if (httpResponse != null)
                    lStatusCode = Convert.ToInt32(httpResponse.StatusCode);
                return lStrResponse + " Message :" + ex.Message;
            }
        }
        /// <summary>
        /// Posts JSON with a bearer token (lObj.lAuthToken) and a customer-code header. It records
        /// the status and body in lObj.mStatusCode and lObj.mStrResponse so CheckStatusErr can
        /// inspect them afterwards. A non-200 reply with an empty body is replaced by the status
        /// name; for example, 204 becomes "NoContent" and 404 becomes "NotFound".
        /// </summary>
        public string PostRequest(string ReqURL = "", string ReqString = "", string lUtype = "")
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(ReqURL));
                httpWebRequest.Timeout = 900000;
                httpWebRequest.Method = "POST";
                httpWebRequest.KeepAlive = true;
                httpWebRequest.Headers.Add("Authorization", "Bearer " + lObj.lAuthToken);
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Headers.Add("customer-code", lObj.gCustomerCode);
                // Only these two lUtype values add an x-api-key header, each with a different lObj
                // key. Any other value sends no key.
                switch (lUtype)
                {
                    case "FILLRACKS":
                        httpWebRequest.Headers.Add("x-api-key", lObj.gFillRacksWhatsAppApiKey);
                        break;
                    case "FILLRACKSQUICK":
                        httpWebRequest.Headers.Add("x-api-key", lObj.gWhatsAppToken);
                        break;
                }

                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream(), Encoding.ASCII))
                {
                    streamWriter.Write(ReqString);
                    streamWriter.Close();
                }

                using (HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    lObj.mStatusCode = Convert.ToInt32(httpResponse.StatusCode);
                    StreamReader reader = new StreamReader(httpResponse.GetResponseStream());
                    lObj.mStrResponse = reader.ReadToEnd().Trim();
                    if (lObj.mStatusCode != 200 && lObj.mStrResponse == "")
                    {
                        lObj.mStrResponse = httpResponse.StatusCode.ToString();
                    }
                    reader.Close();
                }
                return lObj.mStrResponse.Trim();
            }
            catch (WebException wex)
            {
                HttpWebResponse httpResponse = wex.Response as HttpWebResponse;
                // lObj.mStrResponse is not cleared beforehand, so with no response the returned
                // text begins with the body left over from the previous request.
                if (httpResponse == null)
                    return lObj.mStrResponse + " Message :" + wex.Message;
                StreamReader reader = new StreamReader(wex.Response.GetResponseStream());
                lObj.mStrResponse = reader.ReadToEnd();
                lObj.mStatusCode = Convert.ToInt32(httpResponse.StatusCode);
                if (lObj.mStatusCode != 200 && lObj.mStrResponse == "")
                {
                    lObj.mStrResponse = httpResponse.StatusCode.ToString();
                }
                reader.Close();
                return lObj.mStrResponse;
            }
            catch (Exception ex)
            {
                WebException wex = ex as WebException;
                HttpWebResponse httpResponse = wex == null ? null : wex.Response as HttpWebResponse;
                if (httpResponse != null)
                {
                    lObj.mStatusCode = Convert.ToInt32(httpResponse.StatusCode);
                    if (lObj.mStatusCode != 200 && lObj.mStrResponse == "")
                    {
                        lObj.mStrResponse = httpResponse.StatusCode.ToString();
                    }
                }
                return lObj.mStrResponse + " Message :" + ex.Message;
            }
        }

        /// <summary>
        /// Sends a PDF as multipart form data. For the INVOICE, DISPATCH FINALISE and DUE LIST
        /// template names it also sends a fixed set of fields plus var1..varN built from Feilds and
        /// Values; any other template name sends the file part alone. Results go into
        /// lObj.mStatusCodeInv and lObj.mStrResponseInv, kept apart from PostRequest's fields, with
        /// the same error and empty-body conventions.
        /// </summary>
        public string UploadPdfFile(byte[] nfileBytes, string ReqURL = "", string ReqString = "", string Feilds = "", string Values = "", string TemplateId = "", string TemplateName = "", string businessId = "", string lAuthToken = "", string lfilename = "")
        {
            try
            {
                // The boundary comes from the current tick count in hex, so it changes from call
                // to call. It must not occur inside the file bytes or the field values.
                string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
                Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(ReqURL));
                httpWebRequest.Timeout = 900000;
                httpWebRequest.Method = "POST";
                httpWebRequest.KeepAlive = true;
                httpWebRequest.ReadWriteTimeout = 900000;
                httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;

                // Keys are split on commas and stripped of '#' at both ends, so "#Vno#,#Vdt#"
                // gives Vno and Vdt; keys are not trimmed of spaces. Values are split on commas
                // and trimmed. Zip pairs them by position and drops the extras of the longer list.
                // A duplicate key makes ToDictionary throw, which the general catch turns into a
                // message.
                if (Feilds.Trim() != "" && Feilds.Trim() != "")
                {
                    string[] keys = Feilds.Split(',');
                    for (int i = 0; i < keys.Length; i++)
                    {
                        keys[i] = keys[i].Trim('#');
                    }
                    string[] values = Values.Split(',');
                    for (int i = 0; i < values.Length; i++)
                    {
                        values[i] = values[i].Trim();
                    }

                    keyValuePairs = keys.Zip(values, (key, value) => new { Key = key, Value = value })
                                        .ToDictionary(pair => pair.Key, pair => pair.Value);
                }

                // Vdt is read as dd-MM-yyyy (slashes are accepted) and rewritten as yyyy-MM-dd.
                // Any other shape throws FormatException and the upload is abandoned with that
                // message.
                if (keyValuePairs.ContainsKey("Vdt"))
                {
                    string sDate = keyValuePairs["Vdt"].ToString().Trim().Replace("/", "-");
                    DateTime dDate = DateTime.ParseExact(sDate.Trim(), "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    keyValuePairs["Vdt"] = dDate.ToString("yyyy-MM-dd");
                }


                // The part order is the file first, then the fields, then the closing boundary
                // with its trailing "--". The body is complete only when this block ends.
                using (Stream stream = httpWebRequest.GetRequestStream())
                {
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
                        // varCount is always sent, and it is "0" when no pairs were given. Values
                        // are numbered from var1 in the order the dictionary enumerates its keys,
                        // so the receiver maps them by position, not by name.
                        if (keyValuePairs.Count > 0)
                        {
                            var keys = keyValuePairs.Keys;
                            WriteParameter(stream, boundary, "varCount", keyValuePairs.Count.ToString().Trim());
                            for (int i = 0; i < keys.Count; i++)
                            {
                                string key = keys.ElementAt(i);
                                WriteParameter(stream, boundary, "var" + Convert.ToString(i + 1), keyValuePairs[key]);
                            }
                        }
                        else
                        {
                            WriteParameter(stream, boundary, "varCount", keyValuePairs.Count.ToString().Trim());
                        }
                    }
                    // This differs from the INVOICE block only by the extra saleAmount field. The
                    // template names exclude each other, so at most one of the two blocks writes
                    // fields.
                    if (TemplateName.Trim() == "DUE LIST")
                    {
                        WriteParameter(stream, boundary, "businessId", businessId);
                        WriteParameter(stream, boundary, "authKey", lAuthToken);
                        WriteParameter(stream, boundary, "country_code", "91");
                        WriteParameter(stream, boundary, "customerMobile", ReqString);
                        WriteParameter(stream, boundary, "customerName", "Sample Customer");
                        WriteParameter(stream, boundary, "saleAmount", "100");
                        WriteParameter(stream, boundary, "communicationType", "2");
                        WriteParameter(stream, boundary, "waTemplateName", TemplateId);
                        WriteParameter(stream, boundary, "waTemplateLang", "en");
                        WriteParameter(stream, boundary, "mediaType", "document");
                        if (keyValuePairs.Count > 0)
                        {
                            var keys = keyValuePairs.Keys;
                            WriteParameter(stream, boundary, "varCount", keyValuePairs.Count.ToString().Trim());
                            for (int i = 0; i < keys.Count; i++)
                            {
                                string key = keys.ElementAt(i);
                                WriteParameter(stream, boundary, "var" + Convert.ToString(i + 1), keyValuePairs[key]);
                            }
                        }
                        else
                        {
                            WriteParameter(stream, boundary, "varCount", keyValuePairs.Count.ToString().Trim());
                        }
                    }
                    byte[] endBoundaryBytes = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n");
                    stream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
                }



                using (HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    lObj.mStatusCodeInv = Convert.ToInt32(httpResponse.StatusCode);
                    StreamReader reader = new StreamReader(httpResponse.GetResponseStream());
                    lObj.mStrResponseInv = reader.ReadToEnd().Trim();
                    if (lObj.mStatusCodeInv != 200 && lObj.mStrResponseInv == "")
                    {
                        lObj.mStrResponseInv = httpResponse.StatusCode.ToString();
                    }
                    reader.Close();
                }
                return lObj.mStrResponseInv.Trim();
            }
            catch (WebException wex)
            {
                HttpWebResponse httpResponse = wex.Response as HttpWebResponse;
                if (httpResponse == null)
                    return lObj.mStrResponseInv + " Message :" + wex.Message;
                StreamReader reader = new StreamReader(wex.Response.GetResponseStream());
                lObj.mStrResponseInv = reader.ReadToEnd();
                lObj.mStatusCodeInv = Convert.ToInt32(httpResponse.StatusCode);
                if (lObj.mStatusCodeInv != 200 && lObj.mStrResponseInv == "")
                {
                    lObj.mStrResponseInv = httpResponse.StatusCode.ToString();
                }
                reader.Close();
                return lObj.mStrResponseInv;
            }
            catch (Exception ex)
            {
                WebException wex = ex as WebException;
                HttpWebResponse httpResponse = wex == null ? null : wex.Response as HttpWebResponse;
                if (httpResponse != null)
                {
                    lObj.mStatusCodeInv = Convert.ToInt32(httpResponse.StatusCode);
                    if (lObj.mStatusCodeInv != 200 && lObj.mStrResponseInv == "")
                    {
                        lObj.mStrResponseInv = httpResponse.StatusCode.ToString();
                    }
                    httpResponse.Close();
                }
                return lObj.mStrResponseInv + " Message :" + ex.Message;
            }
        }

        /// <summary>
        /// Writes the opening boundary, the part headers for a form field named "file" with the
        /// given filename and an application/pdf type, the raw bytes and a closing CRLF. The
        /// headers are ASCII-encoded, so non-ASCII characters in the filename become '?'.
        /// Exceptions are rethrown to UploadPdfFile.
        /// </summary>
        private static void WriteFilePart(Stream stream, string boundary, byte[] nfileBytes, string filename)
        {
            try
            {
                byte[] boundaryBytes = Encoding.ASCII.GetBytes("--" + boundary + "\r\n");
                byte[] itembytes = Encoding.ASCII.GetBytes("Content-Disposition: form-data; name=\"file\"; filename=\"" + filename + "\"\r\n" + "Content-Type: application/pdf" + "\r\n" + "\r\n");

                byte[] byteArray = nfileBytes;
                byte[] Lineendbytes = Encoding.ASCII.GetBytes("\r\n");
                stream.Write(boundaryBytes, 0, boundaryBytes.Length);
                stream.Write(itembytes, 0, itembytes.Length);
                stream.Write(byteArray, 0, byteArray.Length);
                stream.Write(Lineendbytes, 0, Lineendbytes.Length);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes one text field: a boundary line, its Content-Disposition header, a blank line,
        /// then the value and CRLF. Unlike the file headers this uses UTF-8. The closing boundary
        /// is left to the caller.
        /// </summary>
        private static void WriteParameter(Stream stream, string boundary, string paramName, string paramValue)
        {
            try
            {
                byte[] boundaryBytes = Encoding.ASCII.GetBytes("--" + boundary + "\r\n");
                byte[] paramstr = Encoding.UTF8.GetBytes("Content-Disposition: form-data; name=\"" + paramName + "\"" + "\r\n" + "\r\n" + paramValue + "\r\n");
                stream.Write(boundaryBytes, 0, boundaryBytes.Length);
                stream.Write(paramstr, 0, paramstr.Length);
            }
            catch (Exception ex)
            {
                throw;

            }


        }

        /// <summary>
        /// Sends a GET with the x-api-key header from lObj and stores the status and body in
        /// lObj.mStatusCode and lObj.mStrResponse. Errors follow the same conventions as
        /// PostRequest, except that an empty error body is returned as it is, without being
        /// replaced by the status name.
        /// </summary>
        public String GetRequest(String URI)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                WebRequest request = WebRequest.Create(URI);
                request.Method = "GET";
                request.Headers["x-api-key"] = lObj.gFillRacksWhatsAppApiKey;

                using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    lObj.mStatusCode = (int)httpResponse.StatusCode;
                    StreamReader reader = new StreamReader(httpResponse.GetResponseStream());
                    lObj.mStrResponse = reader.ReadToEnd().Trim();
                    reader.Close();
                }


                return lObj.mStrResponse.Trim();
            }
            catch (WebException wex)
            {
                HttpWebResponse httpResponse = wex.Response as HttpWebResponse;
                if (httpResponse == null)
                    return lObj.mStrResponse + " Message :" + wex.Message;
                StreamReader reader = new StreamReader(wex.Response.GetResponseStream());
                lObj.mStrResponse = reader.ReadToEnd();
                lObj.mStatusCode = (int)httpResponse.StatusCode;
                reader.Close();
                return lObj.mStrResponse;
            }
            catch (Exception ex)
            {
                return lObj.mStrResponse + " Message :" + ex.Message;
            }
        }
        /// <summary>
        /// Its signature matches RemoteCertificateValidationCallback. It accepts a server
        /// certificate only when SslPolicyErrors reports no problem of any kind.
        /// </summary>
        public bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        /// <summary>
        /// Reads the status left by PostRequest or GetRequest. Codes 400 and above count as errors,
        /// except 402. For example, 402 gives false, 404 gives true, 503 gives true through the
        /// range test, and 201 or 0 give false.
        /// </summary>
        public Boolean CheckStatusErr()
        {
            Boolean retValue = false;
            switch (lObj.mStatusCode)
            {

                case 400:
                    retValue = true;
                    break;
                case 401:
                    retValue = true;
                    break;
                case 403:
                    retValue = true;
                    break;
                case 404:
                    retValue = true;
                    break;
                case 405:
                    retValue = true;
                    break;
                case 412:
                    retValue = true;
                    break;
                case 402:
                    retValue = false;
                    break;
            }
            if (lObj.mStatusCode > 400 && lObj.mStatusCode != 402)
            {
                retValue = true;
            }
            return retValue;
        }
        //CHECK INTERNET CONNECITON
        public bool CheckForInternetConnection()
        {
            try
            {
                // Success means the URL could be opened; no content is read. Any exception falls
                // back to CheckForInternetPing.
                using (var client = new WebClient())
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
        /// Sends one ICMP echo with a 32-byte payload and a 1000 ms timeout. It returns true only
        /// for IPStatus.Success; exceptions, such as a failed name lookup, give false.
        /// </summary>
        public bool CheckForInternetPing()
        {
            try
            {
                Ping myPing = new Ping();
                String host = "google.com";
                byte[] buffer = new byte[32];
                int timeout = 1000;
                PingOptions pingOptions = new PingOptions();
                PingReply reply = myPing.Send(host, timeout, buffer, pingOptions);
                return (reply.Status == IPStatus.Success);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a copy of the table in which every column is typed as string, leaving dt itself
        /// unchanged.
        /// </summary>
        public DataTable ConvertOfString(DataTable dt)
        {
            // Clone copies the schema but no rows. The column types can only be changed because
            // the clone is still empty.
            DataTable newdt = dt.Clone();

            for (int i = 0; i < newdt.Columns.Count; i++)
            {
                if (newdt.Columns[i].DataType != typeof(System.String))
                    newdt.Columns[i].DataType = typeof(System.String);
            }

            foreach (DataRow row in dt.Rows)
            {
                // ImportRow converts each value to the string column type of the new table.
                newdt.ImportRow(row);
            }
            return newdt;

        }

        /// <summary>
        /// Loads App.Config from the base directory and finds the connectionStrings entry named
        /// "conn", creating one with providerName System.Data.SqlClient when it is missing. It sets
        /// that entry's connection string to con with Initial Catalog replaced by lObj.gDBaseName,
        /// then saves the file. For example, con with "Initial Catalog=X" and a gDBaseName of "Y"
        /// is stored with "Initial Catalog=Y".
        /// </summary>
        public void updateConfigFile(string con)
        {
            //to update config file
            string lConFileName = AppDomain.CurrentDomain.BaseDirectory + "\\App.Config";
            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver means the loader does not fetch external resources the file refers
            // to.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(lConFileName);
            XmlNodeList conList = xmlDoc.DocumentElement.SelectNodes(String.Format("connectionStrings/add[@name='{0}']", "conn"));
            XmlNode thisNode;
            if (conList.Count == 0)
            {
                thisNode = xmlDoc.CreateNode(XmlNodeType.Element, "add", null);
                XmlAttribute xAttr = xmlDoc.CreateAttribute("name");
                xAttr.Value = "conn";
                thisNode.Attributes.Append(xAttr);
                xAttr = xmlDoc.CreateAttribute("connectionString");
                xAttr.Value = "";
                thisNode.Attributes.Append(xAttr);
                xAttr = xmlDoc.CreateAttribute("providerName");
                xAttr.Value = "System.Data.SqlClient";
                thisNode.Attributes.Append(xAttr);
            }
            else
                thisNode = conList[0];

            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(con);
            sb.InitialCatalog = lObj.gDBaseName;
            thisNode.Attributes["connectionString"].Value = sb.ConnectionString;


            // A new node is attached under the first connectionStrings element. An existing node
            // was already edited in place, so it is not appended again.
            if (conList.Count == 0)
            {
                xmlDoc.DocumentElement.SelectNodes("connectionStrings")[0].AppendChild(thisNode);

            }
            xmlDoc.Save(lConFileName);
        }

        /// <summary>
        /// Builds and runs T-SQL that finds every column of lTable whose type name equals oldType
        /// and changes it to newType, keeping its NOT NULL or NULL setting. Single quotes in all
        /// three inputs are doubled so they stay inside the SQL literals. For example, table Items,
        /// oldType varchar and newType nvarchar(100) give "ALTER TABLE Items ALTER COLUMN Code
        /// nvarchar(100)  NOT NULL;" for a non-nullable Code column.
        /// </summary>
        public void AlterDataType(string lTable, string oldType, string newType)
        {
            String lQuery = @"declare @Sql nvarchar(max)=N'';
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
        /// Returns true when sys.objects has a user table ("T", type U) or a stored procedure ("P")
        /// with that exact name. The type letter is compared case-insensitively. The reader is
        /// closed on both branches before returning.
        /// </summary>
        public Boolean CheckTableExist(String lTableName, string lTableType = "T")
        {
            String lQuery = "";
            string lSafeName = (lTableName ?? "").Replace("'", "''");
            if (lTableType.ToUpper() == "T")
            {
                lQuery = String.Format(@"select * from sys.objects where type = 'U' and name ='{0}'", lSafeName);
            }
            else if (lTableType.ToUpper() == "P")
                lQuery = String.Format(@"select * from sys.objects where type = 'P' and name ='{0}'", lSafeName);
            SqlDataReader reader = ExecuteDataReader(lQuery);
            if (reader.HasRows)
            {
                reader.Close();
                return true;
            }
            else
            {
                reader.Close();
                return false;
            }
        }
        /// <summary>
        /// Creates the procedure AP_DeleteSP1Ref. Given a table name, it deletes the rows in eight
        /// tables that match that table on Vdt, type and Vno. The table passed in must name its
        /// type column Vtyp. If ExecuteQuery throws, for example because the procedure already
        /// exists, the exception is swallowed.
        /// </summary>
        public void Create_DeleteSP1RefProc()
        {
            string lQuery = "";
            try
            {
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
                        END"; ExecuteQuery(lQuery);
            }
            catch { }
        }
        /// <summary>
        /// Creates AP_DeletePymtRef, which deletes matching rows only from Trn, Billost and
        /// Adjstmnt. Here the passed table's type column must be named Vtype. Exceptions from
        /// ExecuteQuery are swallowed.
        /// </summary>
        public void Create_DeletePymtRefProc()
        {
            string lQuery = "";
            try
            {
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
            catch { }
        }
        /// <summary>
        /// Deletes .json and .txt files under lObj.mDir and all of its subfolders. A file is kept
        /// only when both its creation time and its last write time fall on or after midnight
        /// today. Errors on one file skip only that file; any other error, such as a missing
        /// directory, ends the sweep silently.
        /// </summary>
        public void DeleteOldLogFiles()
        {
            try
            {
                string path = lObj.mDir;

                List<string> Files = new List<string>();
                string[] Extensions = { "*.json", "*.txt" };
                foreach (var ext in Extensions)
                    Files.AddRange(Directory.GetFiles(path, "*" + ext, SearchOption.AllDirectories).ToList());

                DateTime CreationDate;
                DateTime lModiDate;

                // Turning today into a date-only string and parsing it back drops the time of day,
                // which gives midnight at the start of today.
                DateTime Fchkdt = Convert.ToDateTime(DateTime.Now.ToString("dd-MMM-yyyy"));
                foreach (var file in Files)
                {
                    CreationDate = File.GetCreationTime(file);
                    lModiDate = File.GetLastWriteTime(file);

                    try
                    {
                        // The non-short-circuit '|' evaluates both tests, and either one is
                        // enough. So a file written today but created earlier is still deleted.
                        if (CreationDate < Fchkdt | lModiDate < Fchkdt)
                            File.Delete(file);
                    }
                    catch (Exception ex) { }
                }
            }
            catch (Exception ex) { }
        }
        /// <summary>
        /// The table name is inserted as it is, so it must already be a valid identifier. Any
        /// exception from ExecuteQuery is swallowed.
        /// </summary>
        public void DropTable(string ltableName)
        {
            try
            {
                ExecuteQuery("SET NOCOUNT ON drop table " + ltableName + "");
            }
            catch { }
        }
        /// <summary>
        /// Registers ServiceName as a source in the Application log when it is missing, then writes
        /// the entry; Error is the default entry type. Every failure is swallowed, so the caller
        /// gets no signal when nothing was logged.
        /// </summary>
        public void CreateEventLog(String ServiceName, String message, EventLogEntryType EvtType = EventLogEntryType.Error)
        {
            try
            {
                if (!EventLog.SourceExists(ServiceName))
                    EventLog.CreateEventSource(ServiceName, "Application");
                EventLog.WriteEntry(ServiceName, message, EvtType);
            }
            catch { }
        }

        /// <summary>
        /// Encrypts the UTF-16 bytes of the text with AES (the defaults of Aes.Create) and returns
        /// base64. The key and IV come from Rfc2898DeriveBytes over the key string and a fixed
        /// salt: the first 32 bytes become the key and the next 16 the IV. Decrypt must draw them
        /// in the same order.
        /// </summary>
        public static String Encrypt(String encryptString)
        {
            string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
            byte[] clearBytes = Encoding.Unicode.GetBytes(encryptString);
            Aes encryptor = Aes.Create();
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey, new Byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            encryptor.Key = pdb.GetBytes(32);
            encryptor.IV = pdb.GetBytes(16);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(clearBytes, 0, clearBytes.Length);
            // Closing the CryptoStream writes the final padded block, so ms.ToArray must come
            // after it.
            cs.Close();
            encryptString = Convert.ToBase64String(ms.ToArray());
            return encryptString;
        }
        /// <summary>
        /// Reverses Encrypt with the same key derivation. Spaces become '+' again before decoding,
        /// as happens when base64 text has passed through form-URL decoding. Bad base64 throws
        /// FormatException, and a wrong key or corrupt data makes the Close call throw a
        /// CryptographicException; neither is caught here.
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
            cipherText = cipherText.Replace(" ", "+");
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            Aes encryptor = Aes.Create();
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey, new Byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            encryptor.Key = pdb.GetBytes(32);
            encryptor.IV = pdb.GetBytes(16);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(cipherBytes, 0, cipherBytes.Length);
            cs.Close();
            cipherText = Encoding.Unicode.GetString(ms.ToArray());
            return cipherText;
        }
    }
}
