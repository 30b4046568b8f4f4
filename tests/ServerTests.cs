/*
 * Tests that start the hosting server from a config text and site files through the Server helper,
 * then check it from outside: child processes by title, HTTP replies, the pid file, the message
 * socket file and the log. Each test holds its Server in a using block, so Dispose runs even when
 * an assertion fails. AnsweringPid is shared by several tests to learn which worker served a
 * request.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Mono.Unix.Native;
using Xunit;

namespace Hosting.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Process titles the tests match against the server's children to count or find workers,
        /// the log service and the state service.
        /// </summary>
        private const string Worker = "jexus: httpd worker";
        private const string LogService = "jexus: log service";
        private const string StateService = "jexus: asp state service";

        /// <summary>
        /// Sends a GET, requires a 200 status and reads the pid after "pid=" up to the next space;
        /// a reply holding "pid=4312 request=GET / HTTP/1.1" gives 4312.
        /// </summary>
        private static int AnsweringPid(int port)
        {
            var reply = Server.Get(port);
            Assert.StartsWith("HTTP/1.1 200 OK", reply);
            return int.Parse(reply.Substring(reply.IndexOf("pid=") + 4).Split(' ')[0]);
        }

        [Fact]
        public void StartsWorkersOnEverySitePortAndStops()
        {
            // Two separate free ports, so the test can check that each site gets its own listener.
            int port1 = Server.FreePort(), port2 = Server.FreePort();
            using (var server = new Server("httpd.processes=2\nhttpd.maxcputime=300\n",
                "one", "port=" + port1 + "\nroot=/ /var/www/one\n", "two", "port=" + port2 + "\nroot=/ /var/www/two\n"))
            {
                var process = server.Start();
                Assert.Equal(process.Id, Server.Pid);
                var workers = Server.Children(Worker);
                // The count follows httpd.processes=2 and does not grow with the number of sites.
                Assert.Equal(2, workers.Count);
                Assert.Single(Server.Children(LogService));
                // The worker that answers on the first site's port must be one of the listed
                // workers.
                Assert.Contains(AnsweringPid(port1), workers);
                Assert.Contains("request=GET /two HTTP/1.1", Server.Get(port2, "/two"));
                // Snapshot taken before the stop so the wait below can prove that all of these
                // processes ended, not just the main one.
                var started = server.Processes();

                Assert.Contains("Stopping ... ... OK.", server.Command("--stop"));
                Assert.True(process.WaitForExit(10000));
                Wait.Until(() => !started.Any(Server.Alive), 10, "every process the server started ended");
                Assert.False(File.Exists(Server.PidFile));
                // A stop must also remove the message socket file, not only the pid file.
                Assert.False(File.Exists("/var/run/jexus/jwsmsg_socket"));
                Assert.Contains("has been stopped", server.Log);
            }
        }

        [Fact]
        public void KilledWorkerAndStateServiceAreStartedAgain()
        {
            var port = Server.FreePort();
            using (var server = new Server("httpd.processes=2\n", "site", "port=" + port + "\n"))
            {
                // The test expects an empty state4.conf to lead to exactly one state service,
                // which Single checks below.
                File.WriteAllText(Path.Combine(server.Folder, "state4.conf"), "");
                server.Start();
                var worker = Server.Children(Worker)[0];
                var state = Server.Children(StateService).Single();
                Syscall.kill(worker, Signum.SIGKILL);
                Syscall.kill(state, Signum.SIGKILL);
                // Both conditions are needed: the count alone could still include the killed pid
                // before it is reaped.
                Wait.Until(() => Server.Children(Worker).Count == 2 && !Server.Children(Worker).Contains(worker), 30, "a new worker");
                // Four requests in a row, and the killed worker's pid answers none of them.
                Assert.DoesNotContain(worker, Enumerable.Range(0, 4).Select(i => AnsweringPid(port)));
                Wait.Until(() => Server.Children(StateService).Any(pid => pid != state), 60, "a new state service");
            }
        }

        [Fact]
        public void WorkerPastMaxCpuTimeRequestsIsRetired()
        {
            var port = Server.FreePort();
            using (var server = new Server("httpd.processes=1\nhttpd.maxcputime=300\n", "site", "port=" + port + "\n"))
            {
                server.Start();
                var first = AnsweringPid(port);
                // With one worker every request lands on the same process; the first request plus
                // these 300 go past the 300 set by httpd.maxcputime, after which a different pid
                // must answer within 45 seconds.
                for (var i = 0; i < 300; i++)
                {
                    AnsweringPid(port);
                }
                Wait.Until(() => AnsweringPid(port) != first, 45, "a new worker answering");
            }
        }

        [Fact]
        public void StartingAgainStopsTheRunningInstanceFirst()
        {
            var port = Server.FreePort();
            using (var server = new Server("httpd.processes=1\n", "site", "port=" + port + "\n"))
            {
                var first = server.Start();
                var firstWorker = AnsweringPid(port);
                // Calling Start while an instance runs must end the first process and its worker
                // before the new one takes over the pid and port.
                var second = server.Start();
                Assert.True(first.HasExited);
                Assert.Equal(second.Id, Server.Pid);
                Assert.False(Server.Alive(firstWorker));
                Assert.NotEqual(firstWorker, AnsweringPid(port));
            }
        }

        [Fact]
        public void DescriptorsTheServerInheritsReachNoChild()
        {
            using (var server = new Server("httpd.processes=1\nphp-fcgi.set=/usr/bin/php-cgi,3\n",
                "site", "port=" + Server.FreePort() + "\nAppHost={cmd=/bin/sleep 600}\n"))
            {
                File.WriteAllText(Path.Combine(server.Folder, "state4.conf"), "");
                // exec keeps the bash process and opens descriptor 250 on /dev/null, so the server
                // starts with a descriptor it did not open itself.
                var process = server.Start("bash", "-c \"exec mono renvero.exe 250</dev/null\"");
                Assert.True(File.Exists("/proc/" + process.Id + "/fd/250"));
                // The empty title matches every child, and none of them may have descriptor 250
                // open.
                var children = Server.Children("");
                Assert.Equal(5, children.Count);
                Assert.All(children, pid => Assert.False(File.Exists("/proc/" + pid + "/fd/250")));
            }
        }

        [Fact]
        public void NoSiteFileEndsTheStart()
        {
            using (var server = new Server(""))
            {
                // Runs the command with no arguments, which is a plain start.
                server.Command("");
                Assert.Contains("No website in the configuration folder", server.Log);
                Assert.Empty(server.Processes());
                Assert.False(File.Exists(Server.PidFile));
            }
        }
    }
}
