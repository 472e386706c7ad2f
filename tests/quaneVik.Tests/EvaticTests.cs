/*
 * Drives the Evatic task thread of the built program through task files. Each test writes a data
 * file and an ini under tasks/evatic, either before or after start, then waits on the file system
 * and the logs for the result. A good task ends as one file in the upload store, and both of its
 * files are removed. A rejected task is zipped into tasks/error once its retries run out, while
 * tasks of another MTA are left alone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

public class EvaticTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own data folder.
    /// </summary>
    readonly string m_sData = TestEnv.NewDataFolder("tasks/evatic", "tasks/error");
    /// <summary>
    /// The system id names the test's subfolder in the shared upload store, so the exactly-one-file
    /// check in it is not mixed up with other runs. Next(1000, 1000000) gives 1000 to 999999.
    /// </summary>
    readonly int m_iSystemId = new Random().Next(1000, 1000000);

    /// <summary>Writes a data file and its UTF-16 task file into tasks/evatic, as the server does.</summary>
    string PutTask(string sName, string sPassword, string sMta = "evatic")
    {
        string sDataFile = m_sData + sName + ".evc";
        File.WriteAllText(sDataFile, "evatic data of " + sName);
        // Encoding.Unicode writes UTF-16 little endian with a byte order mark. A wrong password
        // makes the upload fail with the 401 that appears in the zip names below.
        File.WriteAllText(m_sData + "tasks/evatic/" + sName + ".ini",
            "[Task]\r\nMTA=" + sMta + "\r\nEvaticFile=" + sDataFile + "\r\nEvcServerAddress=http://127.0.0.1:18090/upload\r\n" +
            "EvcAccount=evatic\r\nEvcPassword=" + sPassword + "\r\nEvcSystemId=" + m_iSystemId + "\r\nEvcSSLCheck=no\r\n", Encoding.Unicode);
        return sDataFile;
    }

    Process StartProgram()
    {
        Process program = TestEnv.Start(m_sData);
        // Waiting for the start line makes sure that tasks written after this are new to the
        // running thread.
        TestEnv.WaitFor(() => TestEnv.Log(m_sData).Contains("Evatic thread started"));
        return program;
    }

    static void Stop(Process program)
    {
        TestEnv.Interrupt(program.Id);
        Assert.True(program.WaitForExit(90000));
    }

    [Fact]
    public void NewTaskReachesTheServiceWithinSeconds()
    {
        Process program = StartProgram();
        string sDataFile = PutTask("task1", "evpass");
        string sStore = Path.Combine(Environment.GetEnvironmentVariable("QV_EVATIC_STORE"), m_iSystemId.ToString());
        // The store path is QV_EVATIC_STORE joined with the system id. Removal of the task's files
        // is checked separately, after the upload has arrived.
        TestEnv.WaitFor(() => Directory.Exists(sStore) && Directory.GetFiles(sStore).Length == 1);
        TestEnv.WaitFor(() => !File.Exists(sDataFile) && !File.Exists(m_sData + "tasks/evatic/task1.ini"));
        Stop(program);

        Assert.Equal("evatic data of task1", File.ReadAllText(Directory.GetFiles(sStore).Single()));
    }

    [Fact]
    public void RejectedTaskIsZippedIntoErrorAtMaxRetriesAndOtherTasksStay()
    {
        // Set before start so that the running program reads the limit of 1.
        TestEnv.SetIni(m_sData, ("MaxEvaticRetries", "1"));
        // An smtp task written before start must be left in tasks/evatic, as checked at the end.
        PutTask("mail", "evpass", "smtp");
        Process program = StartProgram();
        string sDataFile = PutTask("task2", "wrong");
        string sZip = m_sData + "tasks/error/task2 [401].zip";
        TestEnv.WaitFor(() => File.Exists(sZip) && !File.Exists(sDataFile));
        Stop(program);

        using (ZipArchive zip = ZipFile.OpenRead(sZip))
            Assert.Equal(new[] { "task2.evc", "task2.ini" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
        Assert.False(File.Exists(m_sData + "tasks/evatic/task2.ini"));
        Assert.True(File.Exists(m_sData + "tasks/evatic/mail.ini"));
    }

    [Fact]
    public void TaskStaysWhileItsArchiveFailsAndIsZippedAtTheNextFailure()
    {
        TestEnv.SetIni(m_sData, ("MaxEvaticRetries", "1"));
        string sZip = m_sData + "tasks/error/task3 [401].zip";
        // A directory at the zip's path makes archiving fail, so the task must stay in place while
        // the error is logged.
        Directory.CreateDirectory(sZip);
        Process program = StartProgram();
        string sDataFile = PutTask("task3", "wrong");
        TestEnv.WaitFor(() => TestEnv.Log(m_sData, "quanevik_EVATIC.log").Contains("Err Evatic.ManageTasks: "));
        Assert.True(File.Exists(sDataFile) && File.Exists(m_sData + "tasks/evatic/task3.ini"));

        // Its count of 2 is past the limit of 1: the next pass, woken by another task, archives it.
        Directory.Delete(sZip);
        // Adding another task starts a new pass over the queue.
        PutTask("mail", "evpass", "smtp");
        TestEnv.WaitFor(() => File.Exists(sZip) && !File.Exists(sDataFile));
        Stop(program);
    }
}
