/*
 * Runs a node executable as a child process of a Windows service and keeps it alive. The
 * constructor picks the 32- or 64-bit executable from the pointer size and the script beside the
 * service, or a fixed path if that script is missing. It then starts a background watchdog thread
 * that launches the child. Each stdout line from the child sets wasCalled, and the watchdog clears
 * it every 8 seconds. If a window passes with no output and the last start was over 120 seconds
 * ago, the watchdog kills every descendant of the service process. When the child exits or prints
 * "Restart service", restart runs; it allows at most one start per 30 seconds and then calls start
 * again.
 */
using System.ServiceProcess;
using System.Diagnostics;
using System.Runtime.Remoting.Messaging;
using System.IO;
using System;
using System.Management;
using System.Threading;
using System.Collections.Generic;

public class NodeService : ServiceBase
{
    public static string Name
    {
        get
        {
            return "NodeService";
        }
    }

    /// <summary>
    /// Minimum number of seconds between starts, enforced in restart.
    /// </summary>
    private const int MIN_RESTART_INTERVAL = 30; 

    /// <summary>
    /// Walks the process tree depth-first through WMI Win32_Process rows whose parent id matches,
    /// adding each child before its own descendants.
    /// </summary>
    private static void GetProcessHierarchy(Process process, List<Process> list) {
        var searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID="+process.Id);
        var moc = searcher.Get();
        foreach (ManagementObject mo in moc)
        {
            var child = Process.GetProcessById(Convert.ToInt32(mo["ProcessID"]));
            list.Add(child);
            GetProcessHierarchy(child, list);
        }
        moc.Dispose();
        searcher.Dispose();
    }

    private Process proc;
    private EventLog eventLog1;
    private string nodeCommand;
    private string scriptCommand;
    private string workingDir;

    public void logDebug(string str)
    {
        Debug.WriteLine(str);
    }
    public void logEvent(string str)
    {
        eventLog1.WriteEntry(str);
    }

    /// <summary>
    /// Time of the latest start made through restart; it begins at construction, so the first
    /// 120-second grace period counts from there.
    /// </summary>
    private DateTime lastStart = DateTime.Now;
    /// <summary>
    /// The watchdog clears this before each 8-second sleep; any output line or a restart sets it
    /// back to true, so false after the sleep means the child was silent for that window.
    /// </summary>
    private bool wasCalled = true;

    public NodeService(string dir)
    {
        this.eventLog1 = new System.Diagnostics.EventLog("Application");
        this.eventLog1.Source = "Application";
        this.workingDir = dir;

        this.nodeCommand = System.IO.Path.Combine(dir, Constants.relativeNodeExePath64);

        // IntPtr.Size is 4 only in a 32-bit process, so a 32-bit service runs the x86 executable.
        if (IntPtr.Size == 4) {
            this.nodeCommand = System.IO.Path.Combine( dir, Constants.relativeNodeExePath32);   
        }
        
        // The leading space and quotes keep a path containing spaces as a single argument.
        this.scriptCommand = " \"" + System.IO.Path.Combine( dir, Constants.relativeJsFilePath) + "\"";

        if (!System.IO.File.Exists(System.IO.Path.Combine( dir, Constants.relativeJsFilePath)))
        {
            scriptCommand = " \"C:\\Program Files\\Elletra Agent\\resources\\app.asar.unpacked\\build\\service.js\"";
        }

        // The watchdog itself makes the first call to start, so the constructor does not wait for
        // the launch.
        var watchdog = new Thread(new ThreadStart(() =>
        {
            this.start();

            while (true)
            {
                try
                {
                    this.wasCalled = false;
                    Thread.Sleep(8000);

                    var diff = DateTime.Now.Subtract(this.lastStart);
                    var elapsedS = (int)diff.TotalSeconds;

                    // proc stays null until start assigns it.
                    if (proc == null)
                    {
                        logDebug("Subprocess is not yet running");
                        continue;
                    }

                    logDebug("Analyze: " + elapsedS + " " + (this.wasCalled?"true":"false" ));

                    // check if no output arrived and the last start is more than two minutes ago
                    if (!this.wasCalled && elapsedS > 120)
                    {

                        // Example: after a restart at t=0 with the last output at t=50, a check
                        // around t=130 finds wasCalled false and elapsedS above 120.
                        var p = proc;
                        var processes = new List<Process>();
                        // Rooting the walk at the service process covers the child and anything it
                        // spawned; proc is added again so it is in the list even if the query
                        // missed it.
                        GetProcessHierarchy(Process.GetCurrentProcess(), processes);
                        processes.Add(p);
                        if (p != null)
                        {
                            this.logEvent("Forcing child processes to exit");
                            // Runs at most 20 rounds. Each round kills the live processes, waits
                            // up to 1 s on each one still running, and drops those that have
                            // exited, so the loop stops early once the list is empty. Killing proc
                            // raises Exited, which restarts it.
                            for (int i = 0; i < 20 && processes.Count > 0; i++)
                            {
                                foreach (var x in processes)
                                {
                                    try
                                    {
                                        logDebug("Kill " + x.Id);
                                        if (!x.HasExited)
                                        {
                                            x.Kill();
                                        }
                                    }
                                    catch (ArgumentException e)
                                    {
                                        // ignore
                                    }
                                    catch (InvalidOperationException e)
                                    {
                                        // ignore
                                    }
                                }
                                this.logEvent("Killing " + processes.Count);
                                foreach (var x in processes.ToArray())
                                {
                                    try
                                    {
                                        if (!x.HasExited)
                                        {
                                            x.WaitForExit(1000);
                                        }
                                        else
                                        {
                                            processes.Remove(x);
                                            x.Close();
                                        }
                                    }
                                    catch (ArgumentException e)
                                    {
                                        // ignore
                                    }
                                    catch (InvalidOperationException e)
                                    {
                                        // ignore
                                    }
                                }
                            }
                        }
                        
                    }

                }
                catch (Exception x)
                {
                    // An exception ends only this pass; the loop keeps running.
                    this.logEvent("Exception: " + x);
                }
            }

        }));
        // A background thread does not keep the process alive once the service stops.
        watchdog.IsBackground = true;
        watchdog.Start();
        // Only children started after this line inherit the variable.
        Environment.SetEnvironmentVariable("LOG_FILE", "true");
    }
    /// <summary>
    /// Any line, including the null that marks end of stream, counts as output for the watchdog.
    /// The exact line "Restart service" triggers restart, which blocks this handler during its
    /// sleeps.
    /// </summary>
    void OnDataReceived(object sender, DataReceivedEventArgs e)
    {
        this.wasCalled = true;

        this.logDebug("Data: " + e.Data);
        if ("Restart service".Equals(e.Data))
        {
            this.restart();
        }
    }

    public void start()
    {
        this.logEvent("Elletra service started: " + nodeCommand + " " + scriptCommand);
       
        try
        {
            // EnableRaisingEvents is needed for Exited to fire, and Exited is wired to OnExited,
            // so every exit of the child leads to a restart.
            proc = new System.Diagnostics.Process
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = this.workingDir,
                    RedirectStandardOutput = true,
                    FileName = nodeCommand,
                    Arguments = scriptCommand
                },
                EnableRaisingEvents = true
            };

            proc.Exited += new EventHandler(OnExited);
            proc.OutputDataReceived += new DataReceivedEventHandler(OnDataReceived);

            proc.Start();

            // Must follow Start; it begins the asynchronous line reads that feed OnDataReceived.
            proc.BeginOutputReadLine();
        }
        catch (Exception x)
        {
            this.logEvent("Exception: " + x);
        }
    }

    public void stop()
    {
        try
        {
            if (this.proc != null)
            {
                // OnExited is detached before Kill so a deliberate stop does not trigger another
                // restart.
                this.proc.Exited -= new EventHandler(OnExited);
                this.proc.Kill();
                this.proc.Close();
            }
        }
        catch (Exception x)
        {
            this.logEvent("Exception: " + x);
        }
    }

    public void restart()
    {
        stop();

        this.logEvent("Child process exited");

        Thread.Sleep(1000);

        // Measured after the 1 s pause. Example: if the last start was 12 s ago, wait is 18 and
        // the next start comes about 30 s after the previous one.
        var diff = DateTime.Now.Subtract(this.lastStart);
        var elapsed = (int)diff.TotalSeconds;

        if (elapsed < MIN_RESTART_INTERVAL)
        {
            var wait = MIN_RESTART_INTERVAL - elapsed;

            this.logEvent("Respawn too fast, waiting " + wait + " s");

            Thread.Sleep(wait * 1000);
        }

        this.lastStart = DateTime.Now;

        this.logEvent("Starting new elletra background job");

        // Together with the reset lastStart, this gives the new child a fresh 120-second grace
        // period before the watchdog can judge it silent.
        this.wasCalled = true;
        start();
    }

    void OnExited(object sender, EventArgs args)
    {
        this.restart();
    }

    protected override void OnStart(string[] args)
    {
    }

    /// <summary>
    /// Only the child is stopped here; OnStart does nothing because the watchdog launches the
    /// child.
    /// </summary>
    protected override void OnStop()
    {
        this.stop();
    }
}
