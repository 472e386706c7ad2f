/*
 * Polls a POP3 or IMAP mailbox on a background thread and turns incoming mails into files for
 * later cascade import. Initialize must run first: it needs both callbacks, loads the language
 * strings that mark reply mails, checks that the cascade folder exists and reads the loose user
 * names from the database. Start launches Run. Each cycle, Run re-reads the INI flags, opens an
 * ODBC connection, loads the receive settings and connects the chosen client. It then hands every
 * message to ProcessMessage, which classifies it through ParseHeader and either saves attachments,
 * saves a reply body or archives it as invalid. Settings live in static fields, so every instance
 * and every step shares them; Stop cancels the shared token and Join waits for the thread.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mime;
using System.Text.RegularExpressions;
using System.Threading;

using IniParser;
using IniParser.Model;

using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MailKit.Net.Pop3;
using MimeKit;


/// <summary>
/// All mailbox settings, language strings and folder paths below are static, so a second instance
/// reads and overwrites the same values as the first.
/// </summary>
public class ReceiveThread
{

    /// <summary>
    /// Shared by every instance. Stop cancels it and nothing here replaces it, so once it is
    /// cancelled, any Run loop started afterwards exits before its first mail check.
    /// </summary>
    private static System.Threading.CancellationTokenSource cts = new CancellationTokenSource();

    /// <summary>
    /// Called as (type, message, log file name). A null file name targets the general log and
    /// c_sLogFile targets the receiver log. Initialize returns false without logging when this is
    /// unset.
    /// </summary>
    public Action<string, string, string> LogCallback { set; get; }
    /// <summary>
    /// Receives the protocol log file name just before a new protocol logger is created on that
    /// file.
    /// </summary>
    public Action<string> ArchiveLogCallback { set; get; }

    /// <summary>
    /// Set by GetMailReceiveParams: a protocol value of "imap" selects IMAP, and any other value
    /// falls back to POP3.
    /// </summary>
    private static eMailProtocol        m_eProtocol         = eMailProtocol.POP3;
    private static string               m_sRcvServer        = String.Empty;
    private static string               m_sRcvUser          = String.Empty;
    /// <summary>
    /// Filled by GetMailReceiveParams by turning the stored hex text into bytes with FromHex and
    /// reading them as ASCII; a NULL column gives an empty password.
    /// </summary>
    private static string               m_sRcvPass          = String.Empty;
    /// <summary>
    /// Compared case-insensitively against none, ssltls, starttls and msoauth; any other value
    /// leaves the socket option at SecureSocketOptions.Auto.
    /// </summary>
    private static string               m_sRcvSecurity      = String.Empty;
    private static int                  m_iRcvPort          = 0;
    /// <summary>
    /// Seconds; the connect methods multiply it by 1000, so 30 becomes a 30000 ms client timeout.
    /// </summary>
    private static int                  m_iRcvTimeout       = 30;
    /// <summary>
    /// Minutes between mail checks; Run compares it with the stopwatch in milliseconds, so 5 means
    /// 5 * 1000 * 60 = 300000 ms.
    /// </summary>
    private static int                  m_iRcvInterval      = 5;
    private static string               m_sLangFile         = String.Empty;
    /// <summary>
    /// These four strings come from the language file. ParseHeader treats a text containing any of
    /// the first three as a reply mail, and SaveReplyMail uses the submitter label to locate the
    /// submitter inside the body. Initialize fails when any of them is empty.
    /// </summary>
    private static string               m_MST_SnmpPrinterError      = String.Empty;
    private static string               m_MST_MarkerReportSubject   = String.Empty;
    private static string               m_MST_MMEvent               = String.Empty;
    private static string               m_MST_SnmpSubmitter         = String.Empty;
    /// <summary>
    /// Names accepted as submitter or device manager without a database lookup, but only while both
    /// of them are non-empty.
    /// </summary>
    private static string               m_sLooseSubmitter   = String.Empty;
    private static string               m_sLooseManager     = String.Empty;
    /// <summary>
    /// User id read from the Defaults section; the validation queries exclude it, so that account
    /// never counts as a valid submitter or manager.
    /// </summary>
    private static uint                 m_nDefaultUserId    = 0;
    /// <summary>
    /// Read again on every isIniKeyActive and IsQueuedCascade call, so edits to the file take
    /// effect on the next mail cycle without a restart.
    /// </summary>
    public string                       IniFile             { set; get; } = "";
    /// <summary>
    /// File names are appended directly to this value, so it must end with a directory separator.
    /// </summary>
    public string                       LogsFolder          { set; get; } = "";
    public string                       OdbcSource          { set; get; } = "";
    public string                       OdbcDbms            { set; get; } = "";
    public string                       OdbcUser            { set; get; } = "";
    public string                       OdbcPass            { set; get; } = "";
    /// <summary>
    /// ParseHeader starts the subject text at the first occurrence of this value.
    /// </summary>
    public string                       ProductFriendly     { set; get; } = "";
    /// <summary>
    /// Built by Initialize as AppDataPath + "cascade" + separator, so AppDataPath must end with a
    /// separator; the "in", "inqueue" and "in/error" subfolders are appended to it.
    /// </summary>
    private static string               m_sCascadeFolder    = String.Empty;
    /// <summary>
    /// Refreshed at the start of every cycle; it makes ProcessMessage write into "inqueue" instead
    /// of "in".
    /// </summary>
    private static bool                 m_bIsQueuedCascade  = false;
    /// <summary>
    /// Refreshed every cycle; when it is false, unrecognized mails stay on the server and are tried
    /// again on every later check.
    /// </summary>
    private static bool                 m_bDeleteBadMails   = false;
    /// <summary>
    /// Either of these turns on protocol logging even when the INI key is off.
    /// </summary>
    public bool                         POP3Log             { set; get; }
    public bool                         IMAPLog             { set; get; }
    public bool                         Debug               { set; get; }
    /// <summary>
    /// Supplies the OAuth2 SASL mechanism for the receive user when the security setting is
    /// msoauth.
    /// </summary>
    public oauthEntraId                 EntraId             { set; get; }
    public string                       AppDataPath         { set; get; } = String.Empty;

    /// <summary>
    /// Holds the thread of the most recent Start, which is the one Join waits for.
    /// </summary>
    private static System.Threading.Thread   myThread;

    /// <summary>
    /// Passed as the log file argument so that receiver messages go to their own log; the two
    /// protocol log names are handed to ArchiveLogCallback before each session.
    /// </summary>
    private const   string  c_sLogFile      = "quanevik_RECEIVER.log";
    private const   string  c_sPop3Logname  = "quanevik_POP3.log";
    private const   string  c_sImapLogname  = "quanevik_IMAP.log";

    /// <summary>
    /// Type words that follow the dash in a subject or file name, compared case-insensitively.
    /// </summary>
    private const   string  LACCTYPE_PRTLIST    = "prtlist";
    private const   string  LACCTYPE_NOTE       = "note";
    private const   string  LACCTYPE_DEVICEIMPORT = "import";


    /// <summary>
    /// "dfm" marks names that carry a submitter and, written in brackets, also flags reply mails;
    /// CreateResultString uses "fsm" for names without a submitter.
    /// </summary>
    private const   string  m_sDfmPraefix       = "dfm";
    private const   string  m_sFsmPraefix       = "fsm";


            public ReceiveThread()
        {
        }

        /// <summary>
        /// Runs four checks in order, and each one runs only if the previous one succeeded:
        /// language file, language strings, cascade folder, database values. The result reports
        /// whether the thread can work; Start does not check it.
        /// </summary>
        public bool Initialize()
        {
            bool bSuccess = true;


            if (LogCallback == null || ArchiveLogCallback == null)
            {
                return false;
            }

            LogCallback("Inf", "Initializing receiver thread", null);
            var exeFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var langFolder = Path.Combine(exeFolder, "lang") + Path.DirectorySeparatorChar;
            // Picks the UI language, so "de" looks for accserver-de.lng; when that file is missing
            // it falls back to accserver-en.lng and switches lc to "en" so the right INI section
            // is read.
            string lc = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            m_sLangFile = langFolder + "accserver-" + lc + ".lng";
            if (!File.Exists(m_sLangFile))
            {
                m_sLangFile = langFolder + "accserver-en.lng";
                lc = "en";
                if (!File.Exists(m_sLangFile))
                {
                    LogCallback("Err", "Server language file '" + m_sLangFile + "' missing", null);
                    bSuccess = false;
                }
            } else
            {
                LogCallback("Inf", "Using server language file " + m_sLangFile, null);
            }

            if (bSuccess) 
            { 
                // Reset so that only a complete read of all four strings can make the step
                // succeed.
                bSuccess = false;

                try
                {
                    // The language file is read as UTF-16, and its section name is the upper-case
                    // language code, for example [EN].
                    IniData LangIni = new FileIniDataParser().ReadFile(m_sLangFile, System.Text.Encoding.Unicode);
                    m_MST_SnmpPrinterError = LangIni[lc.ToUpper()]["Rpl_SnmpPrinterError"];
                    m_MST_MarkerReportSubject = LangIni[lc.ToUpper()]["Rpl_MarkerReportSubject"];
                    m_MST_MMEvent = LangIni[lc.ToUpper()]["Rpl_MMEvent"];
                    m_MST_SnmpSubmitter = LangIni[lc.ToUpper()]["Txt_SnmpSubmitter"];

                    bSuccess = !String.IsNullOrEmpty(m_MST_SnmpPrinterError) && !String.IsNullOrEmpty(m_MST_MarkerReportSubject)  && !String.IsNullOrEmpty(m_MST_MMEvent) && !String.IsNullOrEmpty(m_MST_SnmpSubmitter);
                    if (!bSuccess)
                    {
                        LogCallback("Err", "Server langage file '" + m_sLangFile + "' incomplete or corrupt", null);
                    }
                }
                catch (Exception e)
                {
                    LogCallback("Err", "Receiver.Initialize: " + e.Message, null);
                }
            }

            if (bSuccess) 
            { 
                m_sCascadeFolder = AppDataPath + "cascade" + Path.DirectorySeparatorChar;
                // The folder is only checked here and never created.
                bSuccess = Directory.Exists(m_sCascadeFolder);
                if (!bSuccess)
            {
                    LogCallback("Err", "Cascade folder missing: " + m_sCascadeFolder, null);
                }
                else
                {
                    LogCallback("Inf", "Using cascade folder " + m_sCascadeFolder, null);
                }
                } 
            if(bSuccess)
            {
                // DBConnect can assign the connection even when Open throws, so it is disposed
                // after the try whatever happened.
                OdbcConnection odbcConnection = null;
                bSuccess = false;
                try
                {
                    if (DBConnect(ref odbcConnection))
                    {
                        // Success also needs all three user-value queries to complete without an
                        // exception.
                        bSuccess = GetLooseUserNames(odbcConnection);
                        DBDisconnect(odbcConnection);
                    }
                }
                catch (System.Exception e)
                {
                    LogCallback("Err", "Receiver.Initialize: " + e.Message, null);
                }
                if (null != odbcConnection)
                {
                    odbcConnection.Dispose();
                }
            }
            LogCallback((bSuccess ? "Inf" : "Err"), "Receiver thread " + (bSuccess ? "initialized" : "initialization failed"), null);
            return bSuccess;
        }


        /// <summary>
        /// Sends the message to the receiver's own log file instead of the general log.
        /// </summary>
        private void Log(string sType, string sMessage)
        {
            LogCallback(sType, sMessage, c_sLogFile);
        }

        /// <summary>
        /// Each call creates a new foreground thread, so the process stays alive until Run returns
        /// after Stop.
        /// </summary>
        public void Start()
        {
            myThread = new Thread(Run);
            myThread.Start();
        }

        /// <summary>
        /// Only requests the stop; Run notices it within its 5-second sleep, and a mail cycle
        /// already running finishes first.
        /// </summary>
        public void Stop()
        {
            cts.Cancel();
        }

        public void Join()
        {
            if (myThread != null)
            {
                myThread.Join();
            }
        }

        /// <summary>
        /// The stopwatch starts at zero, so the first check happens only after a full interval:
        /// with the default 5 minutes, about 5 minutes after Start. The loop wakes every 5 seconds,
        /// so a check can start up to 5 seconds late.
        /// </summary>
        void Run()
        {
            LogCallback("Inf", "Receiver thread started", null);

            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            watch.Start();

            while (!cts.Token.IsCancellationRequested)
            {
                //  check the mail interval once again since it may have changed while waiting
                if (watch.ElapsedMilliseconds >= m_iRcvInterval * 1000 * 60 && isIniKeyActive("ReceiveMails", true))
                {
                    // Declared outside the connect calls so that the disposal after the branches
                    // can release whatever was created even when a connect step failed part way.
                    OdbcConnection DbConnection = null;
                    ProtocolLogger Logger = null;
                    Pop3Client Pop3Client = null;
                    ImapClient ImapClient = null;

                    bool bValid = false;

                    Log("Inf", "Checking mails...");

                    // The queue flag and the delete flag are re-read from the INI file on every
                    // cycle.
                    m_bIsQueuedCascade = IsQueuedCascade();
                    Log("Inf", "Inqueue for mails is " + (m_bIsQueuedCascade ? "" : "in") + "active");

                    m_bDeleteBadMails = isIniKeyActive("DeleteUnidentifiedMails", true);
                    Log("Inf", "Deletion of unidentified received mails set to " + (m_bDeleteBadMails ? "yes" : "no"));

                    if (DBConnect(ref DbConnection))
                    {
                        // Returns false when the Cascade section has no rows, and then neither
                        // client is used this cycle.
                        bValid = GetMailReceiveParams(DbConnection);

                        // Only the branch matching m_eProtocol runs, so each cycle uses a single
                        // protocol.
                        if (bValid && m_eProtocol == eMailProtocol.POP3 && ConnectPopClient(ref Logger, ref Pop3Client))
                        {
                            // The count is taken once; POP3 deletions are only marked until the
                            // QUIT sent by Disconnect(true), so indices 0..iCount-1 stay valid for
                            // the whole loop.
                            int iCount = Pop3Client.Count;
                            if (iCount > 0)
                            {
                                Log("Inf", "Retrieving mail(s) " + (m_bIsQueuedCascade ? "queued" : "") + "...");
                            }
                            for (int i = 0; i < iCount; i++)
                            {
                                RetrievePopMail(DbConnection, ref Logger, ref Pop3Client, i);
                            }

                            DisconnectPopClient(ref Logger, ref Pop3Client);
                        }

                        if (bValid && m_eProtocol == eMailProtocol.IMAP && ConnectImapClient(ref Logger, ref ImapClient))
                        {
                            // Messages flagged as deleted stay in the folder until the Expunge in
                            // DisconnectImapClient, so the indices stay stable during this loop.
                            int iCount = ImapClient.Inbox.Count;
                            if (iCount > 0)
                            {
                                Log("Inf", "Retrieving mail(s) " + (m_bIsQueuedCascade ? "queued" : "") + "...");
                            }
                            for (int i = 0; i < iCount; i++)
                            {
                                RetrieveImapMail(DbConnection, ref Logger, ref ImapClient, i);
                            }

                            DisconnectImapClient(ref Logger, ref ImapClient);
                        }
                        DBDisconnect(DbConnection);
                    }

                    // Also covers the paths where connecting failed and the disconnect helpers
                    // were never called.
                    DbConnection?.Dispose();
                    ImapClient?.Dispose();
                    Pop3Client?.Dispose();
                    Logger?.Dispose();

                    Log("Dbg", String.Format("Next mail check in {0} minutes", m_iRcvInterval));
                    // The watch restarts only after the cycle, so the interval counts from the end
                    // of one check; a slow cycle pushes the next one back, and an interval read
                    // from the database this cycle applies to the next wait.
                    watch.Restart();
                }
                // Keeps the loop responsive to Stop without busy waiting.
                Thread.Sleep(5000);
            }
            watch.Stop();
            LogCallback("Inf", "Receiver thread terminates", null);
        }

        /// <summary>
        /// Takes the connection by ref so the caller can dispose it even when Open throws; returns
        /// true only when the state is Open after Open returns.
        /// </summary>
        private bool DBConnect(ref OdbcConnection DbConnection)
        {
            bool bSuccess = false;

            try
            {
                string sOdbcConnection = quaneVik.Program.BuildOdbcConnectionString(OdbcSource, OdbcUser, OdbcPass);

                DbConnection = new OdbcConnection(sOdbcConnection);

                DbConnection.Open();

                if (DbConnection.State == ConnectionState.Open)
                {
                    bSuccess = true;
                }
            }
            catch(Exception e)
            {
                Log("Err", "DBConnect: " + e.Message);
            }
            return bSuccess;
        }

        /// <summary>
        /// Only closes the connection; disposing it is left to the caller.
        /// </summary>
        private void DBDisconnect(OdbcConnection DbConnection)
        {
            try
            {
                DbConnection.Close();
            }
            catch (Exception e)
            {
                Log("Err", "DBDisconnect: " + e.Message);
            }
        }

        /// <summary>
        /// Reads every key of the Cascade section and compares names case-insensitively, ignoring
        /// unknown keys. A key that is absent keeps its value from the previous cycle or its
        /// initial default. Success means that at least one row was read, not that all the values
        /// were present.
        /// </summary>
        private bool GetMailReceiveParams(OdbcConnection DbConnection)
        {
            bool bSuccess = false; // default

            try
            {
                OdbcCommand cmd = new OdbcCommand("SELECT sKey, sValue FROM accSystem WHERE sSection='Cascade';", DbConnection);

                OdbcDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    if (String.Equals(reader.GetString(0), "Mailrcvhost", StringComparison.OrdinalIgnoreCase))
                    {
                        m_sRcvServer = reader.GetString(1);
                    }
                    else if (String.Equals(reader.GetString(0), "Mailrcvusername", StringComparison.OrdinalIgnoreCase))
                    {
                        m_sRcvUser = reader.GetString(1);
                    }
                    else if (String.Equals(reader.GetString(0), "Mailrcvpassword", StringComparison.OrdinalIgnoreCase))
                    {
                        if (reader.IsDBNull(1) == false)
                        {
                            // Two hex characters give one byte, and the bytes are read as ASCII
                            // text.
                            byte[] bytes = FromHex(reader.GetString(1));
                            m_sRcvPass = Encoding.ASCII.GetString(bytes);
                        }
                        else
                        {
                            m_sRcvPass = String.Empty;
                        }
                    }
                    else if (String.Equals(reader.GetString(0), "Mailrcvssl", StringComparison.OrdinalIgnoreCase))
                    {
                        m_sRcvSecurity = reader.GetString(1);
                    }
                    else if (String.Equals(reader.GetString(0), "Mailrcvport", StringComparison.OrdinalIgnoreCase))
                    {
                        m_iRcvPort = reader.GetInt32(1);
                    }
                    else if (String.Equals(reader.GetString(0), "Mailrcvprotocol", StringComparison.OrdinalIgnoreCase))
                    {
                        if (String.Equals(reader.GetString(1), "imap", StringComparison.OrdinalIgnoreCase))
                        {
                            m_eProtocol = eMailProtocol.IMAP;
                        }
                        else
                        {
                            m_eProtocol = eMailProtocol.POP3;
                        }
                    }
                    else if (String.Equals(reader.GetString(0), "Mailrcvcheckmin", StringComparison.OrdinalIgnoreCase))
                    {
                        // The new interval is used from the next wait on, because Run restarts its
                        // stopwatch after this cycle.
                        m_iRcvInterval = reader.GetInt32(1);
                    }
                    else if (String.Equals(reader.GetString(0), "Mailtimeoutsec", StringComparison.OrdinalIgnoreCase))
                    {
                        m_iRcvTimeout = reader.GetInt32(1);
                    }
                    // Set on any row, so one unrelated key in the section is enough for success.
                    bSuccess = true;
                }

                // The reader is closed before its command is disposed.
                reader.Close();
                cmd.Dispose();
            }
            catch (Exception e)
            {
                Log("Err", "GetPopParams: " + e.Message);
            }
            if (bSuccess)
            {
                Log("Inf", "Using " + (m_eProtocol == eMailProtocol.IMAP ? "IMAP" : "POP3") + " server " + m_sRcvServer + " for receiving");
            }
            return bSuccess;
        }

        // Takes a hexidecimal string and converts it into a byte array
        private static byte[] FromHex(string hex)
        {
            // Takes hex.Length/2 pairs, so a trailing odd character is ignored: for example
            // "0a1f3" gives the two bytes 0x0A and 0x1F. A non-hex pair makes Convert.ToByte throw
            // FormatException.
            byte[] raw = new byte[hex.Length/2];
            for (int i = 0; i < raw.Length; i++) 
            {
                raw[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return raw;
        }

        /// <summary>
        /// Returns true only when the key QueuedCascadeIn in the section "Accounting Server" equals
        /// "1"; a missing key, another value or an unreadable file all give false.
        /// </summary>
        private bool IsQueuedCascade()
        {
            bool bSuccess = false; // default

            FileIniDataParser parser = new FileIniDataParser();
            try
            {
                IniData data = parser.ReadFile(IniFile);

                if (String.Equals(data["Accounting Server"]["QueuedCascadeIn"], "1", StringComparison.OrdinalIgnoreCase))
                {
                    bSuccess = true;
                }
            }
            catch (Exception e)
            {
                Log("Err", "IsQueuedCascade: " + e.Message);
            }
            return bSuccess;
        }

        /// <summary>
        /// Runs three single-value queries. A missing row returns null and keeps the current value,
        /// so an earlier value stays. A non-numeric default user value makes Convert.ToUInt32
        /// throw, which returns false and so fails Initialize.
        /// </summary>
        private bool GetLooseUserNames(OdbcConnection DbConnection)
        {
            bool bSuccess = false; // default

            try
            {
                OdbcCommand cmd = new OdbcCommand("SELECT sValue FROM accSystem WHERE sSection='Cascade' AND sKey='Loosesubmittername';", DbConnection);
                object result = cmd.ExecuteScalar();
                if (result != null)
                {
                    m_sLooseSubmitter = result.ToString();
                }
                cmd.Dispose();
                cmd = new OdbcCommand("SELECT sValue FROM accSystem WHERE sSection='Cascade' AND sKey='Loosedevicemgrname';", DbConnection);
                result = cmd.ExecuteScalar();
                if (result != null)
                {
                    m_sLooseManager = result.ToString();
                }
                cmd.Dispose();
                cmd = new OdbcCommand("SELECT sValue FROM accSystem WHERE sSection='Defaults' AND sKey='User';", DbConnection);
                result = cmd.ExecuteScalar();
                if (result != null)
                {
                    // The value arrives as text and is converted through ToString, so a numeric
                    // column and a text column both work.
                    m_nDefaultUserId = Convert.ToUInt32(result.ToString());
                }
                cmd.Dispose();
                bSuccess = true;
            }
            catch (Exception e)
            {
                Log("Err", "GetLooseUserNames: " + e.Message);
            }
            return bSuccess;
        }

        /// <summary>
        /// An empty name counts as valid, which lets mails without a submitter through, such as the
        /// legacy file names that ParseHeader clears. The loose submitter is accepted directly. Any
        /// other name must belong to an unlocked, unexpired non-manager user other than the default
        /// user.
        /// </summary>
        private bool IsValidSubmitter(OdbcConnection DbConnection, String sName)
        {

            bool bSuccess = false;  // default

            try
            {
                if (String.IsNullOrEmpty(sName) == false)
                {
                    if(!String.IsNullOrEmpty(m_sLooseManager) && !String.IsNullOrEmpty(m_sLooseSubmitter) && String.Equals(sName, m_sLooseSubmitter, StringComparison.OrdinalIgnoreCase))
                    {
                        bSuccess = true;
                    }
                    else
                    {
                        // The local current time, formatted for the ODBC {TS '...'} escape used in
                        // the query.
                        string sNowExpire = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        OdbcCommand cmd = new OdbcCommand("SELECT Id FROM accUsers WHERE (DeviceManager=0 OR DeviceManager IS null) AND Locked=0 AND (ValidUntil >= {TS '" + sNowExpire + "'} OR ValidUntil IS null)" + String.Format(" AND Id <> {0}", m_nDefaultUserId) + " AND Name = ?", DbConnection);
                        // ODBC binds parameters by position, so this value fills the single ?
                        // placeholder whatever its label.
                        cmd.Parameters.AddWithValue("@Name", sName);
                        object result = cmd.ExecuteScalar();
                        if (result != null)
                        {
                            // ExecuteScalar returns the first row only, so when a name appears
                            // more than once, the first matching Id decides.
                            bSuccess = Convert.ToUInt32(result.ToString()) != 0;
                        }
                        cmd.Dispose();
                    }
                }
                else
                {
                    bSuccess = true;
                }
            }
            catch (Exception e)
            {
                Log("Err", "IsValidSubmitter: " + e.Message);
            }
            return bSuccess;
        }

        /// <summary>
        /// Mirrors IsValidSubmitter but requires DeviceManager=1 and accepts the loose manager
        /// name; an empty name is valid here too.
        /// </summary>
        private bool IsValidDeviceManager(OdbcConnection DbConnection, String sName)
        {

            bool bSuccess = false;  // default

            try
            {
                if (String.IsNullOrEmpty(sName) == false)
                {
                    if (!String.IsNullOrEmpty(m_sLooseManager) && !String.IsNullOrEmpty(m_sLooseSubmitter) && String.Equals(sName, m_sLooseManager, StringComparison.OrdinalIgnoreCase))
                    {
                        bSuccess = true;
                    }
                    else
                    {
                        string sNowExpire = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        OdbcCommand cmd = new OdbcCommand("SELECT Id FROM accUsers WHERE DeviceManager=1 AND Locked=0 AND (ValidUntil >= {TS '" + sNowExpire + "'} OR ValidUntil IS null)" + String.Format(" AND Id <> {0}", m_nDefaultUserId) + " AND Name = ?", DbConnection);
                        cmd.Parameters.AddWithValue("@Name", sName);
                        object result = cmd.ExecuteScalar();
                        if (result != null)
                        {
                            bSuccess = Convert.ToUInt32(result.ToString()) != 0;
                        }
                        cmd.Dispose();
                    }
                }
                else
                {
                    bSuccess = true;
                }
            }
            catch (Exception e)
            {
                Log("Err", "IsValidDeviceManager: " + e.Message);
            }
            return bSuccess;
        }

        /// <summary>
        /// Reads the key from the "Mailer Process" section. "yes" in any case or "1" gives true,
        /// and any other non-empty value such as "no" gives false. An empty or missing key, or an
        /// unreadable file, returns bDefault.
        /// </summary>
        private bool isIniKeyActive(string sKey, bool bDefault)
        {
            bool bIsActive = bDefault;

            FileIniDataParser parser = new FileIniDataParser();
            try
            {
                IniData oData = parser.ReadFile(IniFile);
                string sTemp = oData["Mailer Process"][sKey];

                if(!String.IsNullOrEmpty(sTemp)) 
                {
                    bIsActive = String.Equals(sTemp, "yes", StringComparison.OrdinalIgnoreCase) || String.Equals(sTemp, "1");
                }
            }
            catch (Exception e)
            {
                Log("Err", "isIniKeyActive: " + e.Message);
            }
            return bIsActive;
        }

        /// <summary>
        /// Builds, connects and authenticates the POP3 client, and hands both the client and the
        /// optional protocol logger back by ref so Run can dispose them later.
        /// </summary>
        private bool ConnectPopClient(ref ProtocolLogger Logger, ref Pop3Client Client)
        {
            bool bSuccess = false; // default

            try
            {
                string sLogfile = String.Empty;
                if (isIniKeyActive("POP3Log", false) || POP3Log)
                {
                    // The old protocol log is handed to the archive callback before the logger
                    // opens the same file name again.
                    ArchiveLogCallback(c_sPop3Logname);
                    sLogfile = LogsFolder + c_sPop3Logname;
                }

                // ProtocolLogger opens the file with append set to true; without logging the
                // client is created without a logger.
                Logger = String.IsNullOrEmpty(sLogfile) ? null : new ProtocolLogger(sLogfile, true);
                Client = String.IsNullOrEmpty(sLogfile) ? new Pop3Client() : new Pop3Client(Logger);

                if (Logger != null)
                {
                    Logger.LogTimestamps = true;
                }

                // Defaults to on; setting CertRevocationCheck to anything other than yes or 1
                // turns it off.
                bool bCheckMailServerCert = isIniKeyActive("CertRevocationCheck", true);
                Log("Inf", "Certificate revocation check is " + (bCheckMailServerCert ? "on" : "off"));
                Client.CheckCertificateRevocation = bCheckMailServerCert;

                SecureSocketOptions SocketOptions = SecureSocketOptions.Auto;
                SaslMechanismOAuth2 OAuth2SaslMechanism = null;

                if (String.Equals(m_sRcvSecurity, "none", StringComparison.OrdinalIgnoreCase))
                {
                    SocketOptions = SecureSocketOptions.None;
                }
                else if (String.Equals(m_sRcvSecurity, "ssltls", StringComparison.OrdinalIgnoreCase))
                {
                    SocketOptions = SecureSocketOptions.SslOnConnect;
                }
                else if (String.Equals(m_sRcvSecurity, "starttls", StringComparison.OrdinalIgnoreCase))
                {
                    SocketOptions = SecureSocketOptions.StartTls;
                }
                else if (String.Equals(m_sRcvSecurity, "msoauth", StringComparison.OrdinalIgnoreCase))
                {
                    // msoauth connects with SSL and fetches the OAuth2 mechanism before
                    // connecting, so an error while getting the token aborts the connection.
                    SocketOptions = SecureSocketOptions.SslOnConnect;
                    OAuth2SaslMechanism = EntraId.GetAccessToken(m_sRcvUser);
                }

                Client.Timeout = m_iRcvTimeout * 1000; // Set timeout in milliseconds

                Client.Connect(m_sRcvServer, m_iRcvPort, SocketOptions);

                // msoauth uses the SASL mechanism; otherwise the client logs in with user and
                // password only when a user name is set, and an empty user name connects without
                // any authentication.
                if (String.Equals(m_sRcvSecurity, "msoauth", StringComparison.OrdinalIgnoreCase))
                {
                    Client.Authenticate(OAuth2SaslMechanism);
                }
                else if (!string.IsNullOrEmpty(m_sRcvUser))
                {
                    Client.Authenticate(m_sRcvUser, m_sRcvPass);
                }

                Log("Inf", String.Format("POP3 session established, {0} mail(s) on server", Client.Count));

                bSuccess = true;
            }
            catch(Exception e)
            {
                Log("Err", "ConnectPopClient: " + e.Message);
            }

            return bSuccess;
        }

        /// <summary>
        /// Disconnect(true) sends QUIT, which is what makes the POP3 server carry out the deletions
        /// marked during the session. The logger is released before the client. If Disconnect
        /// throws, the remaining steps are skipped and Run's disposal covers them.
        /// </summary>
        private void DisconnectPopClient(ref ProtocolLogger Logger, ref Pop3Client Client)
        {
            try
            {
                if (Client != null)
                {
                    Client.Disconnect(true);
                }
                if (Logger != null)
                {
                    Logger.Dispose();
                }

                if (Client != null)
                {
                    Client.Dispose();
                }

                Log("Inf", "POP3 session closed");
            }
            catch (Exception e)
            {
                Log("Err", "DisconnectSmtpClient: " + e.Message);
            }
    }

        /// <summary>
        /// Downloads message iIdx (zero-based) and marks it for deletion only when ProcessMessage
        /// asks for it; a failure here is logged and the loop in Run continues with the next index.
        /// </summary>
        private void RetrievePopMail(OdbcConnection DbConnection, ref ProtocolLogger Logger, ref Pop3Client Client, int iIdx)
        {
            //  We will save the mail to our queued or nonqueued cascade folder in case of
            //      - a valid attachment file
            //      - a valid reply mail -or- delete it in case it's invalid or bad to get rid of it!
            try
            {
                bool bDelete = false;

                MimeKit.MimeMessage message = Client.GetMessage(iIdx);

                ProcessMessage(DbConnection, message, ref bDelete);

                if (bDelete)
                {
                    Client.DeleteMessage(iIdx);
                }
            }
            catch (Exception e)
            {
                Log("Err", "RetrievePopMail: " + e.Message);
            }
        }

        /// <summary>
        /// Same connection steps as ConnectPopClient, plus opening the inbox read-write, which is
        /// needed to set delete flags later.
        /// </summary>
        private bool ConnectImapClient(ref ProtocolLogger Logger, ref ImapClient Client)
        {
            bool bSuccess = false; // default

            try
            {
                string sLogfile = String.Empty;
                if (isIniKeyActive("IMAPLog", false) || IMAPLog)
                {
                    ArchiveLogCallback(c_sImapLogname);
                    sLogfile = LogsFolder + c_sImapLogname;
                }

                Logger = String.IsNullOrEmpty(sLogfile) ? null : new ProtocolLogger(sLogfile, true);
                Client = String.IsNullOrEmpty(sLogfile) ? new ImapClient() : new ImapClient(Logger);

                if (Logger != null)
                {
                    Logger.LogTimestamps = true;
                }

                bool bCheckMailServerCert = isIniKeyActive("CertRevocationCheck", true);
                Log("Inf", "Certificate revocation check is " + (bCheckMailServerCert ? "on" : "off"));
                Client.CheckCertificateRevocation = bCheckMailServerCert;

                SecureSocketOptions SocketOptions = SecureSocketOptions.Auto;
                SaslMechanismOAuth2 OAuth2SaslMechanism = null;

                if (String.Equals(m_sRcvSecurity, "none", StringComparison.OrdinalIgnoreCase))
                {
                    SocketOptions = SecureSocketOptions.None;
                }
                else if (String.Equals(m_sRcvSecurity, "ssltls", StringComparison.OrdinalIgnoreCase))
                {
                    SocketOptions = SecureSocketOptions.SslOnConnect;
                }
                else if (String.Equals(m_sRcvSecurity, "starttls", StringComparison.OrdinalIgnoreCase))
                {
                    SocketOptions = SecureSocketOptions.StartTls;
                }
                else if (String.Equals(m_sRcvSecurity, "msoauth", StringComparison.OrdinalIgnoreCase))
                {
                    SocketOptions = SecureSocketOptions.SslOnConnect;
                    OAuth2SaslMechanism = EntraId.GetAccessToken(m_sRcvUser);
                }

                Client.Timeout = m_iRcvTimeout * 1000; // Set timeout in milliseconds

                Client.Connect(m_sRcvServer, m_iRcvPort, SocketOptions);

                if (String.Equals(m_sRcvSecurity, "msoauth", StringComparison.OrdinalIgnoreCase))
                {
                    Client.Authenticate(OAuth2SaslMechanism);
                }
                else if (!string.IsNullOrEmpty(m_sRcvUser))
                {
                    Client.Authenticate(m_sRcvUser, m_sRcvPass);
                }

                Client.Inbox.Open(MailKit.FolderAccess.ReadWrite);

                Log("Inf", String.Format("IMAP session established, {0} mail(s) on server", Client.Inbox.Count));

                bSuccess = true;
            }
            catch(Exception e)
            {
                Log("Err", "ConnectImapClient: " + e.Message);
            }

            return bSuccess;
        }

        private void DisconnectImapClient(ref ProtocolLogger Logger, ref ImapClient Client)
        {
            try
            {
                if (Client != null)
                {
                    // Expunge removes the messages flagged during the session; without it those
                    // messages would stay in the mailbox.
                    Client.Inbox.Expunge();
                    Client.Disconnect(true);
                }
                if (Logger != null)
                {
                    Logger.Dispose();
                }

                if (Client != null)
                {
                    Client.Dispose();
                }

                Log("Inf", "IMAP session closed");
            }
            catch (Exception e)
            {
                Log("Err", "DisconnectImapClient: " + e.Message);
            }
        }

        /// <summary>
        /// The IMAP counterpart of RetrievePopMail: it sets the Deleted flag (with silent set to
        /// true) instead of deleting, and the message is removed at the Expunge on disconnect.
        /// </summary>
        private void RetrieveImapMail(OdbcConnection DbConnection, ref ProtocolLogger Logger, ref ImapClient Client, int iIdx)
        {
            //  We will save the mail to our queued or nonqueued cascade folder in case of
            //      - a valid attachment file
            //      - a valid reply mail -or- delete it in case it's invalid or bad to get rid of it!
            try
            {
                bool bDelete = false;

                MimeKit.MimeMessage message = Client.Inbox.GetMessage(iIdx);

                ProcessMessage(DbConnection, message, ref bDelete);

                if (bDelete)
                {
                    Client.Inbox.AddFlags(iIdx, MailKit.MessageFlags.Deleted, true);
                }
            }
            catch (Exception e)
            {
                Log("Err", "RetrieveImapMail: " + e.Message);
            }
        }


        /// <summary>
        /// Classifies by subject. File types go down the attachment path, and the mail is then
        /// always marked for deletion, even with an unknown submitter or no saved attachment. Reply
        /// mails are deleted only when SaveReplyMail succeeds. Unknown mails are archived and
        /// deleted only when m_bDeleteBadMails is set. An exception leaves bDelete false, so the
        /// mail stays on the server.
        /// </summary>
        private void ProcessMessage(OdbcConnection DbConnection, MimeKit.MimeMessage message, ref bool bDelete)
        {
            bDelete = false;
            try
            {
                // The target is "inqueue" or "in" depending on the queue flag, while invalid mails
                // always go to "in/error".
                string sCascadeInFolder = m_sCascadeFolder + (m_bIsQueuedCascade ? "inqueue" + Path.DirectorySeparatorChar : "in" + Path.DirectorySeparatorChar);
                string sErrorFolder = m_sCascadeFolder + "in" + Path.DirectorySeparatorChar + "error" + Path.DirectorySeparatorChar;

                string sSubmitter = String.Empty;
                string sProduct = String.Empty;
                string sType = String.Empty;
                DateTime dDate = DateTime.MinValue;

                Log("Inf", string.Format("From: {0}", message.From));
                Log("Inf", "  Subject: " + message.Subject);

                // The last ref argument receives the normalized name built by CreateResultString,
                // not the raw type word.
                eFILETYPE ret = ParseHeader(message.Subject, ref sProduct, ref sSubmitter, ref dDate, ref sType);

                if (ret != eFILETYPE.UNKNOWN && ret != eFILETYPE.REPLY)
                {
                    bool bSubmitter = IsValidSubmitter(DbConnection, sSubmitter);

                    // A printer list is also accepted from a valid device manager, but every other
                    // file type needs a valid submitter.
                    if (bSubmitter || (ret==eFILETYPE.SERVER_PRTLIST && IsValidDeviceManager(DbConnection, sSubmitter)))
                    {
                        int iCount = 0;
                        foreach (var attachment in message.Attachments)
                        {
                            // The name comes from Content-Disposition, then from the Content-Type
                            // name, and is empty when neither is present.
                            string sFilename = attachment.ContentDisposition?.FileName ?? attachment.ContentType.Name ?? String.Empty;
                            // Each attachment name is parsed on its own, and its type decides the
                            // extension rule and any post-processing; the submitter that was
                            // checked was the one taken from the subject.
                            eFILETYPE AttachmentType = ParseHeader(sFilename, ref sProduct, ref sSubmitter, ref dDate);

                            // The name must be under 128 characters, must not contain invalid file
                            // name characters or be "." or "..", and must have an extension
                            // allowed for its type.
                            if (sFilename.Length < 128 && IsPlainFileName(sFilename) && IsValidAttachmentFile(AttachmentType, sFilename))
                            {
                                Log("Inf", "  Attachment found: " + sFilename);
                                String sSavePathFilename = sCascadeInFolder + sFilename;
                                // File.Create overwrites an existing file of the same name in the
                                // target folder.
                                using (var stream = File.Create(sSavePathFilename))
                                {
                                    // An attached mail is written out as a complete message, while
                                    // any other part is written decoded from its transfer
                                    // encoding.
                                    if (attachment is MessagePart)
                                    {
                                        var rfc822 = (MessagePart)attachment;

                                        rfc822.Message.WriteTo(stream);
                                    }
                                    else
                                    {
                                        var part = (MimePart)attachment;

                                        part.Content.DecodeTo(stream);
                                    }
                                }

                                if (File.Exists(sSavePathFilename))
                                {
                                    // Cuts the path down to the part starting at "cascade", which
                                    // m_sCascadeFolder always contains, to keep the log line
                                    // short.
                                    int iIndex = sSavePathFilename.IndexOf("cascade");
                                    String sSavedFilename = sSavePathFilename.Substring(iIndex);
                                    Log("Inf", "  Attachment saved to: " + sSavedFilename);

                                    if (AttachmentType == eFILETYPE.SERVER_PRTLIST)
                                    {
                                        //  rename printer list so that it can be recognized in Cascadeimport.
                                        //  Adapt attachment name so that it's ready for csv load later in the cascadeimport process!
                                        string sAttFilename = Path.ChangeExtension(sFilename, ".csv");
                                        sAttFilename = sCascadeInFolder + SanitizeFileName(sAttFilename);
                                        // The saved zip is moved to a .csv name with invalid
                                        // characters percent-encoded; an existing file with that
                                        // name makes File.Move throw.
                                        File.Move(sSavePathFilename, sAttFilename);

                                    }
                                    // Writes a companion .ini with the same base name holding the
                                    // mail header fields. First() throws when From has no mailbox,
                                    // which leaves bDelete false.
                                    if (AttachmentType == eFILETYPE.NOTE)
                                    {
                                        FileIniDataParser parser = new FileIniDataParser();
                                        IniData data = new IniData();
                                        string sNoteFile = sCascadeInFolder + Path.ChangeExtension(sFilename, ".ini");
                                        // Hyphens instead of colons in the time, the same style
                                        // used in the generated file names.
                                        string sMailDate = message.Date.ToString("yyyy-MM-dd HH-mm-ss");

                                        //  Add new parameter, required for mail replies
                                        data["MailHeader"]["Subject"] = message.Subject;
                                        data["MailHeader"]["FromAddress"] = message.From.Mailboxes.First().Address;
                                        data["MailHeader"]["From"] = message.From.Mailboxes.First().Name;
                                        data["MailHeader"]["To"] = String.Join(",", message.To.Mailboxes.Select(m => m.Address));
                                        data["MailHeader"]["ReplyTo"] = String.Join(",", message.ReplyTo.Mailboxes.Select(m => m.Address));
                                        data["MailHeader"]["Date"] = sMailDate;
                                        data["MailHeader"]["MailId"] = message.MessageId;

                                        parser.WriteFile(sNoteFile, data);
                                    }
                                }
                                else
                                {
                                    Log("Err", "  Error saving mail attachment '" + sFilename + "'");
                                    AttachmentType = eFILETYPE.UNKNOWN;
                                }
                                // Counts every attachment that passed the checks, including those
                                // whose save failed.
                                iCount++;
                            }
                            else
                            {
                                Log("Wrn", "  Unknown attachment ignored: " + sFilename);
                            }
                        }
                        if (iCount == 0)
                        {
                            Log("Err", "  Missing attachment");
                        }
                    }
                    else
                    {
                        Log("Wrn", "  Unknown submitter");
                    }

                    Log("Inf", "  Deleting mail on server");
                    // Reached whether or not a submitter matched or an attachment was saved.
                    bDelete = true;
                }
                else
                {
                    //  Try to identify reply mail!
                    if (ret == eFILETYPE.REPLY)
                    {
                        // SaveReplyMail finds the submitter in the body and sets sSubmitter for
                        // the log line.
                        if (SaveReplyMail(DbConnection, message, sCascadeInFolder, ref sSubmitter))
                        {
                            Log("Inf", "  Saved as reply mail for submitter '" + sSubmitter + "'");
                            Log("Inf", "  Deleting mail on server");
                            bDelete = true;
                        }
                        else
                        {
                            Log("Err", "  Invalid reply mail or missing submitter");
                            // Turns a reply that could not be saved into an unknown mail, so the
                            // invalid-mail handling below applies to it.
                            ret = eFILETYPE.UNKNOWN;
                        }
                    }
                }

                //  neither attachment nor reply mail -> invalid mail...
                if (ret == eFILETYPE.UNKNOWN)
                {
                    if (m_bDeleteBadMails)
                    { 
                        // The mail is archived before it is marked for deletion; if archiving
                        // throws, bDelete stays false and the mail remains on the server.
                        SaveInvalidMail(message, sErrorFolder);
                        Log("Wrn", "  Saved to error as invalid mail and deleting on server");
                        bDelete = true;
                    }
                    else
                    {
                        Log("Wrn", "  Ignored as invalid mail format");
                    }
                }
            }
            catch (Exception e)
            {
                Log("Err", "RetrieveMail: " + e.Message);
            }
        }

        /// <summary>
        /// Rejects empty names, names containing any character from Path.GetInvalidFileNameChars
        /// (which includes the directory separator) and the "." and ".." entries.
        /// </summary>
        private static bool IsPlainFileName(string sName)
        {
            return !String.IsNullOrEmpty(sName) && sName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && sName != "." && sName != "..";
        }

        /// <summary>
        /// Replaces each invalid file name character with % followed by its two-digit hex code; for
        /// example "a/b.csv" becomes "a%2Fb.csv".
        /// </summary>
        static string SanitizeFileName(string fileName)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder();

            foreach (char c in fileName)
            {
                if (invalidChars.Contains(c))
                {
                    // Encode hex: %XX
                    sb.Append($"%{(int)c:X2}");
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Convenience overload for attachment names that drops the normalized result string.
        /// </summary>
        private eFILETYPE ParseHeader(string sText, ref string sProduct, ref string sSubmitter, ref DateTime dDate)
        {
            string sSubject = String.Empty;
            return ParseHeader(sText, ref sProduct, ref sSubmitter, ref dDate, ref sSubject);
        }

        /// <summary>
        /// Clears all outputs, then tries the subject styles in order: reply markers, dated dfm
        /// subject, bracketed dfm subject, dated server subject, legacy file name, and finally a
        /// type word of "reply". A type passes only if ValidateFileType accepts it together with
        /// whether a date was found. Empty texts and texts of 260 characters or more return
        /// UNKNOWN.
        /// </summary>
        private eFILETYPE ParseHeader(string sText, ref string sProduct, ref string sSubmitter, ref DateTime dDate, ref string sSubject)
        {
            //  Attention: Type signifies the minimum length of the filename or subject!!!!!!
            eFILETYPE eFileType = eFILETYPE.UNKNOWN;    //  default
            sSubmitter = String.Empty;        //  default
            sProduct = String.Empty;          //  default
            sSubject = String.Empty;
            dDate = DateTime.MinValue;        //  default

            if (!String.IsNullOrEmpty(sText) && sText.Length < 260)
            {
                Match m;
                String regexp;
                String sType = String.Empty;
                Boolean bIsDateDelivered = false;
                int iDateYear   = 0;
                int iDateMonth  = 0;
                int iDateDay    = 0;
                int iDateHour   = 0;
                int iDateMinute = 0;
                int iDateSecond = 0;

                // Drops any prefix before the first occurrence of ProductFriendly, such as a "Re:"
                // marker, before the styles that match on sSubject.
                int iIdx = sText.IndexOf(ProductFriendly);
                sSubject = (iIdx >= 0) ? sText.Substring(iIdx) : sText;

                //  General reply mail?
                if (sText.IndexOf(m_MST_SnmpPrinterError, StringComparison.OrdinalIgnoreCase) != -1 || sText.IndexOf(m_MST_MarkerReportSubject, StringComparison.OrdinalIgnoreCase) != -1 || sText.IndexOf(m_MST_MMEvent, StringComparison.OrdinalIgnoreCase) != -1 || sText.IndexOf("[" + m_sDfmPraefix + "]", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    // Any of the three language strings or "[dfm]", found anywhere in the text and
                    // ignoring case, marks a reply, and no other style is tried.
                    eFileType = eFILETYPE.REPLY;
                }
                else
                {
                    //  Check style dfm+fsm date-time
                    iIdx = sText.IndexOf(",");
                    // Matches ", YYYY-M-D H-M-S UTC]-word", where minutes and seconds may be
                    // separated by '-' or ':'. \w also takes underscores and digits, so a suffix
                    // such as "_D..." is captured with the type and removed below.
                    regexp = $", (\\d{{4}})-(\\d{{1,2}})-(\\d{{1,2}}) (\\d{{1,2}})[-:](\\d{{1,2}})[-:](\\d{{1,2}}) UTC]-([\\w]+)";
                    m = Regex.Match(sSubject, regexp);

                    // Needs a comma after the first character of the full text as well as a regex
                    // match on sSubject.
                    if (iIdx > 0 && m.Success)
                    {
                        bIsDateDelivered = true;
                        iDateYear = Int32.Parse(m.Groups[1].Value);
                        iDateMonth = Int32.Parse(m.Groups[2].Value);
                        iDateDay = Int32.Parse(m.Groups[3].Value);
                        iDateHour = Int32.Parse(m.Groups[4].Value);
                        iDateMinute = Int32.Parse(m.Groups[5].Value);
                        iDateSecond = Int32.Parse(m.Groups[6].Value);

                        sType = m.Groups[7].Value;
                        //  Eliminate ~DYYYYMMDD_HHMMSS(.xxx) that might have been added by print app
                        //  Eliminate _DYYYYMMDD_HHMMSS(.xxx) that user may have added by accident
                        //  Eliminate DYYYYMMDD_HHMMSS(.xxx) that user may have added by accident
                        sType = Regex.Replace(sType, @"[~_D].*$", "");

                        //  Extract product and submitter
                        regexp = $"^(.*?)\\s*\\[(.*?),";
                        // The lazy groups take everything before the first '[' as the product and
                        // everything up to the first comma as the submitter.
                        m = Regex.Match(sSubject, regexp);
                        if (m.Success)
                        {
                            sProduct = m.Groups[1].Value.Trim();
                            sSubmitter = m.Groups[2].Value.Trim();
                            eFileType = DetermineDFMFileType(sType);
                        }
                    }
                    //  Check style dfm mail
                    if (eFileType == eFILETYPE.UNKNOWN)
                    {
                        // Matches "product [submitter]-type". \w+ stops at the dot, so "]-log.zip"
                        // yields "log". No date is set in this style, so ValidateFileType later
                        // keeps only NOTE and SERVER_PRTLIST from it.
                        regexp = $"^(.*?)\\s*\\[(.*?)\\]-(\\w+)";
                        // Matches against the full text, not the trimmed sSubject.
                        m = Regex.Match(sText, regexp);  // Match subject section

                        if (m.Success)
                        {
                            sProduct = m.Groups[1].Value.Trim();
                            sSubmitter = m.Groups[2].Value.Trim();
                            sType = m.Groups[3].Value.Trim();
                            //  Eliminate ~DYYYYMMDD_HHMMSS(.xxx) that might have been added by print app
                            //  Eliminate _DYYYYMMDD_HHMMSS(.xxx) that user may have added by accident
                            //  Eliminate DYYYYMMDD_HHMMSS(.xxx) that user may have added by accident
                            sType = Regex.Replace(sType, @"[~_D].*$", "");

                            eFileType = DetermineDFMFileType(sType);
                        }
                    }
                    //  Check style server prtlist mail
                    if (eFileType == eFILETYPE.UNKNOWN)
                    {
                        // Matches "product [YYYY-MM-DD HH-MM-SS.mmm UTC] - type", where the type
                        // ends at a space, '.' or '~'; only "import" is turned into a file type
                        // here.
                        regexp = $"^([^\\[]+)\\s*\\[\\s*(\\d{{4}})-(\\d{{2}})-(\\d{{2}})\\s+(\\d{{2}})-(\\d{{2}})-(\\d{{2}})\\.(\\d{{1,3}})\\s+UTC\\s*\\]\\s*-\\s*([^ .~]+)";
                        m = Regex.Match(sText, regexp);

                        if (m.Success)
                        {
                            bIsDateDelivered = true;
                            sProduct = m.Groups[1].Value.Trim();
                            iDateYear = Int32.Parse(m.Groups[2].Value);
                            iDateMonth = Int32.Parse(m.Groups[3].Value);
                            iDateDay = Int32.Parse(m.Groups[4].Value);
                            iDateHour = Int32.Parse(m.Groups[5].Value);
                            iDateMinute = Int32.Parse(m.Groups[6].Value);
                            iDateSecond = Int32.Parse(m.Groups[7].Value);
                            int iDateMilliSecond = Int32.Parse(m.Groups[8].Value);
                            sType = m.Groups[9].Value.Trim();

                            if (String.Equals(sType, LACCTYPE_DEVICEIMPORT, StringComparison.OrdinalIgnoreCase))
                            {
                                // A device import carries no submitter, so IsValidSubmitter later
                                // treats it as valid.
                                sSubmitter = String.Empty;
                                eFileType = eFILETYPE.DEVICEIMPORT;
                            }
                        }
                    }
                    //  Check legacy or user created style dfm mail
                    if (eFileType == eFILETYPE.UNKNOWN)
                    {
                        // GetFileName is only reached when the text has no invalid path
                        // characters.
                        char[] pathChars = Path.GetInvalidPathChars();

                        //  Filename common parsing
                        if (sSubject.IndexOfAny(pathChars) < 0)
                        {
                            // Keeps only the last path segment of the text.
                            string sAttFilename = System.IO.Path.GetFileName(sSubject);
                            //  Eliminate ~DYYYYMMDD_HHMMSS(.xxx) that might have been added by print app
                            sAttFilename = Regex.Replace(sAttFilename, @"[~].*$", "");

                            // Only the exact names users.csv and users.zip, ignoring case, count
                            // as a user CSV.
                            if (String.Equals(sAttFilename, "users.csv", StringComparison.OrdinalIgnoreCase) || String.Equals(sAttFilename, "users.zip", StringComparison.OrdinalIgnoreCase))
                            {
                                eFileType = eFILETYPE.USERSCSV;
                            }
                            if (eFileType == eFILETYPE.UNKNOWN)
                            {
                                // A name that starts with usr, users or "dfm users xml" and ends
                                // in .xml or .xml.zip, ignoring case.
                                regexp = $"(?i)^(usr|users|{m_sDfmPraefix} users xml).*\\.xml(\\.zip)?$";
                                m = Regex.Match(sAttFilename, regexp);
                                if (m.Success)
                                {
                                    eFileType = eFILETYPE.USERSXML;
                                }
                            }
                            if (eFileType == eFILETYPE.UNKNOWN)
                            {
                                // Names like dev*.xml, devices.xml, devices.zip or "dfm devices
                                // xml*.zip", ignoring case; the whole name must match.
                                regexp = $"(?i)^(dev.*\\.xml|devices\\.xml|devices\\.zip|{m_sDfmPraefix} devices xml.*\\.zip)$";
                                m = Regex.Match(sAttFilename, regexp);
                                if (m.Success)
                                {
                                    eFileType = eFILETYPE.DEVICESXML;
                                }
                            }

                            // Legacy names never carry a submitter or product, so the empty
                            // submitter passes IsValidSubmitter.
                            sSubmitter = String.Empty;
                            sProduct = String.Empty;

                            // An optional "dfm ... YYYY-MM-DD HH-MM-SS UTC" stamp inside the name;
                            // when present, it becomes the delivered date.
                            regexp = $"{m_sDfmPraefix} [^2]*(\\d{{4}})-(\\d{{2}})-(\\d{{2}}) (\\d{{2}})-(\\d{{2}})-(\\d{{2}}) UTC";
                            m = Regex.Match(sAttFilename, regexp);
                            bIsDateDelivered = m.Success;
                            if (m.Success)
                            {
                                iDateYear = Int32.Parse(m.Groups[1].Value);
                                iDateMonth = Int32.Parse(m.Groups[2].Value);
                                iDateDay = Int32.Parse(m.Groups[3].Value);
                                iDateHour = Int32.Parse(m.Groups[4].Value);
                                iDateMinute = Int32.Parse(m.Groups[5].Value);
                                iDateSecond = Int32.Parse(m.Groups[6].Value);
                            }
                        }
                    }
                    // A type word of "reply" left over from the dated or bracketed style, which
                    // DetermineDFMFileType does not map, still makes the text a reply.
                    if (eFileType == eFILETYPE.UNKNOWN && String.Equals(sType, "reply", StringComparison.OrdinalIgnoreCase))
                    {
                        sSubmitter = String.Empty;
                        sProduct = String.Empty;
                        eFileType = eFILETYPE.REPLY;
                    }

                    //  Trim strings and flag file type as valid or invalid
                    if (eFileType != eFILETYPE.UNKNOWN)
                    {
                        sProduct = sProduct.Trim();
                        sSubmitter = sSubmitter.Trim();
                        sType = sType.Trim();
                        if (ValidateFileType(eFileType, bIsDateDelivered))
                        {
                            //  Delivered date overrides subject date!
                            if (bIsDateDelivered)
                            {
                                // DateTime throws for impossible parts such as month 13;
                                // ParseHeader has no catch, so the exception reaches
                                // ProcessMessage's catch and the mail stays on the server.
                                dDate = new DateTime(iDateYear, iDateMonth, iDateDay, iDateHour, iDateMinute, iDateSecond);
                            }
                            else
                            {
                                // Without a delivered date, the current UTC time is used for the
                                // result string.
                                dDate = DateTime.UtcNow;
                            }
                            // The result string is built from the trimmed submitter, the date and
                            // the type.
                            sSubject = CreateResultString(sSubmitter, dDate, sType);
                        }
                        else
                        {
                            eFileType = eFILETYPE.UNKNOWN;
                        }
                    }
                    //  Never assume submitter and product being valid
                    else
                    {
                        // An unknown text never returns a submitter or product, even when a regex
                        // captured them.
                        sSubmitter = String.Empty;
                        sProduct = String.Empty;
                    }
                }
            }
            return eFileType;
        }

        /// <summary>
        /// Maps the type word, ignoring case: dev, evt, clt, log, prtlist and note; any other word,
        /// including "reply", gives UNKNOWN.
        /// </summary>
        private static eFILETYPE DetermineDFMFileType(string typeTemp)
        {
            if (String.Equals(typeTemp, "dev", StringComparison.OrdinalIgnoreCase))
            {
                return eFILETYPE.DEVICEDATA;
            }
            if (String.Equals(typeTemp, "evt", StringComparison.OrdinalIgnoreCase))
            {
                return eFILETYPE.EVENTDATA;
            }
            if (String.Equals(typeTemp, "clt", StringComparison.OrdinalIgnoreCase))
            {
                return eFILETYPE.CLIENTANNOUNCEMENT;
            }
            if (String.Equals(typeTemp, "log", StringComparison.OrdinalIgnoreCase))
            {
                return eFILETYPE.LOGFILE;
            }
            if (String.Equals(typeTemp, LACCTYPE_PRTLIST, StringComparison.OrdinalIgnoreCase))
            {
                return eFILETYPE.SERVER_PRTLIST;
            }
            if (String.Equals(typeTemp, LACCTYPE_NOTE, StringComparison.OrdinalIgnoreCase))
            {
                return eFILETYPE.NOTE;
            }
            return eFILETYPE.UNKNOWN;
        }

        /// <summary>
        /// Device data, event data, client announcements, log files, replies and invalid mails are
        /// valid only when a date was found in the text. Notes, printer lists, device imports and
        /// user or device files are valid with or without a date.
        /// </summary>
        private static bool ValidateFileType(eFILETYPE FileType, Boolean bIsdateDelivered)
        {
            if (bIsdateDelivered && (eFILETYPE.DEVICEDATA == FileType))
            {
                return true;
            }
            if (bIsdateDelivered && (eFILETYPE.EVENTDATA == FileType))
            {
                return true;
            }
            if (bIsdateDelivered && (eFILETYPE.CLIENTANNOUNCEMENT == FileType))
            {
                return true;
            }
            if (bIsdateDelivered && (eFILETYPE.LOGFILE == FileType))
            {
                return true;
            }
            if (bIsdateDelivered && (eFILETYPE.REPLY == FileType))
            {
                return true;
            }
            if (bIsdateDelivered && (eFILETYPE.INVALID_EMAIL == FileType))
            {
                return true;
            }
            if (eFILETYPE.NOTE == FileType || eFILETYPE.SERVER_PRTLIST == FileType || eFILETYPE.DEVICEIMPORT == FileType || eFILETYPE.USERSCSV == FileType || eFILETYPE.USERSXML == FileType || eFILETYPE.DEVICESXML == FileType)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// With submitter "user1" and type "dev" the result is "dfm [user1, &lt;date&gt; UTC]-dev",
        /// and with an empty submitter it is "fsm [&lt;date&gt; UTC]-dev". The date is formatted
        /// yyyy-MM-dd HH-mm-ss.
        /// </summary>
        private static string CreateResultString(string sSubmitter, DateTime dDate, string sType)
        {
            string result;

            string dt = dDate.ToString("yyyy-MM-dd HH-mm-ss");

            if (!String.IsNullOrEmpty(sSubmitter))
            {
                result = $"{m_sDfmPraefix} [" + sSubmitter + ", " + dt + " UTC]-" + sType;
            }
            else
            {
                result = $"{m_sFsmPraefix} [" + dt + " UTC]-" + sType;
            }
            return result;
        }

        /// <summary>
        /// Path.GetExtension returns only the last extension, so "a.xml.zip" counts as ".zip".
        /// Notes, printer lists and device imports need .zip, and user and device XML files need
        /// .xml or .zip. UNKNOWN is rejected, and every other type is accepted with any extension.
        /// </summary>
        private bool IsValidAttachmentFile(eFILETYPE FileType, string sFilename)
        {
            bool bSuccess = true; // default

            string sExtension = Path.GetExtension(sFilename);

            switch (FileType)
            {

            case eFILETYPE.NOTE:
            case eFILETYPE.SERVER_PRTLIST:
            case eFILETYPE.DEVICEIMPORT:
                if (!String.Equals(sExtension, ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    bSuccess = false;
                }
                break;
            case eFILETYPE.USERSXML:
            case eFILETYPE.DEVICESXML:
                if (String.Equals(sExtension, ".xml", StringComparison.OrdinalIgnoreCase) || String.Equals(sExtension, ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                bSuccess = false;
                break;
            case eFILETYPE.UNKNOWN:
                bSuccess = false;
                break;
            default:
                break;
            }
            return bSuccess;
        }

        /// <summary>
        /// Gathers the plain and the HTML text parts, prefers plain text, extracts the submitter
        /// with label-based patterns and checks it against the database. It then writes a header
        /// .ini and the body as a .txt with a fresh timestamped name. Returns false when no
        /// submitter is found, the check fails or writing throws.
        /// </summary>
        private bool SaveReplyMail(OdbcConnection DbConnection, MimeKit.MimeMessage message, string sInFolder, ref string sSubmitter)
        {
            bool bResult = false; // default

            try
            {
                Match m;
                String regexp;
                String sPlainText = String.Empty;
                String sHtmlText = String.Empty;
                String sSnmpSubmitter = String.Empty;
                String sSnmpSubmitterHtml = String.Empty;
                Boolean bInvalid = true;

                sSubmitter = String.Empty;

                //  Check either plain text or html text body
                foreach (var txtpart in message.BodyParts.OfType<TextPart>())
                {
                    // All text parts of each kind are joined, so a mail with several plain parts
                    // is searched and saved as one text.
                    if (txtpart.IsHtml)
                    {
                        sHtmlText += txtpart.Text;
                    }
                    else
                    {
                        sPlainText += txtpart.Text;
                    }
                }
                if (!String.IsNullOrEmpty(sPlainText))
                {
                    if (!String.IsNullOrEmpty(m_MST_SnmpSubmitter))
                    {
                        // The label is inserted into the pattern unescaped, so any regex
                        // characters in it act as pattern syntax. The group takes the text between
                        // the second and third '*' after the label, or up to the line end.
                        sSnmpSubmitter = m_MST_SnmpSubmitter + "\\*[^*\\r\\n]*\\*([^*\\r\\n]*)";
                        // Fallback for the plain body: the label, any whitespace, then the rest of
                        // that line.
                        sSnmpSubmitterHtml = m_MST_SnmpSubmitter + "[ \\t\\r\\n]*([^\\r\\n]*)";
                    }
                    else
                    {
                        // Without a label, the first non-blank line of the plain text is taken as
                        // the submitter.
                        sSnmpSubmitter = "^\\s*([^\\r\\n]*)";
                        sSnmpSubmitterHtml = String.Empty;
                    }
                    m = Regex.Match(sPlainText, sSnmpSubmitter);
                    sSubmitter = (m.Success) ? m.Groups[1].Value : "";
                    if (String.IsNullOrEmpty(sSubmitter) && !String.IsNullOrEmpty(sSnmpSubmitterHtml))
                    {
                        m = Regex.Match(sPlainText, sSnmpSubmitterHtml);
                        sSubmitter = (m.Success) ? m.Groups[1].Value : "";
                    }

                    sSubmitter = sSubmitter.Trim();
                    bInvalid = String.IsNullOrEmpty(sSubmitter);
                }
                else
                    if (!String.IsNullOrEmpty(sHtmlText))
                {
                    if (!String.IsNullOrEmpty(m_MST_SnmpSubmitter))
                    {
                        //  First try expression peculiar to a marker report mail sent by devices with 1522 firmware
                        sSnmpSubmitter = "<[tT][dD]>" + m_MST_SnmpSubmitter + "</[tT][dD]>\\s*[^<]*<[tT][dD]><[bB]>([^<\\r\\n]*)";
                        // Fallback for HTML: the value cell after the label cell, without the bold
                        // tag.
                        sSnmpSubmitterHtml = "<[tT][dD]>" + m_MST_SnmpSubmitter + "</[tT][dD]>\\s*[^<]*<[tT][dD]>([^<\\r\\n]*)";
                    }
                    if (String.IsNullOrEmpty(sSubmitter) && !String.IsNullOrEmpty(sSnmpSubmitter))
                    {
                        m = Regex.Match(sHtmlText, sSnmpSubmitter);
                        sSubmitter = (m.Success) ? m.Groups[1].Value : "";
                    }
                    if (String.IsNullOrEmpty(sSubmitter) && !String.IsNullOrEmpty(sSnmpSubmitterHtml))
                    {
                        m = Regex.Match(sHtmlText, sSnmpSubmitterHtml);
                        sSubmitter = (m.Success) ? m.Groups[1].Value : "";
                    }

                    sSubmitter = sSubmitter.Trim();
                    bInvalid = String.IsNullOrEmpty(sSubmitter);
                }
                // Both body kinds end here; an empty submitter means the mail is not saved.
                if (!bInvalid)
                {
                    //  It's a general SNMP mail -> proceed with saving it to cascade folder for later processing!
                    if (IsValidSubmitter(DbConnection, sSubmitter))
                    {
                        String sTxtFilename = String.Empty;
                        String sIniFilename = String.Empty;
                        IniData data;

                        // The name has a resolution of one second, so when the .txt or .ini name
                        // is taken, the loop keeps building names until the clock moves to the
                        // next second.
                        do
                        {
                            string sNow = DateTime.UtcNow.ToString("yyyy-MM-dd HH-mm-ss");
                            sTxtFilename = sInFolder + m_sDfmPraefix + " [" + sSubmitter + ", " + sNow + " UTC]-reply.txt";
                            sIniFilename = Path.ChangeExtension(sTxtFilename, ".ini");
                        }
                        while (File.Exists(sTxtFilename) || File.Exists(sIniFilename));

                        FileIniDataParser parser = new FileIniDataParser();
                        data = new IniData();
                        String sMailDate = message.Date.ToString("yyyy-MM-dd HH-mm-ss");

                        //  Add new parameter, required for mail replies
                        data["MailHeader"]["Subject"] = message.Subject;
                        data["MailHeader"]["FromAddress"] = message.From.Mailboxes.First().Address;
                        data["MailHeader"]["From"] = message.From.Mailboxes.First().Name;
                        data["MailHeader"]["To"] = String.Join(",", message.To.Mailboxes.Select(mailbox => mailbox.Address));
                        data["MailHeader"]["ReplyTo"] = String.Join(",", message.ReplyTo.Mailboxes.Select(mailbox => mailbox.Address));
                        data["MailHeader"]["Date"] = sMailDate;
                        data["MailHeader"]["MailId"] = message.MessageId;
                        // The .ini is written before the body, so a failure while writing the body
                        // leaves the .ini without its .txt.
                        parser.WriteFile(sIniFilename, data);

                        //  plain text content takes priority!
                        if (!String.IsNullOrEmpty(sPlainText))
                        {
                            // The body is written as ISO-8859-1; characters outside that set do
                            // not survive the encoding unchanged.
                            using (var stream = new System.IO.FileStream(sTxtFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                            {
                                using (var sw = new System.IO.StreamWriter(stream, Encoding.GetEncoding("ISO-8859-1")))
                                {
                                    sw.Write(sPlainText);
                                }
                            }
                        }
                        else
                        if (!String.IsNullOrEmpty(sHtmlText))
                        {
                            using (var stream = new System.IO.FileStream(sTxtFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                            {
                                using (var sw = new System.IO.StreamWriter(stream, Encoding.GetEncoding("ISO-8859-1")))
                                {
                                    sw.Write(sHtmlText);
                                }
                            }
                        }
                        bResult = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log("Err", "SaveReplyMail: " + e.Message);
            }
            return bResult;

        }

        /// <summary>
        /// Picks "dfm [Invalid mail, &lt;now&gt; UTC]_N.txt" with N counting up from 1 until
        /// neither the .txt nor the .zip exists. It writes the raw message, packs it into a .zip
        /// with the same base name and deletes the .txt. Exceptions go to the caller.
        /// </summary>
        private void SaveInvalidMail(MimeKit.MimeMessage message, string sErrorFolder)
        {
            String filename = String.Empty;
            int iR = 0;

            do
            {
                iR++;
                string sNow = DateTime.UtcNow.ToString("yyyy-MM-dd HH-mm-ss");
                filename = sErrorFolder + m_sDfmPraefix + " [Invalid mail, " + sNow + " UTC]_" + iR + ".txt";
            } while (File.Exists(filename) || File.Exists(Path.ChangeExtension(filename, ".zip")));

            using (var stream = File.Create(filename))
            {
                message.WriteTo(stream);
            }

            string sFilename = Path.ChangeExtension(filename, ".zip");
            string sExtractfile = Path.GetFileName(filename);

            using (ZipArchive archive = System.IO.Compression.ZipFile.Open(sFilename, ZipArchiveMode.Create))
            {
                // The entry is named after the .txt file, so extracting the zip gives back the raw
                // message under that name.
                archive.CreateEntryFromFile(filename, sExtractfile);
            }

            // Only the zip stays in the error folder.
            File.Delete(filename);

        }
    }
