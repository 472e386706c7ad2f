/*
 * Starts the mail process from one settings file. Main reads the [Mailer Process] section and
 * derives a key and a salt from the machine name for the oauthEntraId object. It then either runs
 * single sign-on and exits, or starts the receiver and Evatic threads. Every component writes
 * through the same Log method, which is passed in as a callback and writes to the console and a
 * logs folder beside the settings file. New .ini files in tasks/evatic wake the Evatic thread
 * early, and the process blocks until SIGINT or SIGTERM before stopping and joining both threads.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

using MimeKit;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Net.Imap;
using MailKit.Security;

using IniParser;
using IniParser.Model;


internal enum eMailProtocol {
    POP3 = 0
    , IMAP = 1
}

internal enum eFILETYPE {
    UNKNOWN = 0
    ,
    DEVICEIMPORT = 1
    ,
    DEVICEDATA = 2
    ,
    EVENTDATA = 3
    ,
    SERVER_PRTLIST = 4
    ,
    REPLY = 5
    ,
    NOTE = 6
    ,
    LOGFILE = 7
    ,
    CLIENT_DEVICELIST = 8
    ,
    INVALID_EMAIL = 9
    ,
    USERSCSV = 10
    ,
    USERSXML = 11
    ,
    DEVICESXML = 12
    ,
    CLIENTANNOUNCEMENT = 13
}

/// <summary>
/// Declares kernel32 entry points for loading a library at run time, looking up an exported
/// function by name and releasing the module; these imports resolve only where kernel32.dll exists,
/// that is on Windows.
/// </summary>
internal static class NativeMethods {
    [DllImport("kernel32.dll")]
    public static extern IntPtr LoadLibrary(string dllToLoad);
    [DllImport("kernel32.dll")]
    public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
    [DllImport("kernel32.dll")]
    public static extern bool FreeLibrary(IntPtr hModule);
}

namespace quaneVik
{
    /// <summary>
    /// Starts the mail process: reads the server's settings file, hands its values and the log
    /// callbacks to the receiver and Evatic threads and runs them until Ctrl+C or SIGTERM.
    /// Usage: quaneVik &lt;ini file&gt; [/sso] [/debug] [/pop3log] [/imaplog]
    /// </summary>
    public class Program
    {
        private const  string c_sLogFile   = "quanevik.log";
        /// <summary>
        /// Serializes the console write and the file append of every Log call, so lines from the
        /// receiver, Evatic and main threads neither interleave nor collide on the same file.
        /// </summary>
        private static object g_LogLock    = new object();
        private static bool   g_bDebug     = false;
        /// <summary>
        /// Set by Main to the logs folder with a trailing separator, because Log and ArchiveLog
        /// concatenate file names straight onto it; until Main sets it, paths resolve against the
        /// working directory.
        /// </summary>
        private static string g_sLogsFolder = string.Empty;

        public static string BuildOdbcConnectionString(string sSource, string sUser, string sPass)
        {
            // For example ("src", "u", "p") gives "DSN=src;UID=u;PWD=p".
            return "DSN=" + sSource + ";UID=" + sUser + ";PWD=" + sPass;
        }

        /// <summary>
        /// Appends "&lt;local time&gt; &lt;level&gt; &lt;message&gt;" to sLogname, or to
        /// quanevik.log when it is null, and to the console. Debug lines only with /debug.
        /// </summary>
        private static void Log(string sLevel, string sMessage, string sLogname)
        {
            // Debug lines are dropped before any formatting or locking unless /debug was given;
            // every other level is written.
            if (sLevel == LogLevels.Debug && !g_bDebug)
                return;

            string sLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + sLevel + " " + sMessage;
            lock (g_LogLock)
            {
                Console.WriteLine(sLine);
                // A failed append is reported on the console only and swallowed, so a file error
                // does not propagate into the calling thread.
                try
                {
                    File.AppendAllText(g_sLogsFolder + (sLogname ?? c_sLogFile), sLine + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Log: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Moves an existing protocol log into "&lt;name&gt; &lt;yyyy-MM-dd HH-mm-ss&gt;.zip" beside
        /// it, so that the next session starts a fresh file.
        /// </summary>
        private static void ArchiveLog(string sLogname)
        {
            string sLogFile = g_sLogsFolder + sLogname;
            try
            {
                if (File.Exists(sLogFile))
                {
                    string sZipFile = g_sLogsFolder + Path.GetFileNameWithoutExtension(sLogname) + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".zip";
                    // Update mode creates the archive or opens an existing one of the same name,
                    // so two archives made within the same second add a second entry of that name
                    // to one zip.
                    using (ZipArchive zip = ZipFile.Open(sZipFile, ZipArchiveMode.Update))
                    {
                        zip.CreateEntryFromFile(sLogFile, sLogname, CompressionLevel.Optimal);
                    }
                    // The source is deleted only after the archive has been disposed and so
                    // written; if zipping throws, the catch leaves the log in place and records
                    // the error in the main log.
                    File.Delete(sLogFile);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevels.Error, "ArchiveLog: " + ex.Message, null);
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !File.Exists(args[0]))
            {
                Console.WriteLine("Usage: quaneVik <ini file> [/sso] [/debug] [/pop3log] [/imaplog]");
                return 1;
            }

            // The full path makes the directory lookup work for a bare name such as mailer.ini,
            // whose GetDirectoryName would otherwise be empty; the logs and tasks folders all hang
            // off this directory.
            string sIniFile     = Path.GetFullPath(args[0]);
            string sAppDataPath = Path.GetDirectoryName(sIniFile) + Path.DirectorySeparatorChar;
            bool   bSso         = args.Any(a => string.Equals(a, "/sso", StringComparison.OrdinalIgnoreCase));
            bool   bPop3Log     = args.Any(a => string.Equals(a, "/pop3log", StringComparison.OrdinalIgnoreCase));
            bool   bImapLog     = args.Any(a => string.Equals(a, "/imaplog", StringComparison.OrdinalIgnoreCase));
            g_bDebug            = args.Any(a => string.Equals(a, "/debug", StringComparison.OrdinalIgnoreCase));
            g_sLogsFolder       = sAppDataPath + "logs" + Path.DirectorySeparatorChar;
            // Must precede the first Log call that appends to a file; CreateDirectory does nothing
            // when the folder already exists.
            Directory.CreateDirectory(g_sLogsFolder);

            KeyDataCollection settings = new FileIniDataParser().ReadFile(sIniFile)["Mailer Process"];

            // The key (32-byte SHA-256) and the salt (16-byte MD5) are both hashes of the machine
            // name, so they repeat on every run on the same host and change if the host is
            // renamed.
            byte[] machine = Encoding.UTF8.GetBytes(Environment.MachineName);
            oauthEntraId entraId = new oauthEntraId();
            entraId.LogCallback  = Log;
            entraId.AppDataPath  = sAppDataPath;
            entraId.CryptKey     = SHA256.HashData(machine);
            entraId.CryptSalt    = MD5.HashData(machine);
            entraId.Initialize();

            // With /sso only the sign-on runs; neither the task database nor the threads are
            // touched, and its result becomes the exit code.
            if (bSso)
                return entraId.DoSingleSignOn() ? 0 : 1;

            TaskTracker.LogCallback = Log;
            TaskTracker.Initialize(Path.Combine(sAppDataPath, "tasks", "quanevik_tasks.db"));

            ReceiveThread receiver       = new ReceiveThread();
            receiver.LogCallback         = Log;
            receiver.ArchiveLogCallback  = ArchiveLog;
            receiver.IniFile             = sIniFile;
            receiver.LogsFolder          = g_sLogsFolder;
            receiver.AppDataPath         = sAppDataPath;
            receiver.OdbcSource          = settings["OdbcSource"];
            receiver.OdbcDbms            = settings["OdbcDbms"];
            receiver.OdbcUser            = settings["OdbcUser"];
            receiver.OdbcPass            = settings["OdbcPass"];
            receiver.ProductFriendly     = settings["ProductFriendly"];
            receiver.POP3Log             = bPop3Log;
            receiver.IMAPLog             = bImapLog;
            receiver.Debug               = g_bDebug;
            receiver.EntraId             = entraId;
            // A thread that fails to initialize is not started, but the process keeps going as
            // long as the other one started.
            bool bReceiver               = receiver.Initialize();
            if (bReceiver)
                receiver.Start();

            EvaticThread evatic      = new EvaticThread();
            evatic.LogCallback       = Log;
            evatic.Debug             = g_bDebug;
            evatic.IniFile           = sIniFile;
            evatic.AppDataPath       = sAppDataPath;
            evatic.Oem               = settings["Oem"];
            evatic.ProductInternal   = settings["ProductInternal"];
            evatic.ProductFriendly   = settings["ProductFriendly"];
            bool bEvatic             = evatic.Initialize();
            FileSystemWatcher watcher = null;
            if (bEvatic)
            {
                evatic.Start();
                // A new task goes out at the thread's next wake rather than after its interval.
                watcher = new FileSystemWatcher(Path.Combine(sAppDataPath, "tasks", "evatic"), "*.ini");
                // The tasks/evatic folder must already exist, or the FileSystemWatcher constructor
                // above throws; only Created events for *.ini files call Tap.
                watcher.Created += (sender, e) => evatic.Tap();
                watcher.EnableRaisingEvents = true;
            }

            if (!bReceiver && !bEvatic)
            {
                Log(LogLevels.Error, "Neither the receiver nor the Evatic thread initialized, exiting", null);
                return 1;
            }

            ManualResetEvent stopEvent = new ManualResetEvent(false);
            // Cancelling the signal stops the runtime's default termination, so control returns
            // here and the orderly shutdown below runs.
            Action<PosixSignalContext> onSignal = ctx => { ctx.Cancel = true; stopEvent.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
            {
                stopEvent.WaitOne();
            }

            Log(LogLevels.Info, "Stopping threads", null);
            // The watcher goes first so no tap reaches a stopping thread; both threads are told to
            // stop before either is joined, letting them wind down in parallel.
            watcher?.Dispose();
            receiver.Stop();
            evatic.Stop();
            receiver.Join();
            evatic.Join();
            Log(LogLevels.Info, "Mail process terminates", null);
            return 0;
        }
    }
}
