using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalvaTix.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaTix
{
    public partial class WhatsAppService : ServiceBase
    {
        private System.Timers.Timer timeDelay;
        /// <summary>
        /// Helper pair used at start-up and by the master-data job. After each lib.PostRequest or
        /// GetRequest the code reads the outcome from lObj.mStatusCode and lObj.mStrResponse.
        /// </summary>
        private ILib lib;
        private ISqlf sqf;
        /// <summary>
        /// Helper pair used only by the order download and UpdateOrderInPorder. Their HTTP results
        /// are read from lObj.mStatusCodeOrd and lObj.mStrResponseOrd, so they do not mix with the
        /// master job's fields.
        /// </summary>
        private ILib Ordlib;
        private ISqlf Ordsqf;
        /// <summary>
        /// Helper pair used by the invoice job and the PDF upload. Results are read from
        /// lObj.mStatusCodeInv and lObj.mStrResponseInv.
        /// </summary>
        private ILib Invlib;
        private ISqlf Invsqf;
        private DataTable ldt;
        /// <summary>
        /// Assigned only on the task-based start path in OnStart. On the thread path they stay
        /// null, which is why StopAllTask checks each one for null before waiting.
        /// </summary>
        private Task task1;
        private Task task2;
        private Task task3;

        /// <summary>
        /// Values passed to LogonUser in SyncWhatsAppInvicePdf: logon type 9 (new credentials) with
        /// provider 3.
        /// </summary>
        private const int LOGON32_PROVIDER_WINNT50 = 3;
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;

        /// <summary>
        /// SetLastError = true is what lets Marshal.GetLastWin32Error return the reason for a
        /// failed logon in SyncWhatsAppInvicePdf.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        /// <summary>
        /// Frees the token handle that LogonUser returned; SyncWhatsAppInvicePdf calls it in its
        /// finally only when the handle is not IntPtr.Zero.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        /// <summary>
        /// Drops any impersonation on the calling thread. SyncWhatsAppInvicePdf calls it last in
        /// its finally so the job thread goes back to the service account before the next row.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern bool RevertToSelf();

        /// <summary>
        /// Filled by GetServiceName in OnStart and passed to lib.CreateEventLog as the name the
        /// start message is written under; it is "NotFound" when the WMI lookup fails.
        /// </summary>
        public static string mServiceName = "";
        public static string mDtFormat = "dd-MMM-yyyy";
        public static string mCompName = "";
        public static string mCompBranch = "";

        DataTable mdt = new DataTable();

        string mFileSuffix = DateTime.Now.ToString("_ddMMyyHHmmssff");
        /// <summary>
        /// Threads used only on the doWork path: mainThread runs doWork, and the other three hold
        /// the most recently started thread of each job.
        /// </summary>
        Thread mainThread = null;
        Thread thInvoice = null;
        Thread thOrder = null;
        Thread thMaster = null;
        string mFilename = "";
        /// <summary>
        /// doWork leaves its loop when this is true.
        /// </summary>
        bool isStop = false;
        /// <summary>
        /// Each flag means "this job may be started". doWork clears it when it starts the job's
        /// thread, and the job sets it back in finally after its pause, so at most one thread per
        /// job runs at a time. The flags start true so every job starts on doWork's first pass.
        /// </summary>
        bool ismInvoice = true;
        bool ismOrder = true;
        bool ismMaster = true;
        /// <summary>
        /// OnStart sets this to false when the WHATSAPP TPSettings row has MapBy = 'Y'.
        /// </summary>
        bool deleteOldLogFile = true;

        List<WhatsApp> mWhatsAppTemplate = new List<WhatsApp>();

        /// <summary>
        /// Set in OnStart only when the WHAPP module row and the WHATSAPP TPSettings row both
        /// exist. WhatsAppInv does nothing while it is false.
        /// </summary>
        bool IsWhatsAppInvoice = false;
        /// <summary>
        /// Set in OnStart only when the WTAPO module row and the FILLRACKSWHATSAPP TPSettings row
        /// both exist. It gates both the order job and the master job.
        /// </summary>
        bool IsFillRacksWhatsApp = false;

        public WhatsAppService()
        {
            // Sets the designer ServiceName and component container. The name used for logging is
            // looked up at run time by GetServiceName instead.
            InitializeComponent();
        }
        /// <summary>
        /// Start-up is sequential: create helpers, test the database, create staging tables, load
        /// settings into lObj, then start workers. Any exception escaping this sequence is logged
        /// and OnStop ends the process.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // All six helpers are created before anything else because every later step,
                // including the catch below, calls through them.
                lib = new Lib();
                sqf = new Sqlf();
                Ordlib = new OrdLib();
                Ordsqf = new OrdSqlf();
                Invlib = new InvLib();
                Invsqf = new InvSqlf();
                // A failed connection is logged and OnStop is called. OnStop calls
                // Environment.Exit, so the rest of OnStart never runs in that case.
                if (!sqf.Connect())
                {
                    lib.WriteErroLog("Database Connection not found !", "");
                    this.OnStop();
                }
                else
                {
                    // Closes lObj.con after the connection test. UpdateScminItemExtra, for one,
                    // checks for a closed lObj.con and calls sqf.Connect again before it opens a
                    // transaction.
                    lObj.con.Close();
                }
                // Creates whatsAppOrderCount and whatsAppOrder if they are missing, before any job
                // can insert into or read from them.
                this.CreateWhatsAppTable();
                // A missing internet connection is only logged; start-up continues and the jobs
                // start anyway.
                if (!lib.CheckForInternetConnection())
                {
                    lib.WriteErroLog("No Internet Connection !", "");
                }
                mServiceName = this.GetServiceName();
                lib.CreateEventLog(mServiceName, "Service is Started Successfully." + DateTime.Now.ToString(), EventLogEntryType.Information);
                // The module check gates the settings read: the WHATSAPP row in TPSettings is
                // looked at only when a ModuleName row with caption WHAPP exists. One reader
                // variable is reused, so each reader is closed before the next ExecuteDataReader
                // call.
                SqlDataReader lDr = sqf.ExecuteDataReader("select * from ModuleName with(nolock) where upper(mCaption) = 'WHAPP'");
                if (lDr.HasRows)
                {
                    // Closed here because lDr is about to be replaced. The Close after the if
                    // block then closes whichever reader lDr holds, whether or not the module row
                    // was found.
                    lDr.Close();
                    lDr = sqf.ExecuteDataReader("SELECT * FROM TPSettings with(nolock) WHERE UPPER(TPName) = 'WHATSAPP'");
                    if (lDr.HasRows)
                    {
                        // Only the first matching TPSettings row is read; any further rows are
                        // ignored.
                        lDr.Read();
                        // TPSettings columns are reused by meaning: Token holds the base URL,
                        // AuthToken the API token, StoreID the business id and PickupLocation the
                        // folder that SyncWhatsAppInvicePdf puts in front of each file name.
                        lObj.gWhatsAppUrl = lDr["Token"].ToString();
                        lObj.gWhatsAppToken = lDr["AuthToken"].ToString();
                        lObj.gbusinessId = lDr["StoreID"].ToString();
                        IsWhatsAppInvoice = true;
                        lObj.gWhatsAppFilePath = lDr["PickupLocation"].ToString();
                        // A MapBy value of exactly "Y" (case-sensitive, untrimmed) is the only
                        // value that clears deleteOldLogFile.
                        if (lDr["MapBy"].ToString() == "Y")
                        {
                            deleteOldLogFile = false;
                        }
                    }
                }
                lDr.Close();

                // Same gate-then-read pattern for the order and master jobs: the WTAPO module must
                // exist before the FILLRACKSWHATSAPP settings row is read.
                lDr = sqf.ExecuteDataReader("select * from ModuleName with(nolock) where upper(mCaption) = 'WTAPO'");
                if (lDr.HasRows)
                {
                    lDr.Close();
                    lDr = sqf.ExecuteDataReader("SELECT * FROM TPSettings with(nolock) WHERE UPPER(TPName) = 'FILLRACKSWHATSAPP'");
                    if (lDr.HasRows)
                    {
                        lDr.Read();
                        lObj.gFillRacksWhatsAppUrl = lDr["Token"].ToString();
                        lObj.gFillRacksWhatsAppApiKey = lDr["AuthToken"].ToString();
                        IsFillRacksWhatsApp = true;
                        // Every order and master endpoint is built on this suffix. For a Token
                        // value B, buyers are posted to B + "/api/v1/erpintegration/buyers" and
                        // orders are read from B + "/api/v1/erpintegration/purchaseorders".
                        lObj.gFillRacksWhatsAppUrl += "/api/v1/erpintegration";
                    }
                }
                lDr.Close();

                // Reads the first control row. RegCode becomes gRegcode, which every outgoing
                // payload sends as its firm code.
                lDr = sqf.ExecuteDataReader("SELECT * FROM control with(nolock)");
                if (lDr.HasRows)
                {
                    lDr.Read();
                    lObj.gRegcode = lDr["RegCode"].ToString();
                    // gSaleScmByPer is set only when Ptype is WS (case-insensitive). For any other
                    // Ptype it keeps whatever value lObj already had, and SyncWhatsAppSchemes
                    // tests it for 'Y' when computing the half-scheme quantity.
                    if (lDr["Ptype"].ToString().ToUpper() == "WS")
                    {
                        lObj.gSaleScmByPer = lDr["SaleScmByPer"].ToString().ToUpper();
                    }
                    // gScmDec selects which half- and quarter-scheme formula UpdateScminItemExtra
                    // uses to build SyncScm.
                    if (lDr["ScmDec"].ToString().ToUpper() == "Y") { lObj.gScmDec = true; } else { lObj.gScmDec = false; }
                }
                lDr.Close();
                // isnull turns a NULL ScmFromItMst into 'N'. Only 'Y' makes UpdateScminItemExtra
                // take sale schemes from the item master rather than from fifo batches.
                lDr = sqf.ExecuteDataReader("select isnull(ScmFromItMst,'N') as ScmFromItMst from Infodesk with(nolock)");
                if (lDr.HasRows)
                {
                    lDr.Read();
                    lObj.gScmFromItMst = lDr["ScmFromItMst"].ToString().ToUpper();
                }
                lDr.Close();

                // Any ModuleName caption containing INVTK turns on gInvoiceTracking. The
                // order-status and delivery syncs return at once while it is false.
                int RCnt = sqf.RecordCount("select count(*) from ModuleName with(nolock) where mCaption like '%INVTK%'");
                if (RCnt > 0) { lObj.gInvoiceTracking = true; } else { lObj.gInvoiceTracking = false; }
                // Neither integration configured means no worker is started. OnStart returns
                // normally, so the service keeps running without jobs and writes
                // WhatsAppControl.txt.
                if (!IsWhatsAppInvoice && !IsFillRacksWhatsApp)
                {
                    lib.CreateErroLog("WhatsApp Settings Not Found.", "WhatsAppControl.txt");
                    return;
                }
                // Processor names containing Xeon or Opteron run the three loops as tasks. Any
                // other processor uses the thread-per-job loop in doWork. The first named
                // processor decides, so one set of workers starts however many are reported.
                ManagementObjectSearcher mos = new ManagementObjectSearcher("select * from Win32_Processor");
                foreach (ManagementObject mo in mos.Get())
                {
                    // A processor whose Name is null is skipped, and the loop moves on to the next
                    // one.
                    string pname = mo["Name"]?.ToString();
                    if (pname != null)
                    {
                        if (pname.Contains("Xeon") || pname.Contains("Opteron"))
                        {
                            // Each task runs one endless job loop. An exception escaping a loop
                            // ends that task, and StopAllTask can then see it as completed.
                            task1 = Task.Factory.StartNew(() => WhatsAppInvSyncServer(), TaskCreationOptions.None);
                            task2 = Task.Factory.StartNew(() => WhatsAppOrderServer(), TaskCreationOptions.None);
                            task3 = Task.Factory.StartNew(() => WhatsAppMasterServer(), TaskCreationOptions.None);
                        }
                        else
                        {
                            // On this path one background thread runs doWork, which starts and
                            // restarts a separate thread per job.
                            this.mainThread = new System.Threading.Thread(new ThreadStart(this.doWork));
                            this.mainThread.Start();
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during start-up, including the WMI processor query, is logged and
                // then ends the process through OnStop.
                lib.WriteErroLog(ex);
                this.OnStop();
            }
        }
        /// <summary>
        /// Finds the service that owns this process by asking WMI for Win32_Service entries whose
        /// ProcessId equals the current process id, and takes the first entry's Name. When no entry
        /// matches, First throws, the exception is logged, and "NotFound" is returned.
        /// </summary>
        private string GetServiceName()
        {
            try
            {
                int id = Process.GetCurrentProcess().Id;
                ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from Win32_Service where ProcessId = " + id.ToString());
                ManagementObjectCollection collection = query.Get();
                var name = collection.Cast<ManagementBaseObject>().First()["Name"];
                return name.ToString();
            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex);
                return "NotFound";
            }
        }
        /// <summary>
        /// Ends the whole process with exit code 1 at once. Running job tasks and threads are not
        /// waited for, and StopAllTask is not called from here.
        /// </summary>
        protected override void OnStop()
        {
            Environment.Exit(1);
        }
        /// <summary>
        /// Waits, one after another, for each task that was started and has not finished. The
        /// server loops end only when an exception escapes them, so each Wait returns only after
        /// its job has stopped that way.
        /// </summary>
        private void StopAllTask()
        {
            if (task1 != null)
                if (task1.IsCompleted == false)
                {
                    task1.Wait();
                }
            if (task2 != null)
                if (task2.IsCompleted == false)
                {
                    task2.Wait();
                }
            if (task3 != null)
                if (task3.IsCompleted == false)
                {
                    task3.Wait();
                }
        }

        /// <summary>
        /// Each pass starts a thread for every job whose flag is true and clears that flag at once,
        /// so a job is not started twice while its thread runs. A job's flag comes back only when
        /// its own thread finishes.
        /// </summary>
        public void doWork()
        {
            while (true)
            {
                //Check if thread has to be stopped
                if (isStop == true)
                {
                    break;
                }
                if (this.ismInvoice == true)
                {
                    this.thInvoice = new System.Threading.Thread(new ThreadStart(this.WhatsAppInvSyncDesktop));
                    this.thInvoice.Start();
                    this.ismInvoice = false;
                }
                if (this.ismOrder == true)
                {
                    this.thOrder = new System.Threading.Thread(new ThreadStart(this.WhatsAppOrderDesktop));
                    this.thOrder.Start();
                    this.ismOrder = false;
                }
                if (this.ismMaster == true)
                {
                    this.thMaster = new System.Threading.Thread(new ThreadStart(this.WhatsAppMasterDesktop));
                    this.thMaster.Start();
                    this.ismMaster = false;
                }
            }
        }
        /// <summary>
        /// One run of the invoice job, followed by a 240000 ms (4 minute) pause before the flag
        /// lets doWork start the next run. If an exception escapes, the catch logs only ex.Message
        /// and finally still sets the flag, so the next run starts without the pause.
        /// </summary>
        public void WhatsAppInvSyncDesktop()
        {
            try
            {
                lib.WriteErroLog("Invoice Sync Started", "WhatsAppInv.txt");
                WhatsAppInv();
                lib.WriteErroLog("Invoice Sync End", "WhatsAppInv.txt");
                System.Threading.Thread.Sleep(240000);
                ismInvoice = true;
            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex.Message, "ErrWhatsAppInv.txt");
            }
            finally
            {
                ismInvoice = true;
            }
        }
        /// <summary>
        /// One run of the order job with a 180000 ms (3 minute) pause. The flag handling is the
        /// same as the invoice job: finally makes the job restartable after either outcome.
        /// </summary>
        public void WhatsAppOrderDesktop()
        {
            try
            {
                lib.WriteErroLog("Order Down Started", "WhatsAppOrder.txt");
                WhatsAppOrder();
                lib.WriteErroLog("Order Down End", "WhatsAppOrder.txt");
                System.Threading.Thread.Sleep(180000);
                ismOrder = true;
            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex.Message, "ErrWhatsAppOrder.txt");
            }
            finally
            {
                ismOrder = true;
            }
        }
        /// <summary>
        /// One run of the master job with a 1200000 ms (20 minute) pause. Because every master step
        /// catches its own errors, a failing step normally still ends in the full pause.
        /// </summary>
        public void WhatsAppMasterDesktop()
        {
            try
            {
                lib.WriteErroLog("Master Sync Started", "WhatsAppMaster.txt");
                WhatsAppMaster();
                lib.WriteErroLog("Master Sync End", "WhatsAppMaster.txt");
                System.Threading.Thread.Sleep(1200000);
                ismMaster = true;
            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex.Message, "ErrWhatsAppMaster.txt");
            }
            finally
            {
                ismMaster = true;
            }
        }
        /// <summary>
        /// Task-based invoice loop: runs the job and then sleeps 4 minutes, forever, on one task.
        /// An exception escaping the loop is logged and ends the task for good. The flag set in
        /// finally is read only by doWork.
        /// </summary>
        public void WhatsAppInvSyncServer()
        {
            try
            {
                while (true)
                {
                    lib.WriteErroLog("Invoice Sync Started", "WhatsAppInv.txt");
                    WhatsAppInv();
                    lib.WriteErroLog("Invoice Sync End", "WhatsAppInv.txt");
                    System.Threading.Thread.Sleep(240000);
                }
            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex.Message, "ErrWhatsAppInv.txt");
            }
            finally
            {
                ismInvoice = true;
            }
        }
        /// <summary>
        /// Task-based order loop with a 3 minute pause. It ends only if an exception escapes
        /// WhatsAppOrder, and that exception is logged to ErrWhatsAppOrder.txt.
        /// </summary>
        public void WhatsAppOrderServer()
        {
            try
            {
                while (true)
                {
                    lib.WriteErroLog("Order Down Started", "WhatsAppOrder.txt");
                    WhatsAppOrder();
                    lib.WriteErroLog("Order Down End", "WhatsAppOrder.txt");
                    System.Threading.Thread.Sleep(180000);
                }
            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex.Message, "ErrWhatsAppOrder.txt");
            }
            finally
            {
                ismOrder = true;
            }
        }
        /// <summary>
        /// Task-based master loop with a 20 minute pause, ending only when an exception escapes
        /// WhatsAppMaster.
        /// </summary>
        public void WhatsAppMasterServer()
        {
            try
            {
                while (true)
                {
                    lib.WriteErroLog("Master Sync Started", "WhatsAppMaster.txt");
                    WhatsAppMaster();
                    lib.WriteErroLog("Master Sync End", "WhatsAppMaster.txt");
                    System.Threading.Thread.Sleep(1200000);
                }
            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex.Message, "ErrWhatsAppMaster.txt");
            }
            finally
            {
                ismMaster = true;
            }
        }
        /// <summary>
        /// The invoice job pushes sale bills through SyncWhatsAppQuickInvoices, and only when the
        /// WHATSAPP settings row was found at start-up.
        /// </summary>
        public void WhatsAppInv()
        {
            if (this.IsWhatsAppInvoice == true)
            {
                SyncWhatsAppQuickInvoices();
            }
        }
        /// <summary>
        /// The order job runs only when the FILLRACKSWHATSAPP settings were loaded.
        /// </summary>
        public void WhatsAppOrder()
        {
            if (this.IsFillRacksWhatsApp == true)
            {
                DownLoadWhatsAppOrders();
            }
        }
        /// <summary>
        /// Steps run in a fixed order, and each step catches its own exceptions, so one failing
        /// step does not stop the rest. Products must come before schemes: SyncWhatsAppProducts
        /// calls UpdateScminItemExtra, which fills the itemextra Sync* columns that
        /// SyncWhatsAppSchemes reads.
        /// </summary>
        public void WhatsAppMaster()
        {
            if (this.IsFillRacksWhatsApp == true)
            {
                this.SyncWhatsAppBuyers();
                this.SyncWhatsAppProducts();
                this.SyncWhatsAppStocks();
                this.SyncWhatsAppSchemes();

                // The order-status and delivery steps return at once unless gInvoiceTracking was
                // set at start-up.
                this.SyncWhatsAppPOStatus();
                this.SyncWhatsAppCreateDelivery();

                // Runs last, so the heartbeat is sent after the data steps of the same run.
                this.SyncWhatsAppHeartbeat();
            }
        }

        /// <summary>
        /// Works through queued rows of the whatsapp table whose Status is NULL or empty. For each
        /// row it loads the PDF named in Files, checks the mobile number, uploads the file for the
        /// INVOICE, DISPATCH FINALISE and DUE LIST templates, and records the reply in APILog.
        /// Status is set to 'Y' only after a success reply with a unique id. Any row that is
        /// skipped or fails stays pending and is picked up again on the next call.
        /// </summary>
        public void SyncWhatsAppInvicePdf()
        {
            string lRefID = "";
            string lStatus = "";
            string lGSTN = "";
            string lTDAmount = "";
            string lQueryNo = "";
            string lvdt = "";
            string lCname = "";
            DateTime lDt;
            lDt = new DateTime();
            DataTable ltemp = new DataTable();
            try
            {

                // Joins each queued row to its template (DocType = Code) and to its account, so a
                // row with no matching template or account is not read at all.
                ltemp = Invsqf.ExecuteDataTable("select a.*,b.*,c.name as Name from whatsapp a with(nolock) inner join WhatsAppTemplate b with(nolock) on a.DocType = b.Code inner join Acm c with(nolock) on a.Acno = c.code where isnull(a.Status, '') = ''");
                if (ltemp.Rows.Count > 0)
                {
                    foreach (DataRow ldr in ltemp.Rows)
                    {
                        try
                        {
                            byte[] pdfBytes = null;
                            // Per-row values are written to shared lObj fields and overwritten for
                            // each row, so they describe only the row being processed.
                            lObj.gTemplateid = ldr["TemplateID"].ToString().Trim();
                            lObj.gTemplateName = ldr["TemplateName"].ToString().Trim();
                            lObj.gWhatsAppName = ldr["WhatsAppName"].ToString().Trim();
                            lObj.gMessage = ldr["Message"].ToString().Trim();
                            lObj.gMobile = ldr["MobileNo"].ToString().Trim();
                            // The path is a plain string concatenation. With a folder value ending
                            // in a separator and Files "A123.PDF", the result is that folder
                            // followed by A123.PDF; without the trailing separator the two run
                            // together.
                            string FileName = lObj.gWhatsAppFilePath + ldr["Files"].ToString().Trim();

                            // gNetwork chooses between reading the PDF under a separate network
                            // logon and reading it directly.
                            if (lObj.gNetwork == true)
                            {
                                string UserName = lObj.gUserName.Trim();
                                string Password = lObj.gPassword.Trim();
                                string IpAddress = lObj.gIpAddress.Trim();
                                // Starting at IntPtr.Zero lets the finally close a handle only
                                // when LogonUser actually returned one.
                                IntPtr tokenHandle = IntPtr.Zero;
                                WindowsIdentity winId = null;
                                try
                                {
                                    // The file share is reached under the stored network account.
                                    // The IP address is passed as the logon domain; the new
                                    // credentials are used only for the remote share.
                                    bool loggedIn = LogonUser(UserName, IpAddress, Password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, ref tokenHandle);

                                    // On failure the Win32 error code is logged and the row is
                                    // skipped. The continue runs the finally first, so
                                    // RevertToSelf still executes. The skip log is named from
                                    // Files with ".PDF" replaced by a space, so "A123.PDF" logs to
                                    // "A123 _Skip.txt"; the Replace is case-sensitive, so ".pdf"
                                    // is left as it is.
                                    if (!loggedIn)
                                    {
                                        int errorCode = Marshal.GetLastWin32Error();
                                        Invlib.WriteErroLog("Logon failed... " + errorCode + " Please Check ", ldr["Files"].ToString().Trim().Replace(".PDF", " ") + "_Skip.txt");
                                        continue;

                                    }


                                    // Impersonates the logged-on token so that File.Exists and
                                    // ReadAllBytes below use the network credentials. The thread
                                    // returns to its own identity through RevertToSelf in the
                                    // finally.
                                    winId = new WindowsIdentity(tokenHandle);
                                    WindowsImpersonationContext impContext = winId.Impersonate();

                                    // A file missing on the share skips the row and writes a
                                    // _Skip.txt log, and the row stays pending.
                                    if (System.IO.File.Exists(FileName))
                                    {
                                        pdfBytes = System.IO.File.ReadAllBytes(FileName);
                                    }
                                    else
                                    {
                                        Invlib.WriteErroLog("PDF File not Available... Please Check ", ldr["Files"].ToString().Trim().Replace(".PDF", " ") + "_Skip.txt");
                                        continue;
                                    }



                                }
                                catch (Exception ex)
                                {
                                    // A failure while impersonating or reading also skips the row,
                                    // and the finally still releases the identity and the token.
                                    Invlib.WriteErroLog("PDF File not read... " + ex.Message, ldr["Files"].ToString().Trim().Replace(".PDF", " ") + "_Skip.txt");
                                    continue;
                                }
                                finally
                                {
                                    // Cleanup order: dispose the identity, close the token handle,
                                    // then revert the thread. This runs on every exit from the
                                    // try, including each continue.
                                    if (winId != null)
                                        winId.Dispose();

                                    if (tokenHandle != IntPtr.Zero)
                                        CloseHandle(tokenHandle);

                                    RevertToSelf();
                                }
                            }
                            else
                            {
                                // Local read without impersonation; a missing file is logged to
                                // its own _Skip.txt and the row is skipped.
                                if (System.IO.File.Exists(FileName))
                                {
                                    pdfBytes = System.IO.File.ReadAllBytes(FileName);
                                }
                                else
                                {
                                    Invlib.WriteErroLog("PDF File not Available local ... Please Check ", ldr["Files"].ToString().Trim().Replace(".PDF", " ") + "_Skip.txt");
                                    continue;
                                }
                            }
                            // The mobile number is checked only after the file was read, so a row
                            // with both a missing file and no mobile is logged only for the file.
                            if (lObj.gMobile.Trim() == "")
                            {
                                Invlib.WriteErroLog("Mobile no not Available... Please Check ", ldr["Files"].ToString().Trim().Replace(".PDF", " ") + "_Skip.txt");
                                continue;
                            }
                            // Only these three exact template names are uploaded. Rows with any
                            // other template fall through with no log and no status change, so
                            // they are selected again on every call.
                            if (lObj.gTemplateName.Trim() == "INVOICE" || lObj.gTemplateName.Trim() == "DISPATCH FINALISE" || lObj.gTemplateName.Trim() == "DUE LIST")
                            {

                                lCname = ldr["Name"].ToString().Trim();
                                lGSTN = ldr["GstVno"].ToString().Trim();
                                // DUE LIST rows skip the vdt conversion, so lvdt keeps the value
                                // from an earlier row.
                                if (lObj.gTemplateName.Trim() != "DUE LIST")
                                {
                                    // Convert.ToDateTime uses the current culture. A vdt that does
                                    // not parse throws, and the per-row catch logs it to
                                    // _ErrorEx.txt.
                                    lDt = Convert.ToDateTime(ldr["vdt"].ToString().Trim());
                                    lvdt = lDt.ToString("yyyy-MM-dd");
                                }
                                lTDAmount = ldr["amt"].ToString().Trim();

                                // Sends the PDF bytes with the row's message, Str1 value and
                                // template data. The code then reads the outcome from
                                // lObj.mStatusCodeInv and lObj.mStrResponseInv.
                                Invlib.UploadPdfFile(pdfBytes, lObj.gWhatsAppUrl, lObj.gMobile, lObj.gMessage, ldr["Str1"].ToString().Trim()
                                , lObj.gTemplateid, lObj.gTemplateName, lObj.gbusinessId, lObj.gWhatsAppToken, ldr["Files"].ToString().Trim());

                                try
                                {
                                    // Records every upload attempt in APILog: the file name is
                                    // stored in MachineName, and the HTTP code and response text
                                    // follow, both passed through SqlText. Failures here are
                                    // swallowed so that logging cannot stop the status handling
                                    // below.
                                    lQueryNo = "insert into APILog (MachineName,LogDate,mTime,Status,UserName,StatusCode,remarks) values ( '" + SqlText(ldr["Files"].ToString().Trim()) + "','" + DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss") + "','" + DateTime.Now.ToString("HH:mm") + "', 'WhatsAppInvoice','Auto-API','" + lObj.mStatusCodeInv.ToString() + "','" + SqlText(lObj.mStrResponseInv) + "')";
                                    Invsqf.ExecuteQuery(lQueryNo);
                                }
                                catch { }
                                // An error flag from Invlib or any status other than 200 logs an
                                // Error.txt file and leaves the row pending for the next call.
                                if (Invlib.CheckStatusErr() || lObj.mStatusCodeInv != 200)
                                {
                                    Invlib.WriteErroLog(lObj.gTemplateName + " Not Sent To WhatsApp  ----   " + lObj.mStrResponseInv, ldr["Files"].ToString().Trim().Replace(".PDF", " ") + "_" + lObj.gTemplateName + "Error.txt");
                                    continue;
                                }
                                if (lObj.mStatusCodeInv == 200)
                                {
                                    lRefID = "";
                                    lStatus = "";
                                    if (lObj.mStrResponseInv.Trim() != "")
                                    {
                                        // The reply is parsed twice. The outer object must have a
                                        // whatsapp_uniqueid member whose text is itself a JSON
                                        // object holding status and whatsapp_uniqueid, for example
                                        // {"whatsapp_uniqueid":{"status":"success","whatsapp_uniqueid":"X"}}.
                                        // Text that does not parse this way throws, and the
                                        // per-row catch logs it.
                                        var lSerializedJson = JsonConvert.DeserializeObject(lObj.mStrResponseInv.Trim());
                                        JObject lJobj = JObject.Parse(lSerializedJson.ToString());
                                        if (lJobj.ContainsKey("whatsapp_uniqueid"))
                                        {
                                            string lstr = lJobj["whatsapp_uniqueid"].ToString();
                                            JObject jsonObj = JObject.Parse(lstr);
                                            lStatus = jsonObj["status"].ToString();
                                            lRefID = jsonObj["whatsapp_uniqueid"].ToString();
                                            
                                            // Only status "success" with a non-empty id marks the
                                            // row. The update matches on both Files and Gstvno, so
                                            // every queued row sharing that pair is marked
                                            // together.
                                            if (lStatus.Trim() == "success" && (lRefID.Trim() != "" ))
                                            {
                                                Invsqf.ExecuteQuery("update WhatsApp set Status = 'Y' where Files = '" + ldr["Files"].ToString().Trim() + "' and Gstvno = '" + ldr["Gstvno"].ToString().Trim() + "'");
                                                Invlib.WriteErroLog(lObj.gTemplateName + " Sent   ----   " + lObj.mStrResponseInv.Trim(), ldr["Files"].ToString().Trim().Replace(".PDF", " ") + "_" + lObj.gTemplateName + ".txt");
                                            }
                                            else
                                            {
                                                Invlib.WriteErroLog(lObj.gTemplateName + " 1 Not Sent   ----   " + lObj.mStrResponseInv.Trim(), ldr["Files"].ToString().Trim().Replace(".PDF", " ") + "_" + lObj.gTemplateName + ".txt");
                                                continue;
                                            }

                                        }
                                        else
                                        {
                                            Invlib.WriteErroLog(lObj.gTemplateName + "2 Not Sent To WhatsApp  ----   " + lObj.mStrResponseInv, ldr["Files"].ToString().Trim().Replace(".PDF", " ") + "_" + lObj.gTemplateName + "Error.txt");
                                            continue;
                                        }

                                    }
                                    else
                                    {
                                        // An empty reply body with status 200 is logged as not
                                        // sent, and the row stays pending.
                                        Invlib.WriteErroLog(lObj.gTemplateName + "3 Not Sent To WhatsApp Customer Name Contains Number ----   " + lObj.mStrResponseInv, ldr["Files"].ToString().Trim().Replace(".PDF", " ") + "_" + lObj.gTemplateName + "Error.txt");
                                        continue;
                                    }
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            // Per-row catch: logs and goes on with the next row instead of ending
                            // the whole run.
                            Invlib.WriteErroLog(ex.Message, ldr["Files"].ToString().Trim().Replace(".PDF", " ") + "_ErrorEx.txt");
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                Invlib.WriteErroLog(ex);
            }
            catch (Exception ex)
            {
                Invlib.WriteErroLog(ex);
            }
            finally
            {
                // Clears the shared invoice result fields so that the next invoice-side call does
                // not read this run's last status or response.
                lObj.mStrResponseInv = "";
                lObj.mStatusCodeInv = 0;
            }

        }


        /// <summary>
        /// Downloads new purchase orders in two passes, headers and then lines. Each pass loads the
        /// JSON into a DataTable, bulk-copies it into an empty work table, removes unknown buyers
        /// and already-stored orders, and inserts the rest into whatsAppOrderCount or
        /// whatsAppOrder. UpdateOrderInPorder then turns stored orders into Porder rows, and the
        /// orders that now have a PorderCount row are reported back as Processed. An empty header
        /// or line list returns early, and finally always drops all three work tables.
        /// </summary>
        public void DownLoadWhatsAppOrders()
        {
            String lQryTxt = "";
            // Work tables are ordinary database tables with fixed names; they are dropped at the
            // start of each pass and again in finally.
            string lTempOrderDetails = "zzTmpDownWaAppPOrder";
            string lTempOrders = "zzTmpDownWaAppPOrderC";
            string lTempReceivedOrders = "zzTmpDownAllOrder";

            string pReadPOrderUrl = lObj.gFillRacksWhatsAppUrl + "/purchaseorders";
            string pReadPOrderUrlDetail = lObj.gFillRacksWhatsAppUrl + "/purchaseorderdetails";
            string pUpdatePOrderStatus = lObj.gFillRacksWhatsAppUrl + "/purchaseorders/update";

            DataTable ldtOrders = new DataTable();
            DataTable ldtOrderDetails = new DataTable();
            try
            {
                // GetRequest returns the body, and the status code is read from
                // lObj.mStatusCodeOrd. Only 200 continues; any other code is written to
                // OrdersResponseError.txt.
                lObj.mStrResponseOrd = Ordlib.GetRequest(pReadPOrderUrl);
                if (lObj.mStatusCodeOrd == 200)
                {
                    Ordlib.CreateErroLog("Orders Response----------" + lObj.mStatusCodeOrd.ToString() + System.Environment.NewLine + lObj.mStrResponseOrd, "OrdersResponseSuccess.txt");
                    if (lObj.mStrResponseOrd.ToString().Trim() != "")
                    {
                        // Newtonsoft builds the DataTable's columns from the JSON property names.
                        // Columns.Remove throws ArgumentException when a named column is missing,
                        // and the outer catch logs it to OrdersError.txt.
                        ldtOrders = (DataTable)JsonConvert.DeserializeObject(lObj.mStrResponseOrd.ToString().Trim(), typeof(DataTable));
                        // No orders means nothing to do; the finally still runs and drops the work
                        // tables.
                        if (ldtOrders.Rows.Count == 0) return;
                        Ordlib.DropTable(lTempOrders);
                        Ordlib.DropTable(lTempReceivedOrders);
                        // Drops the reply fields that the work table has no column for, so the
                        // bulk copy sees only the stored columns.
                        ldtOrders.Columns.Remove("purchaseorder_firmcode");
                        ldtOrders.Columns.Remove("purchaseorder_buyerbusinessname");
                        ldtOrders.Columns.Remove("purchaseorder_totalamount");
                        ldtOrders.Columns.Remove("purchaseorder_date");
                        // Because 1 > 2 is never true, SELECT INTO creates an empty work table
                        // that copies the types of these six whatsAppOrderCount columns, ready for
                        // the bulk copy.
                        Ordsqf.ExecuteQuery("select top 1 [purchaseorder_number] ,[purchaseorder_buyercode] ,[purchaseorder_salesmancode],[purchaseorder_amount] ,[purchaseorder_gstamount] ,[purchaseorder_sellernote]"
                                             + " into " + lTempOrders + " from whatsAppOrderCount with(nolock) where 1 >2");
                        Ordsqf.SqlBulkInsert(ldtOrders, "dbo." + lTempOrders, "select top 1 * from " + lTempOrders);
                        // Removes orders whose buyer code matches no acm.Altercode. Orders with a
                        // NULL buyer code are kept.
                        Ordsqf.ExecuteQuery("delete zz from " + lTempOrders + " zz with(nolock) left join acm a with(nolock) on a.Altercode = zz.purchaseorder_buyercode where a.Altercode is null and zz.purchaseorder_buyercode is not null");
                        // Snapshot of every received order with a known buyer, taken before
                        // already-stored orders are removed. The status report at the end uses it,
                        // so orders that were re-sent are reported again.
                        Ordsqf.ExecuteQuery("select * into " + lTempReceivedOrders + " from " + lTempOrders);
                        // Removes orders already in whatsAppOrderCount with the same number and
                        // buyer, so a re-sent order is stored only once.
                        lQryTxt = @"delete zz from whatsAppOrderCount w inner join " + lTempOrders + " zz on w.purchaseorder_number=zz.purchaseorder_number and w.purchaseorder_buyercode = zz.purchaseorder_buyercode";
                        Ordsqf.ExecuteQuery(lQryTxt);
                        ldtOrders = Ordsqf.ExecuteDataTable("select * from " + lTempOrders);
                        if (ldtOrders.Rows.Count > 0)
                        {
                            // purchaseorder_date is stamped with the service clock in dd-MMM-yyyy
                            // HH:mm:ss form, because the reply's own date column was removed
                            // above.
                            lQryTxt = @"insert into whatsAppOrderCount ([purchaseorder_number] ,[purchaseorder_buyercode] ,[purchaseorder_salesmancode],[purchaseorder_amount] ,[purchaseorder_gstamount] ,[purchaseorder_date], [purchaseorder_sellernote])"
                                         + "select [purchaseorder_number] ,[purchaseorder_buyercode] ,[purchaseorder_salesmancode],[purchaseorder_amount] ,[purchaseorder_gstamount] ,'" + DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss") + "' as [purchaseorder_date], [purchaseorder_sellernote] from " + lTempOrders;
                            Ordsqf.ExecuteQuery(lQryTxt);
                        }

                        // Order lines are requested only after at least one header arrived; a
                        // non-200 reply is written to OrdersDetailResponseError.txt.
                        lObj.mStrResponseOrd = Ordlib.GetRequest(pReadPOrderUrlDetail);
                        if (lObj.mStatusCodeOrd == 200)
                        {
                            Ordlib.CreateErroLog("Orders Response----------" + lObj.mStatusCodeOrd.ToString() + System.Environment.NewLine + lObj.mStrResponseOrd, "OrdersDetailResponseSuccess.txt");
                            if(lObj.mStrResponseOrd.ToString().Trim() != "")
                            {
                                ldtOrderDetails = (DataTable)JsonConvert.DeserializeObject(lObj.mStrResponseOrd.ToString().Trim(), typeof(DataTable));
                                // An empty line list returns before UpdateOrderInPorder and the
                                // status report, even if new headers were stored above.
                                if (ldtOrderDetails.Rows.Count == 0) return;
                                Ordlib.DropTable(lTempOrderDetails);
                                // Drops display-only line fields so the bulk copy maps only the
                                // columns whatsAppOrder keeps.
                                ldtOrderDetails.Columns.Remove("purchaseorderdetail_productname");
                                ldtOrderDetails.Columns.Remove("purchaseorderdetail_gstrate");
                                ldtOrderDetails.Columns.Remove("purchaseorderdetail_category");
                                ldtOrderDetails.Columns.Remove("purchaseorderdetail_brand");
                                ldtOrderDetails.Columns.Remove("purchaseorderdetail_packing");
                                // Renames purchaseorderdetail_* columns to the purchaseorder_*
                                // names used by whatsAppOrder and its work table.
                                ldtOrderDetails.Columns["purchaseorderdetail_purchaseordernumber"].ColumnName = "purchaseorder_number";
                                ldtOrderDetails.Columns["purchaseorderdetail_buyercode"].ColumnName = "purchaseorder_buyercode";
                                ldtOrderDetails.Columns["purchaseorderdetail_productcode"].ColumnName = "purchaseorder_productcode";
                                ldtOrderDetails.Columns["purchaseorderdetail_quantity"].ColumnName = "purchaseorder_quantity";
                                ldtOrderDetails.Columns["purchaseorderdetail_freequantity"].ColumnName = "purchaseorder_freequantity";
                                ldtOrderDetails.Columns["purchaseorderdetail_mrprate"].ColumnName = "purchaseorder_mrprate";
                                ldtOrderDetails.Columns["purchaseorderdetail_sellrate"].ColumnName = "purchaseorder_sellrate";
                                ldtOrderDetails.Columns["purchaseorderdetail_scheme"].ColumnName = "purchaseorder_scheme";
                                ldtOrderDetails.Columns["purchaseorderdetail_sellernote"].ColumnName = "purchaseorder_sellernote";

                                Ordsqf.ExecuteQuery("select top 1 [purchaseorder_number] ,[purchaseorder_buyercode]"
                                                + ",[purchaseorder_productcode],[purchaseorder_quantity] ,[purchaseorder_freequantity] ,[purchaseorder_mrprate]"
                                                + ",  [purchaseorder_sellrate],[purchaseorder_scheme],[purchaseorder_sellernote] into " + lTempOrderDetails + " from whatsAppOrder with(nolock) where 1 >2");
                                Ordsqf.SqlBulkInsert(ldtOrderDetails, "dbo." + lTempOrderDetails, "select top 1 * from " + lTempOrderDetails);
                                // Same buyer filter as for headers: lines whose buyer code is
                                // unknown to acm are dropped, and lines with a NULL buyer code
                                // stay.
                                Ordsqf.ExecuteQuery("delete zz from " + lTempOrderDetails + " zz with(nolock) left join acm a with(nolock) on a.Altercode = zz.purchaseorder_buyercode where a.Altercode is null and zz.purchaseorder_buyercode is not null");

                                // Lines of an order and buyer already present in whatsAppOrder are
                                // dropped, so an order's lines are stored only the first time they
                                // arrive.
                                lQryTxt = @"delete zz from whatsAppOrder w inner join " + lTempOrderDetails + " zz on w.purchaseorder_number=zz.purchaseorder_number and w.purchaseorder_buyercode = zz.purchaseorder_buyercode";
                                Ordsqf.ExecuteQuery(lQryTxt);
                                ldtOrderDetails = Ordsqf.ExecuteDataTable("select * from " + lTempOrderDetails);
                                if (ldtOrderDetails.Rows.Count > 0)
                                {
                                    lQryTxt = @"insert into  whatsAppOrder ([purchaseorder_number] ,[purchaseorder_buyercode] "
                                               + " ,[purchaseorder_productcode],[purchaseorder_quantity] ,[purchaseorder_freequantity] ,[purchaseorder_mrprate]"
                                               + ", [purchaseorder_sellrate],[purchaseorder_scheme],[purchaseorder_sellernote])"
                                               + "select [purchaseorder_number] ,[purchaseorder_buyercode] "
                                               + ",[purchaseorder_productcode],[purchaseorder_quantity] ,[purchaseorder_freequantity] ,[purchaseorder_mrprate]"
                                               + ", [purchaseorder_sellrate],[purchaseorder_scheme],[purchaseorder_sellernote] from " + lTempOrderDetails;
                                    Ordsqf.ExecuteQuery(lQryTxt);
                                }


                                // Conversion runs before the status report so that the PorderCount
                                // join below finds the orders created in this run.
                                UpdateOrderInPorder();

                                // Reports every received order that has a PorderCount row with the
                                // same customer order number as Processed with erpreceived '1'.
                                // The join uses only the number, not the buyer.
                                DataTable poUpd_ltemp = Ordsqf.ExecuteDataTable("select p.CustOrdNo as purchaseorder_ordernumber,'Processed' as purchaseorder_status,'1' as purchaseorder_erpreceived from PorderCount p with(nolock) "
                                                                           + " inner join " + lTempReceivedOrders + " zz on P.CustOrdNo=zz.purchaseorder_number ");
                                if (poUpd_ltemp.Rows.Count > 0)
                                {
                                    string JSONresult;
                                    JSONresult = JsonConvert.SerializeObject(poUpd_ltemp);
                                    // The reply is logged to OrdersUpdateStatus.txt together with
                                    // the request whatever the status code; nothing is retried
                                    // here.
                                    lObj.mStrResponseOrd = Ordlib.PostRequest(pUpdatePOrderStatus, JSONresult, lObj.gFillRacksUserType);
                                    Ordlib.CreateErroLog("Orders Update Status----------" + lObj.mStatusCodeOrd.ToString() + System.Environment.NewLine + lObj.mStrResponseOrd + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + JSONresult
                                                        , "OrdersUpdateStatus.txt");
                                }
                            }
                            
                        }
                        else {
                            Ordlib.CreateErroLog("Orders Response----------" + lObj.mStatusCodeOrd.ToString() + System.Environment.NewLine + lObj.mStrResponseOrd, "OrdersDetailResponseError.txt");
                        }

                    }
                   
                }
                else
                {
                    Ordlib.CreateErroLog("Orders Response----------" + lObj.mStatusCodeOrd.ToString() + System.Environment.NewLine + lObj.mStrResponseOrd, "OrdersResponseError.txt");
                }
            }

            catch (Exception ex)
            {
                // Logs the exception with the last order response; tables are still dropped in
                // finally.
                Ordlib.CreateErroLog("Orders Error:-" + System.Environment.NewLine + ex.Message + System.Environment.NewLine + "----------Response---------- " + lObj.mStatusCodeOrd.ToString() + System.Environment.NewLine + lObj.mStrResponseOrd, "OrdersError.txt");
            }
            finally
            {
                Ordlib.DropTable(lTempOrders);
                Ordlib.DropTable(lTempOrderDetails);
                Ordlib.DropTable(lTempReceivedOrders);
            }

        }
        /// <summary>
        /// Turns staged orders into ERP purchase orders. Orders already present in PorderCount
        /// under the OrdType named in the first query are marked '#' and skipped. Each remaining
        /// unmarked order that has stored lines is written in its own transaction on lObj.conOrd:
        /// it takes a new order number, inserts the Porder lines and the PorderCount header, and
        /// marks the staging row. A failure rolls back only that order.
        /// </summary>
        public void UpdateOrderInPorder()
        {
            String lQryTxt = "";
            try
            {
                // Pre-marks staged orders whose number already exists in PorderCount with that
                // OrdType, so the loop below does not convert them.
                lQryTxt = "Update w set Mark = '#' from whatsAppOrderCount w with(nolock) inner join PorderCount p with(nolock) on p.CustOrdNo = w.purchaseorder_number "
                             + "and p.OrdType ='MAGENTO' ";
                Ordsqf.ExecuteQuery(lQryTxt);
                SqlTransaction trans = null;
                // Only orders with at least one line in WhatsAppOrder are converted; a header
                // without lines stays unmarked and is checked again on later runs.
                DataTable dTmp = Ordsqf.ExecuteDataTable("select distinct wc.purchaseorder_number, wc.purchaseorder_buyercode from whatsAppOrderCount wc with(nolock) "
                                        + " inner join WhatsAppOrder w with(nolock) on w.purchaseorder_number= wc.purchaseorder_number and w.purchaseorder_buyercode = wc.purchaseorder_buyercode "
                                        + " where isnull(wc.mark,'') = ''");
                if (dTmp.Rows.Count > 0)
                {
                    foreach (DataRow drTmp in dTmp.Rows)
                    {
                        // Each iteration closes lObj.conOrd after commit or rollback, so it is
                        // reopened here before the next transaction starts.
                        if (lObj.conOrd.State == ConnectionState.Closed) Ordsqf.Connect();
                        using (trans = lObj.conOrd.BeginTransaction())
                        {
                            try
                            {

                                // The next order number is isnull(maxordno,0) + 1, read under
                                // TABLOCKX inside the transaction so that other writers wait until
                                // commit. For example, maxordno 120 gives order 121, and control
                                // is updated to 121.
                                int lFinalRCnt = Ordsqf.RecordCount("select isnull(maxordno,0) + 1 from control with (TabLockx)", ref trans);
                                Ordsqf.ExecuteQuery("update control set maxordno=" + lFinalRCnt.ToString(), ref trans);

                                // Inserts one Porder row per stored line. The account is looked up
                                // from acm by the buyer's altercode, with slcd 'CL', Tag 'N' and
                                // uid 'WHATSAPP'. Both order dates are today's date, and mtime
                                // uses the "HH:mm tt" pattern, so 2:05 in the afternoon is written
                                // as 14:05 PM.
                                lQryTxt = "Insert into Porder (Ordno,PorderNo,odt,acno,slcd,itemc,qty,fqty,Orderdt,mrp,srate,mtime,Tag,uid) "
                                              + " select " + lFinalRCnt.ToString() + ",purchaseorder_number,'" + DateTime.Now.ToString("dd-MMM-yyyy") + "',(select code from acm with(nolock) where altercode = '" + SqlText(drTmp["purchaseorder_buyercode"]) + "'),'CL', purchaseorder_productcode,purchaseorder_quantity,purchaseorder_freequantity, "
                                              + " '" + DateTime.Now.ToString("dd-MMM-yyyy") + "',purchaseorder_mrprate,purchaseorder_sellrate,'" + DateTime.Now.ToString("HH:mm tt") + "','N','WHATSAPP' " 
                                              + "from whatsAppOrder with(nolock) where purchaseorder_number = '" + SqlText(drTmp["purchaseorder_number"]) + "' and purchaseorder_buyercode='" + SqlText(drTmp["purchaseorder_buyercode"]) + "' ";
                                Ordsqf.ExecuteQuery(lQryTxt, ref trans);

                                // Writes one header row with OrdType 'WHATSAPP', which is the
                                // value SyncWhatsAppPOStatus filters on. The salesman comes from
                                // master code 'SM' by altercode, or 0 when none matches, and the
                                // seller note is cut to 255 characters.
                                lQryTxt = "insert into PorderCount(OrdNo,Odt,CustOrdNo,acno,Sman,DownloadDate,Tag,OrdType,Narr1) "
                                        + "select distinct " + lFinalRCnt.ToString() + ",'" + DateTime.Now.ToString("dd-MMM-yyyy") + "',purchaseorder_number,(select code from acm with(nolock) where altercode = '" + SqlText(drTmp["purchaseorder_buyercode"]) + "'),"
                                        + "isnull((select m.code from master m with(nolock) where m.slcd='SM' and altercode = purchaseorder_salesmancode),0), '" + DateTime.Now.ToString("dd-MMM-yyyy") + "','N','WHATSAPP',left(purchaseorder_sellernote,255) as purchaseorder_sellernote"
                                        + " from whatsAppOrderCount with(nolock) where purchaseorder_number = '" + SqlText(drTmp["purchaseorder_number"]) + "' and purchaseorder_buyercode='" + SqlText(drTmp["purchaseorder_buyercode"]) + "' ";
                                Ordsqf.ExecuteQuery(lQryTxt, ref trans);


                                // Marking the staged order in the same transaction means a
                                // rollback also clears the mark, so a failed order is tried again
                                // on the next run.
                                lQryTxt = "Update whatsAppOrderCount set Mark = '#' where purchaseorder_number = '" + SqlText(drTmp["purchaseorder_number"]) + "' and purchaseorder_buyercode='" + SqlText(drTmp["purchaseorder_buyercode"]) + "' ";
                                Ordsqf.ExecuteQuery(lQryTxt, ref trans);

                                trans.Commit();
                                lObj.conOrd.Close();

                            }
                            catch (Exception ex)
                            {
                                Ordlib.CreateErroLog(ex.ToString(), string.Format("WhatsAppOrderError_{0}.txt", drTmp["purchaseorder_number"].ToString().Trim()));
                                // Rolls back the number, the lines and the mark together, and logs
                                // to a file named after the order number.
                                trans.Rollback();
                                lObj.conOrd.Close();
                            }

                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-order transactions, such as the pre-marking
                // update or the list query.
                Ordlib.CreateErroLog("PorderUpdateOrders Error:-" + System.Environment.NewLine + ex.Message, "PorderUpdateOrdersError.txt");
            }
        }
        /// <summary>
        /// Sends customer accounts that do not yet carry the #WHAPP sync mark. Qualifying accounts
        /// (slcd 'CL', not status '*', not flag '#HIDE', with an AcmExtra row) are copied into a
        /// work table and posted in batches of up to 10000. Accounts in an accepted batch get
        /// #WHAPP appended to SyncMark. Each batch is deleted from the work table after either
        /// outcome, so rejected accounts are retried on the next master run.
        /// </summary>
        private void SyncWhatsAppBuyers()
        {
            string json = "";
            string tempTable = "zzTempTableBuyers";            
            string UpdateCode = "#WHAPP";
            string updateCodeSyncCode = "";
            string apiUrl = lObj.gFillRacksWhatsAppUrl + "/buyers";
            try
            {
                sqf.DropTable(tempTable);
                // The OR with isnull is needed because a NULL SyncMark fails NOT LIKE; without it,
                // accounts never marked at all would be left out. gRegcode is embedded as the firm
                // code, and buyer_mobile_alternate joins the two contact mobiles with a comma.
                string sqlCreateTemp = "SELECT " +
                    "    a.name AS buyer_name," +
                    " a.code AS syncCode, " +
                    "'" + lObj.gRegcode + "' " + "AS buyer_firmcode, " +
                    "    a.altercode AS buyer_code, " +
                    "    a.address1 AS buyer_address1, " +
                    "    a.address2 AS buyer_address2, " +
                    "    a.area AS buyer_area, " +
                    "    a.StateCode AS buyer_state, " +  
                    "    'INDIA' AS buyer_country, " +
                    "    ae.City AS buyer_city, " +
                    "    ae.PIN AS buyer_pincode, " +
                    "    a.telephone AS buyer_telephone," +
                    "    a.telephone1 AS buyer_telephone_alternate, " +
                    "    a.mobile AS buyer_mobile, " +
                    "    (a.contact1mobile + ',' + a.Contact2Mobile) AS buyer_mobile_alternate, " +
                    "    a.EMail AS buyer_emailid, " +
                    "    a.GSTNo AS buyer_gstin, " +
                    "    a.PAN AS buyer_pan, " +
                    "    a.LSTNO AS buyer_licensenumber1, " +
                    "    ae.FoodLicExpiry AS buyer_licenseexpiry1, " +
                    "    a.dlno AS buyer_licensenumber2, " +
                    "    a.DLExpiry AS buyer_licenseexpiry2, " +
                    "    a.ContactPerson1 AS buyer_contactperson, " +
                    "    cat.name AS buyer_type, " +
                    "    '' AS buyer_grade, " +
                    "    a.Altercode AS buyer_othercode, " +
                    "    a.Altercode AS buyer_shortcode, " +
                    "    m.name AS buyer_salesmanname, " +
                    "    a.sman AS buyer_salesmancode, " +  
                    "    '0' AS buyer_isaccountlocked, " +
                    "    a.CrLimitLock AS buyer_creditdays, " +
                    "    a.CrLimit AS buyer_creditlimit, " +
                    "    a.dis AS buyer_cashdiscountpercent " +
                    " INTO " + tempTable + " " +
                    " FROM acm a with(nolock)" +
                    " INNER JOIN AcmExtra ae with(nolock) ON ae.Code = a.code AND ae.slcd = a.Slcd " +
                    " LEFT JOIN master m with(nolock) ON m.code = a.sman AND m.slcd = 'SM' " +
                    " LEFT JOIN master cat with(nolock) ON cat.code = ae.CustCat AND cat.slcd = 'CC' " +
                    " WHERE a.slcd = 'CL' and a.status <> '*' and a.flag <> '#HIDE' and (a.SyncMark NOT like '%" + UpdateCode + "%' or isnull(a.SyncMark,'') ='')";
              
                sqf.ExecuteQuery(sqlCreateTemp);
                while (true)
                {
                    string sqlGetBatch = $"SELECT TOP 10000 * FROM {tempTable} with(nolock)";
                    DataTable batchDataTable = sqf.ExecuteDataTable(sqlGetBatch);
                    int rowsInBatch = batchDataTable.Rows.Count;
                    if (rowsInBatch == 0)
                    {
                        break;
                    }
                    // syncCode (acm.code) is read as int and joined into a comma list such as
                    // 5,9,12, which the mark and delete statements use in their IN clauses.
                    updateCodeSyncCode = string.Join(",", batchDataTable.AsEnumerable().Select(row => row.Field<int>("syncCode")));
                    // Removed after the id list is taken so that the internal account code is not
                    // sent in the payload.
                    batchDataTable.Columns.Remove("syncCode");

                    json = JsonConvert.SerializeObject(batchDataTable);
                    lObj.mStrResponse = lib.PostRequest(apiUrl, json, lObj.gFillRacksUserType);
                    // Success needs both HTTP 200 and code 200 inside the reply body. A body that
                    // does not deserialise throws, which ends this sync for the run through the
                    // catch and finally.
                    if (lObj.mStatusCode == 200 && JsonConvert.DeserializeObject<FillTrackAPIResponse>(lObj.mStrResponse).code == 200)
                    {
                        // Appends rather than replaces, so marks that other syncs keep in SyncMark
                        // are left in place.
                        string updateQuery = " UPDATE acm SET SyncMark = isnull(SyncMark,'') + '" + UpdateCode + "' WHERE code IN (" + updateCodeSyncCode + ")";
                        sqf.ExecuteQuery(updateQuery);
                        lib.CreateErroLog("Buyers Response:-" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "}---------Request--------- " + System.Environment.NewLine + json, "Last_BuyerSync.txt");
                    }
                    else
                    {
                        lib.CreateErroLog("Buyers Response:-" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "}---------Request--------- " + System.Environment.NewLine + json, "BuyerResponseError.txt");
                    }
                    // Deleting after either outcome is what moves the loop forward; without it the
                    // same TOP 10000 rows would be fetched again and again.
                    string deleteQuery = "DELETE FROM " + tempTable + " WHERE syncCode IN (" + updateCodeSyncCode + ")";
                    sqf.ExecuteQuery(deleteQuery);
                }
            }
            catch (Exception ex)
            {
                lib.CreateErroLog("Buyers Error:-" + System.Environment.NewLine + ex.Message + System.Environment.NewLine + "---------Request--------- " + System.Environment.NewLine + json + System.Environment.NewLine + "---------Response--------- " + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse, "BuyerError.txt");
            }
            finally
            {
                // Drops the work table even after an exception, so the next run starts from a
                // fresh SELECT INTO.
                sqf.DropTable(tempTable);
            }
        }
        /// <summary>
        /// Same batch-and-mark pattern as SyncWhatsAppBuyers, but it posts to /salesman. It reads
        /// and writes the same #WHAPP mark on acm.SyncMark, so an account marked by either method
        /// is skipped by the other.
        /// </summary>
        private void SyncWhatsAppSalesman_Pending()
        {
            string json = "";
            string tempTable = "zzTempTableSalesman";
            string UpdateCode = "#WHAPP";
            string updateCodeSyncCode = "";
            string apiUrl = lObj.gFillRacksWhatsAppUrl + "/salesman";
            try
            {
                sqf.DropTable(tempTable);
                string sqlCreateTemp = "SELECT " +
                    "a.name AS salesman_buyercode," +
                    "'" + lObj.gRegcode + "' " + "AS salesman_firmcode, " +
                    "    a.altercode AS salesman_name, " +
                    "    a.ContactPerson1 AS salesman_code, " +
                    "    '' AS salesman_areaname, " +
                    "    '' AS salesman_areacode, " +
                    "a.code AS syncCode " +
                    " INTO " + tempTable + " " +
                    " FROM acm a with(nolock)" +
                    " INNER JOIN AcmExtra ae with(nolock) ON ae.Code = a.code AND ae.slcd = a.Slcd " +
                    " LEFT JOIN master m with(nolock) ON m.code = a.sman AND m.slcd = 'SM' " +
                    " WHERE a.slcd = 'CL' and a.status <> '*' and a.flag <> '#HIDE' and (a.SyncMark NOT like '%" + UpdateCode + "%' or isnull(a.SyncMark,'') ='')";

                // Creates the work table from customer accounts not yet carrying #WHAPP, with the
                // same filters as the buyer sync.
                sqf.ExecuteQuery(sqlCreateTemp);
                while (true)
                {
                    string sqlGetBatch = $"SELECT TOP 10000 * FROM {tempTable} with(nolock)";
                    DataTable batchDataTable = sqf.ExecuteDataTable(sqlGetBatch);
                    int rowsInBatch = batchDataTable.Rows.Count;
                    if (rowsInBatch == 0)
                    {
                        break;
                    }
                    // Same int id list as in the buyer sync, used below to mark acm and to remove
                    // the batch.
                    updateCodeSyncCode = string.Join(",", batchDataTable.AsEnumerable().Select(row => row.Field<int>("syncCode")));
                    batchDataTable.Columns.Remove("syncCode");

                    json = JsonConvert.SerializeObject(batchDataTable);
                    lObj.mStrResponse = lib.PostRequest(apiUrl, json, lObj.gFillRacksUserType);
                    // Accepted only with HTTP 200 and body code 200; otherwise the batch is logged
                    // to SalesmanResponseError.txt and left unmarked.
                    if (lObj.mStatusCode == 200 && JsonConvert.DeserializeObject<FillTrackAPIResponse>(lObj.mStrResponse).code == 200)
                    {
                        string updateQuery = "UPDATE acm SET SyncMark = isnull(SyncMark,'') + '" + UpdateCode + "' WHERE code IN (" + updateCodeSyncCode + ")";
                        sqf.ExecuteQuery(updateQuery);
                        lib.CreateErroLog("Salesman Response:-" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "}---------Request--------- " + System.Environment.NewLine + json, "Last_SalesmanSync.txt");
                    }
                    else
                    {
                        lib.CreateErroLog("Salesman Response:-" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "}---------Request--------- " + System.Environment.NewLine + json, "SalesmanResponseError.txt");
                    }

                    // Removes the batch after either outcome so the loop reaches the end of the
                    // work table.
                    string deleteQuery = "DELETE FROM " + tempTable + " WHERE syncCode IN (" + updateCodeSyncCode + ")";
                    sqf.ExecuteQuery(deleteQuery);
                }
            }
            catch (Exception ex)
            {
                lib.CreateErroLog("Salesman Error:-" + System.Environment.NewLine + ex.Message + System.Environment.NewLine + "---------Request--------- " + System.Environment.NewLine + json + System.Environment.NewLine + "---------Response--------- " + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse, "SalesmanError.txt");
            }
            finally
            {
                sqf.DropTable(tempTable);
            }
        }
        /// <summary>
        /// Sends items whose closing quantity changed since the last accepted send. Change is
        /// tracked in ItemAPISync.QtyWHAPP: an item qualifies when i.clqty differs from it or it is
        /// NULL, and an accepted batch copies the current clqty into it. Before building the work
        /// table, the method makes sure the column exists, refreshes scheme data and adds sync rows
        /// for new items.
        /// </summary>
        private void SyncWhatsAppProducts()
        {
            string json = "";
            string tempTable = "zzTempTableProducts";
            const string UpdateCode = "QtyWHAPP";
            string updateCodeSyncCode = "";
            string apiUrl = lObj.gFillRacksWhatsAppUrl + "/products";

            try
            {
                sqf.DropTable(tempTable);
                try
                {
                    // Adds the QtyWHAPP column on first use. Any error from this schema step is
                    // ignored and the sync continues.
                    sqf.ExecuteQuery("IF NOT EXISTS (SELECT 1 FROM SYS.COLUMNS WHERE OBJECT_ID = OBJECT_ID(N'[dbo].ItemAPISync') AND name = 'QtyWHAPP') " +
                                     " BEGIN ALTER TABLE [dbo].ItemAPISync ADD [QtyWHAPP] [decimal](18, 2) END ");
                }
                catch { }

                // Must run before the work table is built and before QtyWHAPP is updated, because
                // it uses the same clqty-versus-QtyWHAPP test to pick the items whose itemextra
                // Sync* values it refreshes.
                UpdateScminItemExtra("QtyWHAPP");

                // New items get an ItemAPISync row with QtyWHAPP NULL, which makes the "is null"
                // test below select them.
                sqf.ExecuteQuery("insert into ItemAPISync (itemc) select code from item with (nolock) where code > 0 and code not in (select itemc from ItemAPISync)");

                // Only items with code > 0, status not '*' and flag not '#HIDE' are considered;
                // catalogue fields with no source column are sent as empty strings.
                string sqlCreateTemp = "select i.name as product_name,i.code as syncCode, '" + lObj.gRegcode + "' as product_firmcode, i.code as product_code,'' as product_brandname, "
                                + " '' as product_brandcode, i.Pic as product_packing, i.Box as product_boxquantity, i.ItCase as product_casequantity, "
                                + " i.Mrp as product_mrprate,i.Srate as product_sellrate,i.PurNetRate as product_purchaserate,'' as product_manufacturername, "
                                + " '' as product_manufacturercode,i.Compname as product_companyname,i.Compcode as product_companycode,i.CGST as product_cgstrate, "
                                + " i.IGST as product_igstrate,i.SGST as product_sgstrate,i.CGST as product_cgstpercentage,i.IGST as product_igstpercentage, "
                                + " i.SGST as product_sgstpercentage,i.Desc1 as product_description,i.ItemCat as product_category,'' as product_otherproductcode, "
                                + " '' as product_shortproductcode,'0' as product_isproductlocked,'' as product_minimumquantity,'' as product_maximumquantity, "
                                + " '' as product_stepupquantity into " + tempTable
                                + " from item i with(nolock) " +
                                            " inner join ItemAPISync it with(nolock) on i.code = it.itemc " +
                                 " where i.code > 0 and i.status <> '*' and i.flag <> '#HIDE' and " +
                                        " (i.clqty <> it." + UpdateCode + " or it." + UpdateCode + " is null)";
                sqf.ExecuteQuery(sqlCreateTemp);
                while (true)
                {
                    string sqlGetBatch = $"SELECT TOP 10000 * FROM {tempTable} with(nolock)";
                    DataTable batchDataTable = sqf.ExecuteDataTable(sqlGetBatch);
                    int rowsInBatch = batchDataTable.Rows.Count;
                    if (rowsInBatch == 0)
                    {
                        break;
                    }
                    // Item codes of the batch as an int list, used to update ItemAPISync and to
                    // delete the batch.
                    updateCodeSyncCode = string.Join(",", batchDataTable.AsEnumerable().Select(row => row.Field<int>("syncCode")));
                    batchDataTable.Columns.Remove("syncCode");

                    json = JsonConvert.SerializeObject(batchDataTable);

                    lObj.mStrResponse = lib.PostRequest(apiUrl, json, lObj.gFillRacksUserType);

                    // Only HTTP 200 with body code 200 records the sent quantity; otherwise the
                    // batch goes to ProductResponseError.txt and the item stays due.
                    if (lObj.mStatusCode == 200 && JsonConvert.DeserializeObject<FillTrackAPIResponse>(lObj.mStrResponse).code == 200)
                    {
                        // Stores the item's current clqty as the last sent quantity, so the item
                        // is not sent again until clqty changes.
                        string updateQuery = "update It set It." + UpdateCode + " = i.clqty from ItemAPISync It inner join item i on It.itemc = i.code " +
                                                " where It.itemc IN (" + updateCodeSyncCode + ")";
                        sqf.ExecuteQuery(updateQuery);
                        lib.CreateErroLog("Products Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json, "Last_ProductSync.txt");
                    }
                    else
                    {
                        lib.CreateErroLog("Products Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json, "ProductResponseError.txt");
                    }

                    // Removes the batch after either outcome; unsent items are picked up again on
                    // the next master run because their QtyWHAPP was not updated.
                    string deleteQuery = "DELETE FROM " + tempTable + " WHERE syncCode IN (" + updateCodeSyncCode + ")";
                    sqf.ExecuteQuery(deleteQuery);
                }

            }
            catch (Exception ex)
            {
                lib.CreateErroLog("Products Error:-" + System.Environment.NewLine + ex.Message + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json + System.Environment.NewLine + "----------Response---------- " + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse, "ProductError.txt");
            }
            finally
            {
                sqf.DropTable(tempTable);
            }
        }
        /// <summary>
        /// Sends stock for every active item on each master run, in batches of up to 10000. No sync
        /// mark is kept, so nothing is marked after a send; the work table only drives the
        /// batching.
        /// </summary>
        private void SyncWhatsAppStocks()
        {
            string json = "";
            string tempTable = "zzTempTableStocks";
            string updateCodeSyncCode = "";
            string apiUrl = lObj.gFillRacksWhatsAppUrl + "/stocks";

            try
            {
                sqf.DropTable(tempTable);

                // Only the box quantity and clqty as total stock carry data; branch, warehouse and
                // loose-quantity fields are sent empty.
                string sqlCreateTemp = "select i.code as stock_productcode,i.code as syncCode,'" + lObj.gRegcode + "' as stock_firmcode,i.Box as stock_boxquantity,'' as stock_loosequantity, "
                                + " i.clqty as stock_totalstock, '' as stock_branchcode,'' as stock_branchname,'' as stock_warehousecode,'' as stock_warehousename "
                                + " into " + tempTable + " FROM item i with(nolock) "
                                + " WHERE i.code > 0 and i.status <> '*' and i.flag <> '#HIDE' " ;
                sqf.ExecuteQuery(sqlCreateTemp);
                while (true)
                {
                    string sqlGetBatch = $"SELECT TOP 10000 * FROM {tempTable} with(nolock) ";
                    DataTable batchDataTable = sqf.ExecuteDataTable(sqlGetBatch);
                    int rowsInBatch = batchDataTable.Rows.Count;
                    if (rowsInBatch == 0)
                    {
                        break;
                    }
                    updateCodeSyncCode = string.Join(",", batchDataTable.AsEnumerable().Select(row => row.Field<int>("syncCode")));
                    batchDataTable.Columns.Remove("syncCode");

                    json = JsonConvert.SerializeObject(batchDataTable);

                    lObj.mStrResponse = lib.PostRequest(apiUrl, json, lObj.gFillRacksUserType);
                    if (lObj.mStatusCode == 200 && JsonConvert.DeserializeObject<FillTrackAPIResponse>(lObj.mStrResponse).code == 200)
                    {
                        lib.CreateErroLog("Stocks Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json, "Last_StocksSync.txt");
                    }
                    else
                    {
                        lib.CreateErroLog("Stocks Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json, "StocksResponseError.txt");
                    }
                    // Deletes the batch after either outcome; a rejected batch is just logged,
                    // since the whole stock list is sent again next run.
                    string deleteQuery = "DELETE FROM " + tempTable + " WHERE syncCode IN (" + updateCodeSyncCode + ")";
                    sqf.ExecuteQuery(deleteQuery);
                }
            }
            catch (Exception ex)
            {
                lib.CreateErroLog("Stocks Error----------" + System.Environment.NewLine + ex.Message + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json + System.Environment.NewLine + "----------Response---------- " + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse, "StocksError.txt");
            }
            finally
            {
                sqf.DropTable(tempTable);
            }
        }
        /// <summary>
        /// Sends scheme data for every item whose itemextra SyncSScm1 is non-zero, as filled by
        /// UpdateScminItemExtra during the product step, in batches of up to 10000. No sync mark is
        /// kept, so the full list is sent on each master run.
        /// </summary>
        private void SyncWhatsAppSchemes()
        {
            string json = "";
            string tempTable = "zzTempTableSchemes";
            string updateCodeSyncCode = "";
            string apiUrl = lObj.gFillRacksWhatsAppUrl + "/schemes";
            
            try
            {
                sqf.DropTable(tempTable);
                // When Add_sc is not 'P', the quantity scheme is SyncSScm1 and Syncsscm2 joined by
                // '+'. When it is 'P', scheme_1_discountpercentage holds the total of the two,
                // then '+', then the free part as a percentage of that total. The half-scheme
                // quantity applies when Hscm is 'Y': with gSaleScmByPer 'Y' it uses HScmQty if
                // positive, otherwise half of both values; without it, half of SyncSScm1. Adding
                // .99 before convert(int) truncates lifts a fractional half to the next whole
                // number, so a decimal 9 gives 4.5 + .99 = 5.49, stored as 5.
                string sqlCreateTemp = "select case when ie.SyncSScm1 <> 0 and isnull(Add_sc,'Q') <>'P' then convert(nvarchar,ie.SyncSScm1) + '+' + convert(nvarchar,ie.Syncsscm2) else '' End AS scheme_quantityschemes, "
                                + " '" + lObj.gRegcode + "' as scheme_firmcode," +
               "i.code as scheme_productcode,''  as scheme_fromdate,'' as scheme_todate,'' AS scheme_discountschemes,'' AS scheme_1, 0 AS scheme_1_quantity, 0 AS scheme_1_free,  " +
               " case when ie.SyncSScm1 <> 0 and isnull(Add_sc,'Q')='P' then convert(nvarchar,ie.SyncSScm1 +ie.SyncSscm2) + '+' + convert(nvarchar,convert(decimal(18,2),((ie.Syncsscm2/(ie.SyncSScm1 + ie.SyncSscm2))*100))) + '%' else '' End AS scheme_1_discountpercentage, " +
               " '' AS scheme_2, 0 AS scheme_2_quantity,0 AS scheme_2_free,0 AS scheme_2_discountpercentage, '' AS scheme_3, 0 AS scheme_3_quantity, 0 AS scheme_3_free, 0 AS scheme_3_discountpercentage, '' AS scheme_4, " +
               " 0 AS scheme_4_quantity, 0 AS scheme_4_free,0 AS scheme_4_discountpercentage, " +
               " convert(int,case when i.Hscm='Y' and ie.SyncSScm1>0 then (case when '" + lObj.gSaleScmByPer + "' = 'Y' then case when ie.HScmQty>0 then ie.HScmQty else ((ie.SyncSScm1+ie.SyncSscm2)/2)+.99 end else ((ie.SyncSScm1)/2)+.99 end) else 0 end) as scheme_halfschemequantity " +
               " into " + tempTable + " from item i with(nolock) left join itemextra ie with(nolock) on (ie.itemc=i.code) " +
               " where ie.SyncSScm1<> 0 order by convert(int,i.code) ";
                sqf.ExecuteQuery(sqlCreateTemp);
                while (true)
                {
                    string sqlGetBatch = $"SELECT TOP 10000 * FROM {tempTable} with(nolock) ";
                    DataTable batchDataTable = sqf.ExecuteDataTable(sqlGetBatch);
                    int rowsInBatch = batchDataTable.Rows.Count;
                    if (rowsInBatch == 0)
                    {
                        break;
                    }
                    // The product code doubles as the batch key because this work table has no
                    // separate syncCode column, so the code is still sent in the payload.
                    updateCodeSyncCode = string.Join(",", batchDataTable.AsEnumerable().Select(row => row.Field<int>("scheme_productcode")));

                    json = JsonConvert.SerializeObject(batchDataTable);

                    lObj.mStrResponse = lib.PostRequest(apiUrl, json, lObj.gFillRacksUserType);
                    if (lObj.mStatusCode == 200 && JsonConvert.DeserializeObject<FillTrackAPIResponse>(lObj.mStrResponse).code == 200)
                    {
                        string deleteQuery = " delete FROM " + tempTable + " WHERE scheme_productcode IN (" + updateCodeSyncCode + ")";
                        sqf.ExecuteQuery(deleteQuery);
                        lib.CreateErroLog("Schemes Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json
                                            , "Last_SchemesSync.txt");
                    }
                    else
                    {
                        lib.CreateErroLog("Schemes Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json
                                            , "SchemesResponseError.txt");
                    }
                    // Runs after both outcomes and is what advances the loop. A rejected batch is
                    // simply sent again on the next master run.
                    string deleteQuery1 = "DELETE FROM " + tempTable + " WHERE scheme_productcode IN (" + updateCodeSyncCode + ")";
                    sqf.ExecuteQuery(deleteQuery1);
                }
            }
            catch (Exception ex)
            {
                lib.CreateErroLog("Schemes Error----------" + System.Environment.NewLine + ex.Message + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json + System.Environment.NewLine + "----------Response---------- " + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse, "SchemesError.txt");
            }
            finally
            {
                sqf.DropTable(tempTable);
            }

        }
        /// <summary>
        /// Sends sale bills (trntype 'SB', vno &gt; 0) not yet carrying #WHAP in syncMisc, 50
        /// headers at a time. It nests each bill's lines under the bill, and on an accepted post
        /// appends #WHAP to syncMisc for the batch. The batch is removed from the work table after
        /// either outcome.
        /// </summary>
        private void SyncWhatsAppInvoices()
        {
            string json = "";
            string tempTable = "zzTempTableInvoices";
            string tempTableBatch = "zzTempTableInvoicesBatch";
            string apiUrl = lObj.gFillRacksWhatsAppUrl + "/invoices";
            try
            {
                sqf.DropTable(tempTable);
                string sqlCreateTemp = "Select * into " + tempTable + " from salepurchase1 with(nolock) " +
                "  where  trntype ='SB' and isnull(syncMisc,'') not like '%#WHAP%' and vno > 0 ;";
                sqf.ExecuteQuery(sqlCreateTemp);
                while (true)
                {
                    sqf.DropTable(tempTableBatch);
                    // Copies up to 50 headers into the batch table. The line query, the mark
                    // update and the delete all key on it through vno, vtyp and vdt.
                    sqf.ExecuteQuery($"Select TOP 50 * into {tempTableBatch} from {tempTable} with(nolock)");
                    int batchCount = sqf.RecordCount("select count(*) from " + tempTableBatch + " with(nolock) ");
                    if (batchCount == 0)
                    {
                        break;
                    }
                    // Inner joins to lines, item and acm, together with a.code > 0, mean a header
                    // without lines or without a known account produces no rows here.
                    string sqlGetBatch = "Select s1.acno as invoice_buyercode, '" + lObj.gRegcode + "' as invoice_firmcode, s1.vno as invoice_number, s1.ordno as invoice_purchaseordernumber " +
                                         " , s1.Vdt as invoice_date ,'credit' as invoice_type , s1.amt as invoice_amount , '' as invoice_creditnoteamount , '' as invoice_receivedamount " +
                                         " , '' as invoice_balanceamount, s1.disp as invoice_overalldiscountpercent, s1.disamt as invoice_overalldiscountamount, '' as invoice_otherajustmentamount " +
                                         " , m1.name as invoice_salesmanname, s1.Sman as invoice_salesmancode, '' as invoice_deliveryman, '' as invoice_deliveryassigneddate, '' as invoice_deliverymancode " +
                                         " , a.crlimitlock as invoice_creditdays , s1.duedate as invoice_duedate, s2.Itemc as invoicedetail_productcode, s2.Qty as invoicedetail_totalquantity, s2.fqty as invoicedetail_freequantity " +
                                         " , i.mrp as invoicedetail_mrprate , i.srate as invoicedetail_sellrate , s2.Batch as invoicedetail_batchnumber , s2.expiry as invoicedetail_batchexpirydate , s2.hsncode as invoicedetail_hsncode " +
                                         " , s2.dis as invoicedetail_productdiscountpercent, s2.disamt as invoicedetail_productdiscountamount , s2.SGST as invoicedetail_sgstpercent , s2.SGSTAmt as invoicedetail_sgstamount " +
                                         " , s2.CGST as invoicedetail_cgstpercent , s2.CGSTAmt as invoicedetail_cgstamount , s2.IGST as invoicedetail_igstpercent , s2.IGSTAmt as invoicedetail_igstamount" +
                                         ", s2.Netamt as invoicedetail_totalproductamount "+
                                         " from " + tempTableBatch + " s1 with(nolock) " +
                                         " inner join salepurchase2 s2 with(nolock) " +
                                         " on s1.Vno = s2.vno and s1.Vdt = s2.vdt and s1.Vtyp = s2.Vtype " +
                                         " inner join item i with(nolock) " +
                                         " on i.code = s2.itemc " +
                                         " inner join acm a with(nolock) " +
                                         " on a.code = s1.acno " +
                                         " left join master m1 with(nolock) " +
                                         " on s1.sman = m1.code and m1.slcd = 'SM' " +
                                         " where s1.trntype ='SB' and isnull(s1.syncMisc,'') not like '%#WHAP%' and s1.vno > 0 and a.code > 0;";

                    DataTable batchDataTable = sqf.ExecuteDataTable(sqlGetBatch);
                    int rowsInBatch = batchDataTable.Rows.Count;
                    if (rowsInBatch == 0)
                    {
                        // An empty join ends the whole loop rather than only this batch, so any
                        // headers after it wait for the next call.
                        break;
                    }
                    // Groups the flat rows by every header field, so each bill becomes one object
                    // whose invoicedetail list holds its line rows. Two rows land in the same
                    // group only when all twelve header values are equal.
                    var result = batchDataTable.AsEnumerable()
                                               .GroupBy(row => new
                                               {
                                                   buyercode = row["invoice_buyercode"],
                                                   firmcode = row["invoice_firmcode"],
                                                   number = row["invoice_number"],
                                                   date = row["invoice_date"],
                                                   type = row["invoice_type"],
                                                   amount = row["invoice_amount"],
                                                   overalldiscountpercent = row["invoice_overalldiscountpercent"],
                                                   overalldiscountamount = row["invoice_overalldiscountamount"],
                                                   salesmanname = row["invoice_salesmanname"],
                                                   salesmancode = row["invoice_salesmancode"],
                                                   creditdays = row["invoice_creditdays"],
                                                   duedate = row["invoice_duedate"]
                                               })
                                               .Select(group => new
                                               {
                                                   buyercode = group.Key.buyercode,
                                                   firmcode = group.Key.firmcode,
                                                   number = group.Key.number,
                                                   date = group.Key.date,
                                                   type = group.Key.type,
                                                   amount = group.Key.amount,
                                                   overalldiscountpercent = group.Key.overalldiscountpercent,
                                                   overalldiscountamount = group.Key.overalldiscountamount,
                                                   salesmanname = group.Key.salesmanname,
                                                   salesmancode = group.Key.salesmancode,
                                                   creditdays = group.Key.creditdays,
                                                   duedate = group.Key.duedate,
                                                   invoicedetail = group.Select(row => new
                                                   {
                                                       productcode = row["invoicedetail_productcode"],
                                                       totalquantity = row["invoicedetail_totalquantity"],
                                                       freequantity = row["invoicedetail_freequantity"],
                                                       mrprate = row["invoicedetail_mrprate"],
                                                       sellrate = row["invoicedetail_sellrate"],
                                                       batchnumber = row["invoicedetail_batchnumber"],
                                                       batchexpirydate = row["invoicedetail_batchexpirydate"],
                                                       hsncode = row["invoicedetail_hsncode"],
                                                       productdiscountpercent = row["invoicedetail_productdiscountpercent"],
                                                       productdiscountamount = row["invoicedetail_productdiscountamount"],
                                                       sgstpercent = row["invoicedetail_sgstpercent"],
                                                       sgstamount = row["invoicedetail_sgstamount"],
                                                       cgstpercent = row["invoicedetail_cgstpercent"],
                                                       cgstamount = row["invoicedetail_cgstamount"],
                                                       igstpercent = row["invoicedetail_igstpercent"],
                                                       igstamount = row["invoicedetail_igstamount"],
                                                       totalproductamount = row["invoicedetail_totalproductamount"]
                                                   }).ToList()
                                               }).ToList();

                    json = JsonConvert.SerializeObject(result, Formatting.Indented);

                    lObj.mStrResponse = lib.PostRequest(apiUrl, json, lObj.gFillRacksUserType);
                    if (lObj.mStatusCode == 200 && JsonConvert.DeserializeObject<FillTrackAPIResponse>(lObj.mStrResponse).code == 200)
                    {
                        // Marks the batch's bills with #WHAP by vno, vtyp and vdt so they are
                        // excluded from future work tables.
                        string updateQuery = "Update s1 set s1.syncMisc = isnull(s1.syncMisc,'')+'#WHAP' from Salepurchase1 s1 inner join " + tempTableBatch + " zz On s1.vno=zz.vno and s1.vtyp=zz.vtyp and s1.vdt=zz.vdt";
                        sqf.ExecuteQuery(updateQuery);
                        lib.CreateErroLog("Invoices Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json
                                            , "Last_InvoicesSync.txt");
                    }
                    else
                    {
                        lib.CreateErroLog("Invoices Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json
                                            , "InvoicesResponseError.txt");
                    }

                    // Removes the batch from the work table after either outcome; a rejected bill
                    // stays unmarked and appears in the next call's work table.
                    string deleteQuery = "DELETE s FROM " + tempTable + " s inner join " + tempTableBatch + " zz on s.vno=zz.vno and s.vtyp=zz.vtyp and s.vdt=zz.vdt";
                    sqf.ExecuteQuery(deleteQuery);
                }
            }
            catch (Exception ex)
            {
                lib.CreateErroLog("Invoices Error:-" + System.Environment.NewLine + ex.Message + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json + System.Environment.NewLine + "----------Response---------- " + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse, "InvoicesError.txt");
            }
            finally
            {
                sqf.DropTable(tempTable);
                sqf.DropTable(tempTableBatch);
            }
        }
        /// <summary>
        /// Pushes unsynced sale bills one at a time to gWhatsAppUrl + "/invoice". Each request is a
        /// single JSON object that carries the API token as invoice_apikey. A bill is marked #WHAP
        /// only when the reply is HTTP 200 with body "OK". The token is masked with HideApiKey
        /// before any request is written to a log.
        /// </summary>
        private void SyncWhatsAppQuickInvoices()
        {
            string json = "";
            string tempTable = "zzTempTableInvoices";
            string tempTableBatch = "zzTempTableInvoicesBatch";
            string apiUrl = lObj.gWhatsAppUrl + "/invoice";
            try
            {
                Invsqf.DropTable(tempTable);
                string sqlCreateTemp = "Select * into " + tempTable + " from salepurchase1 with(nolock) " +
                "  where  trntype ='SB' and isnull(syncMisc,'') not like '%#WHAP%' and vno > 0 ;";
                Invsqf.ExecuteQuery(sqlCreateTemp);
                while (true)
                {
                    Invsqf.DropTable(tempTableBatch);
                    // TOP 1 makes each request carry exactly one bill header.
                    Invsqf.ExecuteQuery($"Select TOP 1 * into {tempTableBatch} from {tempTable} with(nolock)");
                    int batchCount = Invsqf.RecordCount("select count(*) from " + tempTableBatch + " with(nolock) ");
                    if (batchCount == 0)
                    {
                        break;
                    }
                    // Adjstmnt.amount, or 0 when no adjustment row joins, is used for the credit
                    // note, debit note and other adjustment amounts. The balance is amt minus that
                    // amount, so a bill of 1000 with an adjustment of 150 gives 850, and with no
                    // adjustment gives 1000. Line totals add netamt, hsamt, ScmPerAmt and Disamt
                    // back; the header total adds amt01, hsamt and disamt.
                    string sqlGetBatch = "Select a.altercode as invoice_buyercode, '" + lObj.gRegcode + "' as invoice_firmcode" +
                                            ",'"+ lObj.gWhatsAppToken +"' as invoice_apikey" +
                                            ", s1.vno as invoice_number, s1.ordno as invoice_purchaseordernumber " +
                                         " , s1.Vdt as invoice_date ,'credit' as invoice_type" +
                                         ", s1.amt01 as invoice_pretaxamount,s1.taxamt as invoice_totalgstamount,"+
                                         " s1.amt as invoice_amount,s1.amt as invoice_netpayableamount , isnull(ad.amount,0) as invoice_creditnoteamount" +
                                         ",isnull(ad.amount,0) as invoice_debitnoteamount , '' as invoice_receivedamount " +
                                         " , isnull(s1.amt,0) - isnull(ad.amount,0) as invoice_balanceamount, s1.Hsamt as invoice_overalldiscountpercent, s1.disamt as invoice_overalldiscountamount, isnull(ad.amount,0) as invoice_otherajustmentamount "+
                                        " , sp.GstS0 as invoice_taxableamt,sp.GstS5 as invoice_taxableamt5,sp.GstS12 as invoice_taxableamt12,sp.GstS18 as invoice_taxableamt18,sp.GstS28 as invoice_taxableamt28 "+
                                        " , sp.SGstT2_5 as invoice_sgstamt2_5,sp.SGstT6 as invoice_sgstamt6,sp.SGstT9 as invoice_sgstamt9,sp.SGstT14 as invoice_sgstamt14 "+
                            " , sp.CGstT2_5 as invoice_cgstamt2_5,sp.CGstT6 as invoice_cgstamt6,sp.CGstT9 as invoice_cgstamt9,sp.CGstT14 as invoice_cgstamt14 "+
                                         " , m1.name as invoice_salesmanname, s1.Sman as invoice_salesmancode"+
                                        ",route.name as invoice_route,dm.name as invoice_ridername,dm.altercode as invoice_ridercode " +
                                         ", '' as invoice_deliveryman, '' as invoice_deliveryassigneddate, '' as invoice_deliverymancode " +
                                         " , a.crlimitlock as invoice_creditdays , s1.duedate as invoice_duedate" +
                                         ", e.irn as invoice_irnnumber,s1.personalmsg as invoice_note"+
                                        ", s2.Itemc as invoicedetail_productcode, s2.Qty as invoicedetail_totalquantity, s2.fqty as invoicedetail_freequantity " +
                                         " , i.mrp as invoicedetail_mrprate , i.srate as invoicedetail_sellrate , s2.Batch as invoicedetail_batchnumber "+
                                         ", s2.expiry as invoicedetail_batchexpirydate , s2.hsncode as invoicedetail_hsncode " +
                                         " , s2.dis as invoicedetail_productdiscountpercent, s2.disamt as invoicedetail_productdiscountamount" +
                                         ", s2.SGST as invoicedetail_sgstpercent , s2.SGSTAmt as invoicedetail_sgstamount " +
                                         " , s2.CGST as invoicedetail_cgstpercent , s2.CGSTAmt as invoicedetail_cgstamount , s2.IGST as invoicedetail_igstpercent "+
                                         ", s2.IGSTAmt as invoicedetail_igstamount"+
                        ",s2.netamt + s2.hsamt + s2.ScmPerAmt + s2.Disamt as invoicedetail_totalproductamount" +
                                         ", s1.amt01 + s1.hsamt + s1.disamt  as invoice_totalproductamount " +
                                         " from " + tempTableBatch + " s1 with(nolock) " +
                                         " inner join salepurchase2 s2 with(nolock) " +
                                         " on s1.Vno = s2.vno and s1.Vdt = s2.vdt and s1.Vtyp = s2.Vtype " +
                                          " inner join sp1gstsumm sp with(nolock) " +
                                         " on s1.Vno = sp.vno and s1.Vdt = sp.vdt and s1.Vtyp = sp.Vtype " +
                                         " inner join item i with(nolock) " +
                                         " on i.code = s2.itemc " +
                                         " inner join acm a with(nolock) " +
                                         " on a.code = s1.acno " +
                                         " left join Adjstmnt ad with(nolock) on " +
                                         " s1.Vno = ad.vno and s1.Vdt = ad.vdt and s1.Vtyp = ad.Vtype " + 
                                         " left join master m1 with(nolock) " +
                                         " on s1.sman = m1.code and m1.slcd = 'SM' " +
                                         " left join master route with(nolock) " +
                                         " on s1.route = route.code and route.slcd = 'RT' " +
                                         " left join DispatchStmt ds with(nolock) " +
                                         " on s1.wsdrcode = ds.tagno and s1.Vno = ds.vno and s1.Vdt = ds.vdt and s1.Vtyp = ds.Vtype" +
                                         " left join master dm with(nolock) on dm.code = ds.SMan " +
                                         " left join einvoice e with(nolock) on e.vno = s1.vno and e.vdt = s1.vdt and e.vtype= s1.vtyp "+
                                         " where s1.trntype ='SB' and isnull(s1.syncMisc,'') not like '%#WHAP%' and s1.vno > 0 and a.code > 0;";

                    DataTable batchDataTable = Invsqf.ExecuteDataTable(sqlGetBatch);
                    int rowsInBatch = batchDataTable.Rows.Count;
                    if (rowsInBatch == 0)
                    {
                        // A header that produces no joined rows (no lines, no sp1gstsumm row, or
                        // no known account) is removed from the work table and the loop goes on,
                        // so it does not stop the remaining bills; it stays unmarked.
                        Invsqf.ExecuteQuery("DELETE s FROM " + tempTable + " s inner join " + tempTableBatch + " zz on s.vno=zz.vno and s.vtyp=zz.vtyp and s.vdt=zz.vdt");
                        continue;
                    }
                    // Groups lines under one invoice object keyed by all header and tax fields.
                    // sgstamt and cgstamt are constant 0, while the per-rate amounts come from
                    // sp1gstsumm.
                    var result = batchDataTable.AsEnumerable()
                                               .GroupBy(row => new
                                               {
                                                   buyercode = row["invoice_buyercode"],
                                                   apikey = row["invoice_apikey"],
                                                   firmcode = row["invoice_firmcode"],
                                                   number = row["invoice_number"],
                                                   date = row["invoice_date"],
                                                   type = row["invoice_type"],
                                                   amount = row["invoice_amount"],
                                                   overalldiscountpercent = row["invoice_overalldiscountpercent"],
                                                   overalldiscountamount = row["invoice_overalldiscountamount"],
                                                   salesmanname = row["invoice_salesmanname"],
                                                   salesmancode = row["invoice_salesmancode"],
                                                   creditdays = row["invoice_creditdays"],
                                                   duedate = row["invoice_duedate"]
                                                   ,
                                                   pretaxamount = row["invoice_pretaxamount"],
                                                   totalgstamount = row["invoice_totalgstamount"],
                                                   netpayableamount = row["invoice_netpayableamount"],
                                                   creditnoteamount = row["invoice_creditnoteamount"],
                                                   debitnoteamount = row["invoice_debitnoteamount"],
                                                   balanceamount = row["invoice_balanceamount"],
                                                   irnnumber = row["invoice_irnnumber"],
                                                   note = row["invoice_note"],
                                                   ridername = row["invoice_ridername"],
                                                   ridercode = row["invoice_ridercode"],
                                                   route = row["invoice_route"]
                                                   ,productamount = row["invoice_totalproductamount"]
                                                   ,
                                                   // Tax values for the invoice group
                                                   taxableamt = row["invoice_taxableamt"],
                                                   taxableamt_gst5 = row["invoice_taxableamt5"],
                                                   taxableamt_gst12 = row["invoice_taxableamt12"],
                                                   taxableamt_gst18 = row["invoice_taxableamt18"],
                                                   taxableamt_gst28 = row["invoice_taxableamt28"],

                                                   sgstamt = 0,
                                                   sgstamt2_5 = row["invoice_sgstamt2_5"],
                                                   sgstamt6 = row["invoice_sgstamt6"],
                                                   sgstamt9 = row["invoice_sgstamt9"],
                                                   sgstamt14 = row["invoice_sgstamt14"],

                                                   cgstamt = 0,
                                                   cgstamt2_5 = row["invoice_cgstamt2_5"],
                                                   cgstamt6 = row["invoice_cgstamt6"],
                                                   cgstamt9 = row["invoice_cgstamt9"],
                                                   cgstamt14 = row["invoice_cgstamt14"],
                                               })
                                               .Select(group => new
                                               {
                                                   apikey = group.Key.apikey,
                                                   buyercode = group.Key.buyercode,
                                                   firmcode = group.Key.firmcode,
                                                   number = group.Key.number,
                                                   date = group.Key.date,
                                                   type = group.Key.type,
                                                   amount = group.Key.amount,
                                                   overalldiscountpercent = group.Key.overalldiscountpercent,
                                                   overalldiscountamount = group.Key.overalldiscountamount,
                                                   salesmanname = group.Key.salesmanname,
                                                   salesmancode = group.Key.salesmancode,
                                                   creditdays = group.Key.creditdays,
                                                   duedate = group.Key.duedate
                                                   ,
                                                   pretaxamount = group.Key.pretaxamount,
                                                   totalgstamount = group.Key.totalgstamount,
                                                   netpayableamount = group.Key.netpayableamount,
                                                   creditnoteamount = group.Key.creditnoteamount,
                                                   debitnoteamount = group.Key.debitnoteamount,
                                                   balanceamount = group.Key.balanceamount,
                                                   irnnumber = group.Key.irnnumber,
                                                   note = group.Key.note,
                                                   ridername = group.Key.ridername,
                                                   ridercode = group.Key.ridercode,
                                                   route = group.Key.route
                                                    ,
                                                   productamount = group.Key.productamount
                                                    ,
                                                   // Tax values for the invoice group
                                                   taxableamt = group.Key.taxableamt,
                                                   taxableamt_gst5 = group.Key.taxableamt_gst5,
                                                   taxableamt_gst12 = group.Key.taxableamt_gst12,
                                                   taxableamt_gst18 = group.Key.taxableamt_gst18,
                                                   taxableamt_gst28 = group.Key.taxableamt_gst28,

                                                   sgstamt = group.Key.sgstamt,
                                                   sgstamt2_5 = group.Key.sgstamt2_5,
                                                   sgstamt6 = group.Key.sgstamt6,
                                                   sgstamt9 = group.Key.sgstamt9,
                                                   sgstamt14 = group.Key.sgstamt14,

                                                   cgstamt = group.Key.cgstamt,
                                                   cgstamt2_5 = group.Key.cgstamt2_5,
                                                   cgstamt6 = group.Key.cgstamt6,
                                                   cgstamt9 = group.Key.cgstamt9,
                                                   cgstamt14 = group.Key.cgstamt14,
                                                   invoicedetail = group.Select(row => new
                                                   {
                                                       productcode = row["invoicedetail_productcode"],
                                                       totalquantity = row["invoicedetail_totalquantity"],
                                                       freequantity = row["invoicedetail_freequantity"],
                                                       mrprate = row["invoicedetail_mrprate"],
                                                       sellrate = row["invoicedetail_sellrate"],
                                                       batchnumber = row["invoicedetail_batchnumber"],
                                                       batchexpirydate = row["invoicedetail_batchexpirydate"],
                                                       hsncode = row["invoicedetail_hsncode"],
                                                       productdiscountpercent = row["invoicedetail_productdiscountpercent"],
                                                       productdiscountamount = row["invoicedetail_productdiscountamount"],
                                                       sgstpercent = row["invoicedetail_sgstpercent"],
                                                       sgstamount = row["invoicedetail_sgstamount"],
                                                       cgstpercent = row["invoicedetail_cgstpercent"],
                                                       cgstamount = row["invoicedetail_cgstamount"],
                                                       igstpercent = row["invoicedetail_igstpercent"],
                                                       igstamount = row["invoicedetail_igstamount"],
                                                       totalproductamount = row["invoicedetail_totalproductamount"]
                                                   }).ToList()
                                               }).ToArray();

                    // With one group, trimming the brackets turns the indented one-element array
                    // into the bare object. Trim('[') removes only the leading bracket and
                    // Trim(']') only the trailing one, and the line breaks around the object are
                    // kept.
                    json = JsonConvert.SerializeObject(result, Formatting.Indented);
                    json = json.Trim('[').Trim(']');
                    lObj.mStrResponseInv = Invlib.PostRequest(apiUrl, json, "FILLRACKSQUICK");
                    // The body check is trimmed and case-insensitive, so "ok" or " OK " also count
                    // as accepted.
                    if (lObj.mStatusCodeInv == 200 && lObj.mStrResponseInv.Trim().ToUpper() == "OK")
                    {
                        // Marks the single bill so it is not selected again; a rejected bill stays
                        // unmarked and is retried on the next invoice run.
                        string updateQuery = "Update s1 set s1.syncMisc = isnull(s1.syncMisc,'')+'#WHAP' from Salepurchase1 s1 inner join " + tempTableBatch + " zz On s1.vno=zz.vno and s1.vtyp=zz.vtyp and s1.vdt=zz.vdt";
                        Invsqf.ExecuteQuery(updateQuery);
                        // The request contains the API token, so it is logged through HideApiKey;
                        // the same masking is used in the error log below.
                        Invlib.CreateErroLog("Invoices Response----------" + lObj.mStatusCodeInv.ToString() + System.Environment.NewLine + lObj.mStrResponseInv + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + HideApiKey(json)
                                            , "Last_InvoicesSync.txt");
                    }
                    else
                    {
                        Invlib.CreateErroLog("Invoices Response----------" + lObj.mStatusCodeInv.ToString() + System.Environment.NewLine + lObj.mStrResponseInv + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + HideApiKey(json)
                                            , "InvoicesResponseError.txt");
                    }

                    string deleteQuery = "DELETE s FROM " + tempTable + " s inner join " + tempTableBatch + " zz on s.vno=zz.vno and s.vtyp=zz.vtyp and s.vdt=zz.vdt";
                    Invsqf.ExecuteQuery(deleteQuery);
                }
            }
            catch (Exception ex)
            {
                Invlib.CreateErroLog("Invoices Error:-" + System.Environment.NewLine + ex.Message + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + HideApiKey(json) + System.Environment.NewLine + "----------Response---------- " + lObj.mStatusCodeInv.ToString() + System.Environment.NewLine + lObj.mStrResponseInv, "InvoicesError.txt");
            }
            finally
            {
                Invsqf.DropTable(tempTable);
                Invsqf.DropTable(tempTableBatch);
            }
        }
        /// <summary>
        /// Reports tracking steps of purchase orders made from downloaded orders (OrdType
        /// 'WHATSAPP' with a customer order number). It joins PorderCount and PorderCountUpd to
        /// BillTrackDet through the purchase voucher and uses the BillTrackMst name as the status
        /// text. An accepted post sets synctag 'Y' on the matching BillTrackDet rows, so each
        /// tracking step is reported once. Without gInvoiceTracking it returns at once, and finally
        /// still drops the tables.
        /// </summary>
        private void SyncWhatsAppPOStatus()
        {
            string json = "";
            string tempTable = "zzTempTablePOStatus";
            string tempTableBatch = "zzTempTablePOStatusBatch";            
            string apiUrl = lObj.gFillRacksWhatsAppUrl + "/purchaseorders/update";
            try
            {
                sqf.DropTable(tempTable);
                if (lObj.gInvoiceTracking == true)
                {
                    // UNION merges rows found in both PorderCount and PorderCountUpd, so an order
                    // present in both is listed once per tracking step.
                    string sqlCreateTemp = "select distinct po.CustOrdNo as purchaseorder_ordernumber,po.purVno as vno,po.PurVtype as vtype,po.PurVdt as PO_date" +
                            ",b.srl as srl,isnull(b.status,'') as status,bt.name as purchaseorder_status,'1' as purchaseorder_erpreceived  into " + tempTable +
                        " from (select * from pordercount with(nolock)  union select * from pordercountupd with(nolock) ) as po inner join BillTrackDet b with(nolock) on b.Vno = po.PurVno " +
                        " and b.Vdt = po.PurVdt and b.Vtype = po.PurVtype  inner join BillTrackMst bt with(nolock) on bt.srl = b.srl  where isnull(b.synctag,'') <> 'Y' and ISNULL(po.CustOrdNo,'') <>'' and po.OrdType ='WHATSAPP' and po.odt > '01-nov-24' ";
                    sqf.ExecuteQuery(sqlCreateTemp);
                }
                else {
                    return;
                }
                while (true)
                {
                    sqf.DropTable(tempTableBatch);
                    // Copies up to 500 rows into the batch table; the synctag update and the
                    // delete below match on it.
                    sqf.ExecuteQuery($"Select TOP 500 * into {tempTableBatch} from {tempTable} with(nolock)");
                    string sqlGetBatch = "select purchaseorder_ordernumber,purchaseorder_status,purchaseorder_erpreceived from " + tempTable + " with(nolock) ";
                    DataTable batchDataTable = sqf.ExecuteDataTable(sqlGetBatch);
                    int rowsInBatch = batchDataTable.Rows.Count;
                    if (rowsInBatch == 0)
                    {
                        break;
                    }

                    json = JsonConvert.SerializeObject(batchDataTable, Formatting.Indented);
                    
                    lObj.mStrResponse = lib.PostRequest(apiUrl, json, lObj.gFillRacksUserType);
                    if (lObj.mStatusCode == 200 && JsonConvert.DeserializeObject<FillTrackAPIResponse>(lObj.mStrResponse).code == 200)
                    {
                        if (lObj.gInvoiceTracking == true)
                        {
                            // Marks tracking rows by date, voucher number, step (srl) and status.
                            // A step whose status changes later no longer matches its old mark and
                            // can be selected again.
                            string updquery = "Update b set b.synctag = 'Y' from Billtrackdet b with(nolock)  inner join  " + tempTableBatch + " z with(nolock) on b.vdt = z.PO_date and b.vno = z.vno and b.srl = z.Srl and b.status = z.status ";
                            sqf.ExecuteQuery(updquery);
                        }
                        else { }
                        
                        lib.CreateErroLog("POStatus Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json
                                            , "Last_POStatusSync.txt");
                    }
                    else
                    {
                        lib.CreateErroLog("POStatus Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json
                                            , "POStatusResponseError.txt");
                    }

                    // Removes the batch rows after either outcome, using the same voucher, type,
                    // date, step and status keys.
                    string deleteQuery = "DELETE z FROM " + tempTable + " z inner join " + tempTableBatch + " zz with(nolock) on z.vno= zz.vno and z.vtype= zz.vtype and z.PO_date = zz.PO_date and zz.srl = z.Srl and zz.status = z.status" ;
                    sqf.ExecuteQuery(deleteQuery);
                }
            }
            catch (Exception ex)
            {
                lib.CreateErroLog("POStatus Error:-" + System.Environment.NewLine + ex.Message + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json + System.Environment.NewLine + "----------Response---------- " + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse, "POStatusError.txt");
            }
            finally
            {
                sqf.DropTable(tempTable);
                sqf.DropTable(tempTableBatch);
            }
        }
        /// <summary>
        /// Announces finalised dispatches as deliveries that are out for delivery. It picks
        /// DispatchStmt rows with Finalised 'Y' and an empty syncMark whose SMan is a master row of
        /// type '#DM' and whose account is a customer, and posts them in batches of 500. An
        /// accepted batch sets syncMark '#' so each dispatch is sent once. Without gInvoiceTracking
        /// the method returns at once.
        /// </summary>
        private void SyncWhatsAppCreateDelivery()
        {
            string json = "";
            string tempTable = "zzTempTableCreateDelivery";
            string tempTableBatch = "zzTempTableCreateDeliveryBatch";
            string apiUrl = lObj.gFillRacksWhatsAppUrl + "/deliveries";
            try
            {
                sqf.DropTable(tempTable);
                if (lObj.gInvoiceTracking == true)
                {
                    // Only non-zero SMan values that match a '#DM' master row qualify, which is
                    // where delivery_ridername and delivery_ridercode come from.
                    string sqlCreateTemp = "select d.TagNo as delivery_number,'" + lObj.gRegcode + "' as delivery_firmcode, a.altercode as delivery_buyercode,a.name as delivery_buyername, "
                                         + " a.mobile as delivery_contactnumber, d.vno as delivery_invoicebarcode, 'Out for Delivery' as delivery_status, a.sman as delivery_salesmancode "
                                         + ",d.tagdt as delivery_dispatchdate,m.name as delivery_ridername, "
                                         + " m.code as delivery_ridercode, d.DeliveryRemarks as delivery_note  into " + tempTable
                                         + " from DispatchStmt d with(nolock) inner join master m with(nolock) on m.code = d.SMan and m.masterType ='#DM' and d.sman<>0 "
                                         + " inner join acm a with(nolock) on a.code  = d.acno and a.slcd ='CL' "
                                         + " where d.Finalised = 'Y' and isnull(d.syncMark,'') = ''";

                    sqf.ExecuteQuery(sqlCreateTemp);
                }
                else { return; }
                while (true)
                {
                    sqf.DropTable(tempTableBatch);
                    sqf.ExecuteQuery($"Select TOP 500 * into {tempTableBatch} from {tempTable} with(nolock)");
                    // The payload is read from the batch table, so each post carries at most 500
                    // rows.
                    string sqlGetBatch = "select * from " + tempTableBatch + " with(nolock) ";
                    DataTable batchDataTable = sqf.ExecuteDataTable(sqlGetBatch);
                    int rowsInBatch = batchDataTable.Rows.Count;
                    if (rowsInBatch == 0)
                    {
                        break;
                    }
                    
                    json = JsonConvert.SerializeObject(batchDataTable, Formatting.Indented);

                    lObj.mStrResponse = lib.PostRequest(apiUrl, json, lObj.gFillRacksUserType);
                    if (lObj.mStatusCode == 200 && JsonConvert.DeserializeObject<FillTrackAPIResponse>(lObj.mStrResponse).code == 200)
                    {
                        // The work table's buyer code is acm.altercode, so it is matched through
                        // the buyer's account (d.acno).
                        string updquery = "Update d set d.syncMark = '#' from DispatchStmt d with(nolock)  inner join  " + tempTableBatch + " z with(nolock) on d.tagno = z.delivery_number and d.vno = z.delivery_invoicebarcode inner join acm a with(nolock) on a.code = d.acno and a.altercode = z.delivery_buyercode ";
                        sqf.ExecuteQuery(updquery);
                        lib.CreateErroLog("CreateDelivery Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json
                                            , "Last_CreateDeliverySync.txt");
                    }
                    else
                    {
                        lib.CreateErroLog("CreateDelivery Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json
                                            , "CreateDeliveryResponseError.txt");
                    }

                    // Removes the batch after either outcome, keyed on tag, buyer code and invoice
                    // number; rejected rows keep an empty syncMark and return on the next run.
                    string deleteQuery = "DELETE z FROM " + tempTable + " z inner join " + tempTableBatch + " zz with(nolock) on zz.delivery_number = z.delivery_number and zz.delivery_buyercode = z.delivery_buyercode and zz.delivery_invoicebarcode = z.delivery_invoicebarcode";
                    sqf.ExecuteQuery(deleteQuery);
                }
            }
            catch (Exception ex)
            {
                lib.CreateErroLog("CreateDelivery Error:-" + System.Environment.NewLine + ex.Message + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json + System.Environment.NewLine + "----------Response---------- " + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse, "CreateDeliveryError.txt");
            }
            finally
            {
                sqf.DropTable(tempTable);
                sqf.DropTable(tempTableBatch);
            }
        }
        /// <summary>
        /// Sends bill-tracking steps of sale bills (trntype 'SB', status not 'C') to
        /// /deliveries/update, using the GSTVno as the delivery number and the BillTrackMst name as
        /// the status. Like the order-status sync, it marks BillTrackDet synctag 'Y' on acceptance
        /// and returns at once when gInvoiceTracking is off.
        /// </summary>
        private void SyncWhatsAppDeliveryStatus()
        {
            string json = "";
            string tempTable = "zzTempTableDeliveryStatus";
            string tempTableBatch = "zzTempTableDeliveryStatusBatch";
            string apiUrl = lObj.gFillRacksWhatsAppUrl + "/deliveries/update";
            try
            {
                sqf.DropTable(tempTable);
                if (lObj.gInvoiceTracking == true)
                {
                    // Only tracking rows whose synctag is not 'Y' and bills after a fixed cut-off
                    // date are selected.
                    string sqlCreateTemp = "select distinct s1.GSTVno as delivery_number,s1.vno as vno, s1.vtyp as vtype, s1.vdt as delivery_date, b.srl as srl,isnull(b.status,'') as status, bt.name as delivery_status "
                                         + " into " + tempTable + " from Salepurchase1 as s1 with(nolock) "
                                         + " inner join BillTrackDet b with(nolock) on b.Vno = s1.Vno and b.Vdt = s1.Vdt and b.Vtype = s1.Vtyp "
                                         + " inner join BillTrackMst bt with(nolock) on bt.srl = b.srl "
                                         + " where s1.trntype ='SB' and isnull(s1.Status,'') <> 'C' and isnull(b.synctag,'') <> 'Y' and s1.vdt > '01-nov-24' ";

                    sqf.ExecuteQuery(sqlCreateTemp);
                }
                else
                {
                    return;
                }
                while (true)
                {
                    sqf.DropTable(tempTableBatch);
                    sqf.ExecuteQuery($"Select TOP 500 * into {tempTableBatch} from {tempTable} with(nolock)");
                    string sqlGetBatch = "select delivery_number,delivery_date,delivery_status from " + tempTable + " with(nolock) ";
                    DataTable batchDataTable = sqf.ExecuteDataTable(sqlGetBatch);
                    int rowsInBatch = batchDataTable.Rows.Count;
                    if (rowsInBatch == 0)
                    {
                        break;
                    }

                    json = JsonConvert.SerializeObject(batchDataTable, Formatting.Indented);

                    lObj.mStrResponse = lib.PostRequest(apiUrl, json, lObj.gFillRacksUserType);
                    if (lObj.mStatusCode == 200 && JsonConvert.DeserializeObject<FillTrackAPIResponse>(lObj.mStrResponse).code == 200)
                    {
                        if (lObj.gInvoiceTracking == true)
                        {
                            // Marks tracking rows by bill date, number, step and status, matching
                            // the keys kept in the work table.
                            string updquery = "Update b set b.synctag = 'Y' from Billtrackdet b with(nolock)  inner join  " + tempTableBatch + " z with(nolock) on b.vdt = z.delivery_date and b.vno = z.vno and b.srl = z.Srl and b.status = z.status ";
                            sqf.ExecuteQuery(updquery);
                        }
                        else { }
                        lib.CreateErroLog("DeliveryStatus Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json,"Last_DeliveryStatusSync.txt");
                    }
                    else
                    {
                        lib.CreateErroLog("DeliveryStatus Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json,"DeliveryStatusResponseError.txt");
                    }

                    // Removes the batch rows after either outcome, keyed like the mark update.
                    string deleteQuery = "DELETE z FROM " + tempTable + " z inner join " + tempTableBatch + " zz with(nolock) on z.vno= zz.vno and z.vtype= zz.vtype and z.delivery_date = zz.delivery_date and zz.srl = z.Srl and zz.status = z.status";
                    sqf.ExecuteQuery(deleteQuery);
                }
            }
            catch (Exception ex)
            {
                lib.CreateErroLog("DeliveryStatus Error:-" + System.Environment.NewLine + ex.Message + System.Environment.NewLine + "----------Request---------- " + System.Environment.NewLine + json + System.Environment.NewLine + "----------Response---------- " + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse, "DeliveryStatusError.txt");
            }
            finally
            {
                sqf.DropTable(tempTable);
                sqf.DropTable(tempTableBatch);
            }
        }
        /// <summary>
        /// Sends a GET to /heartbeat and overwrites Last_WhatsAppHeartbeat.txt with the status and
        /// reply whatever they are; nothing else depends on the result.
        /// </summary>
        private void SyncWhatsAppHeartbeat()
        {
            string apiUrl = lObj.gFillRacksWhatsAppUrl + "/heartbeat";

            try
            {

                lObj.mStrResponse = lib.GetRequest(apiUrl);
                lib.CreateErroLog("Heartbeat Response----------" + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse, "Last_WhatsAppHeartbeat.txt");
           
            }
            catch (Exception ex)
            {
                lib.CreateErroLog("Heartbeat Error:-" + System.Environment.NewLine + ex.Message + System.Environment.NewLine + "----------Response---------- " + lObj.mStatusCode.ToString() + System.Environment.NewLine + lObj.mStrResponse, "Last_WhatsAppHeartbeatError.txt");
            }
            finally
            {
               
            }

        }
        /// <summary>
        /// Refreshes the itemextra Sync* price and scheme columns for items whose clqty differs
        /// from ItemAPISync.&lt;lQtyField&gt; or whose sync value is NULL. All updates share one
        /// transaction on lObj.con, so either all of them apply or, on an exception, all are rolled
        /// back. lQtyField is placed into the SQL as a column name, so it must be a real
        /// ItemAPISync column; the product sync passes "QtyWHAPP".
        /// </summary>
        private void UpdateScminItemExtra(string lQtyField)
        {
            SqlTransaction trans = null;
            try
            {
                // Reconnects when lObj.con is closed, because BeginTransaction needs an open
                // connection.
                if (lObj.con.State == ConnectionState.Closed) sqf.Connect();
                trans = lObj.con.BeginTransaction();

                // Without ScmFromItMst = 'Y', prices and schemes come from fifo batch rows that
                // are not held ('H'), not ScmWR 'L', and have a non-zero balance.
                if (lObj.gScmFromItMst != "Y")
                {
                    // Batches whose free quantity (BQty minus HoldQty) is at least scm1 + scm2 can
                    // honour their scheme, so both prices and all scheme columns are copied from
                    // them.
                    sqf.ExecuteQuery("update ie set ie.SyncAscm1 = isnull(r.ascm1,0),ie.SyncAscm2  = isnull(r.ascm2,0),ie.SyncBscm1=isnull(r.bscm1,0),ie.SyncBscm2=isnull(r.bscm2,0), "
                                    + " ie.SyncSScm1 = isnull(r.scm1,0),ie.SyncSScm2 = isnull(r.scm2,0),ie.SyncMrp = isnull(r.MRP,0),ie.SyncSrate = isnull(r.Srate,0),ie.SyncScmPer=isnull(r.Scmper,0),ie.SyncCost = isnull(r.Cost,0),ie.SyncCostWFQ = isnull(r.CostWFQ,0),ie.SyncPRate = isnull(r.Prate,0),ie.SyncPScm1 = isnull(r.PScm1,0),ie.SyncPScm2 = isnull(r.PScm2,0) "
                                    + "from itemExtra ie join (select f.ascm1,  f.ascm2,f.bscm1,f.bscm2,f.scm1,f.scm2,f.ScmOnQP,f.pscm1,f.pscm2,f.itemc,f.srate,f.mrp,f.scmper "
                                    + " ,f.Cost,f.CostWFQ,f.Prate, ROW_NUMBER() over (PARtitION BY  f.itemc Order by f.itemc ,f.psrlno) rownumber from fifo f with(nolock) 	"
                                    + " where f.BQty <> 0 and (f.BQty-f.HoldQty) >= (isnull(f.scm1,0)+isnull(f.scm2,0)) and isnull(f.hold,'') <> 'H' and "
                                    + " isnull(f.ScmWR,'') <> 'L'  group by itemc,f.ascm1,   f.ascm2,f.bscm1,f.bscm2,f.scm1,f.scm2,f.ScmOnQP,f.pscm1,f.pscm2,f.itemc,f.srate,f.mrp "
                                    + " ,f.psrlno,f.Scmper,f.cost,f.CostWFQ,f.Prate,f.PScm1,f.PScm2) r "
                                    + " on r.itemc = ie.itemc " +
                                     " inner join item i with(nolock) on i.code = ie.itemc " +
                                      " inner join ItemAPISync it with(nolock) on i.code = it.itemc " +
                                     " where (i.clqty <> it." + lQtyField + " or it." + lQtyField + " is null)", ref trans);
                    // Batches whose free quantity is below the scheme total copy only prices and
                    // costs, so the scheme values from the update above are left as they are.
                    sqf.ExecuteQuery("update ie set ie.SyncMrp = isnull(r.MRP,0),ie.SyncSrate = isnull(r.Srate,0),ie.SyncCost = isnull(r.Cost,0),ie.SyncCostWFQ = isnull(r.CostWFQ,0), "
                                     + " ie.SyncPRate = isnull(r.Prate,0) from itemExtra ie join (select  f.itemc,f.srate,f.mrp,f.Cost,f.CostWFQ,f.Prate, "
                                     + "ROW_NUMBER() over (PARtitION BY  f.itemc Order by f.itemc ,f.psrlno) rownumber from fifo f with(nolock) "
                                     + " where f.BQty <> 0 and (f.BQty-f.HoldQty) < (isnull(f.scm1,0)+isnull(f.scm2,0)) and isnull(f.hold,'') <> 'H' and "
                                     + " isnull(f.ScmWR,'') <> 'L'  group by  f.itemc,f.srate,f.mrp ,f.psrlno,f.Cost,f.CostWFQ,f.Prate) r "
                                     + " on r.itemc = ie.itemc " +
                                     " inner join item i with(nolock) on i.code = ie.itemc " +
                                      " inner join ItemAPISync it with(nolock) on i.code = it.itemc " +
                                     " where (i.clqty <> it." + lQtyField + " or it." + lQtyField + " is null)", ref trans);
                    // Runs after the copies above so that it wins: items whose earliest eligible
                    // batch has a periodic scheme outside its ScmFrom..ScmTo window get every
                    // scheme column reset to 0.
                    sqf.ExecuteQuery("update ie set ie.Syncascm1 = 0,ie.Syncascm2 =0,ie.Syncbscm1=0,ie.Syncbscm2 =0, ie.Syncsscm1=0,ie.Syncsscm2=0,ie.SyncPScm1=0,ie.SyncPScm2=0  "
                                    + "from itemextra ie join  (select f.itemc,ROW_NUMBER() over (Order by f.itemc) rownumber from fifo f with(nolock) where f.psrlno in "
                                    + " (select min(psrlno) from fifo f1 with(nolock) where f1.bqty <> 0 and isnull(f1.hold,'') <> 'H' and isnull(f1.ScmWR,'') <> 'L' "
                                    + " and f1.Periodicscm = 'Y' and (f1.ScmFrom > getdate() or f1.ScmTo < getdate())  group by itemc)) r "
                                    + " on r.itemc = ie.itemc " +
                                     " inner join item i with(nolock) on i.code = ie.itemc " +
                                      " inner join ItemAPISync it with(nolock) on i.code = it.itemc " +
                                     " where (i.clqty <> it." + lQtyField + " or it." + lQtyField + " is null) ", ref trans);
                }
                else
                {
                    // With ScmFromItMst = 'Y', only prices and scheme percent come from fifo. The
                    // left join lets items without an ItemAPISync row count as changed.
                    sqf.ExecuteQuery("update ie set ie.SyncMrp = isnull(r.MRP,0),ie.SyncSrate = isnull(r.Srate,0),ie.SyncScmPer=isnull(r.Scmper,0) "
                                    + " from itemExtra ie join (select  f.itemc,f.srate,f.mrp,f.scmper, ROW_NUMBER() over (PARtitION BY  f.itemc Order by f.itemc ,f.psrlno) rownumber "
                                    + " from fifo f with(nolock) where f.BQty <> 0 and (f.BQty-f.HoldQty) >= (isnull(f.scm1,0)+isnull(f.scm2,0)) and isnull(f.hold,'') <> 'H' and "
                                    + " isnull(f.ScmWR,'') <> 'L'  group by f.itemc,f.srate,f.mrp ,f.psrlno,f.scmper) r "
                                    + " on r.itemc = ie.itemc " + 
                                     " inner join item i with(nolock) on i.code = ie.itemc " +
                                      " left join ItemAPISync it with(nolock) on i.code = it.itemc " +
                                     " where (i.clqty <> it." + lQtyField + " or it." + lQtyField + " is null)", ref trans);
                    // Sale scheme quantities are taken from the item master's Sscm1 and Sscm2
                    // instead of fifo.
                    sqf.ExecuteQuery("update ie set ie.SyncSScm1 = isnull(i.Sscm1,0),ie.SyncSScm2 = isnull(i.Sscm2,0) "
                                    + " from itemextra ie  " +
                                     " inner join item i with(nolock) on i.code = ie.itemc " +
                                      " left join ItemAPISync it with(nolock) on i.code = it.itemc " +
                                     " where (i.clqty <> it." + lQtyField + " or it." + lQtyField + " is null)", ref trans);
                }
                // Builds SyncScm as a comma list: scheme percent if set, otherwise "sscm1+sscm2",
                // then the A and B schemes, then a half scheme when HSCM is 'Y' and a quarter
                // scheme when QSCM is 'Y'. With gScmDec, when half of the free quantity is
                // fractional it is taken off the rounded-up paid part; for decimal values 10 and 3
                // the half pair becomes 3.5 and 1.5.
                if (lObj.gScmDec == true)
                {
                    sqf.ExecuteQuery("update ie set ie.SyncScm = case when isnull(ie.SyncScmPer,0)<>0 then convert(nvarchar,isnull(ie.SyncScmPer,0)) else case when ie.Syncsscm1<>0 " +
                                    " then convert(nvarchar,ie.Syncsscm1) + '+' + convert(nvarchar,ie.Syncsscm2) else null End end +  " +
                                    " + case when ie.SyncAScm1<>0 then ',' + convert(nvarchar,ie.SyncAScm1) + '+' + convert(nvarchar,ie.SyncAScm2) else '' End " +
                                    " + case when ie.SyncbScm1<>0 then ',' + convert(nvarchar,ie.SyncbScm1) + '+' + convert(nvarchar,ie.SyncbScm2) else '' End " +
                                    " + case when (ie.Syncsscm1 > 0 and ie.Syncsscm2 > 0 and i.HSCM='Y') then ',' else '' end + case when (ie.Syncsscm1 > 0 and " +
                                    " ie.Syncsscm2 > 0 and i.HSCM='Y') then convert(nvarchar,CEILING(ie.SyncSscm1/2) - case when CEILING(ie.Syncsscm2 / 2) <> ie.Syncsscm2 / 2 then ie.Syncsscm2 / 2 else 0 end) + '+' + convert(nvarchar,ie.Syncsscm2 / 2) else '' end " +
                                    " + case when (ie.Syncsscm1 > 0 and ie.Syncsscm2 > 0 and i.QSCM='Y') then ',' else '' end + case when (ie.Syncsscm1 > 0 and " +
                                    " ie.Syncsscm2 > 0 and i.qscm='Y') then convert(nvarchar,CEILING(ie.SyncSscm1/4) - case when CEILING(ie.Syncsscm2 / 4) <> ie.Syncsscm2 / 4 then ie.Syncsscm2 / 4 else 0 end) + '+' + convert(nvarchar,ie.Syncsscm2 / 4) else '' end " +
                                    " from itemextra ie inner join item i on ie.itemc = i.code " +
                                    " left join ItemAPISync it with(nolock) on i.code = it.itemc " +
                                    " where (i.clqty <> it." + lQtyField + " or it." + lQtyField + " is null) ", ref trans);
                }
                else
                {
                    // Without gScmDec the half scheme is simply CEILING(sscm1/2) with sscm2/2, so
                    // values 10 and 2 give the halves 5 and 1; the quarter scheme divides by 4 the
                    // same way.
                    sqf.ExecuteQuery("update ie set ie.SyncScm = case when isnull(ie.SyncScmPer,0)<>0 then convert(nvarchar,isnull(ie.SyncScmPer,0)) else case when ie.Syncsscm1<>0 " +
                                    " then convert(nvarchar,ie.Syncsscm1) + '+' + convert(nvarchar,ie.Syncsscm2) else null End end +  " +
                                    " + case when ie.SyncAScm1<>0 then ',' + convert(nvarchar,ie.SyncAScm1) + '+' + convert(nvarchar,ie.SyncAScm2) else '' End " +
                                    " + case when ie.SyncbScm1<>0 then ',' + convert(nvarchar,ie.SyncbScm1) + '+' + convert(nvarchar,ie.SyncbScm2) else '' End " +
                                    " + case when (ie.Syncsscm1 > 0 and ie.Syncsscm2 > 0 and i.HSCM='Y') then ',' else '' end + case when (ie.Syncsscm1 > 0 and " +
                                    " ie.Syncsscm2 > 0 and i.HSCM='Y') then convert(nvarchar,CEILING(ie.SyncSscm1/2)) + '+' + convert(nvarchar,ie.Syncsscm2 / 2) else '' end " +
                                    " + case when (ie.Syncsscm1 > 0 and ie.Syncsscm2 > 0 and i.QSCM='Y') then ',' else '' end + case when (ie.Syncsscm1 > 0 and " +
                                    " ie.Syncsscm2 > 0 and i.qscm='Y') then convert(nvarchar,CEILING(ie.SyncSscm1/4)) + '+' + convert(nvarchar,ie.Syncsscm2 / 4) else '' end " +
                                    " from itemextra ie inner join item i on ie.itemc = i.code " +
                                    " left join ItemAPISync it with(nolock) on i.code = it.itemc " +
                                    " where (i.clqty <> it." + lQtyField + " or it." + lQtyField + " is null) ", ref trans);
                }
                // Commits all refreshes together; the product step then builds its work table from
                // the updated values.
                trans.Commit();
            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex);
                if (trans != null)
                {
                    // Rolls back only when the transaction was opened, since a failure in Connect
                    // or BeginTransaction leaves trans null.
                    trans.Rollback();
                }
            }

        }
        /// <summary>
        /// Creates the two order staging tables only when they do not exist. Existing tables are
        /// never altered, so changing a column here affects new databases only. Errors are written
        /// to ErrorCreateDbTable.txt and start-up continues.
        /// </summary>
        private void CreateWhatsAppTable()
        {
            try
            {
                string sqlcmd = "IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[whatsAppOrderCount]') AND type in (N'U')) " +
                                " BEGIN " +
                                " CREATE TABLE [dbo].[whatsAppOrderCount]( " +
                                " [Serial] [int] IDENTITY(1,1) NOT NULL, " +
                                " [purchaseorder_number] [nvarchar](30) NULL, " +
                                " [purchaseorder_buyercode] [nvarchar](100) NULL, " +
                                " [purchaseorder_salesmancode] [nvarchar](30) NULL, " +
                                " [purchaseorder_amount] [decimal](18, 2) NULL, " +
                                " [purchaseorder_gstamount] [decimal](18, 2) NULL, " +
                                " [purchaseorder_date] [datetime] NULL, " +
                                " [Mark] [nvarchar](1) NULL, " +
                                " [purchaseorder_sellernote] [nvarchar](255) NULL " +
                                " ) ON [PRIMARY] END ";
                sqf.ExecuteQuery(sqlcmd);

                string sqlcmd1 = "IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[whatsAppOrder]') AND type in (N'U')) " +
                                " BEGIN " +
                                " CREATE TABLE [dbo].[whatsAppOrder]( " +
                                " [Serial] [int] IDENTITY(1,1) NOT NULL, " +
                                " [purchaseorder_number] [nvarchar](30) NULL, " +
                                " [purchaseorder_buyercode] [nvarchar](100) NULL, " +
                                " [purchaseorder_productcode] [nvarchar](30) NULL, " +
                                " [purchaseorder_quantity] [decimal](18, 2) NULL, " +
                                " [purchaseorder_freequantity] [decimal](18, 2) NULL, " +
                                " [purchaseorder_mrprate] [decimal](18, 2) NULL, " +
                                " [purchaseorder_sellrate] [decimal](18, 2) NULL, " +
                                " [purchaseorder_date] [datetime] NULL, " +
                                " [purchaseorder_scheme] [nvarchar](30) NULL, " +
                                " [purchaseorder_sellernote] [nvarchar](255) NULL " +
                                " ) ON [PRIMARY] END ";
                sqf.ExecuteQuery(sqlcmd1);
            }
            catch (Exception ex)
            {
                lib.CreateErroLog(ex.Message, "ErrorCreateDbTable.txt");
            }
        }
        /// <summary>
        /// Makes a value safe to place inside a quoted SQL literal by doubling each single quote,
        /// so it's becomes it''s. A null object gives an empty string.
        /// </summary>
        private static string SqlText(object value)
        {
            return value == null ? "" : value.ToString().Replace("'", "''");
        }
        /// <summary>
        /// Masks the invoice API token in text that is about to be logged: every occurrence of
        /// gWhatsAppToken becomes "****". Empty text or an empty token returns the text unchanged,
        /// which also avoids string.Replace throwing on an empty search value.
        /// </summary>
        private static string HideApiKey(string text)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(lObj.gWhatsAppToken))
            {
                return text;
            }
            return text.Replace(lObj.gWhatsAppToken, "****");
        }
    }
}
