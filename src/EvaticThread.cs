/*
 * Runs a background worker that sends queued Evatic task files to a web service through a native
 * library. Initialize checks the tasks\evatic and tasks\error folders under AppDataPath and reads
 * the retry limit. Start launches Run on a new thread, and either Tap or a two-minute timer makes
 * Run call ManageTasks. ManageTasks walks the .ini task files oldest first and has ProcessTask
 * load the native library and call SendToWebService for each. The result decides between deleting
 * the task, counting a retry, or zipping it into the error folder. Stop cancels the shared token
 * and Join waits for the thread to end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using IniParser;
using IniParser.Exceptions;
using IniParser.Model;
using IO = System.IO;

public class EvaticThread
{
    /// <summary>
    /// Static, so every instance shares it, and it is only assigned here; once Stop cancels it, the
    /// token stays cancelled and any later Run loop ends at its first check.
    /// </summary>
    private static CancellationTokenSource cts                = new CancellationTokenSource();
    /// <summary>
    /// Guards writes of g_bHaveTasks between Tap, on the caller's thread, and Run on the worker
    /// thread.
    /// </summary>
    private static object g_TapLock                           = new object();
    /// <summary>
    /// Set by Start and read by Tap and Join; it is static, so the most recent Start across all
    /// instances decides what Join waits on and whether Tap does anything.
    /// </summary>
    private static Thread myThread                            = null;
    /// <summary>
    /// Passed as the third LogCallback argument by Log; calls that go straight to LogCallback pass
    /// null there instead.
    /// </summary>
    private const  string c_sLogFile                          = "quanevik_EVATIC.log";
	private static string g_sEvaticDLL                        = "evatic_ws_client.dll";
	private static string g_sEvaticDLLConfig                  = "evatic_ws_client_app.config";
	private static string g_sEvaticDLLProc                    = "SendToWebService";
    /// <summary>
    /// Minutes between periodic scans in Run; 2 gives a threshold of 2 * 1000 * 60 = 120000 ms on
    /// the stopwatch.
    /// </summary>
    private static int m_iCheckInterval                       = 2;

    /// <summary>
    /// Matches the native SendToWebService export: cdecl, six strings marshalled as ANSI char
    /// pointers and two ints; ProcessTask treats a return of 0 as sent and keeps any other value as
    /// the task's error code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int fnSendToWebService(
        [MarshalAs(UnmanagedType.LPStr)] string sConfigFile,
        [MarshalAs(UnmanagedType.LPStr)] string sEvaticFile,
        [MarshalAs(UnmanagedType.LPStr)] string sPatternXML,
        [MarshalAs(UnmanagedType.LPStr)] string sServerAddress,
        [MarshalAs(UnmanagedType.LPStr)] string sUser,
        [MarshalAs(UnmanagedType.LPStr)] string sPassword,
        int iSystemId,
        int bSslVerification
    );

    /// <summary>
    /// Receives type ("Inf", "Dbg", "Wrn", "Err"), message and an optional log file name;
    /// Initialize refuses to run without it, and every other method calls it unchecked.
    /// </summary>
    public Action<string, string, string> LogCallback { get; set; }
    public bool                           Debug       { get; set; }
    public string                         IniFile     { get; set; } = string.Empty;
    public string                         Oem         { get; set; } = string.Empty;
    public string                         ProductInternal { get; set; } = string.Empty;
    public string                         ProductFriendly { get; set; } = string.Empty;
    public string                         AppDataPath     { get; set; } = string.Empty;
    /// <summary>
    /// Number of failed transmissions after which a task is moved to the error folder; overridden
    /// by MaxEvaticRetries from IniFile.
    /// </summary>
    public int                            MaxRetries      { get; set; } = 3;

    public EvaticThread()
    {
    }

    /// <summary>
    /// Returns true only when both task folders exist and IniFile was read. A missing folder, an
    /// unreadable file or a non-numeric MaxEvaticRetries lands in the catch, is logged, and leaves
    /// the result false. Without LogCallback it returns false without logging anything.
    /// </summary>
    public bool Initialize()
    {
        bool bInit = false;

        if (LogCallback == null)
            return false;

        try
        {
            LogCallback("Inf", "Initializing evatic thread", null);

            // ManageTasks and RemoveTask read these two folder fields, so Initialize must succeed
            // before Start.
            g_sTaskFolder = IO.Path.Combine(AppDataPath, "tasks", "evatic");
            if (!IO.Directory.Exists(g_sTaskFolder))
                throw new Exception("Missing tasks\\evatic folder");

            g_sErrorFolder = IO.Path.Combine(AppDataPath, "tasks", "error");
            if (!IO.Directory.Exists(g_sErrorFolder))
                throw new Exception("Missing tasks\\error folder");

            FileIniDataParser parser = new FileIniDataParser();
            IniData           data   = parser.ReadFile(IniFile);
            string            sValue = data["Mailer Process"]?["MaxEvaticRetries"];
            // A missing section or an empty value keeps the default of 3.
            if (!string.IsNullOrEmpty(sValue))
                MaxRetries = int.Parse(sValue);

            bInit = true;
        }
        catch (Exception ex)
        {
             LogCallback("Err", "Evatic.Initialize: " + ex.Message, null);
        }

        LogCallback("Inf", "Evatic thread " + (bInit ? "initialized" : "initialization failed"), null);
        return bInit;
    }

    /// <summary>
    /// Routes messages from the task path to LogCallback together with c_sLogFile.
    /// </summary>
    private void Log(string sType, string sMessage)
    {
        LogCallback(sType, sMessage, c_sLogFile);
    }

    /// <summary>
    /// Each call creates a new thread and overwrites myThread; Run relies on the folder fields that
    /// Initialize sets.
    /// </summary>
    public void Start()
    {
        myThread = new Thread(Run);
        myThread.Start();
    }

    public void Stop()
    {
        // Only requests cancellation. Run notices it at its next loop check, which can be up to 5
        // s later, or longer while ManageTasks is busy or in its 60 s pause.
        cts.Cancel();
    }

    public void Join()
    {
        if (myThread != null)
            myThread.Join();
    }
		
    /*
     * Manages signal exchange with thread
     */
    public void Tap()
    {
        // Before Start there is no thread, so a tap is ignored and the flag stays unset.
        if (myThread != null)
        {
            Monitor.Enter(g_TapLock);
            g_bHaveTasks = true;
            Monitor.Exit(g_TapLock);
        }
    }
    /// <summary>
    /// Set by Tap, then consumed and cleared by Run; it triggers a scan at the next 5 s wake-up
    /// without waiting for the interval.
    /// </summary>
    private bool g_bHaveTasks = false;
    private string g_sTaskFolder = string.Empty;
    private string g_sErrorFolder = string.Empty;

    /// <summary>
    /// Polls every 5 s. A scan happens when Tap set the flag, or when at least m_iCheckInterval
    /// minutes have passed on the stopwatch since the last scan. After ManageTasks the stopwatch
    /// restarts, so a tap at 90 s moves the next periodic scan to 120 s after that tapped scan.
    /// </summary>
    private void Run()
    {
        LogCallback("Inf", "Evatic thread started", null);

        Stopwatch oStopWatch = new Stopwatch();
        oStopWatch.Start();

        bool bProcessTasks;
        while (!cts.Token.IsCancellationRequested)
        {
            bProcessTasks = false;
            if (g_bHaveTasks)
            {
                Monitor.Enter(g_TapLock);
                g_bHaveTasks = false;
                Monitor.Exit(g_TapLock);

                // Stopping here freezes the elapsed time before the check below; the Restart after
                // ManageTasks starts a fresh interval either way.
                oStopWatch.Stop();
                bProcessTasks = true;
            }

            if (oStopWatch.ElapsedMilliseconds >= (m_iCheckInterval * 1000 * 60))
            {
                Log("Dbg", "Checking evatic tasks");
                bProcessTasks = true;
            }

            if (bProcessTasks)
            {
                ManageTasks();
                oStopWatch.Restart();
            }

            // Sets the polling granularity: both a tap and a cancellation are seen within about 5
            // s.
            Thread.Sleep(5000);
        }

        oStopWatch.Stop();
        LogCallback("Inf", "Evatic thread terminates", null);
    }


    /// <summary>
    /// Processes task files oldest first by creation time; only .ini files whose [Task] MTA value
    /// is "evatic" are sent, and others are left untouched. A failure increments TransmitErrors in
    /// the task file itself. Below MaxRetries the scan pauses 60 s and stops, leaving later tasks
    /// for the next pass; at MaxRetries the task is zipped to the error folder and deleted. With
    /// MaxRetries 3, a task that always fails pauses after attempts 1 and 2 and is moved on attempt
    /// 3.
    /// </summary>
    private void ManageTasks()
    {
        DirectoryInfo di = new DirectoryInfo(g_sTaskFolder);
        // ToArray takes a snapshot of the listing, so files deleted during the loop do not disturb
        // the iteration.
        foreach (FileInfo fi in di.GetFiles().OrderBy(p => p.CreationTime).ToArray())
        {
            if (Path.GetExtension(fi.Name).Equals(".ini", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    FileIniDataParser parser   = new FileIniDataParser();
                    // Task files are read and written as UTF-16 (Encoding.Unicode), so both sides
                    // of the round trip must use it.
                    IniData           taskData = parser.ReadFile(fi.FullName, Encoding.Unicode);
                    bool              bDoDelete = false;

                    if (taskData["Task"]["MTA"] == "evatic")
                    {
                        int iErrorCode   = 0;
                        int iTransmitErr = 0;

                        Log("Inf", "Processing Evatic task " + fi.Name);

                        bDoDelete = ProcessTask(fi.FullName, taskData, ref iErrorCode);
                        if (!bDoDelete)
                        {
                            string sValue = taskData["Task"]["TransmitErrors"];
                            if (!string.IsNullOrEmpty(sValue))
                                iTransmitErr = int.Parse(sValue);

                            // The counter is written back before the decision, so it survives a
                            // RemoveTask exception; the next pass then finds it at or above
                            // MaxRetries again and retries the move.
                            taskData["Task"]["TransmitErrors"] = Convert.ToString(++iTransmitErr, 10);
                            parser.WriteFile(fi.FullName, taskData, Encoding.Unicode);

                            if (iTransmitErr >= MaxRetries)
                            {
                                RemoveTask(fi, taskData, iErrorCode);
                                Log("Wrn", string.Format("Evatic task {0} moved to error after {1} attempts", fi.Name, MaxRetries));
                                bDoDelete = true;
                            }
                            else
                            {
                                Log("Wrn", "Pausing Evatic tasks due to transmit error");
                                Thread.Sleep(60000);
                                // Leaving the loop keeps later tasks queued behind the failing one
                                // instead of sending them past it.
                                break;
                            }
                        }
                    }

                    // Reached on success or after a move to the error folder; a RemoveTask
                    // exception jumps to the catch and skips it, keeping both files.
                    if (bDoDelete)
                        DeleteTask(fi.FullName, taskData);
                }
                catch (Exception ex)
                {
                    // Any exception, including an unparsable TransmitErrors value, is logged for
                    // this file and the loop continues with the next task.
                    Log("Err", "Evatic.ManageTasks: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Writes "&lt;task name&gt; [&lt;error code&gt;].zip" containing the data file, if it still
    /// exists, and the task file. For example, "a.ini" with code 5 gives "a [5].zip". The originals
    /// are deleted afterwards by DeleteTask; a failure is rethrown, so that they stay for the next
    /// pass.
    /// </summary>
    private void RemoveTask(FileInfo File, IniData TaskData, int iErrorCode)
    {
        try
        {
            string           sTaskPath = Path.GetDirectoryName(File.FullName);
            string           sErrFile  = Path.GetFileNameWithoutExtension(File.Name) + " [" + iErrorCode.ToString() + "].zip";
            // g_sErrorFolder is built from AppDataPath; when that path is rooted, Path.Combine
            // discards sTaskPath and the zip goes straight into the error folder.
            string           sZipPath  = Path.Combine(sTaskPath, g_sErrorFolder, sErrFile);

                // An existing zip with the same name and code is replaced; its attributes are
                // reset first so a read-only file can be deleted.
                if (IO.File.Exists(sZipPath))
                {
                    IO.File.SetAttributes(sZipPath, FileAttributes.Normal);
                    IO.File.Delete(sZipPath);
                }

                using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.Open(sZipPath, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // The data file may already be gone, in which case only the task file is
                    // archived.
                    if (IO.File.Exists(TaskData["Task"]["EvaticFile"]))
                    {
                        string sFilename = IO.Path.GetFileName(TaskData["Task"]["EvaticFile"]);
                        zip.CreateEntryFromFile(TaskData["Task"]["EvaticFile"], sFilename, System.IO.Compression.CompressionLevel.Optimal);
                    }

                    zip.CreateEntryFromFile(File.FullName, File.Name, System.IO.Compression.CompressionLevel.Optimal);
                }
        }
        catch (Exception ex)
        {
            Log("Err", "Evatic.RemoveTask: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Deletes the data file named by EvaticFile, then the task file, resetting attributes first so
    /// read-only files can go. Failures are logged and swallowed, so a file that cannot be deleted
    /// stays in place and is seen again on a later pass.
    /// </summary>
    private void DeleteTask(string sTaskFile, IniData TaskData)
    {
        try
        {
            string sEvaticFile = TaskData["Task"]["EvaticFile"];

            if (!string.IsNullOrEmpty(sEvaticFile))
            {
                if (File.Exists(sEvaticFile))
                {
                    IO.File.SetAttributes(sEvaticFile, FileAttributes.Normal);
                    File.Delete(sEvaticFile);
                }
            }

            if (File.Exists(sTaskFile))
            {
                IO.File.SetAttributes(sTaskFile, FileAttributes.Normal);
                File.Delete(sTaskFile);
            }
        }
        catch (Exception ex)
        {
            Log("Err", "Evatic.DeleteTask: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns true only when the native call returns 0, and sets iErrorCode to that return value.
    /// A missing pattern, library, config or data file, or a bad EvcSystemId, throws into the catch
    /// and yields false with iErrorCode left at 0. The same happens when the library cannot be
    /// loaded or lacks the export.
    /// </summary>
    private bool ProcessTask(string sTaskFile, IniData TaskData, ref int iErrorCode)
    {
        bool bTransmitted = false;

        if (File.Exists(sTaskFile))
        {
            try
            {
                // Despite the name, sBinPath is the common application data folder. The pattern
                // file lives under Oem and ProductInternal below it, while the library and its
                // config sit beside the running executable.
                string sBinPath    = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string sPattern    = Path.Combine(sBinPath, Oem, ProductInternal, "server", "pmd", "pool", "accMibPatternDef.xml");
                string sExePath    = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                string sDLL        = Path.Combine(sExePath, g_sEvaticDLL);
                string sConfig     = Path.Combine(sExePath, g_sEvaticDLLConfig);
                string sEvaticFile = TaskData["Task"]["EvaticFile"];

                if (!File.Exists(sPattern))
                    throw new InvalidOperationException("Missing file " + sPattern);

                if (!File.Exists(sDLL))
                    throw new InvalidOperationException("Missing file " + sDLL);

                if (!File.Exists(sConfig))
                    throw new InvalidOperationException("Missing file " + sConfig);

                if (File.Exists(sEvaticFile))
                {
                    string      sServerAddress = TaskData["Task"]["EvcServerAddress"];
                    string      sUserName      = TaskData["Task"]["EvcAccount"];
                    string      sPassword      = TaskData["Task"]["EvcPassword"];
                    long        iFileSize      = new FileInfo(sEvaticFile).Length;
                    int         iSystemId      = int.Parse(TaskData["Task"]["EvcSystemId"]);
                    // Only "yes" in any case, or exactly "1", enables verification; any other
                    // value, including a missing one, sends 0.
                    int         iSSLCheck      = (string.Equals(TaskData["Task"]["EvcSSLCheck"], "yes", StringComparison.OrdinalIgnoreCase) ||
                                                 string.Equals(TaskData["Task"]["EvcSSLCheck"], "1")) ? 1 : 0;
                    // The library is loaded and freed around each single task, so no handle is
                    // kept between calls; a zero handle skips the call and leaves the result
                    // false.
                    IntPtr      hEvaticDLL     = NativeMethods.LoadLibrary(sDLL);

                    if (hEvaticDLL != IntPtr.Zero)
                    {
                        IntPtr hSendToWebServiceProc = NativeMethods.GetProcAddress(hEvaticDLL, g_sEvaticDLLProc);
                        if (hSendToWebServiceProc != IntPtr.Zero)
                        {
                            fnSendToWebService SendToWebServiceProc = Marshal.GetDelegateForFunctionPointer<fnSendToWebService>(hSendToWebServiceProc);
                            Stopwatch          oStopWatch           = new Stopwatch();

                            oStopWatch.Start();
                            int iEvaticErr = SendToWebServiceProc(sConfig, sEvaticFile, sPattern, sServerAddress, sUserName, sPassword, iSystemId, iSSLCheck);
                            oStopWatch.Stop();

                            bTransmitted = (iEvaticErr == 0);
                            iErrorCode   = iEvaticErr;

                            // Bytes per second from the measured call time; 50000 bytes in 250 ms
                            // gives 50000 / 0.25 = 200000.00. The value is only logged after a
                            // successful call.
                            double dBytesPerSec = iFileSize / (oStopWatch.ElapsedMilliseconds / 1000.0);
                            string sMessage = string.Format("Evatic API returns {0} after {1} ms calling server at {2}", iEvaticErr, oStopWatch.ElapsedMilliseconds, sServerAddress);
                            Log(bTransmitted ? "Inf" : "Err", sMessage);

                            if (bTransmitted)
                            {
                                sMessage = string.Format("Evatic file size {0} bytes transferred with {1:F2} bytes/sec", iFileSize, dBytesPerSec);
                                Log("Inf", sMessage);
                            }
                        }

                        // Freed whether or not the export was found, so each load is paired with
                        // one free.
                        NativeMethods.FreeLibrary(hEvaticDLL);
                    }
                }
                else
                {
                    throw new InvalidOperationException("Missing file " + sEvaticFile);
                }
            }
            catch (Exception ex)
            {
                Log("Err", "Evatic.ProcessTask: " + ex.Message);
            }
        }

        return bTransmitted;
    }
}
