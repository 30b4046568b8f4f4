/*
 * Runs the control process of a Unix web server. It parses the command line, and either sends a
 * one-shot restart-site or stop-site request to a running instance, or stops an instance found
 * through its pid file. Otherwise it starts the server: it reads the main and site configuration,
 * rebuilds the ASP.NET temp folder, opens the information channel with handlers for remote
 * requests, starts the optional PHP FastCGI workers and the per-site app hosts, opens the
 * listening sockets and hands them to the worker manager. The main thread then blocks in a signal
 * loop that runs periodic maintenance. When that loop ends, listeners, app hosts, helpers, the
 * channel and the run files are torn down in a fixed order.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Mono.Unix;
using Mono.Unix.Native;
using System.Threading;

#endregion
namespace Hosting {
    internal class Program {
        private static InfoSocket infoSocket;

        /// <summary>
        /// App hosts keyed by site name. The channel handlers replace and remove entries, while
        /// maintenance and shutdown iterate them; once the channel is open, all of these do so
        /// under the shared "sendcommandtohttpd" string lock.
        /// </summary>
        private static Dictionary<string, ProcessHost> appHosts = new Dictionary<string, ProcessHost>();
        /// <summary>
        /// This process's own id, which OnUnhandledException and RequestStop use as the target when
        /// they signal this process.
        /// </summary>
        private static int currentPid;
        /// <summary>
        /// Set only by ParseArguments. Together with stopSite and restartSite it decides whether
        /// Run acts as a one-shot client or starts the server.
        /// </summary>
        private static bool stopServer = false;
        private static bool stopSite = false;
        private static bool restartSite = false;
        private static string siteName = "";
        private static string logDirectory = "";
        public static long startTicks = Platform.getNowUnixTime();

        private const string PidFile = "/var/run/jexus/renvero.pid";
        private static PhpCgiWorker phpWorker;
        private static SiteConfig siteConfig;
        /// <summary>
        /// Held around WorkerManager.Maintain and KillProcess, so a kill request from the channel
        /// never overlaps with worker maintenance.
        /// </summary>
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Volatile because the unhandled-exception handler can set it on another thread while the
        /// main thread's signal loop reads it.
        /// </summary>
        private static volatile bool exiting;

        /// <summary>
        /// Appends a multi-line crash report to the log. When the runtime is terminating, it sets
        /// exiting and then signals this process with SIGUSR1 and SIGTERM, which wakes the main
        /// thread out of its wait in WaitForSignals.
        /// </summary>
        public static void OnUnhandledException(object c, UnhandledExceptionEventArgs d) {
            string e = Environment.NewLine;
            Exception f = (Exception)d.ExceptionObject;

            StringBuilder h = new StringBuilder();
            h.AppendFormat("==================== renvero.exe error message ========================={0}", e);
            h.AppendFormat("Sender: {0}, Sender TypeName: {1}" + e, c.ToString(), c.GetType().Name);
            h.AppendFormat(("Exception Source: {0}, TargetSite Name: {1}" + e), f.Source, f.TargetSite.Name);
            h.AppendFormat("Message is:{1}{0}{1}", f.Message, e);
            h.AppendFormat("StackTrace is:{1}{0}{1}", f.StackTrace, e);
            h.AppendFormat("IsTerminating: {0}" + e, d.IsTerminating);
            // Appends one more line break, which leaves a blank line between consecutive reports
            // in the log.
            h.AppendFormat(e, new object[]{});
            WriteLog(h.ToString());

            if (d.IsTerminating) {
                exiting = true;
                Syscall.kill(currentPid, Signum.SIGUSR1);
                Syscall.kill(currentPid, Signum.SIGTERM);
            }
        }
        
        /// <summary>
        /// Looks up the two host assemblies in the base directory and installs any that is missing.
        /// The result is false if any install fails. Because the install call comes first in the
        /// second `&amp;&amp;`, the second assembly is still tried after the first one fails.
        /// </summary>
        private static bool RegisterHostAssemblies() {
            string c = Platform.GetBaseDirectory() + "jxAspx.dll";
            string d = Platform.GetBaseDirectory() + "jxHost.dll";
            bool e = true;
        
            if (!Platform.IsAssemblyInstalled(c)) {
                e = Platform.InstallAssembly(c);
            }
        
            if (!Platform.IsAssemblyInstalled(d)) {
                e = Platform.InstallAssembly(d) && e;
            }
        
            return e;
        }

        /// <summary>
        /// Any exception that escapes Run is written to the log file rather than left to the
        /// console.
        /// </summary>
        private static void Main(string[] c) {
            try {
                Run(c);
            } catch (Exception d) {
                WriteLog(string.Format("### DEBUG ##########################\n{0}\n====================================", d));
            }
        }

        private static void Run(string[] c) {
            RegisterHostAssemblies();
            if (!Directory.Exists("/var/run/jexus/")) {
                try {
                    Directory.CreateDirectory("/var/run/jexus/");
                } catch {
                    throw;
                }
            }

            // The pid and the exception handler are set up before anything that might signal this
            // process or fail.
            currentPid = Process.GetCurrentProcess().Id;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            // With SIGPIPE ignored, a write to a peer that has closed returns an error instead of
            // ending the process.
            Stdlib.SetSignalAction(Signum.SIGPIPE, SignalAction.Ignore);

            // ParseArguments returns false after help, version, a missing site name or an unknown
            // option, so each of those exits with -1.
            if (!ParseArguments(c)) {
                Environment.Exit(-1);
            }

            string d = Platform.GetBaseDirectory();
            try {
                // Relative paths then resolve against the base directory. If the directory cannot
                // be set, the error is ignored and startup goes on.
                Environment.CurrentDirectory = d;
            } catch (Exception) {
            }
            // Client mode: the request goes through the running instance's channel, and this
            // process returns without looking at the pid file or starting anything.
            if (restartSite) {
                Console.WriteLine("Restart site:" + siteName);
                if (InfoSocket.ReapApp(siteName)) {
                    Console.WriteLine("OK!");
                } else {
                    Console.WriteLine("Failure!");
                }
                return;
            }

            if (stopSite) {
                Console.WriteLine("Stop site:" + siteName);
                if (InfoSocket.StopApp(siteName)) {
                    Console.WriteLine("OK!");
                } else {
                    Console.WriteLine("Failure!");
                }
                return;
            }

            // ReadPid returns -1 for a missing or unreadable file, so the e > 1 test also skips
            // pid 1.
            int e = ReadPid("/var/run/jexus/renvero.pid");
            if (e > 1 && Platform.IsProcessAlive(e)) {
                if (stopServer) {
                    Console.Write("Stopping ...");
                }

                // A plain start also runs this step, so starting while an instance is alive
                // replaces that instance.
                if (!StopRunningInstance(e)) {
                    if (stopServer) {
                        Console.WriteLine(" ... Failure.");
                    }
                    return;
                }

                // If the channel still answers after the stop, the old instance is treated as
                // alive, and this run gives up instead of competing for its ports and sockets.
                if (InfoSocket.IsOnline()) {
                    if (stopServer) {
                        Console.WriteLine(" ... Failure.");
                    }
                    return;
                }
                Thread.Sleep(300);
            }
            // The restart and stop-site modes have already returned above, so only stopServer can
            // end the run here.
            if (stopServer || restartSite || stopSite) {
                if (stopServer) {
                    Console.WriteLine(" ... OK.");
                }
                return;
            }
            RenveroConfig f = null;
            try {
                f = new RenveroConfig("");
                logDirectory = f.SiteLogDir;
            } catch (Exception x) {
                Console.WriteLine("Read renvero.conf error:\n{0}", x);
                return;
            }

            siteConfig = new SiteConfig(f.SiteConfigDir);
            // A configuration folder with no sites is logged and ends the process with exit code
            // 0.
            if (siteConfig.SiteCount <= 0) {
                WriteLog("No website in the configuration folder, jexus start-up failure.");
                Environment.Exit(0);
            }

            // The ASP.NET temp folder is rebuilt empty on every start and given to the workers'
            // user, with no access for others.
            if (Directory.Exists("/tmp/renvero-asp-temp")) {
                try {
                    Directory.Delete("/tmp/renvero-asp-temp", true);
                } catch {
                }
            }

            try {
                Directory.CreateDirectory("/tmp/renvero-asp-temp");
                // The folder is handed over only when RunAsUser is set and names an account that
                // getpwnam can find; otherwise it keeps this process's owner.
                Passwd user = string.IsNullOrEmpty(f.RunAsUser) ? null : Syscall.getpwnam(f.RunAsUser);
                if (user != null) {
                    Syscall.chown("/tmp/renvero-asp-temp", (int)user.pw_uid, (int)user.pw_gid);
                }
                Syscall.chmod("/tmp/renvero-asp-temp", FilePermissions.S_IRWXU | FilePermissions.S_IRWXG);
            } catch {
                WriteLog("*** Create asp.net temp folder failure.");
                Environment.Exit(-1);
                return;
            }

            try {
                // The channel's four callbacks map as follows: Probe stops the whole server,
                // QueryHandler restarts one site's app host, CommandHandler stops one site's app
                // host, and ExitHandler kills a given pid. Any failure while wiring them aborts
                // startup with -1.
                infoSocket = new InfoSocket(logDirectory);
                infoSocket.Probe = RequestStop;
                infoSocket.QueryHandler = RestartAppHost;
                infoSocket.CommandHandler = StopAppHost;
                infoSocket.ExitHandler = KillProcess;
            } catch {
                WriteLog("*** Error: Failure to create information channel.");
                WriteLog("*** Jexus web server start-up failure.");
                Environment.Exit(-1);
                return;
            }

            Thread.Sleep(200);

            DaemonLauncher.ReapChild();

            try {
                // PHP workers are started only when a FastCGI path is configured. A failure is
                // logged and startup continues without them.
                if (!string.IsNullOrEmpty(f.PhpFcgiPath)) {
                    phpWorker = new PhpCgiWorker(f.PhpFcgiPath, f.PhpFcgiProcessCount, f.RunAsUser);
                }
            } catch (Exception ex) {
                WriteLog(string.Format("Create php-wroker error:{0}{1}", Environment.NewLine, ex));

                if (phpWorker != null) {
                    phpWorker.Shutdown();
                    phpWorker = null;
                }
            }

            // A ProcessHost is created only for sites whose configuration yields app-host
            // settings. Each one resolves its ports before it is stored.
            foreach (string g in siteConfig.SiteNames) {
                SiteConfig.AppHostSettings g1 = null;
                if ((g1 = siteConfig.GetAppHost(g)) != null) {
                    ProcessHost g2 = new ProcessHost(g1);
                    g2.ResolvePorts();
                    appHosts.Add(g, g2);
                }
            }

            List<ServerConstants.ConnectionInfo> h = new List<ServerConstants.ConnectionInfo>();
            int[] i;
            bool l;
            GetListenPorts(f.SiteConfigDir, out i, out l);
            if (i != null) {
                foreach (int j in i) {
                    if (j >= 3) {
                        int k;
                        try {
                            k = CreateListener(j);
                        } catch {
                            k = 0;
                        }

                        // CreateListener either returns a descriptor of 3 or more or throws, and
                        // the catch turns a throw into 0, so every failed port gets a log line.
                        // Plain-port entries get IsActive = false; the separate 443 entry below is
                        // the only one with true.
                        if (k > 1) {
                            ServerConstants.ConnectionInfo g = default(ServerConstants.ConnectionInfo);
                            g.Handle = k;
                            g.IsActive = false;
                            ServerConstants.ConnectionInfo m = g;
                            h.Add(m);
                        } else {
                            WriteLog(string.Format("Create listener error, port: {0}", j));
                        }
                    }
                }
            }

            // Port 443 is opened apart from the others when any site uses HTTPS. GetListenPorts
            // drops 443 from the plain list in that case, so the port is never bound twice.
            if (l) {
                int n;
                try {
                    n = CreateListener(443);
                } catch {
                    n = 0;
                }

                if (n > 1) {
                    ServerConstants.ConnectionInfo g = default(ServerConstants.ConnectionInfo);
                    g.Handle = n;
                    g.IsActive = true;
                    ServerConstants.ConnectionInfo m = g;
                    h.Add(m);
                } else {
                    WriteLog(string.Format("Create listener error, port: {0}", 443));
                }
            }

            // Without a single listener nothing can serve requests, so everything already started
            // is stopped and the process exits.
            if (h.Count < 1) {
                if (phpWorker != null) {
                    phpWorker.Shutdown();
                }
                if (infoSocket != null) {
                    infoSocket.Close();
                }
                if (appHosts.Count > 0) {
                    foreach (ProcessHost o in appHosts.Values) {
                        o.StopChild();
                    }
                }
                WriteLog(string.Format("Start-up httpd error: not listeners."));
                WorkerManager.ExitAll();
                Environment.Exit(0);
                return;
            }

            try {
                // The listener handles go to the worker manager together with the run-as user,
                // process count and memory and CPU limits. If that fails, each listener is shut
                // down and closed before the rest is torn down.
                WorkerManager.Initialize(h, f.RunAsUser, f.ProcessCount, f.MaxTotalMemory, f.MaxCpuTime);
            } catch (Exception p) {
                WriteLog(string.Format("Create httpd process failed: {0}{1}", Environment.NewLine, p));

                if (h != null) {
                    for (int q = 0; q < h.Count; q++) {
                        if (h[q].Handle >= 3) {
                            // Shutdown mode 2 closes both directions of the socket (SHUT_RDWR)
                            // before the descriptor is closed.
                            SocketNative.Shutdown(h[q].Handle, 2);
                            SocketNative.Close(h[q].Handle);
                        }
                    }
                }
                if (phpWorker != null) {
                    phpWorker.Shutdown();
                }
                if (infoSocket != null) {
                    infoSocket.Close();
                }
                if (appHosts.Count > 0) {
                    foreach (ProcessHost o2 in appHosts.Values) {
                        o2.StopChild();
                    }
                }
                WorkerManager.ExitAll();
                Environment.Exit(0);
                return;
            }
            StateServiceLauncher.Initialize("v4.0.30319");
            // The pid file is written only after startup has succeeded. A failed start therefore
            // leaves no pid for the next start to stop.
            LogWriter.WriteValueFile(PidFile, currentPid);
            WriteLog("* Jexus web server start-up success.");
            Thread.CurrentThread.Name = "RenveroMain";
            exiting = false;
            // Blocks until SIGINT, SIGTERM or SIGUSR1, or until exiting is set.
            WaitForSignals();
            // The listeners are closed first, so no new connections arrive while the rest shuts
            // down.
            if (h != null) {
                for (int r = 0; r < h.Count; r++) {
                    SocketNative.Shutdown(h[r].Handle, 2);
                    SocketNative.Close(h[r].Handle);
                }
            }

            // Taking the same lock as the channel handlers keeps a concurrent restart request from
            // adding a host while they are being stopped. Exceptions are swallowed for each host,
            // so one failure does not keep the others running.
            lock ("sendcommandtohttpd") {
                if (appHosts.Count > 0) {
                    foreach (string r3 in appHosts.Keys) {
                        WriteLog("Stop AppHost: " + r3);
                        ProcessHost r4 = appHosts[r3];
                        if (r4 != null) {
                            try {
							r4.StopChild();
						} catch {
						}
                        }
                    }
                }
            }

            StateServiceLauncher.StopService();
            if (phpWorker != null) {
                phpWorker.Shutdown();
            }
            WorkerManager.ExitAll();
            if (infoSocket != null) {
                infoSocket.Close();
            }
            // Removing the pid and message-socket files lets the next start find no stale instance
            // to stop.
            if (File.Exists(PidFile)) {
                try {
                    File.Delete(PidFile);
                } catch {
                }
            }
            if (File.Exists("/var/run/jexus/jwsmsg_socket")) {
                try {
                    File.Delete("/var/run/jexus/jwsmsg_socket");
                } catch {
                }
            }
            DaemonLauncher.StopChild();

            WriteLog("* Jexus web server has been stopped.");

            if (Directory.Exists("/tmp/renvero-asp-temp")) {
                try {
                    Directory.Delete("/tmp/renvero-asp-temp", true);
                } catch {
                }
            }

            Environment.Exit(0);
        }

        /// <summary>
        /// Before the configuration is read, logDirectory is still empty, so messages go to "log"
        /// under the base directory. A directory that cannot be created is ignored, and the append
        /// is tried anyway.
        /// </summary>
        internal static void WriteLog(string c) {
            string d;
            if (!string.IsNullOrEmpty(logDirectory)) {
                d = logDirectory;
            } else {
                d = Platform.GetBaseDirectory() + "log";
            }

            if (!Directory.Exists(d)) {
                try {
                    Directory.CreateDirectory(d);
                } catch (Exception) {
                }
            }

            d = Path.Combine(d, "renvero.log");
            d = Path.GetFullPath(d);

            LogWriter.AppendLogLine(d, c);
        }

        /// <summary>
        /// 通知主进程停止。
        /// </summary>
        private static bool RequestStop() {
            // Up to 10 attempts, spaced 59 ms apart, to send SIGUSR1 to this process; kill returns
            // 0 as soon as one is delivered. That signal makes WaitForSignals return, and Run then
            // carries out its shutdown. The method reports true whether or not any attempt
            // succeeded.
            for (int c = 0; c < 10; c++) {
                if (Syscall.kill(currentPid, Signum.SIGUSR1) == 0) {
                    break;
                }
                Thread.Sleep(59);
            }

            return true;
        }

        /// <summary>
        /// 重新启动一个 AppHost。
        /// </summary>
        /// <param name="c">站点名称。</param>
        private static bool RestartAppHost(string c) {
            // If the site already has a host, that host is removed, stopped and rebuilt after a
            // 300 ms pause from its own saved settings; the configuration is not read again. If it
            // has none, the settings come from the configuration loaded at startup. The worker
            // manager is told about the site in both cases, and the method returns true for any
            // non-empty name, known or not.
            if (string.IsNullOrEmpty(c)) {
                return false;
            }

            lock ("sendcommandtohttpd") {
                if (appHosts.Count > 0 && appHosts.ContainsKey(c)) {
                    ProcessHost f = appHosts[c];
                    appHosts.Remove(c);
                    SiteConfig.AppHostSettings g = f.Settings;
                    f.StopChild();
                    Thread.Sleep(300);
                    ProcessHost h = new ProcessHost(g);
                    h.ResolvePorts();
                    appHosts.Add(c, h);
                } else if (siteConfig != null) {
                    SiteConfig.AppHostSettings d0 = siteConfig.GetAppHost(c);
                    if (d0 != null) {
                        ProcessHost d1 = new ProcessHost(d0);
                        d1.ResolvePorts();
                        appHosts.Add(c, d1);
                    }
                }
                WorkerManager.SendInfo(c);
                return true;
            }
        }

        /// <summary>
        /// 杀死进程。
        /// </summary>
        /// <param name="c">The process.</param>
        private static void KillProcess(int c) {
            // kill with signal 0 only checks that the pid exists. SIGKILL is sent just when it
            // does, under syncRoot so the kill cannot overlap with WorkerManager.Maintain.
            Thread.Sleep(100);
            lock (syncRoot) {
                if (Syscall.kill(c, 0) == 0) {
                    Syscall.kill(c, Signum.SIGKILL);
                }
            }
        }

        /// <summary>
        /// 停止一个 AppHost。
        /// </summary>
        /// <param name="c">站点名称。</param>
        private static bool StopAppHost(string c) {
            // Removing the host from the map, before stopping it, keeps RunMaintenance from
            // bringing it back. The worker manager is warned about the site even if it had no
            // host, and any non-empty name returns true.
            if (string.IsNullOrEmpty(c)) {
                return false;
            }

            lock ("sendcommandtohttpd") {
                if (appHosts.Count > 0 && appHosts.ContainsKey(c)) {
                    ProcessHost f = appHosts[c];
                    appHosts.Remove(c);
                    f.StopChild();
                }

                WorkerManager.SendWarning(c);
                return true;
            }
        }
        
        /// <summary>
        /// 让主进程活动。
        /// </summary>
        private static void WaitForSignals() {
            // UnixSignal.WaitAny returns the index of a raised signal, or a value outside 0..4 on
            // its 5 s timeout. SIGINT and SIGTERM are checked first, so a stop wins over a SIGCHLD
            // that arrives in the same wake-up. SIGINT and SIGTERM break the loop and SIGUSR1
            // returns, which ends the method the same way. SIGUSR2 is only cleared.
            HeartbeatState state = default(HeartbeatState);
            Thread.Sleep(1000);
            UnixSignal c1 = new UnixSignal(Signum.SIGINT);
            UnixSignal c2 = new UnixSignal(Signum.SIGTERM); //gracefully终止
            UnixSignal c3 = new UnixSignal(Signum.SIGCHLD); //Unix通过发出SIGCHLD信号来通知父进程它的子进程已经终止，所以一定要写捕捉SIGCHLD的信号处理函数。
            UnixSignal c4 = new UnixSignal(Signum.SIGUSR1);
            UnixSignal c5 = new UnixSignal(Signum.SIGUSR2);
            UnixSignal[] c = new UnixSignal[5] {
                c1,
                c2,
                c3,
                c4,
                c5
            };

            state.Ticks = Platform.getNowUnixTime();
            while (!exiting) {
                int e = UnixSignal.WaitAny(c, 5000);

                if (e >= 0 && e < c.Length) {
                    if (c1.IsSet || c2.IsSet) {
                        if (c1.IsSet) {
                            c1.Reset();
                        }
                        if (c2.IsSet) {
                            c2.Reset();
                            break;
                        }
                        break;
                    }
                
                    if (c3.IsSet) {
                        c3.Reset();
                        // A child has exited, so maintenance runs at once. This also restarts the
                        // heartbeat count, because RunMaintenance resets state.Ticks.
                        RunMaintenance(ref state);
                    }
                    if (c4.IsSet) {
                        c4.Reset();
                        return;
                    }
                    if (c5.IsSet) {
                        c5.Reset();
                    }
                }

                if (exiting) {
                    break;
                }

                // Heartbeat: with state.Ticks = 100 and the clock at 115, the gap of 15 reaches 15
                // and maintenance runs, so three 5 s waits make one round.
                if ((Platform.getNowUnixTime() - state.Ticks) >= 15L) {
                    RunMaintenance(ref state);
                }
            }
        }

        /// <summary>
        /// Holds the Unix time of the last maintenance run. It is passed by ref, so every run moves
        /// the next heartbeat 15 s further out.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct HeartbeatState {
            public long Ticks;
        }

        /// <summary>
        /// The timestamp is taken first, so the heartbeat interval counts from the start of this
        /// run. The PHP workers, the state service, the daemon child, the httpd workers and each
        /// app host are each checked and restarted if needed.
        /// </summary>
        private static void RunMaintenance(ref HeartbeatState c) {
            c.Ticks = Platform.getNowUnixTime();

            if (phpWorker != null) {
                phpWorker.EnsureWorker();
            }
            StateServiceLauncher.RestartIfExited();
            DaemonLauncher.EnsureChildRunning();

            int d;
            string renveroPid;
            lock (syncRoot) {
                WorkerManager.Maintain(out renveroPid);
            }

            // The information channel's thread changes appHosts under this lock.
            lock ("sendcommandtohttpd") {
                if (appHosts.Count > 0) {
                    foreach (ProcessHost e in appHosts.Values) {
                        if (e != null) {
                            e.RestartIfExited();
                        }
                    }
                }
            }
            // A non-blocking wait on any child reaps at most one exited child per run, so it does
            // not linger as a zombie.
            Syscall.waitpid(-1, out d, WaitOptions.WNOHANG);
        }


        /// <summary>
        /// 读取当前jws.exe的pid。
        /// </summary>
        /// <returns>The PID.</returns>
        /// <param name="filePath">File path.</param>
        private static int ReadPid(string filePath) {
            // Returns -1 for a null or empty path, a missing file, an open or read error, a blank
            // first line or a first line that is not an integer. Otherwise it returns the trimmed
            // first line parsed as an integer; for example, " 1234 " gives 1234.
            if (string.IsNullOrEmpty(filePath)) {
                return -1;
            }

            StreamReader f = null;
            try {
                if (!File.Exists(filePath)) {
                    return -1;
                }

                f = new StreamReader(filePath);
            } catch {
                if (f != null) {
                    f.Close();
                }

                return -1;
            }

            string g = "";
            try {
                g = f.ReadLine();
            } catch {
                return -1;
            } finally {
                f.Close();
                f.Dispose();
            }

            if (string.IsNullOrEmpty(g) || g.Trim() == "") {
                return -1;
            }

            g = g.Trim();

            int h;
            if (!int.TryParse(g, out h)) {
                return -1;
            }

            return h;
        }

        /// <summary>
        /// 处理参数。
        /// </summary>
        /// <param name="c">The argument.</param>
        private static bool ParseArguments(string[] c) {
            // With no arguments the method returns true, and the server starts. "--reapp name"
            // sets the restart and goes on parsing, while "--stop" returns at once, so nothing
            // after it is read. For example, "--reapp a --stop" sets both restartSite and
            // stopServer, and Run handles the restart first and returns.
            for (int d = 0; d < c.Length; d++) {
                string e = c[d];

                switch (e) {
                    case "-h":
                    case "-H":
                    case "--help":
                        ShowUsage();
                        return false;
                    case "-v":
                    case "-V":
                    case "--version":
                        ShowVersion();
                        return false;
                    case "--reapp":
                    case "-reapp":
                        if (c.Length > d + 1) {
                            restartSite = true;
                            siteName = c[++d];
                        } else {
                            Console.WriteLine("mono renvero.exe --reapp [sitename]");
                            return false;
                        }
                        break;
                    case "-stop":
                    case "--stop":
                        if (c.Length > d + 1) {
                            stopSite = true;
                            siteName = c[++d];
                        } else {
                            stopServer = true;
                        }
                        return true;
                    default:
                        Console.WriteLine("Unknown argument: {0}", e);
                        ShowUsage();
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 停止正在运行的实例。
        /// </summary>
        /// <param name="c">进程号。</param>
        private static bool StopRunningInstance(int c) {
            // The method's own pid, any pid of 1 or less, and a pid that is already dead all count
            // as stopped.
            if (c <= 1 || c == Syscall.getpid()) {
                return true;
            }

            if (!Platform.IsProcessAlive(c)) {
                return true;
            }

            int ret = 0;

            // SIGUSR1 first, which WaitForSignals handles by returning. SIGTERM then follows, and
            // is sent again only while the call is interrupted.
            Syscall.kill(c, Signum.SIGUSR1);
            Thread.Sleep(100);
            while (Syscall.kill(c, Signum.SIGTERM) != 0 && Stdlib.GetLastError() == Errno.EINTR) {
                Thread.Sleep(1);
            }

            bool done = false;
            // Polls up to 33 times at 300 ms (about 9.9 s) with signal 0. ESRCH (the process is
            // gone), EPERM and EINVAL all end the wait; any other result keeps polling.
            for (int d = 0; d < 33; d++) {
                Thread.Sleep(300);
                ret = Syscall.kill(c, 0);
                if (ret != 0 && ret == -1) {
                    Errno e = Stdlib.GetLastError();
                    if (e == Errno.EINVAL) {
                        done = true;
                        break;
                    }
                    if (e == Errno.EINTR) {
                        continue;
                    }
                    if (e == Errno.EPERM) {
                        done = true;
                        break;
                    }
                    if (e == Errno.ESRCH) {
                        done = true;
                        break;
                    }
                }
            }

            // A process that is still alive after the polling is killed with SIGKILL, retried only
            // while the call is interrupted.
            if (!done) {
                while ((ret = Syscall.kill(c, Signum.SIGKILL)) == -1 && Stdlib.GetLastError() == Errno.EINTR) {
                    Thread.Sleep(1);
                }
            }

            // The leftover socket files are removed whether or not the kill succeeded, and the
            // method always returns true.
            if (File.Exists("/var/run/jexus/jwsmsg_socket")) {
                try {
                    File.Delete("/var/run/jexus/jwsmsg_socket");
                } catch {
                }
            }

            if (File.Exists("/var/run/jexus/jwslog_socket")) {
                try {
                    File.Delete("/var/run/jexus/jwslog_socket");
                } catch {
                }
            }

            return true;
        }

        /// <summary>
        /// 显示版本。
        /// </summary>
        private static void ShowVersion() {
            Console.WriteLine();
            Console.WriteLine("{0}/{1} {2}", "Jexus", "5.8.2.16", Platform.GetRuntimeInfo());
            Console.WriteLine();
        }

        /// <summary>
        /// 显示 Usage。
        /// </summary>
        private static void ShowUsage() {
            Console.WriteLine();
            Console.WriteLine("{0} Web Server:" + Environment.NewLine, "Jexus");
            Console.WriteLine("Usage is:" + Environment.NewLine);
            Console.WriteLine("    renvero -h");
            Console.WriteLine("    or");
            Console.WriteLine("    renvero -v   :Displays version information and exits.");
            Console.WriteLine();
        }

        /// <summary>
        /// 获取网站监听的端口。
        /// </summary>
        /// <param name="sitePath">配置文件路径。</param>
        /// <param name="port">端口。</param>
        /// <param name="https">是否使用 https。</param>
        private static void GetListenPorts(string sitePath, out int[] port, out bool https) {
            // A fresh SiteConfig is read from the same folder. Ports greater than 3 are collected
            // without duplicates, and https becomes true if any site uses it. For example, two
            // sites on 80 and one on 443 with HTTPS give [80, 443]; 443 is then removed, leaving
            // port = [80] and https = true.
            https = false;
            SiteConfig f = new SiteConfig(sitePath);
            List<int> g = new List<int>();
            foreach (string g1 in f.SiteNames) {
                int g2 = f.GetPort(g1);
                if (g.Count == 0 || !g.Contains(g2)) {
                    if (g2 > 3) {
                        g.Add(g2);
                    }
                }

                if (f.UsesHttps(g1)) {
                    https = true;
                }
            }

            if (https && g.Contains(443)) {
                g.Remove(443);
            }

            // port is null rather than an empty array when no usable port remains, which is why
            // Run checks it for null.
            if (g.Count < 1) {
                port = null;
                return;
            }

            port = new int[g.Count];
            g.CopyTo(port);
        }

        /// <summary>
        /// 创建一个监听端口。
        /// </summary>
        /// <param name="port">端口。</param>
        private static unsafe int CreateListener(int port) {
            // The address binds to every IPv4 interface on the given port.
            byte[] b = SocketNative.CreateInetAddress("0.0.0.0", (ushort)port);
            if (b == null) {
                throw new SocketException(10022);
            }

            // Family 2 is IPv4 (AF_INET). Descriptors 0 to 2 are the standard streams, so anything
            // below 3 is treated as a failed socket.
            int d = SocketNative.Socket(2, (int)SocketNative.SockStream, 0);
            if (d < 3) {
                throw new Exception("renveroListener: Create socket failed! port=" + port);
            }

            int optval = 1;

            // SO_REUSEADDR lets the port be bound again while old connections are still closing.
            // It is retried once only if the first call was interrupted.
            if (SocketNative.SetSockOpt(d, (int)SocketNative.SolSocket, SocketNative.SoReuseAddr, &optval, 4) != 0) {
                if (Stdlib.GetLastError() == Errno.EINTR) {
                    Thread.Sleep(3);
                    SocketNative.SetSockOpt(d, (int)SocketNative.SolSocket, SocketNative.SoReuseAddr, &optval, 4);
                }
            }
            int f = 0;
            try {
                // Any process still holding the port is killed before bind. Errors from that step
                // are ignored, and bind then reports the conflict.
                KillPortOwners(port);
            } catch {
                // ignored
            }
            // Up to 5 bind attempts: an interrupted call retries after 1 ms, and an address in use
            // retries after 200 ms; any other error stops at once. On failure the socket is closed
            // and the errno goes into the exception text.
            for (int g = 0; g < 5; g++) {
                f = SocketNative.Bind(d, b, (uint)b.Length);
                if (f == 0) {
                    break;
                }

                Errno h = Stdlib.GetLastError();
                if (h == Errno.EINTR) {
                    Thread.Sleep(1);
                    continue;
                }

                if (h == Errno.EADDRINUSE) {
                    Thread.Sleep(200);
                    continue;
                }
                break;
            }

            if (f != 0) {
                string error = "renveroListener: Bind failed! errno=" + (int)Stdlib.GetLastError();
                SocketNative.Close(d);
                throw new Exception(error);
            }

            SocketNative.SetDeferAccept(d, 3);
            // A backlog of 20000 pending connections is requested. The descriptor is returned
            // still owned by the caller, who must close it.
            SocketNative.Listen(d, 20000);
            return d;
        }

        /// <summary>
        /// 杀死占用某端口的进程。
        /// </summary>
        /// <param name="port">端口。</param>
        private static void KillPortOwners(int port) {
            // For each pid that holds the port, SIGKILL is retried up to 30 more times but only
            // while interrupted. A 300 ms pause and a non-blocking waitpid on that pid follow,
            // which reaps it if it was a child of this process, so two owners cost at least 600
            // ms.
            List<int> ports = Platform.GetPortOwnerPids((ushort)port);
            if (ports.Count < 0) {
                return;
            }

            foreach (int f in ports) {
                int ret = Syscall.kill(f, Signum.SIGKILL);
                int i = 0;
                for (; i < 30 && ret < 0; i++) {
                    if (Stdlib.GetLastError() != Errno.EINTR) {
                        break;
                    }

                    ret = Syscall.kill(f, Signum.SIGKILL);
                }

                Thread.Sleep(300);
                int j;
                Syscall.waitpid(f, out j, WaitOptions.WNOHANG);
            }
        }
    }
}
