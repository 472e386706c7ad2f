/*
 * Gives the tests shared access to the repository root, the built program, the test database over
 * ODBC and the mailer mailbox over plain IMAP. Every data folder gets its own accserver.ini,
 * copied from the sample, with the ODBC keys set. Tests then change keys in place with SetIni and
 * read logs from its logs folder. Start, Interrupt and WaitFor let tests run the program as a
 * child process, stop it with SIGINT and poll for results.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// What the tests share: the services that tests/run.sh starts (DSN qvtest, Dovecot user mailer on
/// 127.0.0.1, the stand-ins), data folders laid out as the README says, and the built program.
/// </summary>
static class TestEnv
{
    public const string Dsn = "DSN=qvtest;UID=postgres;PWD=postgres";
    /// <summary>
    /// The search climbs parent folders until it finds src/quaneVik.csproj. For example,
    /// "/r/tests/bin/" is trimmed to "/r/tests/bin", whose parent is "/r/tests". If no parent has
    /// the project, GetDirectoryName gives null at the file system root and Path.Combine throws, so
    /// TestEnv fails to initialize.
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// The program must be built in Debug for net10.0 before the tests run.
    /// </summary>
    public static readonly string AppHost = Path.Combine(Root, "src", "bin", "Debug", "net10.0", "quaneVik");

    static string FindRoot(string sDir)
    {
        return File.Exists(Path.Combine(sDir, "src", "quaneVik.csproj")) ? sDir : FindRoot(Path.GetDirectoryName(sDir.TrimEnd('/')));
    }

    /// <summary>A data folder with the sample ini pointed at the test DSN; returns its path with a trailing '/'.</summary>
    public static string NewDataFolder(params string[] folders)
    {
        // The trailing '/' lets callers append file and folder names directly.
        string sData = Path.Combine(Path.GetTempPath(), "qv-" + Guid.NewGuid().ToString("N")) + "/";
        foreach (string sFolder in folders)
            Directory.CreateDirectory(sData + sFolder);
        // Needed when no subfolders are named, since then nothing above has created the folder.
        Directory.CreateDirectory(sData);
        SetIni(sData, ("OdbcSource", "qvtest"), ("OdbcUser", "postgres"), ("OdbcPass", "postgres"));
        return sData;
    }

    /// <summary>Rewrites keys of the data folder's ini, starting from the sample when it has none.</summary>
    public static void SetIni(string sData, params (string sKey, string sValue)[] values)
    {
        string sIni = sData + "accserver.ini";
        // Lines come from the folder's own ini, or from src/accserver.ini on the first call.
        string[] lines = File.ReadAllLines(File.Exists(sIni) ? sIni : Path.Combine(Root, "src", "accserver.ini"));
        foreach (var (sKey, sValue) in values)
            lines = lines.Select(l => l.StartsWith(sKey + "=") ? sKey + "=" + sValue : l).ToArray();
        File.WriteAllLines(sIni + ".new", lines);
        // The file is written beside the ini and then moved over it. A program reading the ini
        // meanwhile sees the old or the new text rather than a partly written file.
        File.Move(sIni + ".new", sIni, true);
    }

    public static string Log(string sData, string sName = "quanevik.log")
    {
        string sFile = sData + "logs/" + sName;
        // A missing log reads as empty, so wait conditions keep polling until the program creates
        // it.
        return File.Exists(sFile) ? File.ReadAllText(sFile) : "";
    }

    public static void WaitFor(Func<bool> condition, int iSeconds = 30)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            // Fails with "timed out" once iSeconds have passed, checking again every 200 ms.
            Assert.True(watch.Elapsed.TotalSeconds < iSeconds, "timed out");
            Thread.Sleep(200);
        }
    }

    /// <summary>Runs the built program through its own executable.</summary>
    public static Process Start(string sData, string sArg = null, string sProxy = null)
    {
        // Standard output is redirected, so callers must read it or the child can block when the
        // pipe fills.
        ProcessStartInfo psi = new ProcessStartInfo(AppHost) { RedirectStandardOutput = true };
        psi.ArgumentList.Add(sData + "accserver.ini");
        if (sArg != null)
            psi.ArgumentList.Add(sArg);
        if (sProxy != null)
            psi.Environment["HTTPS_PROXY"] = sProxy;
        return Process.Start(psi);
    }

    public static void Interrupt(int iPid)
    {
        // Waits only for kill itself to finish. Callers wait for the target to exit.
        Process.Start("kill", "-INT " + iPid).WaitForExit();
    }

    public static void Sql(string sSql, params object[] values)
    {
        using (OdbcConnection cn = new OdbcConnection(Dsn))
        using (OdbcCommand cmd = new OdbcCommand(sSql, cn))
        {
            cn.Open();
            foreach (object value in values)
                cmd.Parameters.AddWithValue("?", value);
            cmd.ExecuteNonQuery();
        }
    }

    public static void SetCascade(string sKey, string sValue)
    {
        // Deleting before inserting leaves one row per key, however often it is set.
        Sql("DELETE FROM accSystem WHERE sSection = 'Cascade' AND sKey = ?", sKey);
        Sql("INSERT INTO accSystem (sSection, sKey, sValue) VALUES ('Cascade', ?, ?)", sKey, sValue);
    }

    static ImapClient Mailbox()
    {
        ImapClient client = new ImapClient();
        // This is the same mailer mailbox the receiver reads, here over plain IMAP on 10143.
        client.Connect("127.0.0.1", 10143, SecureSocketOptions.None);
        client.Authenticate("mailer", "secret");
        client.Inbox.Open(FolderAccess.ReadWrite);
        return client;
    }

    public static void PutMails(params MimeMessage[] messages)
    {
        using (ImapClient client = Mailbox())
            foreach (MimeMessage message in messages)
                client.Inbox.Append(message);
    }

    public static int MailCount()
    {
        using (ImapClient client = Mailbox())
            return client.Inbox.Count;
    }

    public static MimeMessage Mail(string sSubject, string sBody, string sAttachment = null)
    {
        BodyBuilder body = new BodyBuilder { TextBody = sBody };
        if (sAttachment != null)
            body.Attachments.Add(sAttachment, System.Text.Encoding.ASCII.GetBytes("data of " + sAttachment));
        // The sender display name "Device" is what ReceiveTests finds in the filed .ini.
        MimeMessage message = new MimeMessage(new[] { new MailboxAddress("Device", "device@example.com") },
                                              new[] { new MailboxAddress("Mailer", "mailer@example.com") }, sSubject, body.ToMessageBody());
        return message;
    }
}
