/*
 * Declares a contract for helpers covering SQL Server connection settings, error and transaction
 * logging, text and stream compression, HTTP requests and PDF upload, certificate checks,
 * connectivity checks and table or procedure maintenance. Only signatures are given, so the
 * behaviour comes from whichever class implements it.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using System.Net.Security;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Management;
using System.IO.Compression;

namespace DalvaTix
{
    interface ILib
    {
        void CheckServerName();
        string GetSqlConnectionString();
        void WriteErroLog(Exception ex);
        /// <summary>
        /// Overload of the Exception version that takes a plain message; the file name defaults to
        /// an empty string.
        /// </summary>
        void WriteErroLog(string message, string lFileName = "");
        void WriteFile(string lFileName = "", string message = "", int lStatusCode = 0, string lResponse = "");
        void CreateErroLog(string message, string lFileName = "");
        void CreateTransLog(string message, string lFileName = "");
        string CompressString(string text);
        string DecompressString(string compressedText);
        Stream Compress(Stream inputStream);
        Stream Decompress(Stream inputStream);
        string PostRequest(string ReqURL, string ReqString, string lUtype = "");
        string UploadPdfFile(Byte[] nfileBytes, string ReqURL = "", string ReqString = "",
            string Feilds = "", string Values = "", string TemplateId = "", string TemplateName = "", string businessId = "",
            string lAuthToken = "", string lfilename = "");

        string PostRequestToken(string ReqURL, string ReqString, string lUtype = "");
        string GetRequest(string URI);

        /// <summary>
        /// The parameters and bool result match the RemoteCertificateValidationCallback delegate,
        /// so this method can be assigned wherever .NET expects that callback.
        /// </summary>
        bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
        bool CheckStatusErr();
        bool CheckForInternetConnection();
        DataTable ConvertOfString(DataTable dt);
        void AlterDataType(string lTable, string oldType, string newType);
        /// <summary>
        /// When no type is passed, lTableType is "T".
        /// </summary>
        bool CheckTableExist(string lTableName, string lTableType = "T");
        void Create_DeleteSP1RefProc();
        void Create_DeletePymtRefProc();
        void DeleteOldLogFiles();
        void DropTable(string ltableName);
        /// <summary>
        /// When no entry type is given, the event is written as EventLogEntryType.Error.
        /// </summary>
        void CreateEventLog(string ServiceName, string message, System.Diagnostics.EventLogEntryType EvtType = EventLogEntryType.Error);
    }
}
