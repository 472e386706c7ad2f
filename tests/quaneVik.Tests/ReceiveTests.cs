/*
 * Tests the mail receiver by running the program's Main on a background thread in the test
 * process, all sharing one ReceiverFixture. The fixture seeds user and mailbox rows in the test
 * database and starts the receiver. Each test puts mails into the Dovecot mailbox over IMAP and
 * waits until the receiver has emptied it or finished a whole pass. It then checks what was filed
 * under cascade/in, inqueue or error, and what was logged. The fixture and mailbox are shared and
 * test order is not fixed, so a test that changes ini keys or leaves error files undoes that
 * itself.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MimeKit;
using quaneVik;
using Xunit;

/// <summary>
/// Runs the program in this process on one data folder with the receiver's first check brought
/// forward and Mailrcvcheckmin 0, so that it checks the mailbox every 5 seconds.
/// </summary>
public class ReceiverFixture : IDisposable
{
    /// <summary>
    /// Creating cascade/in/error also creates cascade/in.
    /// </summary>
    public readonly string Data = TestEnv.NewDataFolder("cascade/in/error", "cascade/inqueue");
    readonly Thread m_Main;
    int m_iExitCode = -1;

    public ReceiverFixture()
    {
        TestEnv.Sql("DELETE FROM accUsers");
        TestEnv.Sql("DELETE FROM accSystem");
        // Each user row tests one rule: alice is plain, bob is locked, carol is a device manager
        // with a future end date, dave has a future end date, erin's validity has ended, and 9 is
        // the default user named in the next row.
        TestEnv.Sql("INSERT INTO accUsers (Id, Name, DeviceManager, Locked, ValidUntil) VALUES (1, 'alice', 0, 0, NULL), (2, 'bob', 0, 1, NULL), " +
                    "(3, 'carol', 1, 0, '2099-12-31'), (4, 'dave', 0, 0, '2099-12-31'), (5, 'erin', 0, 0, '2020-01-31'), (9, 'default', 0, 0, NULL)");
        TestEnv.Sql("INSERT INTO accSystem (sSection, sKey, sValue) VALUES ('Defaults', 'User', '9')");
        // Mailbox settings are stored as Cascade rows in accSystem, and the password is stored as
        // the hex of its ASCII bytes. POP3 without TLS on 10110 is the starting point that
        // Reconfigure later changes.
        foreach (var (sKey, sValue) in new[] { ("Mailrcvhost", "127.0.0.1"), ("Mailrcvport", "10110"), ("Mailrcvusername", "mailer"),
                                               ("Mailrcvpassword", Convert.ToHexString(Encoding.ASCII.GetBytes("secret"))), ("Mailrcvssl", "none"),
                                               ("Mailrcvprotocol", "pop3"), ("Mailrcvcheckmin", "0"), ("Mailtimeoutsec", "30") })
            TestEnv.SetCascade(sKey, sValue);
        // This must happen before Main starts the receiver thread. If the private static field is
        // renamed, GetField returns null and this line throws a NullReferenceException.
        typeof(ReceiveThread).GetField("m_iRcvInterval", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
        // A UI language without a language file of its own, so that the English file is used.
        m_Main = new Thread(() => m_iExitCode = Program.Main(new[] { Data + "accserver.ini", "/debug" })) { IsBackground = true, CurrentUICulture = CultureInfo.InvariantCulture };
        m_Main.Start();
        TestEnv.WaitFor(() => TestEnv.Log(Data).Contains("Receiver thread started"));
    }

    /// <summary>Applies new mailbox settings and returns once a whole pass has run with them.</summary>
    public void Reconfigure(string sProtocol, int iPort, string sSsl)
    {
        TestEnv.SetCascade("Mailrcvprotocol", sProtocol);
        TestEnv.SetCascade("Mailrcvport", iPort.ToString());
        TestEnv.SetCascade("Mailrcvssl", sSsl);
        int iStart = TestEnv.Log(Data, "quanevik_RECEIVER.log").Length;
        // A pass already under way when the rows changed may have read the old settings. The
        // second "Next mail check" logged after iStart ends a pass that began after the change.
        // Substring(iStart) relies on the log only growing in the meantime.
        TestEnv.WaitFor(() => Regex.Matches(TestEnv.Log(Data, "quanevik_RECEIVER.log").Substring(iStart), "Next mail check").Count >= 2);
    }

    public string[] Files(string sFolder)
    {
        return Directory.GetFiles(Data + sFolder).Select(Path.GetFileName).OrderBy(f => f).ToArray();
    }

    public void Dispose()
    {
        // SIGINT goes to the test process itself. Main is expected to catch it, shut down and
        // return 0, and Join waits for that.
        TestEnv.Interrupt(Environment.ProcessId);
        m_Main.Join();
        Assert.Equal(0, m_iExitCode);
    }
}

/// <summary>
/// One ReceiverFixture is created before the first test of this collection and disposed after the
/// last, so the program runs only once for all of them.
/// </summary>
[CollectionDefinition("receiver")]
public class ReceiverCollection : ICollectionFixture<ReceiverFixture> { }

[Collection("receiver")]
public class ReceiveTests
{
    readonly ReceiverFixture m_Receiver;

    public ReceiveTests(ReceiverFixture receiver)
    {
        m_Receiver = receiver;
    }

    [Fact]
    public void Pop3PassFilesEachKindOfMail()
    {
        // Reconfigure returns only after a pass with these settings, so the mails below are read
        // by POP3 on 10110.
        m_Receiver.Reconfigure("pop3", 10110, "none");
        // An attachment part without a file name is passed over; the named one after it is filed.
        MimeMessage nameless = TestEnv.Mail("Print Accounting [alice, 2026-12-01 11-00-00 UTC]-clt", "", "dfm [alice, 2026-12-01 11-00-00 UTC]-clt.xml");
        ((Multipart)nameless.Body).Insert(1, new TextPart("plain") { Text = "no name", ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) });
        TestEnv.PutMails(
            TestEnv.Mail("Print Accounting [alice, 2026-12-01 10-00-00 UTC]-dev", "", "dfm [alice, 2026-12-01 10-00-00 UTC]-dev.xml"),
            TestEnv.Mail("Print Accounting [carol]-prtlist", "", "Print Accounting [carol]-prtlist.zip"),
            TestEnv.Mail("Print Accounting [alice]-note", "", "Print Accounting [alice]-note.zip"),
            TestEnv.Mail("Printer error on PRT1", "Submitter: alice\r\nPaper jam\r\n"),
            TestEnv.Mail("Hello", "no data"),
            TestEnv.Mail("Printer error on PR-2", ""),
            TestEnv.Mail("Print Accounting [mallory, 2026-12-01 10-00-00 UTC]-dev", "", "dfm [mallory, 2026-12-01 10-00-00 UTC]-dev.xml"),
            TestEnv.Mail("Print Accounting [bob, 2026-12-01 10-00-00 UTC]-dev", "", "dfm [bob, 2026-12-01 10-00-00 UTC]-dev.xml"),
            TestEnv.Mail("Print Accounting [dave, 2026-12-01 10-00-00 UTC]-dev", "", "dfm [dave, 2026-12-01 10-00-00 UTC]-dev.xml"),
            TestEnv.Mail("Print Accounting [erin, 2026-12-01 10-00-00 UTC]-dev", "", "dfm [erin, 2026-12-01 10-00-00 UTC]-dev.xml"),
            nameless);
        // An empty mailbox means every mail has been handled, which the file checks below rely on.
        TestEnv.WaitFor(() => TestEnv.MailCount() == 0);

        string[] files = m_Receiver.Files("cascade/in");
        Assert.Equal("data of dfm [alice, 2026-12-01 10-00-00 UTC]-dev.xml", File.ReadAllText(m_Receiver.Data + "cascade/in/dfm [alice, 2026-12-01 10-00-00 UTC]-dev.xml"));
        // The prtlist zip is filed as a .csv, while the note zip keeps its .zip name.
        Assert.Contains("Print Accounting [carol]-prtlist.csv", files);
        Assert.Contains("Print Accounting [alice]-note.zip", files);
        Assert.Contains("dfm [alice, 2026-12-01 11-00-00 UTC]-clt.xml", files);
        // Users valid until a later date are accepted, users whose validity has ended are not.
        Assert.Contains("dfm [dave, 2026-12-01 10-00-00 UTC]-dev.xml", files);
        // "Device" is the sender display name that TestEnv.Mail sets.
        Assert.Contains("From = Device", File.ReadAllText(m_Receiver.Data + "cascade/in/Print Accounting [alice]-note.ini"));
        // Single also asserts that the printer error produced exactly one reply, named with alice
        // and a time.
        string sReply = files.Single(f => f.StartsWith("dfm [alice, ") && f.EndsWith("]-reply.txt"));
        Assert.Contains("Paper jam", File.ReadAllText(m_Receiver.Data + "cascade/in/" + sReply));
        Assert.Contains(Path.ChangeExtension(sReply, ".ini"), files);
        // Both invalid mails, read in the same second, end as zips under free names, with no .txt left.
        string[] errors = m_Receiver.Files("cascade/in/error");
        // The count of 2 requires the error folder to be empty at the start, which is why
        // InvalidMailStaysOnServerUnlessDeletingUnidentifiedMails empties it.
        Assert.Equal(2, errors.Length);
        Assert.All(errors, f => Assert.Matches(@"^dfm \[Invalid mail, .* UTC\]_\d\.zip$", f));
        Assert.DoesNotContain("already exists", TestEnv.Log(m_Receiver.Data, "quanevik_RECEIVER.log"));
        // mallory is not in accUsers, bob is locked and erin's validity has ended.
        Assert.DoesNotContain(files, f => f.Contains("mallory") || f.Contains("bob") || f.Contains("erin"));
    }

    [Fact]
    public void ImapPassOverTlsFilesIntoInqueueWhenQueued()
    {
        // Set before Reconfigure so the pass it waits for already uses them. They are reset at the
        // end because the fixture is shared.
        TestEnv.SetIni(m_Receiver.Data, ("QueuedCascadeIn", "1"), ("IMAPLog", "yes"));
        m_Receiver.Reconfigure("imap", 10993, "ssltls");
        TestEnv.PutMails(TestEnv.Mail("Print Accounting [alice, 2026-12-02 10-00-00 UTC]-evt", "", "dfm [alice, 2026-12-02 10-00-00 UTC]-evt.xml"));
        TestEnv.WaitFor(() => TestEnv.MailCount() == 0);

        Assert.Equal(new[] { "dfm [alice, 2026-12-02 10-00-00 UTC]-evt.xml" }, m_Receiver.Files("cascade/inqueue"));
        Assert.Contains("IMAP session established, 1 mail(s) on server", TestEnv.Log(m_Receiver.Data, "quanevik_RECEIVER.log"));
        // Each session's protocol log is archived before the next one starts.
        Assert.Contains(m_Receiver.Files("logs"), f => Regex.IsMatch(f, @"^quanevik_IMAP \d{4}-\d\d-\d\d \d\d-\d\d-\d\d\.zip$"));
        TestEnv.SetIni(m_Receiver.Data, ("QueuedCascadeIn", "0"), ("IMAPLog", "no"));
    }

    [Fact]
    public void MsoauthPassLogsInWithEntraIdToken()
    {
        // The same IMAP port over TLS, this time logging in with an Entra ID token.
        m_Receiver.Reconfigure("imap", 10993, "msoauth");
        TestEnv.PutMails(TestEnv.Mail("Print Accounting [alice, 2026-12-03 10-00-00 UTC]-log", "", "dfm [alice, 2026-12-03 10-00-00 UTC]-log.txt"));
        TestEnv.WaitFor(() => TestEnv.MailCount() == 0);

        Assert.Contains("dfm [alice, 2026-12-03 10-00-00 UTC]-log.txt", m_Receiver.Files("cascade/in"));
        // The token cache is written into the fixture's data folder.
        Assert.True(File.Exists(m_Receiver.Data + "entraidMailer.bin"));
    }

    [Fact]
    public void InvalidMailStaysOnServerUnlessDeletingUnidentifiedMails()
    {
        // The first Reconfigure ensures a pass has run with this key before the mail arrives. The
        // second waits for a whole pass after the mail was put, so the mail has been seen and left
        // on the server.
        TestEnv.SetIni(m_Receiver.Data, ("DeleteUnidentifiedMails", "no"));
        m_Receiver.Reconfigure("pop3", 10110, "none");
        TestEnv.PutMails(TestEnv.Mail("Just a question", "Hi"));
        m_Receiver.Reconfigure("pop3", 10110, "none");

        Assert.Equal(1, TestEnv.MailCount());
        Assert.Contains("Ignored as invalid mail format", TestEnv.Log(m_Receiver.Data, "quanevik_RECEIVER.log"));
        TestEnv.SetIni(m_Receiver.Data, ("DeleteUnidentifiedMails", "yes"));
        // With the key back on yes, a later pass removes the mail. The error files it leaves are
        // then deleted so that the Pop3 test's count of two holds in any order.
        TestEnv.WaitFor(() => TestEnv.MailCount() == 0);
        foreach (string sFile in m_Receiver.Files("cascade/in/error"))
            File.Delete(m_Receiver.Data + "cascade/in/error/" + sFile);
    }

    [Fact]
    public void MalformedIniLeavesReceiverChecking()
    {
        string sIni = m_Receiver.Data + "accserver.ini";
        string sGood = File.ReadAllText(sIni);
        // Reconfigure can only return if passes keep running with the broken ini. The good text is
        // restored before the assert, so a failure still leaves a good ini for later tests.
        File.AppendAllText(sIni, "not an ini line\n");
        m_Receiver.Reconfigure("pop3", 10110, "none");
        File.WriteAllText(sIni, sGood);

        Assert.Contains("Err isIniKeyActive: ", TestEnv.Log(m_Receiver.Data, "quanevik_RECEIVER.log"));
    }
}
