/*
 * Keeps process-wide settings and shared state in one static class: database connection objects
 * and credentials, API endpoints and tokens, WhatsApp settings, and the latest response text and
 * status code for three channels. Every member is static and writable, so any value one caller
 * sets is seen by all others. String properties start null unless given an initializer. A small
 * WhatsApp class carries the template values for a single message.
 */
using System;
using System.Data.SqlClient;

namespace DalvaTix
{
    public static class lObj
    {       

        public static string gCompanyName { get; set; }
        public static string mConnString { get; set; }
        public static int gInterval = 1;
        /// <summary>
        /// Computed once, when the class is first used, by appending an ErrLog folder with a
        /// Windows backslash separator to the application base directory.
        /// </summary>
        public static string mDir = AppDomain.CurrentDomain.BaseDirectory.ToString().Trim() + @"\ErrLog";
        public static string mStrResponse { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null, so string calls on it do not throw before it
        /// is assigned; gRegcode works the same way.
        /// </summary>
        public static string gSaleScmByPer { get; set; } = ""; 
         /// <summary>
         /// Created with no connection string, so ConnectionString must be set before Open; it is
         /// one instance shared by all callers.
         /// </summary>
         public static SqlConnection con = new SqlConnection();
        public static string gCustomerCode { get; set; }
        public static string lAuthToken { get; set; }
        public static string lUserId { get; set; }
        public static string gPwd { get; set; }
        public static string gUrlAuth { get; set; }
        public static string gUrl { get; set; }

        /// <summary>
        /// Initial status until overwritten; the Ord and Inv pairs below keep their own response
        /// and status apart from this one.
        /// </summary>
        public static int mStatusCode = 400;

        public static string gWhatsAppUrl { get; set; }
        public static string gWhatsAppToken { get; set; }
        public static string gbusinessId { get; set; }
        public static string gWhatsAppFilePath { get; set; }
        public static string gTemplateid { get; set; }
        public static string gTemplateName { get; set; }
        public static string gWhatsAppName { get; set; }
        public static string gMessage { get; set; }
        public static string gMobile { get; set; }
        public static string gsourcefilepath { get; set; }
        public static string gDestinationfilepath { get; set; }

        public static string gUserName { get; set; }
        public static string gPassword { get; set; }
        public static string gIpAddress { get; set; }
        public static bool gNetwork { get; set; }

        public static string gScmFromItMst { get; set; }
        public static string gRegcode { get; set; } = "";

        public static string gFillRacksUserType { get; set; } = "FILLRACKS";
        public static bool gScmDec { get; set; }
        public static bool gInvoiceTracking { get; set; }

        public static SqlConnection conOrd = new SqlConnection();
        public static SqlConnection conInv = new SqlConnection();
        public static string mStrResponseOrd { get; set; }
        public static string mStrResponseInv { get; set; }
        public static int mStatusCodeOrd = 400;
        public static int mStatusCodeInv = 400;
        public static string gServerName { get; set; }
        public static string gDBaseName { get; set; }
        public static string gServerUserID { get; set; }
        public static string gServerUserPWD { get; set; }

        
        public static string gFillRacksWhatsAppUrl { get; set; }
        public static string gFillRacksWhatsAppApiKey { get; set; }
    }


    /// <summary>
    /// Each instance holds one message's template values, separate from the static WhatsApp
    /// settings above.
    /// </summary>
    public class WhatsApp
    {
      public string TemplateName { get; set; }
         public string  TemplateId { get; set; }

        public  string WhatsAppName { get; set; }
         public string Message { get; set; }

    }

}
