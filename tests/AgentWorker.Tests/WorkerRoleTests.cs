using System.Diagnostics;
using System.Text;
using Npgsql;
using Xunit;

namespace AgentWorker.Tests;

// Runs the real role host under faketime, with the SQL Azure stand-in and PostgreSQL that ./test.sh started.
public class WorkerRoleTests
{
    /// <summary>
    /// Five folders above the test binaries, which must hold stubs/WorkerHost/bin for RunHost.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    public WorkerRoleTests()
    {
        Sql("sqlazureagent", "DELETE FROM dbo.JobActivities; DELETE FROM dbo.Jobs; DROP TABLE IF EXISTS Runs; CREATE TABLE Runs (Name text)");
    }

    [Fact]
    public void AtNoonEachDueJobRunsOnceOnItsDatabaseAndIsStopped()
    {
        // FORCE drops the database even when connections from an earlier run are still open.
        Sql("postgres", "DROP DATABASE IF EXISTS agentother WITH (FORCE)");
        Sql("postgres", "CREATE DATABASE agentother");
        Sql("agentother", "CREATE TABLE Runs (Name text)");
        // A null and an empty connection string should both run on the agent's own database; the
        // third job's catalog AgentOther reaches PostgreSQL lowercased as agentother.
        AddJob("RunNull", null);
        AddJob("RunEmpty", "");
        AddJob("RunOther", "Data Source=127.0.0.1,1433;Initial Catalog=AgentOther;User ID=sqlagent;Password=sqlagent;Encrypt=False", database: "agentother");

        (string output, _) = RunHost("12:00", () => Activities() == "3/3");

        // 3/3 means three activities, all stopped: each job ran once.
        Assert.Equal("3/3", Activities());
        Assert.Equal("RunEmpty,RunNull", Runs("sqlazureagent"));
        Assert.Equal("RunOther", Runs("agentother"));
        Assert.Contains("AgentWorker entry point called", output);
        Assert.Contains("Working", output);
    }

    [Fact]
    public void BeforeThreeNoJobRunsWhileCleanUpClearsAStaleActivity()
    {
        int job = AddJob("RunEarly", null);
        // An activity started two hours ago and never stopped, which CleanUp should delete even
        // though no job is due at 01:00.
        Sql("sqlazureagent", "INSERT INTO dbo.JobActivities (JobId, StartTime) VALUES ($1, now() - interval '2 hours')", job);

        RunHost("01:00", () => Activities() == "0/0");

        Assert.Equal("0/0", Activities());
        Assert.Equal("", Runs("sqlazureagent"));
    }

    [Fact]
    public void AFailingJobEndsTheRoleAndLeavesItsActivityOpen()
    {
        AddJob("RunFailing", null, "RAISE EXCEPTION 'job failed'");

        (string output, int? exitCode) = RunHost("12:00", () => false);

        // done never holds, so RunHost waits for the host to exit; a null exit code from a killed
        // host also fails this check, since null > 0 is false.
        Assert.True(exitCode > 0);
        Assert.Contains("SqlException", output);
        // 1/0: the activity was started but the failure kept it from being stopped.
        Assert.Equal("1/0", Activities());
    }

    [Fact]
    public void StartJobGivesNoIdTwiceADayAndCleanUpKeepsRecentAndStoppedActivities()
    {
        int job = AddJob("RunTwice", null);
        // The first StartJob of the day returns a new activity id, the second returns NULL.
        Assert.IsType<Guid>(Sql("sqlazureagent", "CALL dbo.StartJob($1, NULL)", job));
        Assert.IsType<DBNull>(Sql("sqlazureagent", "CALL dbo.StartJob($1, NULL)", job));
        Sql("sqlazureagent", "INSERT INTO dbo.JobActivities (JobId, StartTime, StopTime) VALUES ($1, now() - interval '2 hours', now() - interval '1 hour')", job);

        Sql("sqlazureagent", "CALL dbo.CleanUp()");

        // The open activity from the first StartJob and the stopped one inserted above both
        // survive CleanUp.
        Assert.Equal("2/1", Activities());
    }

    static object? Sql(string database, string sql, params object[] values)
    {
        using var connection = new NpgsqlConnection("Host=127.0.0.1;Username=sqlagent;Password=sqlagent;Database=" + database);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        // The parameters have no names, so they bind by position to $1, $2 and so on.
        foreach (object value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
        return command.ExecuteScalar();
    }

    // A procedure that records its own name in Runs (or runs the given body), and a job that runs it.
    static int AddJob(string procedure, string? connectionString, string? body = null, string database = "sqlazureagent")
    {
        // The name and body are spliced into the SQL text, so they must be a valid identifier and
        // statement.
        Sql(database, $"CREATE OR REPLACE PROCEDURE {procedure}() LANGUAGE plpgsql AS $$ BEGIN {body ?? $"INSERT INTO Runs VALUES ('{procedure}')"}; END $$");
        return (int)Sql("sqlazureagent", "INSERT INTO dbo.Jobs (SqlToExecute, ConnectionStringToUse) VALUES ($1, $2) RETURNING JobId",
            procedure, (object?)connectionString ?? DBNull.Value)!;
    }

    /// <summary>
    /// string_agg over no rows gives NULL, which Convert.ToString turns into an empty string.
    /// </summary>
    static string Runs(string database) => Convert.ToString(Sql(database, "SELECT string_agg(Name, ',' ORDER BY Name) FROM Runs"))!;

    // "all/stopped" activities.
    static string Activities() => (string)Sql("sqlazureagent", "SELECT count(*) || '/' || count(StopTime) FROM dbo.JobActivities")!;

    // Starts the host at the given UTC time of today and ends it once done holds (and 3 more seconds
    // have passed) or after 60 seconds; gives its output and, when it ended by itself, its exit code.
    static (string Output, int? ExitCode) RunHost(string time, Func<bool> done)
    {
        // faketime sets the host's clock to today's date at the given time; TZ=UTC makes that time
        // read as UTC.
        var start = new ProcessStartInfo("faketime", [$"{DateTime.UtcNow:yyyy-MM-dd} {time}:00", "mono", Path.Combine(Root, "stubs/WorkerHost/bin/Debug/net48/WaWorkerHost.exe")])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["TZ"] = "UTC" },
        };
        var output = new StringBuilder();
        using var host = Process.Start(start)!;
        // Both streams write to one builder under a lock, since the handlers run on other threads.
        DataReceivedEventHandler append = (_, e) => { lock (output) output.AppendLine(e.Data); };
        host.OutputDataReceived += append;
        host.ErrorDataReceived += append;
        host.BeginOutputReadLine();
        host.BeginErrorReadLine();
        var watch = Stopwatch.StartNew();
        while (!host.HasExited && !done() && watch.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(500);
        // The host gets 3 more seconds to finish by itself; only then is its exit code reported.
        bool exited = host.WaitForExit(3000);
        if (!exited) host.Kill(entireProcessTree: true);
        // With no timeout this also waits for the redirected output to be fully read before the
        // buffer is returned.
        host.WaitForExit();
        lock (output) return (output.ToString(), exited ? host.ExitCode : null);
    }
}
