/*
 * Runs the built service under mono-service in a temporary folder and checks its behaviour only
 * from outside: the node script records each start in the file "starts", and the service's event
 * log is written to files in the same folder. ServiceRun owns that folder, the host process and
 * the cleanup. The tests poll "starts" until the expected number of starts appears, then check
 * process liveness through /proc and look for text in the log. The checks cover the first start,
 * restart on a printed line, restart on exit, stop, and the killing of a silent script together
 * with its child.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the built Program.exe as a user does: under mono-service, in a folder of its own with
/// node_x64.exe and a service.js that the test writes. Each service.js appends "pid time" to the
/// file "starts" at each start, so a test reads what happened from that file and the event log.
/// </summary>
public sealed class ServiceRun : IDisposable
{
    /// <summary>
    /// Before appending its own line, each script sets starts to the number of lines already in the
    /// file, so the test code after this prefix can branch on it. For example, "a\nb\n" splits into
    /// three parts, and minus one gives starts = 2; with no file, starts is 0.
    /// </summary>
    private const string Record =
        "const fs = require('fs');\n" +
        "const starts = fs.existsSync('starts') ? fs.readFileSync('starts', 'utf8').split('\\n').length - 1 : 0;\n" +
        "fs.appendFileSync('starts', process.pid + ' ' + Date.now() + '\\n');\n";

    /// <summary>
    /// A fresh Guid gives each run its own folder, so parallel tests never share a starts, lock or
    /// log file.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "nodeservice-" + Guid.NewGuid());
    private readonly Process host;

    public ServiceRun(string script)
    {
        var built = AppDomain.CurrentDomain.BaseDirectory;
        Directory.CreateDirectory(Dir);
        foreach (var name in new[] { "Program.exe", "node_x64.exe" })
        {
            File.Copy(Path.Combine(built, name), Path.Combine(Dir, name));
        }
        File.WriteAllText(Path.Combine(Dir, "service.js"), Record + script);
        // With --no-daemon, host stays the service process, so WaitForExit in Stop and Dispose
        // applies to it; -l:lock writes the pid that Stop reads.
        var info = new ProcessStartInfo("mono-service", "--no-daemon -l:lock Program.exe")
        {
            UseShellExecute = false,
            WorkingDirectory = Dir,
        };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Dir, "log");
        host = Process.Start(info);
    }

    /// <summary>The "pid time" lines of the starts so far, as numbers.</summary>
    public long[][] Starts
    {
        get
        {
            var file = Path.Combine(Dir, "starts");
            // Before the first start there is no file, so this returns an empty array. Otherwise
            // each line becomes { pid, milliseconds }.
            return (File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                .Select(l => l.Split(' ').Select(long.Parse).ToArray()).ToArray();
        }
    }

    public string Log
    {
        get
        {
            var log = Path.Combine(Dir, "log", "Application");
            return Directory.Exists(log)
                ? string.Join("\n", Directory.GetFiles(log, "*.log").Select(File.ReadAllText)) : "";
        }
    }

    public void WaitForStarts(int count, int seconds)
    {
        Wait(() => Starts.Length >= count, seconds);
        // Wait gives up silently, so this assert fails both on a timeout and when more starts than
        // expected have arrived.
        Assert.Equal(count, Starts.Length);
    }

    /// <summary>
    /// Stops the service as a user does, SIGTERM to the process named in the lock file, and tells
    /// whether the service process ended.
    /// </summary>
    public bool Stop()
    {
        Process.Start("kill", File.ReadAllText(Path.Combine(Dir, "lock")).Trim()).WaitForExit();
        // Returns false if the service is still running after 20 seconds.
        return host.WaitForExit(20000);
    }

    public static void Wait(Func<bool> done, int seconds)
    {
        // Polls four times a second, so seconds = 20 allows 80 checks; done is checked once more
        // before each sleep.
        for (var i = 0; i < seconds * 4 && !done(); i++)
        {
            Thread.Sleep(250);
        }
    }

    public static bool Alive(long pid)
    {
        // A killed process that nobody reaps stays in /proc as a zombie ("Z") until its parent goes.
        var stat = "/proc/" + pid + "/stat";
        try
        {
            var text = File.ReadAllText(stat);
            // The character two past the last ')' is the state field, whatever the command name
            // holds.
            return text[text.LastIndexOf(')') + 2] != 'Z';
        }
        catch (IOException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (!host.HasExited)
        {
            host.Kill();
            host.WaitForExit();
        }
        // Ends node processes the service may have left running; Alive skips those already gone or
        // zombies.
        foreach (var start in Starts.Where(s => Alive(s[0])))
        {
            Process.GetProcessById((int)start[0]).Kill();
        }
        Directory.Delete(Dir, true);
    }
}

public class ServiceTests
{
    private const string KeepTalking = "setInterval(() => console.log('alive'), 1000);\n";

    [Fact]
    public void StartsTheScriptBesideProgramExeAndLogsIt()
    {
        using (var run = new ServiceRun(KeepTalking))
        {
            run.WaitForStarts(1, 20);
            Assert.True(ServiceRun.Alive(run.Starts[0][0]));
            Assert.Contains("service started: ", run.Log);
            Assert.Contains("node_x64.exe", run.Log);
        }
    }

    [Fact]
    public void RestartsOnTheRestartLineNoSoonerThanThirtySeconds()
    {
        // Only the first start prints the restart line, after one second; later starts print
        // "alive". The interval keeps each process running.
        using (var run = new ServiceRun(
            "setTimeout(() => console.log(starts === 0 ? 'Restart service' : 'alive'), 1000);\n" +
            "setInterval(() => {}, 1000);\n"))
        {
            run.WaitForStarts(2, 60);
            var starts = run.Starts;
            Assert.False(ServiceRun.Alive(starts[0][0]));
            // The throttle counts from the service's last start, shortly before the script's own.
            Assert.InRange(starts[1][1] - starts[0][1], 28000, 40000);
            Assert.Contains("Child process exited", run.Log);
        }
    }

    [Fact]
    public void RestartsWhenTheScriptExits()
    {
        // The first start has no timer, so node exits at once; the second start keeps running.
        using (var run = new ServiceRun("if (starts > 0) setInterval(() => console.log('alive'), 1000);\n"))
        {
            run.WaitForStarts(2, 60);
            Assert.True(ServiceRun.Alive(run.Starts[1][0]));
            Assert.Contains("Starting new elletra background job", run.Log);
        }
    }

    [Fact]
    public void StopKillsTheScriptWithoutRestartAndEndsTheService()
    {
        using (var run = new ServiceRun(KeepTalking))
        {
            run.WaitForStarts(1, 20);
            Assert.True(run.Stop());
            Assert.False(ServiceRun.Alive(run.Starts[0][0]));
            // Exactly one start means stopping caused no restart.
            Assert.Single(run.Starts);
            Assert.DoesNotContain("Child process exited", run.Log);
        }
    }
}

public class WatchdogTests
{
    [Fact]
    public void KillsASilentScriptWithItsDescendantsAndRestartsIt()
    {
        // The first start spawns a 600-second sleep, records its pid, prints once and then stays
        // silent while still running.
        using (var run = new ServiceRun(
            "if (starts === 0) {\n" +
            "    const sleep = require('child_process').spawn('sleep', ['600']);\n" +
            "    fs.writeFileSync('grandchild', String(sleep.pid));\n" +
            "    console.log('once');\n" +
            "}\n" +
            "setInterval(() => {}, 1000);\n"))
        {
            var file = Path.Combine(run.Dir, "grandchild");
            // The length check keeps int.Parse from reading a file that exists but is still empty.
            ServiceRun.Wait(() => File.Exists(file) && File.ReadAllText(file).Length > 0, 20);
            var grandchild = int.Parse(File.ReadAllText(file));
            try
            {
                // A long wait, since the second start follows only after the service has treated
                // the script as silent.
                run.WaitForStarts(2, 150);
                Assert.False(ServiceRun.Alive(run.Starts[0][0]));
                Assert.False(ServiceRun.Alive(grandchild));
                Assert.True(ServiceRun.Alive(run.Starts[1][0]));
                Assert.Contains("Forcing child processes to exit", run.Log);
            }
            finally
            {
                // Dispose kills only the pids recorded in "starts", so the sleep is ended here
                // even when an assertion failed.
                if (ServiceRun.Alive(grandchild))
                {
                    Process.GetProcessById(grandchild).Kill();
                }
            }
        }
    }
}
