/*
 * Starts the built program on fresh data folders and checks its exit codes and logs. With the
 * tasks folders present, the Evatic thread runs even though the receiver fails to initialize, and
 * SIGINT then ends the program with 0. Without them, neither thread starts and the exit code is 1.
 * TaskTracker is also tested directly against a database in a temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using quaneVik;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartLogsBothThreadsAndStopsOnSigint()
    {
        // Only the tasks folders are made. ExitsOneWhenNoThreadStarts leaves them out and so gets
        // a failed Evatic thread.
        string sData = TestEnv.NewDataFolder("tasks/evatic", "tasks/error");
        Process program = TestEnv.Start(sData);
        TestEnv.WaitFor(() => TestEnv.Log(sData).Contains("Evatic thread started"));
        TestEnv.Interrupt(program.Id);

        Assert.True(program.WaitForExit(30000));
        Assert.Equal(0, program.ExitCode);
        string sLog = TestEnv.Log(sData);
        // A receiver that fails to initialize is only logged, and the run still exits with 0.
        Assert.Contains("Err Receiver thread initialization failed", sLog);
        Assert.Contains("Inf Evatic thread initialized", sLog);
        Assert.Contains("Evatic thread terminates", sLog);
        // The tracking database is created under tasks while the Evatic thread starts.
        Assert.True(File.Exists(sData + "tasks/quanevik_tasks.db"));
    }

    [Fact]
    public void ExitsOneWhenNoThreadStarts()
    {
        string sData = TestEnv.NewDataFolder();
        Process program = TestEnv.Start(sData);

        Assert.True(program.WaitForExit(30000));
        Assert.Equal(1, program.ExitCode);
        Assert.Contains("Evatic thread initialization failed", TestEnv.Log(sData));
    }

    [Fact]
    public void TaskTrackerRules()
    {
        string sData = TestEnv.NewDataFolder();
        // Pointing TaskTracker at a database in a fresh folder means no rows from other tests can
        // appear.
        TaskTracker.Initialize(Path.Combine(sData, "tasks", "quanevik_tasks.db"));

        // The file name is the key: the same name in another folder re-marks one row, which
        // replaces the four file columns and keeps ProcessedAt and AttemptCount.
        TaskTracker.MarkProcessed("/a/task1.ini", "body1", null, "evc1");
        // The path differs but the name matches, so AttemptCount of the same row goes up to the 1
        // checked below.
        TaskTracker.TouchAttempt("/other/task1.ini");
        ProcessedTaskRecord first = TaskTracker.GetPending().Single();
        TaskTracker.MarkProcessed("/b/task1.ini", "body2", "att2", null);
        ProcessedTaskRecord second = TaskTracker.GetPending().Single();
        // The EvaticFile passed as null reads back as an empty string.
        Assert.Equal(("task1.ini", "/b/task1.ini", "body2", "att2", ""), (second.TaskFileName, second.IniFile, second.BodyFile, second.AttachmentFile, second.EvaticFile));
        Assert.Equal(1, second.AttemptCount);
        Assert.Equal(first.ProcessedAt, second.ProcessedAt);
        Assert.True(TaskTracker.IsProcessed("task1.ini"));

        // TouchAttempt raises only an existing row; RemoveRecord drops the row.
        TaskTracker.TouchAttempt("task2.ini");
        Assert.False(TaskTracker.IsProcessed("task2.ini"));
        // A third folder again matches only by name.
        TaskTracker.RemoveRecord("/c/task1.ini");
        Assert.Empty(TaskTracker.GetPending());
    }
}
